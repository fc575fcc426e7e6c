using System.Linq;

namespace CyveTor.Server.Plugins.FreshBooks.DataAccess.Models;

/// <summary>
/// Provides an internal representation of FreshBooks project.
/// </summary>
public record FreshBooksProject(int Id, string Title, int? ClientId, FreshBooksService[] Services, bool Completed, FreshBooksMember[] Members)
{
	/// <summary>
	/// Creates FreshBooksProject from FreshBooksProjectDto.
	/// </summary>
	/// <param name="dto">DTO to convert.</param>
	/// <returns>A FreshBooksProject object.</returns>
	public static FreshBooksProject FromDto(FreshBooksProjectDto dto)
	{
		// Deconstruction follows the DTO's positional order, so BusinessId is discarded here;
		// reordering DTO parameters silently shifts these values.
		var (projectId, title, clientId, services, completed, _, group) = dto;

		var servicesArray = services.Select(FreshBooksService.FromDto).ToArray();
		// Members is null when the project has no group; it is an empty array only when the group
		// lists no members.
		var membersArray = group?.Members.Select(FreshBooksMember.FromDto).ToArray();

		return new(projectId, title, clientId, servicesArray, completed, membersArray);
	}
}
