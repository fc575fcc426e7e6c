/*
 * Holds one configuration summary's display texts, icon, optional navigation action, button label
 * and required flag.
 */
using Microsoft.AspNetCore.Components;

namespace Oblatix.CyveTor.Server.Setup.Pages.ConfigPages;

public record ConfigSummaryViewModel(
    string Title,
    string Value,
    string Description,
    string IconName,
    Action<NavigationManager>? Action,
    string? ButtonText,
    bool IsRequired);
