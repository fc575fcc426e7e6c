using Oblatix.CyveTor.Server.Mailing;

namespace CyveTor.Tests.Mailing;

/// <summary>
/// A mail sender that keeps the mails instead of sending them.
/// </summary>
public sealed class RecordingMailSender : IMailSender
{
    private readonly List<Mail> _sent = new();

    public IReadOnlyList<Mail> Sent
    {
        get { lock (_sent) return _sent.ToArray(); }
    }

    public Task SendAsync(Mail mail, bool throwOnFirstError = false, CancellationToken cancellationToken = default)
    {
        lock (_sent) _sent.Add(mail);
        return Task.CompletedTask;
    }
}
