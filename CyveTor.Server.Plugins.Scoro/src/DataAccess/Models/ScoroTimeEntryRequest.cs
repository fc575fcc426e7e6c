/*
 * Builds the JSON envelope sent to Scoro's time entry API: an outer record with account, API key
 * and language fields that wraps an optional time entry payload. One factory turns a stored time
 * entry into that payload, and the other produces an empty envelope for deletions. Both factories
 * leave the company account and the API key null.
 */
using Oblatix.CyveTor.Shared.Time;
using System.Text.Json.Serialization;

namespace CyveTor.Server.Plugins.Scoro.DataAccess.Models;

/// <summary>
/// Represents the complete request structure for Scoro time entry creation API
/// </summary>
public record ScoroTimeEntryRequest(
    [property: JsonPropertyName("company_account_id")]
    string? CompanyAccountId,

    [property: JsonPropertyName("return_data")]
    bool ReturnData,

    [property: JsonPropertyName("apiKey")]
    string? ApiKey,


    [property: JsonPropertyName("request")]
    ScoroTimeEntryDto? Request,


    [property: JsonPropertyName("lang")]
    string Lang = "eng")
{
    public static ScoroTimeEntryRequest CreateFromTimeEntry(ScoroTimeEntry timeEntry)
    {
        // A duration of exactly one day is sent one minute short, so 1440 minutes becomes 1439;
        // any other length passes through unchanged.
        var duration = timeEntry.Duration == TimeSpanMinutes.FromDays(1) ? ((TimeSpan)timeEntry.Duration).Add(-TimeSpan.FromMinutes(1)) : (TimeSpan)timeEntry.Duration;
        // IsBillable maps both null and true to 1, and only false to 0. Every entry built here is
        // marked completed.
        return new(
            CompanyAccountId: null,
            ReturnData: true,
            ApiKey: null,
            Request: new ScoroTimeEntryDto(
                TimeEntryId: timeEntry.TimeEntryId,
                Description: timeEntry.Description,
                Title: null,
                UserId: timeEntry.UserId,
                StartDateTime: timeEntry.StartDateTime,
                Duration: duration,
                BillableDuration: (TimeSpan)timeEntry.BillableDuration,
                IsBillable: timeEntry.IsBillable != false ? 1 : 0,
                EventId: timeEntry.EventId,
                IsCompleted: 1),
            Lang: "eng");
    }

    /// <summary>
    /// With no payload and ReturnData false, the serialized body holds only the envelope fields and
    /// the default language.
    /// </summary>
    public static ScoroTimeEntryRequest CreateDeleteRequest()
    {
        return new ScoroTimeEntryRequest(
            CompanyAccountId: null,
            ReturnData: false,
            ApiKey: null,
            Request: null);
    }
}
