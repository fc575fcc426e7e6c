/*
 * One body part of a web mail: MIME type and text.
 */
namespace Oblatix.CyveTor.Server.Mailing.Web.Model;

public class WebMailContent
{
        public string Type { get; set; }

        public string Value { get; set; }
}
