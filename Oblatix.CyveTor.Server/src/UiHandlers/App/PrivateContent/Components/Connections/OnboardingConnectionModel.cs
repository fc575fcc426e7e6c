namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Connections;

/// <summary>
/// Onboarding connection model.
/// </summary>
/// <param name="Id">Provider ID.</param>
/// <param name="Title">Connection title.</param>
/// <param name="Description">Connection description.</param>
/// <param name="IsActionDisabled">True when action is disabled (because the user isn't allowed to do it).</param>
/// <param name="Action">Action that the user can take.</param>
/// <param name="IconName">Name of the icon.</param>
public record OnboardingConnectionModel(
    string Id,
    string Title,
    string Description,
    bool IsActionDisabled,
    ConnectionActionModel Action,
    string IconName);
