/*
 * Carries a user's email and id, which HarvestUser.FromDto copies across.
 */
namespace CyveTor.Server.Plugins.Harvest.DataAccess.Models;

public record HarvestUserDto(string Email, int Id);
