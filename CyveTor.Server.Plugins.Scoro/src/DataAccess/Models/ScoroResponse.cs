/*
 * Generic response envelope: status fields, optional error messages, and a payload typed by T.
 */
namespace CyveTor.Server.Plugins.Scoro.DataAccess.Models;

public record ScoroResponse<T>(
    string Status,
    int StatusCode,
    ScoroMessage? Messages,
    T Data
);

public record ScoroMessage(
    string[] Error
);
