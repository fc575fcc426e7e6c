/*
 * Holds four link strings named first, next, previous and last.
 */
namespace CyveTor.Server.Plugins.Harvest.DataAccess.Models;

public record LinksDto(string First, string Next, string Previous, string Last);
