/*
 * Sends a Mail by posting JSON bodies to the configured mailing URL, one POST per recipient batch.
 * Failures are collected rather than thrown at once. With throwOnFirstError the loop stops at the
 * first failed batch; otherwise it tries every batch. Any failure ends in a single
 * MailSendException that carries all collected exceptions and the addresses of batches that did go
 * out, so callers can tell partial from total failure.
 */
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Mail;
using System.Text;
using Oblatix.CyveTor.Server.Mailing.Web.Model;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Http;
using Oblatix.CyveTor.Shared.Json;
using Newtonsoft.Json;

namespace Oblatix.CyveTor.Server.Mailing.Web;

public class WebMailSender : IMailSender
{
    readonly IGlobalAppSettingsSnapshot _appSettingsSnapshot;
    readonly IHttpClientFactory _httpClientFactory;

    public WebMailSender(IGlobalAppSettingsSnapshot appSettingsSnapshot, IHttpClientFactory httpClientFactory)
    {
        _appSettingsSnapshot = appSettingsSnapshot;
        _httpClientFactory = httpClientFactory;
    }

    public async Task SendAsync(Mail mail, bool throwOnFirstError, CancellationToken cancellationToken)
    {
        var url = _appSettingsSnapshot.MailingUrl();

        // This check runs before any batch is built, so a missing URL throws directly rather than
        // as a MailSendException.
        if (string.IsNullOrEmpty(url))
        {
            throw new InvalidOperationException("Mail url not set.");
        }

        var exceptions = new List<Exception>();
        var successfullySentTo = new List<MailAddress>();

        try
        {
            using var client = _httpClientFactory.CreateClient();

            foreach ((WebMail webMail, MailAddress[] mailAddresses) in mail.CreateWebMails())
            {
                try
                {
                    var content = JsonConvert.SerializeObject(webMail, JsonSettings.Default);

                    // An exception from the call or an unsuccessful response status counts as a failure.
                    using var response = await client.PostAsync(url, new StringContent(content, Encoding.UTF8, MediaTypes.ApplicationJson),
                        cancellationToken).ConfigureAwait(false);
                    response.EnsureSuccessStatusCode();

                    // Addresses are recorded only after a success status.
                    successfullySentTo.AddRange(mailAddresses);
                }
                catch (Exception ex)
                {
                    exceptions.Add(ex);
                    
                    if (throwOnFirstError)
                    {
                        break;
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // Catches failures outside a single post, such as client creation or building a batch,
            // which includes reading attachment files; these also end in MailSendException.
            exceptions.Add(ex);
        }

        if (exceptions.Any())
        {
            throw new MailSendException(exceptions, successfullySentTo);
        }
    }
}
