/*
 * Shapes JSON request bodies for paged API calls: one generic envelope carries account ID, key,
 * page, language and page size, while the filter records below plug in as its Filter.
 */
using System.Text.Json.Serialization;

namespace CyveTor.Server.Plugins.Scoro.DataAccess.Models;

/// <summary>
/// Lang and PerPage default to "eng" and 100 unless the caller passes other values.
/// </summary>
public record ScoroRequest<T>(
    [property: JsonPropertyName("company_account_id")]
    string CompanyAccountId,
    [property: JsonPropertyName("apiKey")]
    string ApiKey,
    [property: JsonPropertyName("page")]
    int Page,
    [property: JsonPropertyName("filter")]
    T Filter,
    [property: JsonPropertyName("lang")]
    string Lang = "eng",
    [property: JsonPropertyName("per_page")]
    int PerPage = 100
);

/// <summary>
/// Serializes as an empty JSON object, for calls that apply no filter.
/// </summary>
public record NoFilter;

public record GetTasksFilter(
    [property: JsonPropertyName("project_name")]
    string[] ProjectName
);

public record GetTasksByIdsFilter(
    [property: JsonPropertyName("event_id")]
    int[] EventId
);

public record GetTasksByCreatedDateFilter(
    [property: JsonPropertyName("created_date")]
    StartDateTimeFilter StartDateTime
);

public record GetTasksByCompletedFilter(
    [property: JsonPropertyName("datetime_completed")]
    StartDateTimeFilter CompletedDateTime
);
