/*
 * Sends account mails that carry a set-password link: activation for new users, and password reset
 * for forgotten passwords or locked users. Each public method loads the translation, picks its
 * subject by key and calls one shared path. That path builds the link from the secret, renders the
 * model with the configured sender address and sends it to one recipient. Send errors are logged
 * and swallowed. When a user id is known, the result is recorded on that user: success clears the
 * stored mail error, and failure stores the subject.
 */
using System.Net.Mail;
using Oblatix.CyveTor.Server.Controllers.WebSite.Shared.Login;
using Oblatix.CyveTor.Server.Users;
using Oblatix.CyveTor.Shared.AppSettings;
using Microsoft.Extensions.Logging;
using System.Threading;
using Oblatix.CyveTor.Server.TranslationServices;

namespace Oblatix.CyveTor.Server.Mailing.UserAccountMail;

public class UserAccountMail
{
    private readonly GlobalAppSettings _globalAppSettings;
    private readonly TranslationCache _translationCache;
    private readonly MailUrlBuilder _mailUrlBuilder;
    private readonly IMailSender _mailSender;
    private readonly MailGenerator _mailGenerator;
    private readonly ILogger<UserAccountMail> _logger;
    private readonly IUserService _userService;

    public UserAccountMail(TranslationCache translationCache, MailUrlBuilder mailUrlBuilder,
        GlobalAppSettings globalAppSettings, IMailSender mailSender, MailGenerator mailGenerator,
        ILogger<UserAccountMail> logger, IUserService userService)
    {
        _globalAppSettings = globalAppSettings;
        _mailSender = mailSender;
        _mailGenerator = mailGenerator;
        _logger = logger;
        _userService = userService;
        _translationCache = translationCache;
        _mailUrlBuilder = mailUrlBuilder;
    }

    /// <summary>
    /// Uses the create-password template variant. Unlike the test mail, the subject is read by
    /// indexer with no fallback text.
    /// </summary>
    public async Task SendActivationMailAsync(int userId, string recipient, string lockSecret, CancellationToken cancellationToken)
    {
        var translation = await _translationCache.GetTranslationAsync(false, cancellationToken).ConfigureAwait(false);

        await SendPasswordSetMailAsync(userId, recipient, lockSecret, translation.Mapper["emailMessage.activationMailSubject"],
            SetPasswordType.CreatePassword, translation, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Passes no user id, so the result of this send is only logged and never recorded on any user.
    /// </summary>
    public async Task SendPasswordResetMailForForgottenPasswordAsync(string recipient, string passwordResetSecret, CancellationToken cancellationToken)
    {
        var translation = await _translationCache.GetTranslationAsync(false, cancellationToken).ConfigureAwait(false);

        await SendPasswordSetMailAsync(null, recipient, passwordResetSecret, translation.Mapper["emailMessage.passwordResetMailSubject"], 
            SetPasswordType.ResetPassword, translation, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Uses the same reset subject and template as the forgotten-password case, but passes the user
    /// id so the result is recorded on that user.
    /// </summary>
    public async Task SendPasswordResetMailForLockedUserAsync(int userId, string recipient, string lockSecret, CancellationToken cancellationToken)
    {
        var translation = await _translationCache.GetTranslationAsync(false, cancellationToken).ConfigureAwait(false);

        await SendPasswordSetMailAsync(userId, recipient, lockSecret, translation.Mapper["emailMessage.passwordResetMailSubject"], 
            SetPasswordType.ResetPassword, translation, cancellationToken).ConfigureAwait(false);
    }

    private async Task SendPasswordSetMailAsync(int? userId, string recipient, string secret, string subject, SetPasswordType passwordSetMailTemplateType,
        Translation translation, CancellationToken cancellationToken)
    {
        var setPasswordUrl = _mailUrlBuilder.GetSetPasswordUrl(secret);

        var viewModel = new UserAccountMailModel(subject, setPasswordUrl, passwordSetMailTemplateType, translation);

        // Reads the sender address from a fresh settings snapshot on every call.
        var fromMailAddress = _globalAppSettings.GetSnapshot().GetFromMailAddress();

        var mail = _mailGenerator.GenerateMailMessages(fromMailAddress, new[] { recipient }, viewModel);

        await SendActivationMailWithErrorHandlingAsync(userId, mail, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Never rethrows. A failed send is logged and, when there is a user id, recorded, so the
    /// caller's await completes either way.
    /// </summary>
    private async Task SendActivationMailWithErrorHandlingAsync(int? userId, Mail mail, CancellationToken cancellationToken)
    {
        try
        {
            await _mailSender.SendAsync(mail, true, cancellationToken).ConfigureAwait(false);
            
            if (userId != null)
            {
                // A null error clears an earlier failure once a mail to this user gets through.
                await _userService.SetMailErrorAsync(userId.Value, null, cancellationToken).ConfigureAwait(false);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error sending activation mail");

            if (userId != null)
            {
                // Stores the subject as the error marker; for a locked-user mail this is the
                // translated reset subject.
                await _userService.SetMailErrorAsync(userId.Value, mail.Subject, cancellationToken).ConfigureAwait(false);
            }
        }
    }
}
