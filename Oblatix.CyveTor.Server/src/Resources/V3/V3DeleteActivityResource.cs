/*
 * Data holder with a single string, `ExpectedLastChangeId`, received when deleting an activity.
 */
namespace Oblatix.CyveTor.Server.Resources.V3;

public record V3DeleteActivityResource(string ExpectedLastChangeId);
