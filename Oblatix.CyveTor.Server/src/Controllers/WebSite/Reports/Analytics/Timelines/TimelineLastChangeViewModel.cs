/*
 * Pairs a timeline key with its last-change value; the empty constructor lets both be set
 * afterwards.
 */
namespace Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics.Timelines;

public class TimelineLastChangeViewModel
{
    public TimelineLastChangeViewModel()
    {
        
    }

    public TimelineLastChangeViewModel(string timelineKey, string lastChange)
    {
        this.TimelineKey = timelineKey;
        this.LastChange = lastChange;
    }

    public string TimelineKey { get; set; }
    public string LastChange { get; set; }
}
