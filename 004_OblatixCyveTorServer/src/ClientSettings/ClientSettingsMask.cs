/*
 * Rewrites secret strings inside settings DTOs in place. The Mask overloads turn the database
 * forced password, server password, proxy password and license into their stored form through a
 * shared helper, and the Unmask overloads turn them back. Each public overload checks the path to
 * a secret with null-conditional access and hands the value plus a setter lambda to a private
 * helper, which writes the result back into the DTO. Unmask can instead produce a row of asterisks
 * when the caller only needs to show that a value exists.
 */
using Oblatix.CyveTor.Server.ClientSettings.Dto;
using Oblatix.CyveTor.Server.Controllers.WebSite.Admin.Settings.Setup;
using Oblatix.CyveTor.Server.Controllers.WebSite.Admin.Settings;

namespace Oblatix.CyveTor.Server.ClientSettings;

static class ClientSettingsMask
{
    /// <summary>
    /// Sections that are null, or whose secret is null, are skipped by the ?. checks, so a partial
    /// DTO is masked without throwing.
    /// </summary>
    internal static void Mask(ClientSettingsDto dto)
    {
        if (dto.Database?.ForcedPassword != null)
        {
            MaskPassword(dto.Database.ForcedPassword, s => dto.Database.ForcedPassword = s);
        }

        if (dto.Server?.Password != null)
        {
            MaskPassword(dto.Server.Password, s => dto.Server.Password = s);
        }

        if (dto.Connection?.Proxy?.Password != null)
        {
            MaskPassword(dto.Connection.Proxy.Password, s => dto.Connection.Proxy.Password = s);
        }
    }

    internal static void Mask(DeploymentFileDto dto)
    {
        if (dto.Server?.Password != null)
        {
            MaskPassword(dto.Server.Password, s => dto.Server.Password = s);
        }
    }

    /// <summary>
    /// When optional is false the plain text is restored. When it is true each secret becomes
    /// asterisks of the same length, as traced in Unmask(string, bool).
    /// </summary>
    internal static void Unmask(ClientSettingsDto dto, bool optional)
    {
        if (dto?.Database?.ForcedPassword != null)
        {
            UnmaskPassword(dto.Database.ForcedPassword, s => dto.Database.ForcedPassword = s, optional);
        }

        if (dto?.Server?.Password != null)
        {
            UnmaskPassword(dto.Server.Password, s => dto.Server.Password = s, optional);
        }

        if (dto.Connection?.Proxy?.Password != null)
        {
            UnmaskPassword(dto.Connection.Proxy.Password, s => dto.Connection.Proxy.Password = s, optional);
        }
    }

    internal static void Unmask(DeploymentFileDto dto, bool optional)
    {
        if (dto?.Server?.Password != null)
        {
            UnmaskPassword(dto.Server.Password, s => dto.Server.Password = s, optional);
        }
    }

    /// <summary>
    /// HasValue also skips the placeholders "****" and "&lt;masked&gt;", so a placeholder sent back
    /// by a client is never transformed as if it were a real key.
    /// </summary>
    internal static void Mask(ClientSettingsLicensingDto dto)
    {
        if (HasValue(dto?.License))
        {
            MaskPassword(dto.License, s => dto.License = s);
        }
    }

    /// <summary>
    /// Unlike the other overloads, this one always restores the plain license text, because
    /// optional is fixed to false.
    /// </summary>
    internal static void Unmask(ClientSettingsLicensingDto dto)
    {
        if (HasValue(dto?.License))
        {
            UnmaskPassword(dto.License, s => dto.License = s, false);
        }
    }


    /// <summary>
    /// The callback runs only for a non-null value, so a null secret stays null instead of being
    /// transformed.
    /// </summary>
    private static void MaskPassword(string value, Action<string> update)
    {
        if (value != null)
        {
            update(Mask(value));
        }
    }

    private static void UnmaskPassword(string value, Action<string> update, bool optional)
    {
        if (value != null)
        {
            update(Unmask(value, optional));
        }
    }

    private static string Mask(string value)
    {
        return Obfuscator.Obfuscate(value);
    }

    /// <summary>
    /// With optional true, a decoded value "abc" becomes "***": each character maps to "*" and the
    /// pieces are joined with an empty separator. Only the length survives.
    /// </summary>
    private static string Unmask(string value, bool optional)
    {
        if (!optional)
        {
            return Obfuscator.Unobfuscate(value);
        }
        else
        {
            var chars = "";

            var unobfuscatedPass = Obfuscator.Unobfuscate(value);

            return string.Join(chars, unobfuscatedPass.Select(x => "*"));
        }        
    }

    /// <summary>
    /// True only for a non-null value that is neither placeholder. An empty string counts as a
    /// value.
    /// </summary>
    private static bool HasValue(string value)
    {
        if (IsProcessed(value))
        {
            if (value != "****")
            {
                return value != "<masked>";
            }
        }

        return false;
    }

    private static bool IsProcessed(string value)
    {
        return value != null;
    }
}
