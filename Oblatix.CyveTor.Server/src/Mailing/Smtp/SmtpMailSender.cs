using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Mail;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Helpers;
using MailKit.Net.Smtp;
using MailKit.Security;
using SmtpClient = MailKit.Net.Smtp.SmtpClient;

namespace Oblatix.CyveTor.Server.Mailing.Smtp
{
    /// <summary>
    /// Sends emails using MailKit library.
    /// </summary>
    /// <param name="globalAppSettings">Global application settings snapshot.</param>
    public class SmtpMailSender(GlobalAppSettings globalAppSettings) : IMailSender
    {
        private readonly GlobalAppSettings _globalAppSettings = globalAppSettings;

        /// <summary>
        /// Sends mail to multiple recipients independently. If any sending fails, throws a
        /// <see cref="MailSendException"/> with the errors and the addresses the mail was sent to.
        /// </summary>
        /// <param name="mail">Mail.</param>
        /// <param name="throwOnFirstError">Set to true if you want the method to throw after failed delivery</param>
        /// <param name="emailSettings">Email settings.</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <returns>A <see cref="Task"/> representing asynchronous operation.</returns>
        public async Task SendAsync(Mail mail, bool throwOnFirstError, EmailSettings emailSettings, CancellationToken cancellationToken)
        {
            var exceptions = new List<Exception>();
            var successfullySentTo = new List<MailAddress>();
            var emailHostName = emailSettings.EmailHostName.MustNotBeNull();
            // Port 587 is used when no port is configured.
            var emailPort = emailSettings.EmailPort ?? 587;
            // SSL enabled lets MailKit choose the TLS mode from the port; otherwise no encryption
            // is attempted.
            var secureSocketOption = emailSettings.EmailSslEnabled ? SecureSocketOptions.Auto : SecureSocketOptions.None;

            try
            {
                using var client = new SmtpClient();
                await client.ConnectAsync(emailHostName, emailPort, secureSocketOption, cancellationToken).ConfigureAwait(false);
                try
                {
                    if (emailSettings.EmailAuthEnabled)
                    {
                        // The stored password is encrypted and is decrypted only at authentication
                        // time.
                        await client.AuthenticateAsync(emailSettings.EmailUsername, EncryptionHelper.Decrypt(emailSettings.EmailPassword), cancellationToken).ConfigureAwait(false);
                    }

                    foreach (var mailMessage in mail.CreateMailMessages())
                    {
                        try
                        {
                            await client.SendAsync(mailMessage, cancellationToken).ConfigureAwait(false);
                            // Only To mailboxes are recorded, so a Bcc batch adds nothing here.
                            successfullySentTo.AddRange(mailMessage.To.Mailboxes.Select(m => new MailAddress(m.Address)));
                        }
                        catch (Exception exception)
                        {
                            // If one of the emails couldn't be sent, catch the exception and continue sending to the rest of the recipients.
                            exceptions.Add(exception);
                            // Without throwOnFirstError the loop keeps sending to the remaining
                            // messages after a failure. With it, sending stops, but the error is
                            // still collected and thrown after disconnect rather than immediately.
                            if (throwOnFirstError)
                            {
                                break;
                            }
                        }
                        finally
                        {
                            // Disposing each message releases the attachment file streams opened
                            // by the mapper.
                            mailMessage.Dispose();
                        }
                    }
                }
                catch (Exception exception)
                {
                    // Authentication failures and errors from building messages land here, after
                    // which no further message is sent.
                    exceptions.Add(exception);
                }
                finally
                {
                    // An exception from disconnect or connect falls to the outer catch and is
                    // reported as a connection error, even if it happened after sending.
                    await client.DisconnectAsync(true, cancellationToken).ConfigureAwait(false);
                }
            }
            catch (Exception connectionException)
            {
                exceptions.Add(new InvalidOperationException(
                    $"Error establishing connection on host {emailHostName} and port {emailPort} " +
                    $"with secure socket option {secureSocketOption}",
                    connectionException));
            }

            if (exceptions.Any())
            {
                // A single exception is thrown holding every collected error plus the addresses
                // that did succeed, so callers can tell partial delivery from total failure.
                throw new MailSendException(exceptions, successfullySentTo);
            }
        }

        /// <summary>
        /// Sends mail to multiple recipients independently using the email settings from the current global settings snapshot.
        /// </summary>
        /// <param name="mail">Mail.</param>
        /// <param name="throwOnFirstError">Set to true if you want the method to throw after failed delivery</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <returns>A <see cref="Task"/> representing asynchronous operation.</returns>
        public async Task SendAsync(Mail mail, bool throwOnFirstError, CancellationToken cancellationToken)
        {
            // Settings are read per call, so changes to email settings take effect on the next
            // send.
            var snapshot = _globalAppSettings.GetSnapshot();
            var emailSettings = snapshot.GetEmailSettings();
            await SendAsync(mail, throwOnFirstError, emailSettings, cancellationToken).ConfigureAwait(false);
        }
    }
}
