/*
 * Address and display name of one mail party in a web mail body.
 */
namespace Oblatix.CyveTor.Server.Mailing.Web.Model;

public class WebMailEmailAddress
{
    public string Email { get; set; }

    public string Name { get; set; }
    
}
