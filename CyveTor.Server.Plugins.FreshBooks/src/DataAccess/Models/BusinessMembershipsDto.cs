/*
 * Wrapper record holding one nested BusinessDto under its Business property.
 */
namespace CyveTor.Server.Plugins.FreshBooks.DataAccess.Models;

public record BusinessMembershipsDto(BusinessDto Business);
