/*
 * One page of clients with its page number; Pages is nullable and may be null.
 */
namespace CyveTor.Server.Plugins.FreshBooks.DataAccess.Models;

public record FreshBooksClientResultDto(FreshBooksClientDto[] Clients, int Page, int? Pages);
