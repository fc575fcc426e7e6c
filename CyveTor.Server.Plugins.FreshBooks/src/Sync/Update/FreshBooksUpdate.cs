/*
 * Holds an entry's before and after states; which side is null selects create, update or delete.
 */
using CyveTor.Server.Plugins.FreshBooks.DataAccess.Models;

namespace CyveTor.Server.Plugins.FreshBooks.Sync.Update;

public record FreshBooksUpdate(FreshBooksTimeEntry? Before, FreshBooksTimeEntry? After);
