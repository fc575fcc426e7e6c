/*
 * Identifies a ticket, its type and an optional owner ID.
 */
namespace CyveTor.Server.Plugins.ConnectWisePSA.DataAccess;

public record ConnectWiseTagCombinationCustomData(int TicketId, TicketType TicketType, int? OwnerId = null);
