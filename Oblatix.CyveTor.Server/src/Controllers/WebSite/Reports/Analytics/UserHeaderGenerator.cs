/*
 * Uses the given user names as report columns, in their given order, and sums per-user hours into
 * them with two decimals.
 */
namespace Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics;

public class UserHeaderGenerator : IHeaderGenerator<string>
{
    public string[] Titles { get; set; }

    public UserHeaderGenerator(string[] users)
    {
        Titles = users;
    }

    private int GetIndex(string user)
    {
        // A user missing from Titles gives -1, and the array access in CreateTagData then throws.
        // With duplicate titles, only the first matching column receives sums.
        return Array.IndexOf(Titles, user);
    }

    public TagData CreateTagData(string title, Dictionary<string, double> usersWithHours)
    {
        var sum = new double[Titles.Length];

        foreach (KeyValuePair<string, double> keyValuePair in usersWithHours)
        {
            sum[GetIndex(keyValuePair.Key)] += keyValuePair.Value;
        }

        return new TagData()
        {
            Title = title,
            Values = sum.Select(v => v.ToString("F2")).ToArray()
        };
    }
}
