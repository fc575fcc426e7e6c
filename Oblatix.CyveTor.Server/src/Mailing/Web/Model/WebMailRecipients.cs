/*
 * One recipient group, with To, Cc and Bcc address lists.
 */
namespace Oblatix.CyveTor.Server.Mailing.Web.Model;

public class WebMailRecipients
{
        public WebMailEmailAddress[] To { get; set; }

        public WebMailEmailAddress[] Cc { get; set; }

        public WebMailEmailAddress[] Bcc { get; set; }
}
