/*
 * Keys for summary, project and assignee in an issue's fields dictionary.
 */
namespace CyveTor.Server.Plugins.Jira.DataAccess.Models;

public class IssueFieldsKeys
{
    public static string Summary = "summary";
    public static string Project = "project";
    public static string Assignee = "assignee";
}
