using System.Net;
using System.Net.Mail;
using Autofac;
using Autofac.Features.ResolveAnything;
using netDumbster.smtp;
using Oblatix.CyveTor.Server.Mailing;
using Oblatix.CyveTor.Server.Mailing.Smtp;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Xunit;

namespace CyveTor.Tests.Mailing;

/// <summary>
/// The administrator's "send test mail" (MailingSettingsController.SendTestMail): the test mail is
/// rendered from its view and sent by SMTP with the settings given, to a fake SMTP server on the
/// loopback address.
/// </summary>
public class TestMailTests
{
    private static IContainer Build()
    {
        var appSettings = new GlobalAppSettings();
        appSettings.AddReadOnlySource(new MemorySettingsSource(DynamicSettings.Empty.Update("web.serverUrl", "http://cyvetor.test:8080")));
        var builder = new ContainerBuilder();
        builder.RegisterInstance(appSettings);
        builder.RegisterMailRendering();
        builder.RegisterType<SmtpMailSender>().AsSelf().SingleInstance();
        builder.RegisterSource(new AnyConcreteTypeNotAlreadyRegisteredSource());
        return builder.Build();
    }

    private static EmailSettings SmtpSettings(int port) =>
        new(0, "127.0.0.1", port, new MailAddress("server@example.com", "CyveTor Server"), false, false, null, null, ["admin@example.com", "boss@example.com"]);

    [Fact]
    public async Task The_test_mail_goes_to_each_recipient_with_the_server_link()
    {
        using var smtp = Configuration.Configure().WithAddress(IPAddress.Loopback).WithRandomPort().Build();
        using var container = Build();

        await container.Resolve<Oblatix.CyveTor.Server.Mailing.TestMail.TestMail>().SendAsync(SmtpSettings(smtp.Configuration.Port), default);

        Assert.Equal(2, smtp.ReceivedEmailCount);
        var mail = smtp.ReceivedEmail.Single(m => m.ToAddresses.Single().Address == "boss@example.com");
        Assert.Equal("CyveTor Server test email", mail.Headers["Subject"]);
        Assert.Equal("server@example.com", mail.FromAddress.Address);
        var html = MimeKit.MimeMessage.Load(new MemoryStream(System.Text.Encoding.UTF8.GetBytes(mail.Data))).HtmlBody;
        Assert.Contains("http://cyvetor.test:8080", html);
        Assert.Contains("cid:logoWithName", html);
    }

    [Fact]
    public async Task A_test_mail_to_a_server_that_does_not_answer_fails_with_the_connection_error()
    {
        using var container = Build();
        var closedPort = Configuration.Configure().WithRandomPort().Port;

        var error = await Assert.ThrowsAsync<MailSendException>(() =>
            container.Resolve<Oblatix.CyveTor.Server.Mailing.TestMail.TestMail>().SendAsync(SmtpSettings(closedPort), default));

        Assert.Empty(error.SuccessfullySentTo);
        Assert.Contains("127.0.0.1", Assert.Single(error.InnerExceptions).Message);
    }
}
