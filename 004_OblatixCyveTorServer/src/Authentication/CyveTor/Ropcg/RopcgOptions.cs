/*
 * Holds the request path at which RopcgMiddleware answers token requests; it is matched
 * case-sensitively.
 */
namespace Oblatix.CyveTor.Server.Authentication.CyveTor.Ropcg
{
    public class RopcgOptions
    {
        public string TokenPath { get; set; }
    }
}
