namespace Oblatix.CyveTor.Server.Setup.Pages;

/// <summary>
/// The text that the wizard's loading indicator shows while a long step runs.
/// </summary>
public record LoadingContextChanged(string? LoadingText);
