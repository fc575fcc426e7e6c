namespace Oblatix.CyveTor.Shared.Timelines.Locking;

public static class TimelineConcurrencyErrorCodes
{
    public const string InvalidTimestamp = "InvalidTimestamp";
}
