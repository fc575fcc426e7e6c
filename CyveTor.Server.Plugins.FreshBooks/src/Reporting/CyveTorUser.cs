/*
 * Pairs a CyveTor user's numeric id with their username for reports.
 */
namespace CyveTor.Server.Plugins.FreshBooks.Reporting;

public record CyveTorUser(
    int UserId,
    string Username
);
