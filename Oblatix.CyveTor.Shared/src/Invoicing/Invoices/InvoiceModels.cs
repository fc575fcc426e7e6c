namespace Oblatix.CyveTor.Shared.Invoicing.Invoices;

/// <summary>
/// A currency an invoice can be in: ISO code, sign and the number of decimal digits amounts are
/// rounded to.
/// </summary>
public record Currency(string Code, string Symbol, int DecimalDigits)
{
    public static readonly Currency[] All =
    [
        new("EUR", "€", 2), new("USD", "$", 2), new("GBP", "£", 2), new("CHF", "CHF", 2), new("JPY", "¥", 0),
        new("CAD", "$", 2), new("AUD", "$", 2), new("NZD", "$", 2), new("SEK", "kr", 2), new("NOK", "kr", 2),
        new("DKK", "kr", 2), new("PLN", "zł", 2), new("CZK", "Kč", 2), new("HUF", "Ft", 2), new("RON", "lei", 2),
        new("BGN", "лв", 2), new("CNY", "¥", 2), new("INR", "₹", 2), new("BRL", "R$", 2), new("ZAR", "R", 2),
        new("MXN", "$", 2), new("SGD", "$", 2), new("HKD", "$", 2), new("KRW", "₩", 0), new("TRY", "₺", 2),
        new("ILS", "₪", 2), new("AED", "د.إ", 2), new("RUB", "₽", 2), new("UAH", "₴", 2),
    ];

    public CurrencyDto CreateDto() => new(Code, Symbol, DecimalDigits);
}

public record CurrencyDto(string Code, string Symbol, int DecimalDigits)
{
    public Currency CreateCurrency() => new(Code, Symbol, DecimalDigits);
}

/// <summary>A tax with its rate in percent; Id is null until the tax is saved.</summary>
public record InvoiceTax(string? Id, string Name, decimal Rate);

public record InvoiceItem(string Name, decimal Quantity, decimal Rate, string? Notes, InvoiceTax[]? Taxes);

public record InvoicePayment(DateTime Date, decimal Amount, string? Notes);

/// <summary>The client an invoice is for, as it was when the invoice was written.</summary>
public record InvoiceClient(int Id, string Name, string? Address);

/// <summary>The logo printed on invoices.</summary>
public record InvoiceLogo(string Filename, byte[] FileContents);

/// <summary>
/// Default values of new invoices: hourly rate, currency and on which side the currency sign goes.
/// </summary>
public record InvoicingDefaults(decimal? DefaultRate, bool CurrencySignPositionRight, Currency? Currency)
{
    public InvoicingDefaultsDto CreateDto() => new()
    {
        DefaultRate = DefaultRate,
        CurrencySignPositionRight = CurrencySignPositionRight,
        Currency = Currency?.CreateDto(),
    };
}

public class InvoicingDefaultsDto
{
    public decimal? DefaultRate { get; set; }
    public bool CurrencySignPositionRight { get; set; }
    public CurrencyDto? Currency { get; set; }
}

/// <summary>
/// The wording of the invoice's labels set by the administrator; each property replaces the
/// translation of the same (camel-cased) key.
/// </summary>
public class InvoiceTranslations
{
    public string Invoice { get; set; } = "Invoice";
    public string InvoiceNumber { get; set; } = "Invoice number";
    public string InvoiceDate { get; set; } = "Invoice date";
    public string DueDate { get; set; } = "Due date";
    public string BillTo { get; set; } = "Bill to";
    public string Reference { get; set; } = "Reference";
    public string Item { get; set; } = "Item";
    public string Quantity { get; set; } = "Quantity";
    public string Rate { get; set; } = "Rate";
    public string Amount { get; set; } = "Amount";
    public string Subtotal { get; set; } = "Subtotal";
    public string Discount { get; set; } = "Discount";
    public string Total { get; set; } = "Total";
    public string Paid { get; set; } = "Paid";
    public string AmountDue { get; set; } = "Amount due";
    public string Notes { get; set; } = "Notes";
}
