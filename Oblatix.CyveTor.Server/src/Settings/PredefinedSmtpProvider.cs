/*
 * Holds the connection details of one SMTP provider choice: id, display name, port, host, and
 * whether SSL and authentication are on.
 */
namespace Oblatix.CyveTor.Server.Settings;

public class PredefinedSmtpProvider
{
    public PredefinedSmtpProvider(int id, string name, int? port, string hostName, bool sslEnabled, bool authEnabled)
    {
        Id = id;
        Name = name;
        Port = port;
        HostName = hostName;
        SslEnabled = sslEnabled;
        AuthEnabled = authEnabled;
    }
    
    public int Id { get; set; }
    public string Name { get; set; }
    /// <summary>
    /// Null for the Custom entry when no custom provider is currently selected.
    /// </summary>
    public int? Port { get; set; }
    public string HostName { get; set; }
    public bool SslEnabled { get; set; }
    public bool AuthEnabled { get; set; }
}
