/*
 * Holds one settable Location string and nothing else.
 */
namespace Oblatix.CyveTor.Server.UserDataMoving.Target;

public class ScreenshotLocationResponse
{
    public string Location { get; set; }
}
