/*
 * Carries a language's short and long name, both optional and init-only.
 */
namespace Oblatix.CyveTor.Server.Controllers.WebSite.Admin.Settings.General.Models;

public class LanguageModel
{
    public string? ShortName { get; init; }
    
    public string? LongName { get; init; }
}
