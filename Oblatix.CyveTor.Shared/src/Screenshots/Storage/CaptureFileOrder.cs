namespace Oblatix.CyveTor.Shared.Screenshots.Storage;

/// <summary>
/// The order of a list of capture files. ByTimeAsc is another name of AscendingByTime.
/// </summary>
public enum CaptureFileOrder
{
    AscendingByTime,
    ByTimeAsc = AscendingByTime,
    DescendingByTime,
}
