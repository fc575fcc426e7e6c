/*
 * A message to send. The constructor copies the given attachments into a new list, so later
 * additions do not touch the caller's list.
 */
using System.Net.Mail;

namespace Oblatix.CyveTor.Server.Mailing;

public class Mail {	
	public MailAddress? From { get; set; }
	public MailAddress? ReplyTo { get; set; }
	public List<MailAddress> To { get; }
	public string? Subject { get; set; }
	public string? HtmlContent { get; set; }
	public List<Attachment> Attachments { get; }

	public Mail(IReadOnlyList<Attachment> attachments) {
		To = [];
		Attachments = [..attachments];
	}
}
