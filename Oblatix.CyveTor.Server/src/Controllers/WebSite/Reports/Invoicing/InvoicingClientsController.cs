/*
 * Serves the invoicing client list and edits to it under ui-api/invoicingclients. Every action
 * first asserts the caller holds the ViewInvoices operation. The list endpoint joins clients with
 * invoices so that recently invoiced clients come first. The edit and delete actions pass
 * CancellationToken.None, so an aborted request does not cancel those database calls.
 */
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Shared.Invoicing;
using Oblatix.CyveTor.Shared.Invoicing.Invoices;
using Oblatix.CyveTor.Shared.Logging;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Invoicing;

[Route("ui-api/invoicingclients")]
[Authorize]
public class InvoicingClientsController : Controller
{
    private readonly InvoicingClientDatabase _invoicingClientDatabase;
    private readonly InvoiceDatabase _invoiceDatabase;
    private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;

    public InvoicingClientsController(InvoicingClientDatabase invoicingClientDatabase,
        InvoiceDatabase invoiceDatabase,
        IAuthorizationTokenAccessor authorizationTokenAccessor)
    {
        _invoicingClientDatabase = invoicingClientDatabase;
        _invoiceDatabase = invoiceDatabase;
        _authorizationTokenAccessor = authorizationTokenAccessor;
    }

    [HttpGet]
    public async Task<InvoicingClient> GetClient(int id, CancellationToken cancellationToken)
    {
        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.ViewInvoices);
        var client = await _invoicingClientDatabase.GetAsync(id, cancellationToken);
        return client;
    }

    [HttpGet]
    [Route("all")]
    public async Task<InvoicingClient[]> GetAllLastCreated(CancellationToken cancellationToken)
    {
        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.ViewInvoices);
        var invoices = await _invoiceDatabase.GetAllAsync(cancellationToken);
        var clients = await _invoicingClientDatabase.GetAllAsync(cancellationToken);
        try
        {
            // For each client id, this takes the latest UpdatedUtcTime among that client's
            // invoices.
            var lastUsedClientIds = invoices.GroupBy(x => x.Client.Id, x => x.UpdatedUtcTime)
                .Select(x => (x.Key, x.Max(y => y)));

            // This is a left join. A client with no invoices gets a default tuple whose date is
            // default, so its own UpdatedUtcTime is used instead. For example, client A last
            // invoiced on day 10 and client B, with no invoices but updated on day 12, sort as B
            // then A.
            var result = clients.SelectMany(c => lastUsedClientIds.Where(mapping => mapping.Key == c.Id).DefaultIfEmpty(),
                    (c, i) => new { Client = c, Date = i.Item2 != default ? i.Item2 : c.UpdatedUtcTime })
                .OrderByDescending(x => x.Date)
                .Select(x => x.Client)
                .ToArray();

            return result;
        }
        catch (Exception e)
        {
            // If the ordering throws, the error is logged and the clients are returned in the
            // order the database gave them.
            ApplicationLog.WriteError(e);
            return clients.ToArray();
        }
    }

    [HttpPost]
    [Route("edit")]
    public async Task<InvoiceClient> Edit(int? id, string name, string address, bool? active, CancellationToken cancellationToken)
    {
        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.ViewInvoices);
        InvoicingClient result;
        // A null or zero id creates a new client. Otherwise the stored client is loaded, updated
        // and saved. A missing active flag counts as true in both cases.
        if (id is null or 0)
        {
            result = await _invoicingClientDatabase.SaveAsync(InvoicingClient.CreateNew(name, address, active ?? true), CancellationToken.None);
        }
        else
        {
            var client = await _invoicingClientDatabase.GetAsync(id.Value, CancellationToken.None);

            client = client.Update(name, address, active ?? true);

            result = await _invoicingClientDatabase.SaveAsync(client, CancellationToken.None);
        }

        // Only the id, name and address are returned, not the active flag.
        return new InvoiceClient(result.Id, result.Name, result.Address);
    }

    [HttpPost]
    [Route("delete")]
    public async Task Delete(int id, CancellationToken cancellationToken)
    {
        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.ViewInvoices);
        await _invoicingClientDatabase.DeleteAsync(id, CancellationToken.None);
    }
}
