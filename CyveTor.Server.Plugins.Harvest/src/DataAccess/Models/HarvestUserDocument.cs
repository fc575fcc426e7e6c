/*
 * Holds a user's email and integer id as a positional record.
 */
namespace CyveTor.Server.Plugins.Harvest.DataAccess.Models;

public record HarvestUserDocument(string Email, int Id);
