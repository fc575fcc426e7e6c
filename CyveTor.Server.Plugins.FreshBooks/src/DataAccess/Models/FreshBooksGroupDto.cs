/*
 * Group DTO that carries its members as an array of member DTOs.
 */
namespace CyveTor.Server.Plugins.FreshBooks.DataAccess.Models;

public record FreshBooksGroupDto(FreshBooksMemberDto[] Members);
