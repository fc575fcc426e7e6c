/*
 * Builds and sends a test mail using settings supplied by the caller rather than stored ones.
 * SendAsync loads the cached translation and builds a TestMailModel, taking its subject from the
 * translation or from a fixed English fallback. The mail generator renders that model, and the
 * SMTP sender sends the result with the same settings.
 */
using System.Net.Mail;
using Oblatix.CyveTor.Server.Mailing.Smtp;
using Oblatix.CyveTor.Server.TranslationServices;

namespace Oblatix.CyveTor.Server.Mailing.TestMail;

public class TestMail
{
    private readonly TranslationCache _translationCache;
    private readonly MailUrlBuilder _mailUrlBuilder;
    private readonly SmtpMailSender _mailSender;
    private readonly MailGenerator _mailGenerator;

    public TestMail(TranslationCache translationCache, MailUrlBuilder mailUrlBuilder, SmtpMailSender mailSender, MailGenerator mailGenerator)
    {
        _mailSender = mailSender;
        _mailGenerator = mailGenerator;
        _translationCache = translationCache;
        _mailUrlBuilder = mailUrlBuilder;
    }

    public async Task SendAsync(EmailSettings settings, CancellationToken cancellationToken = default)
    {
        var translation = await _translationCache.GetTranslationAsync(false, cancellationToken).ConfigureAwait(false);

        // GetValueOrDefault yields null for a missing key, and the ?? fallback then supplies a
        // fixed subject.
        var viewModel = new TestMailModel(translation.Mapper.GetValueOrDefault("emailMessage.testEmailSubject") ?? "CyveTor Server test email",
            _mailUrlBuilder.GetServerUrlAsync(), translation);

        var mail = _mailGenerator.GenerateMailMessages(settings.MailAddress, settings.Recipients, viewModel);

        await _mailSender.SendAsync(mail, true, settings, cancellationToken).ConfigureAwait(false);
    }
}
