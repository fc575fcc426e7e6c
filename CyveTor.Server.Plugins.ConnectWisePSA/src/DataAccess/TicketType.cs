/*
 * Numbers the three kinds of ConnectWise work item: service ticket, project ticket, charge code.
 */
namespace CyveTor.Server.Plugins.ConnectWisePSA.DataAccess;

public enum TicketType
{
    ServiceTicket = 0,
    ProjectTicket = 1,
    ChargeCode = 2
}
