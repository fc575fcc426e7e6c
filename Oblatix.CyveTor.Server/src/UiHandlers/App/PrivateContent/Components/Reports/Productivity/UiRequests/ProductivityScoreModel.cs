/*
 * Record holding an id, a name and a decimal productivity score.
 */
namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.Productivity.UiRequests;

public record ProductivityScoreModel(string Id, string Name, decimal Score);
