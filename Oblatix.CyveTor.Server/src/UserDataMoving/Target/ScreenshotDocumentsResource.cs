/*
 * Plain settable data record holding a user id, an environment id, a screenshot time and a
 * sequence number. The static Create method only copies its four arguments into a new instance.
 */
using System;

namespace Oblatix.CyveTor.Server.UserDataMoving.Target;

public class ScreenshotDocumentsResource
{
    public static ScreenshotDocumentsResource Create(string OpenIdConnectUserId, string environmentId, DateTimeOffset screenshotTime, long sequence)
    {
        return new ScreenshotDocumentsResource
        {
            OpenIdConnectUserId = OpenIdConnectUserId,
            EnvironmentId = environmentId,
            ScreenshotTime = screenshotTime,
            Sequence = sequence
        };
    }

    public string OpenIdConnectUserId { get; set; }

    public string EnvironmentId { get; set; }

    public DateTimeOffset ScreenshotTime { get; set; }

    public long Sequence { get; set; }
}
