namespace Oblatix.CyveTor.Shared.Ui;

/// <summary>
/// Marks a request type that the web app may send by name to ui-api/requests/{name}, and says who
/// may send it.
/// </summary>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct, Inherited = false)]
public sealed class UiRequestAttribute : Attribute
{
    public UiRequestAttribute(UiRequestAccess access = UiRequestAccess.Default)
    {
        Access = access;
    }

    public UiRequestAccess Access { get; }
}
