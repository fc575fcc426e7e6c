namespace CyveTor.Server.Plugins.FreshBooks.DataAccess.Models;

/// <summary>
/// Provides an internal representation of FreshBooks service.
/// </summary>
public record FreshBooksService(int Id, string Name, bool Billable, int BusinessId)
{
	/// <summary>
	/// Creates FreshBooksService from FreshBooksServiceDto.
	/// </summary>
	/// <param name="dto">DTO to convert.</param>
	/// <returns>A FreshBooksService object.</returns>
	public static FreshBooksService FromDto(FreshBooksServiceDto dto) => new(dto.Id, dto.Name, dto.Billable, dto.BusinessId);
}
