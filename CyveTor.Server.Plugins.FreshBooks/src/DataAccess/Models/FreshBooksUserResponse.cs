/*
 * Wraps the user DTO found under the response property of a user lookup reply.
 */
namespace CyveTor.Server.Plugins.FreshBooks.DataAccess.Models
{
    public record FreshBooksUserResponse(FreshBooksUserDto Response);
}
