/*
 * Builds the user model from its DTO, turning each membership into its business through
 * Business.FromDto and keeping their order.
 */
using System.Linq;

namespace CyveTor.Server.Plugins.FreshBooks.DataAccess.Models;

public record FreshBooksUser(string Email, int Id, Business[] Businesses)
{
    public static FreshBooksUser FromDto(FreshBooksUserDto dto)
    {
        return new FreshBooksUser(
            dto.Email,
            dto.Id,
            dto.Memberships.Select(x => Business.FromDto(x.Business)).ToArray());
    }
}
