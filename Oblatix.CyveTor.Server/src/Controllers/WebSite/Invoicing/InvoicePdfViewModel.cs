/*
 * Holds the invoice and formatting inputs for the PDF and recomputes every total on each access.
 * Each item amount is rounded to the currency's digits with decimal.Round, which rounds halves to
 * even. The discount is applied to the subtotal and, separately, to each item's tax.
 */
using System.Collections.Generic;
using System.Linq;
using Oblatix.CyveTor.Shared.Invoicing.Invoices;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Invoicing;

public class InvoicePdfViewModel
{
    public InvoicePdfViewModel(
        Invoice invoice,
        InvoiceLogo? logo,
        IReadOnlyDictionary<string, string> translations,
        string decimalSeparator,
        string dateFormat
    )
    {
        Invoice = invoice;
        Logo = logo;
        Translations = translations;
        DecimalSeparator = decimalSeparator;
        DateFormat = dateFormat;
    }

    public Invoice Invoice { get; }

    public InvoiceLogo? Logo { get; }

    public IReadOnlyDictionary<string, string> Translations { get; }

    public string DecimalSeparator { get; }
    
    public string DateFormat { get; }

    /// <summary>
    /// For example, 3 × 9.99 with 2 digits gives 29.97.
    /// </summary>
    public decimal Subtotal => Invoice.Items.Sum(x => decimal.Round(x.Quantity * x.Rate, Invoice.Currency.DecimalDigits));

    public decimal DiscountTotal => decimal.Round(Subtotal * (Invoice.Discount / 100m), Invoice.Currency.DecimalDigits);

    public decimal TotalBeforeTax => Subtotal - DiscountTotal;

    /// <summary>
    /// Each item-tax amount is round(round(quantity×rate)×taxRate/100), grouped by tax Id, with the
    /// title and rate from the first entry. Each amount is reduced by its own rounded discount,
    /// e.g. 29.97 at 20% gives 5.99, and a 10% discount leaves 5.99−0.60=5.39.
    /// </summary>
    public (string Title, decimal Amount, decimal Rate)[] Taxes =>
        Invoice
            .Items
            .Where(i => i.Taxes != null)
            .SelectMany(x => x
                .Taxes!
                .Select(y => new
                {
                    y.Id,
                    y.Name,
                    y.Rate,
                    Amount = decimal.Round(decimal.Round(x.Quantity * x.Rate, Invoice.Currency.DecimalDigits)
                                           * (y.Rate / 100), Invoice.Currency.DecimalDigits)
                }))
            .Select(t => new
            {
                t.Id,
                t.Name,
                t.Rate,
                t.Amount
            })
            .GroupBy(
                x => x.Id,
                (_, g) => (
                    Title: g.FirstOrDefault()!.Name,
                    Amount: g.Sum(y => y.Amount - decimal.Round(y.Amount * (Invoice.Discount / 100), Invoice.Currency.DecimalDigits)),
                    Rate: g.FirstOrDefault()!.Rate
                )
            )
            .ToArray();

    public decimal TotalSum =>
        TotalBeforeTax + Taxes.Sum(x => x.Amount);

    /// <summary>
    /// Subtracts the sum of the invoice's payments from TotalSum.
    /// </summary>
    public decimal AmountDue => TotalSum - Invoice.Payments.Sum(x => x.Amount);
}
