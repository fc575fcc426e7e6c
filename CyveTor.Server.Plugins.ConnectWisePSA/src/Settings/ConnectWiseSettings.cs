/*
 * User-adjustable options for the ConnectWise integration: starting tags, whether completed
 * projects are shown and how far back, an assigned-only filter, and ticket syncing.
 * ConnectionProvider reads SyncToConnectWise to choose which actions to offer.
 */
using System.ComponentModel.DataAnnotations;

namespace CyveTor.Server.Plugins.ConnectWisePSA.Settings;

public record ConnectWiseSettings(
    string[] StartingTags,
    [property: Required]
    [property: Display(Name = "Show projects with Status \"Complete\", \"Closed\" or \"Recently Resolved\"")]
    bool ShowCompletedProjects,
    [property: RequiredIf(nameof(ConnectWiseSettings.ShowCompletedProjects), true, ErrorMessage = "Only shown when status is complete.")]
    [property: Display(Name = """Results resolved within the last X days.""")]
    int? ResolvedWithinDays,
    [property: Required]
    [property: Display(Name = "Only show assigned projects.")]
    bool AssignedOnly,
    [property: Required]
    [property: Display(Name = "Enable ticket syncing to ConnectWise")]
    bool SyncToConnectWise);
