/*
 * Mutable transfer shapes for one invoice. InvoiceModel holds the sender, a nested client,
 * currency and sign placement, number, invoice and due dates, reference, discount, notes and
 * payments. Each InvoiceItemModel carries a name, quantity, rate, notes and its own taxes. All
 * properties are settable, and the code here sets no defaults.
 */
using Oblatix.CyveTor.Shared.Invoicing.Invoices;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Invoicing.Models;

public class InvoiceClientModel
{
    public int Id { get; set; }
    public string Name { get; set; }
    public string Address { get; set; }
}

public class InvoiceItemModel
{
    public string Name { get; set; }
    public decimal Quantity { get; set; }
    public decimal Rate { get; set; }
    public string Notes { get; set; }
    public InvoiceTax[] Taxes { get; set; }
}

public class InvoiceModel
{
    public int? Id { get; set; }
    public string From { get; set; }
    public InvoiceClientModel Client { get; set; }
    public Currency Currency { get; set; }
    public bool CurrencySignPositionRight { get; set; }
    public string InvoiceNumber { get; set; }
    public DateTime InvoiceDate { get; set; }
    public DateTime DueDate { get; set; }
    public InvoiceItemModel[] Items { get; set; }
    public string Reference { get; set; }
    public decimal Discount { get; set; }
    public string Notes { get; set; }
    public InvoicePayment[] Payments { get; set; }
}
