/*
 * Identifies a FreshBooks user in sync reports by email and numeric id.
 */
namespace CyveTor.Server.Plugins.FreshBooks.Reporting;

public record FreshBooksReportUser(
    string Email,
    int UserId
);
