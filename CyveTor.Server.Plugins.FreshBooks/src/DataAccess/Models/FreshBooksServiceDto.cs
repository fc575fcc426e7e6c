namespace CyveTor.Server.Plugins.FreshBooks.DataAccess.Models;

/// <summary>
/// Provides a DTO of FreshBooks service.
/// </summary>
public record FreshBooksServiceDto(int Id, string Name, bool Billable, int BusinessId);
