/*
 * Produces the WebCat API key for on-premise installs from the current SSO connector. It returns
 * no key when no connector is configured or the connector runs in user mode. When the connector
 * mode is non-default, the key is a Base64 MD5 digest of the connector username. Otherwise it is
 * the license-derived signature from UserSignatureProvider.
 */
using System.Security.Cryptography;
using System.Text;
using Oblatix.CyveTor.Server.UsersAndAuthorization;

namespace Oblatix.CyveTor.Server.ProductivityAndCategories.AutomaticCategoryAssignment.WebCat.ApiKeyProvider;

internal class OnPremiseWebCatApiKeyProvider(IServiceProvider serviceProvider) : IWebCatApiKeyProvider
{
    private readonly SsoConnectorSettings _ssoConnectorSettings = serviceProvider.GetRequiredService<SsoConnectorSettings>();
    private readonly UserSignatureProvider _userSignatureProvider = serviceProvider.GetRequiredService<UserSignatureProvider>();
    /// <summary>
    /// One MD5 instance is created per provider and reused on every call.
    /// </summary>
    private readonly HashAlgorithm _md5 = MD5.Create();

    public async Task<string?> GetApiKeyAsync()
    {
        var connectorHost = _ssoConnectorSettings.CurrentValue;
        if (connectorHost is null || connectorHost.Options.UserMode)
            return null;

        if (connectorHost.Connector.Mode != default)
            return Convert.ToBase64String(_md5.ComputeHash(Encoding.UTF8.GetBytes(connectorHost.Connector.Username)));

        return await _userSignatureProvider.SignatureAsync();
    }
}
