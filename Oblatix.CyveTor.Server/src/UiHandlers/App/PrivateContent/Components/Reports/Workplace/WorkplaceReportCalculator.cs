using Oblatix.CyveTor.Shared.Time;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.Workplace;

public static class WorkplaceReportCalculator
{
    public static int? ProductivePercentage(
        TimeSpanSeconds productiveTime,
        TimeSpanSeconds unproductiveTime,
        bool isProductivityDefined)
    {
        if (productiveTime == TimeSpanSeconds.Zero && unproductiveTime == TimeSpanSeconds.Zero)
            return isProductivityDefined ? 0 : null;

        if (productiveTime == TimeSpanSeconds.Zero)
            return 0;

        if (unproductiveTime == TimeSpanSeconds.Zero)
            return 100;

        var percentage = Convert.ToInt32(
            (double)(long)productiveTime /
            (long)(productiveTime + unproductiveTime) *
            100);

        // Clamp percentage between 1 and 99
        // If there are any productive time, percentage should not be reported as zero.
        // If there are any unproductive time, percentage should not be rounded up to 100 using proper rounding rules
        return Math.Max(1, Math.Min(99, percentage));
    }
}
