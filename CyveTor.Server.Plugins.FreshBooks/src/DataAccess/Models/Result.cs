/*
 * Response shapes for project and client lookups; project replies carry page metadata in which
 * page and pages may be absent.
 */
namespace CyveTor.Server.Plugins.FreshBooks.DataAccess.Models
{
    public record GetProjectResponseDto(
        ResponseMetaData Meta,
        FreshBooksProjectDto[] Projects);

    public record ResponseMetaData(int? Page, int? Pages);

    public record GetClientsResponseDto(GetClientsResponseObject Response);
    public record GetClientsResponseObject(FreshBooksClientResultDto Result);
}
