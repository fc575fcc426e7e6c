/*
 * Pairs a FreshBooks project with a service so both travel together as one value.
 */
namespace CyveTor.Server.Plugins.FreshBooks.DataAccess.Models
{
    public record ProjectAndService(
        FreshBooksProject Project, 
        FreshBooksService Service);
}
