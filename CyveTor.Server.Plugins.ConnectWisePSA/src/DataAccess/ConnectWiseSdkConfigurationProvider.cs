/*
 * Builds the ConnectWise SDK client configuration from plugin settings. The extension method reads
 * the settings for the given IE from a snapshot and passes them to the builder, which checks the
 * keys, sets the REST base path under the server location and adds a Basic authorization header.
 */
using Oblatix.CyveTor.Server;
using Oblatix.CyveTor.Shared.AppSettings;
using CyveTor.Server.Plugins.ConnectWisePSA.Settings;

namespace CyveTor.Server.Plugins.ConnectWisePSA.DataAccess;

public static class ConnectWiseSdkConfigurationProvider
{
    public static Connectwise.Client.Configuration CreateConnectWiseApiConfigurationFromSettings(
        this IGlobalAppSettingsSnapshot snapshot,
        IE ie)
    {
        return CreateConnectWiseApiConfiguration(snapshot.GetConnectWiseConfiguration(ie));
    }

    public static Connectwise.Client.Configuration CreateConnectWiseApiConfiguration(
        Settings.Configuration? configuration)
    {
        // A null configuration or a missing private key, public key or company ID throws;
        // ServerLocation is not checked here.
        if (configuration?.PrivateKey is null || configuration.PublicKey is null || configuration.CompanyId is null)
        {
            throw new InvalidOperationException("Plugin configuration not set");
        }

        // Create the API configuration
        var apiConfiguration = new Connectwise.Client.Configuration
        {
            BasePath = $"{configuration.ServerLocation}/v4_6_release/apis/3.0"
        };

        // Set authorization header
        var authorizationValue =
            GetAuthorizationValue(configuration.CompanyId, configuration.PublicKey, configuration.PrivateKey);

        apiConfiguration.DefaultHeaders.Add("Authorization", authorizationValue);

        return apiConfiguration;
    }

    /// <summary>
    /// The company, public key and private key are joined as company+public:private, then UTF-8
    /// encoded and Base64 encoded; for example, A, p and s give the text A+p:s.
    /// </summary>
    private static string GetAuthorizationValue(string companyName, string publicKey, string privateKey) =>
        $"Basic {Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes($"{companyName}+{publicKey}:{privateKey}"))}";
}
