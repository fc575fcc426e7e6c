using Oblatix.CyveTor.Server.Controllers.WebSite.Admin.Settings.Setup;

namespace Oblatix.CyveTor.Server.ClientSettings;

/// <summary>
/// The deployment file is stored in the same plain form as the client settings.
/// </summary>
public static partial class ClientSettingsTransformer
{
    public static void TransformJson(this DeploymentFileDto? deploymentFile)
    {
    }

    public static void TransformBackJson(this DeploymentFileDto? deploymentFile, bool hideSecrets)
    {
        if (hideSecrets && deploymentFile?.Server != null)
        {
            deploymentFile.Server.Password = Hide(deploymentFile.Server.Password);
        }
    }
}
