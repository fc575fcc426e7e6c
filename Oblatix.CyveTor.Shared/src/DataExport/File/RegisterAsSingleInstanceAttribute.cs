namespace Oblatix.CyveTor.Shared.DataExport.File;

/// <summary>
/// Marks a service meant to live as one instance. A marker only: the modules register each type
/// themselves.
/// </summary>
[AttributeUsage(AttributeTargets.Class, Inherited = false)]
public sealed class RegisterAsSingleInstanceAttribute : Attribute
{
}
