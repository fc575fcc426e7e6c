using Oblatix.CyveTor.Server.ClientSettings.Dto;

namespace Oblatix.CyveTor.Server.ClientSettings;

/// <summary>
/// The form in which client settings, deployment files and the licence are stored. Here that form
/// is the plain one: values are stored as given and read back unchanged, so each Transform* and
/// its TransformBack* are a round trip that changes nothing, except that TransformBack* with
/// hideSecrets shows each character of a password as "*".
/// </summary>
public static partial class ClientSettingsTransformer
{
    public static void TransformJson(ClientSettingsDto? settings)
    {
    }

    /// <summary>
    /// <paramref name="hideSecrets"/> shows the forced, server and proxy passwords as one "*" a
    /// character.
    /// </summary>
    public static void TransformBackJson(ClientSettingsDto? settings, bool hideSecrets)
    {
        if (!hideSecrets || settings == null)
        {
            return;
        }

        if (settings.Database != null)
        {
            settings.Database.ForcedPassword = Hide(settings.Database.ForcedPassword);
        }

        if (settings.Server != null)
        {
            settings.Server.Password = Hide(settings.Server.Password);
        }

        if (settings.Connection?.Proxy != null)
        {
            settings.Connection.Proxy.Password = Hide(settings.Connection.Proxy.Password);
        }
    }

    private static string Hide(string? secret) => secret == null ? null! : new string('*', secret.Length);

    public static void TransformClfs(ClientSettingsLicensingDto? licensing)
    {
    }

    public static void TransformBackClfs(ClientSettingsLicensingDto? licensing)
    {
    }
}
