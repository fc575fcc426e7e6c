/*
 * JSON request body for the web mail service: sender, reply-to, recipient groups, subject, content
 * parts and attachments.
 */
namespace Oblatix.CyveTor.Server.Mailing.Web.Model;

public class WebMail
{
        
        public WebMailEmailAddress From { get; set; }

        public WebMailEmailAddress ReplyTo { get; set; }
        
        public WebMailRecipients[] Recipients { get; set; }

        public string Subject { get; set; }

        public WebMailContent[] Contents { get; set; }

        public WebMailAttachment[] Attachments { get; set; }

}
