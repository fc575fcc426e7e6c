/*
 * Report result holding the rows, the column titles and the parent names, with two comma-joined
 * forms of the parents.
 */
namespace Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics;

public class TagsResult
{
    public TagData[] TagDatas { get; set; }

    public string[] Titles { get; set; }

    public string[] Parents { get; set; }

    public string ParentsTextWithTrailingComma
    {
        get
        {
            if (Parents.Length == 0)
            {
                return "";
            }
            // Example: ["a","b"] gives "a,b," here, while ParentsText gives "a,b".
            return string.Join(",", Parents) + ",";
        }
    }

    public string ParentsText
    {
        get
        {
            if (Parents.Length == 0)
            {
                return "";
            }
            return string.Join(",", Parents);
        }
    }
}
