using Oblatix.CyveTor.Server.ClientSettings.Dto;

namespace Oblatix.CyveTor.Server.ClientSettings;

/// <summary>
/// The form in which client settings, deployment files and the licence are stored. Here that form
/// is the plain one: values are stored as given and read back unchanged, so each Transform* and
/// its TransformBack* are a round trip that changes nothing. No secret is hidden or revealed here.
/// </summary>
public static partial class ClientSettingsTransformer
{
    public static void TransformJson(ClientSettingsDto? settings)
    {
    }

    /// <summary>
    /// <paramref name="hideSecrets"/> asks for secrets to be shown as a placeholder instead of
    /// their value; secrets are not taken out of what is stored, so there is nothing to hide.
    /// </summary>
    public static void TransformBackJson(ClientSettingsDto? settings, bool hideSecrets)
    {
    }

    public static void TransformClfs(ClientSettingsLicensingDto? licensing)
    {
    }

    public static void TransformBackClfs(ClientSettingsLicensingDto? licensing)
    {
    }
}
