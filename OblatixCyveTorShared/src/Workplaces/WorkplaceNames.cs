namespace Oblatix.CyveTor.Shared.Workplaces;

/// <summary>
/// The workplaces an activity can be assigned to.
/// </summary>
public static class WorkplaceNames
{
    public const string Office = "Office";
    public const string Remote = "Remote";
}
