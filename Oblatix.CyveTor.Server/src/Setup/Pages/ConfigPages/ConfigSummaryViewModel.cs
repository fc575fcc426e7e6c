/*
 * Holds one summary card's display texts, icon, navigation action, optional button text and
 * whether it is required.
 */
using System;
using Microsoft.AspNetCore.Components;

namespace Oblatix.CyveTor.Server.Setup.Pages.ConfigPages;

public record ConfigSummaryViewModel(
    string Title,
    string Value,
    string Description,
    string IconName,
    Action<NavigationManager> Action,
    string? ButtonText = null,
    bool IsRequired = false
);
