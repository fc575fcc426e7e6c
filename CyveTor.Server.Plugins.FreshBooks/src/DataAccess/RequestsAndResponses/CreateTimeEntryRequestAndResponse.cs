/*
 * JSON body wrapping one time entry under "time_entry", used as both request and response.
 */
using CyveTor.Server.Plugins.FreshBooks.DataAccess.Models;

using System.Text.Json.Serialization;

namespace CyveTor.Server.Plugins.FreshBooks.DataAccess.RequestsAndResponses;

public record CreateTimeEntryRequestAndResponse(
    [property: JsonPropertyName("time_entry")] FreshBooksTimeEntryDto TimeEntry);
