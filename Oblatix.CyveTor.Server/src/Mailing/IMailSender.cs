namespace Oblatix.CyveTor.Server.Mailing;

/// <summary>
/// Sends mails: through the SMTP server of the "email.*" settings, or through the web mailing
/// service when "mailing.url" is set (see MailingConfigurationExtensions). With throwOnFirstError
/// the sending stops at the first recipient that fails; the failures are thrown together as a
/// MailSendException after the mail went to all the others.
/// </summary>
public interface IMailSender
{
    Task SendAsync(Mail mail, bool throwOnFirstError = false, CancellationToken cancellationToken = default);
}
