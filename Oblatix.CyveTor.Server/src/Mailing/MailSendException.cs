/*
 * Carries several send failures as an AggregateException, together with the list of addresses it
 * was given as successfully sent to.
 */
using System.Net.Mail;

namespace Oblatix.CyveTor.Server.Mailing;

[Serializable]
public class MailSendException : AggregateException
{
    public IReadOnlyList<MailAddress> SuccessfullySentTo { get; }

    public MailSendException(IEnumerable<Exception> innerExceptions, IReadOnlyList<MailAddress> successfullySentTo) : base(innerExceptions)
    {
        SuccessfullySentTo = successfullySentTo;
    }
}
