namespace Oblatix.CyveTor.Shared.Invoicing.Invoices;

/// <summary>
/// An invoice. Amounts are in the invoice's currency; Discount is a percentage of the subtotal.
/// </summary>
public record Invoice
{
    public int Id { get; init; }
    public string? Timestamp { get; init; }
    public DateTime UpdatedUtcTime { get; init; }
    public InvoiceClient? Client { get; init; }
    /// <summary>
    /// A copy of the first currency: the document reader fills the default in place.
    /// </summary>
    public Currency Currency { get; init; } = Currency.All[0] with { };
    public bool CurrencySignPositionRight { get; init; }
    public string? From { get; init; }
    public string InvoiceNumber { get; init; } = string.Empty;
    public DateTime InvoiceDate { get; init; }
    public DateTime DueDate { get; init; }
    public InvoiceItem[] Items { get; init; } = [];
    public string? Reference { get; init; }
    public decimal Discount { get; init; }
    public string? Notes { get; init; }
    public InvoicePayment[] Payments { get; init; } = [];

    public static Invoice CreateNew(InvoiceClient? client, Currency? currency, bool currencySignPositionRight, string? from, string invoiceNumber,
        DateTime invoiceDate, DateTime dueDate, InvoiceItem[]? items, string? reference, decimal discount, string? notes, InvoicePayment[]? payments) =>
        new Invoice().Update(client, currency, currencySignPositionRight, from, invoiceNumber, invoiceDate, dueDate, items, reference, discount, notes,
            payments);

    public Invoice Update(InvoiceClient? client, Currency? currency, bool currencySignPositionRight, string? from, string invoiceNumber,
        DateTime invoiceDate, DateTime dueDate, InvoiceItem[]? items, string? reference, decimal discount, string? notes, InvoicePayment[]? payments) =>
        this with
        {
            Client = client,
            Currency = currency ?? Currency.All[0],
            CurrencySignPositionRight = currencySignPositionRight,
            From = from,
            InvoiceNumber = invoiceNumber ?? string.Empty,
            InvoiceDate = invoiceDate,
            DueDate = dueDate,
            Items = items ?? [],
            Reference = reference,
            Discount = discount,
            Notes = notes,
            Payments = payments ?? [],
        };
}

/// <summary>
/// A client invoices can be written to; inactive clients are kept for old invoices.
/// </summary>
public record InvoicingClient
{
    public int Id { get; init; }
    public string? Timestamp { get; init; }
    public DateTime UpdatedUtcTime { get; init; }
    public string Name { get; init; } = string.Empty;
    public string? Address { get; init; }
    public bool Active { get; init; } = true;

    public static InvoicingClient CreateNew(string name, string? address, bool active) => new() { Name = name ?? string.Empty, Address = address, Active = active };

    public InvoicingClient Update(string name, string? address, bool active) => this with { Name = name ?? string.Empty, Address = address, Active = active };
}
