/*
 * Holds just a user's email and id, with no business memberships.
 */
namespace CyveTor.Server.Plugins.FreshBooks.DataAccess.Models;

public record FreshBooksUserDocument(string Email, int Id);
