/*
 * Immutable record holding one onboarding connection's text, icon, action and disabled flag.
 */
namespace Oblatix.CyveTor.Server.Plugins.Connections;

public record OnboardingConnection(
    string Id,
    string Title,
    string Description,
    bool IsActionDisabled,
    ConnectionAction Action,
    string IconName
);
