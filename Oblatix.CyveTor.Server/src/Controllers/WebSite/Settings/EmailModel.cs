/*
 * Builds the email settings page model from a snapshot of the global app settings, copying the
 * sender, SMTP provider, host, port, SSL flag and username. Mailing counts as enabled when a host
 * name is stored, and authentication counts as enabled when both a username and a password are
 * stored.
 */
using Oblatix.CyveTor.Server.Mailing;
using Oblatix.CyveTor.Shared.AppSettings;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Settings
{
    public class EmailModel
    {
        public bool MailingEnabled { get; set; }
        public string FromMail { get; set; }
        public string FromMailAddress { get; set; }
        public int PredefinedSmtpProviderId { get; set; }
        public int? Port { get; set; }
        public string HostName { get; set; }
        public bool SslEnabled { get; set; }
        public bool AuthEnabled { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }

        public EmailModel(IGlobalAppSettingsSnapshot settingsSnapshot)
        {
            var settings = settingsSnapshot.GetEmailSettings();
            FromMail = settings.MailAddress.DisplayName;
            FromMailAddress = settings.MailAddress.Address;
            PredefinedSmtpProviderId = settings.SmtpProviderId;
            Port = settings.EmailPort;
            HostName = settings.EmailHostName;
            MailingEnabled = HostName != null;
            SslEnabled = settings.EmailSslEnabled;
            Username = settings.EmailUsername;
            AuthEnabled = Username != null && settings.EmailPassword != null;
            // The stored password is not copied into the model; the model always carries this
            // fixed placeholder instead.
            Password = "xxxxxxxxx";
        }
    }
}
