using System.Globalization;
using Oblatix.CyveTor.Shared.TranslationServices;

namespace Oblatix.CyveTor.Shared.TimeProviders;

/// <summary>"just now", "5 minutes ago", "3 hours ago", "2 days ago", or the date for older times.</summary>
public static class RelativeDateTimeFormatter
{
    /// <summary>As for a time; empty for no time.</summary>
    public static string ToRelativeFormat(this DateTime? utcTime, DateTime utcNow, ITranslation translation) =>
        utcTime == null ? string.Empty : ToRelativeFormat(utcTime.Value, utcNow, translation);

    public static string ToRelativeFormat(DateTime utcTime, DateTime utcNow, ITranslation translation)
    {
        var elapsed = utcNow - utcTime;
        if (elapsed < TimeSpan.FromMinutes(1))
        {
            return Text(translation, "relativeTime.justNow", "just now");
        }

        if (elapsed < TimeSpan.FromHours(1))
        {
            return Format(translation, "relativeTime.minutesAgo", "{0} minutes ago", (int)elapsed.TotalMinutes);
        }

        if (elapsed < TimeSpan.FromDays(1))
        {
            return Format(translation, "relativeTime.hoursAgo", "{0} hours ago", (int)elapsed.TotalHours);
        }

        if (elapsed < TimeSpan.FromDays(30))
        {
            return Format(translation, "relativeTime.daysAgo", "{0} days ago", (int)elapsed.TotalDays);
        }

        return utcTime.ToClockLocalTime().ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
    }

    private static string Format(ITranslation translation, string key, string fallback, int value) =>
        string.Format(CultureInfo.InvariantCulture, Text(translation, key, fallback), value);

    /// <summary>The translated text, or the English one when the translation has none.</summary>
    private static string Text(ITranslation translation, string key, string fallback)
    {
        try
        {
            var text = translation.Translate(key);
            return string.IsNullOrEmpty(text) || text.Equals(key, StringComparison.OrdinalIgnoreCase) ? fallback : text;
        }
        catch (KeyNotFoundException)
        {
            return fallback;
        }
    }
}
