using System.Text.Json.Serialization;

namespace CyveTor.Server.Plugins.FreshBooks.DataAccess.Models;

/// <summary>
/// Provides a DTO of FreshBooks project.
/// </summary>
public record FreshBooksProjectDto(
	int Id,
	string Title,
	[property: JsonPropertyName("client_id")] int? ClientId,
	FreshBooksServiceDto[] Services,
	bool Completed,
	int BusinessId,
	FreshBooksGroupDto Group);
