using System.Globalization;
using Oblatix.CyveTor.Shared.Screenshots.Storage.Entities;

namespace Oblatix.CyveTor.Shared.Screenshots.Storage.Helpers;

/// <summary>
/// The names of capture files. A name carries everything of the key but the user and storage id:
/// "{time}_{width}x{height}_s{sequence}_a{applicationChanged}[_thumb]{extension}", e.g.
/// "20261213T101530123+0100_1920x1080_s42_a1.jpeg"; an unknown part is written "-"
/// ("20261213T101530123+0100_-x-_s-_a-.png"). The time keeps the client's offset, to the
/// millisecond.
/// </summary>
public static class CaptureFileHelper
{
    public const string ThumbnailSuffix = "_thumb";
    private const string TimeFormat = "yyyyMMdd'T'HHmmssfff";
    private const string DateFolderFormat = "yyyy-MM-dd";

    public static string FormatFileName(ScreenshotKey key, bool thumbnail)
    {
        var offset = key.Time.Offset;
        var sign = offset < TimeSpan.Zero ? "-" : "+";
        var absoluteOffset = offset.Duration();
        var name = key.Time.ToString(TimeFormat, CultureInfo.InvariantCulture)
                   + sign + absoluteOffset.Hours.ToString("00", CultureInfo.InvariantCulture) + absoluteOffset.Minutes.ToString("00", CultureInfo.InvariantCulture)
                   + "_" + FormatNumber(key.Width) + "x" + FormatNumber(key.Height)
                   + "_s" + FormatNumber(key.Sequence)
                   + "_a" + (key.ApplicationChanged switch { true => "1", false => "0", null => "-" });
        return thumbnail ? name + ThumbnailSuffix : name;
    }

    public static string FormatDateFolder(DateTime date) => date.ToString(DateFolderFormat, CultureInfo.InvariantCulture);

    public static bool TryParseDateFolder(string name, out DateTime date) =>
        DateTime.TryParseExact(name, DateFolderFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out date);

    public static string GetUserPath(int userId) => userId.ToString(CultureInfo.InvariantCulture);

    public static string GetDevicePath(int userId, string storageId) => GetUserPath(userId) + "/" + storageId;

    public static string GetDirectoryPath(int userId, string storageId, DateTime date) =>
        GetDevicePath(userId, storageId) + "/" + FormatDateFolder(date);

    /// <summary>
    /// Reads a file name written by <see cref="FormatFileName"/> (with its extension). The extension
    /// comes back with its dot.
    /// </summary>
    public static bool TryParseFileName(string? fileName, out DateTimeOffset time, out int? width, out int? height, out long? sequence, out bool? applicationChanged, out string fileExtension, out bool isThumbnail)
    {
        time = default;
        width = null;
        height = null;
        sequence = null;
        applicationChanged = null;
        fileExtension = string.Empty;
        isThumbnail = false;

        if (string.IsNullOrEmpty(fileName) || fileName.IndexOfAny(['/', '\\']) >= 0)
            return false;

        var dot = fileName.LastIndexOf('.');
        if (dot <= 0 || dot == fileName.Length - 1)
            return false;
        var extension = fileName[dot..];
        var parts = fileName[..dot].Split('_');

        var thumbnail = parts.Length == 5 && "_" + parts[4] == ThumbnailSuffix;
        if (parts.Length != 4 && !thumbnail)
            return false;

        if (!TryParseTime(parts[0], out var parsedTime))
            return false;

        var size = parts[1].Split('x');
        if (size.Length != 2 || !TryParseNumber(size[0], out int? parsedWidth) || !TryParseNumber(size[1], out int? parsedHeight))
            return false;

        if (!parts[2].StartsWith('s') || !TryParseNumber(parts[2][1..], out long? parsedSequence))
            return false;

        bool? parsedApplicationChanged;
        switch (parts[3])
        {
            case "a1": parsedApplicationChanged = true; break;
            case "a0": parsedApplicationChanged = false; break;
            case "a-": parsedApplicationChanged = null; break;
            default: return false;
        }

        time = parsedTime;
        width = parsedWidth;
        height = parsedHeight;
        sequence = parsedSequence;
        applicationChanged = parsedApplicationChanged;
        fileExtension = extension;
        isThumbnail = thumbnail;
        return true;
    }

    /// <summary>
    /// The key of a capture file of a device; thumbnails and names of another form give null.
    /// </summary>
    public static ScreenshotKey? TryParseKey(int userId, string storageId, string fileName)
    {
        if (!TryParseFileName(fileName, out var time, out var width, out var height, out var sequence, out var applicationChanged, out var extension, out var isThumbnail) || isThumbnail)
            return null;
        return new ScreenshotKey(userId, storageId, time, width, height, sequence, applicationChanged, extension);
    }

    private static bool TryParseTime(string text, out DateTimeOffset time)
    {
        time = default;
        // "yyyyMMddTHHmmssfff" (18 characters) and "+hhmm".
        if (text.Length != 23 || (text[18] != '+' && text[18] != '-'))
            return false;
        if (!DateTime.TryParseExact(text[..18], TimeFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out var local))
            return false;
        if (!int.TryParse(text.AsSpan(19, 2), NumberStyles.None, CultureInfo.InvariantCulture, out var hours)
            || !int.TryParse(text.AsSpan(21, 2), NumberStyles.None, CultureInfo.InvariantCulture, out var minutes)
            || hours > 14 || minutes > 59)
            return false;
        var offset = new TimeSpan(hours, minutes, 0);
        time = new DateTimeOffset(local, text[18] == '-' ? -offset : offset);
        return true;
    }

    private static string FormatNumber(long? value) => value?.ToString(CultureInfo.InvariantCulture) ?? "-";

    private static bool TryParseNumber(string text, out int? value)
    {
        var ok = TryParseNumber(text, out long? longValue) && longValue is null or <= int.MaxValue;
        value = ok ? (int?)longValue : null;
        return ok;
    }

    private static bool TryParseNumber(string text, out long? value)
    {
        value = null;
        if (text == "-")
            return true;
        if (text.Length == 0 || !long.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out var parsed))
            return false;
        value = parsed;
        return true;
    }
}
