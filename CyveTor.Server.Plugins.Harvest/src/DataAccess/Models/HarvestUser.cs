/*
 * Builds a HarvestUser from a HarvestUserDto by copying its email and id.
 */
using System.ComponentModel.DataAnnotations;

namespace CyveTor.Server.Plugins.Harvest.DataAccess.Models;

public record HarvestUser(string Email, int Id)
{
    public static HarvestUser FromDto(HarvestUserDto dto)
    {
        return new HarvestUser(dto.Email, dto.Id);
    }
}
