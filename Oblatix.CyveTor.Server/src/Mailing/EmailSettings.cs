/*
 * Holds the SMTP connection settings and the recipient list used to send mail.
 */
using System.Net.Mail;
using System.Text;

namespace Oblatix.CyveTor.Server.Mailing;

public record EmailSettings(int SmtpProviderId, string? EmailHostName, int? EmailPort, MailAddress? MailAddress,
		bool EmailSslEnabled, bool EmailAuthEnabled, string? EmailUsername, string? EmailPassword, string[] Recipients) {

	/// <summary>
	/// Replaces the record's generated member printing, so ToString shows the password as *** when
	/// set and as empty when null. Recipients goes through Append(object), which prints the array
	/// type name, not its entries.
	/// </summary>
	protected virtual bool PrintMembers(StringBuilder builder) {
		builder.Append("SmtpProviderId = ").Append(SmtpProviderId);
		builder.Append(", EmailHostName = ").Append(EmailHostName);
		builder.Append(", EmailPort = ").Append(EmailPort);
		builder.Append(", MailAddress = ").Append(MailAddress);
		builder.Append(", EmailSslEnabled = ").Append(EmailSslEnabled);
		builder.Append(", EmailAuthEnabled = ").Append(EmailAuthEnabled);
		builder.Append(", EmailUsername = ").Append(EmailUsername);
		builder.Append(", EmailPassword = ").Append(EmailPassword is null ? "" : "***");
		builder.Append(", Recipients = ").Append(Recipients);
		return true;
	}
}
