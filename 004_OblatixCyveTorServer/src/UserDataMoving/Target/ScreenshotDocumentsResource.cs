/*
 * Plain data carrier that names screenshot documents by user, environment, capture time and
 * sequence, with a factory that sets all four values.
 */
using System;

namespace Oblatix.CyveTor.Server.UserDataMoving.Target
{
    public class ScreenshotDocumentsResource
    {
        public string OpenIdConnectUserId { get; set; }
        public string EnvironmentId { get; set; }
        public DateTimeOffset ScreenshotTime { get; set; }
        public long Sequence { get; set; }

        /// <summary>
        /// Inside the initializer, the left-hand names are properties and the right-hand
        /// OpenIdConnectUserId is the parameter of the same name.
        /// </summary>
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
    }
}
