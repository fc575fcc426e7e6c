namespace Oblatix.CyveTor.Shared.Databases;

/// <summary>
/// An open connection; disposing it gives it back to where it came from.
/// </summary>
public interface IDatabaseConnection : IDatabaseQueryable
{
}
