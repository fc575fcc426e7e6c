/*
 * Loads the error page HTML once from an embedded resource, when the class is first used.
 */
using Oblatix.CyveTor.Shared;

namespace Oblatix.CyveTor.Server.ErrorStatusCodePage;

public static class ErrorStatusCodePageResources
{
    public static readonly string Error = ResourceHelper.GetStringResourceByFullName("Oblatix.CyveTor.Server.ErrorStatusCodePage.Error.html");
}
