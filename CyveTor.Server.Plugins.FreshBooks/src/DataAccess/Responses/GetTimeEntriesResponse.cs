/*
 * JSON response holding metadata plus the time entries under "time_entries".
 */
using CyveTor.Server.Plugins.FreshBooks.DataAccess.Models;
using System.Text.Json.Serialization;

namespace CyveTor.Server.Plugins.FreshBooks.DataAccess.Responses;

public record GetTimeEntriesResponse(
    ResponseMetaData Meta,
    [property: JsonPropertyName("time_entries")] FreshBooksTimeEntryDto[] TimeEntries);
