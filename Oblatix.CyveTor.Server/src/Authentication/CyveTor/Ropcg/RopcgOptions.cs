/*
 * Holds the token endpoint path, which RopcgMiddleware compares with each request path.
 */
namespace Oblatix.CyveTor.Server.Authentication.CyveTor.Ropcg;

public class RopcgOptions
{
    public string? TokenPath { get; set; }
}
