/*
 * Names three authentication schemes as public static strings.
 */
namespace Oblatix.CyveTor.Server.Authentication
{
	public class ServerAuthenticationSchemes
	{
		public static string NTLM = "NTLM";
		public static string Cookies = "Cookies";
		public static string OAuth = "OAuth";
	}
}
