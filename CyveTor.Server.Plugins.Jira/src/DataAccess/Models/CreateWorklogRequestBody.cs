namespace CyveTor.Server.Plugins.Jira.DataAccess.Models;

public record CreateWorklogRequestBody(
    double TimeSpentSeconds,
    string Started,
    string? Comment,
    Properties[] Properties
)
{
    /// <summary>
    /// Every worklog carries a "CyveTor" property marking it as activity. Started uses the
    /// tracker's own date format.
    /// </summary>
    public static CreateWorklogRequestBody CreateFromWorklog(Worklog worklog)
    {
        return new CreateWorklogRequestBody(
            TimeSpentSeconds: worklog.TimeSpentSeconds,
            Started: JiraDateTimeJsonConverter.Format(worklog.Started),
            Comment: worklog.Comment,
            Properties: [
                new Properties("CyveTor", new { value = true })
            ]
        );
    }
}

public record Properties(string key, object value);
