/*
 * Names screenshots to delete by an explicit sequence list, an upper sequence, or both.
 */
namespace Oblatix.CyveTor.Server.Resources;

public class DeleteScreenshotsResource
{
    public long[]? Sequences { get; set; }
    public long? ToSequence { get; set; }
}
