using Oblatix.CyveTor.Shared.AppSettings;

namespace Oblatix.CyveTor.Shared.Invoicing.Invoices;

/// <summary>
/// The invoicing settings: "invoicing.taxes", "invoicing.defaults", "invoicing.translations" and
/// "invoicing.logo".
/// </summary>
public static class InvoicingAppSettingsExtensions
{
    public static InvoiceTax[] GetInvoiceTaxes(this IGlobalAppSettingsSnapshot snapshot) =>
        snapshot.GetArray<InvoiceTax>("invoicing.taxes") ?? [];

    public static void SetInvoicingTaxes(this IGlobalAppSettingsUpdater updater, InvoiceTax[] taxes) =>
        updater.Update("invoicing.taxes", taxes);

    public static InvoicingDefaults? GetInvoicingSettings(this IGlobalAppSettingsSnapshot snapshot) =>
        snapshot.Get<InvoicingDefaults?>("invoicing.defaults");

    public static void SetInvoicingSettings(this IGlobalAppSettingsUpdater updater, InvoicingDefaults? defaults)
    {
        if (defaults == null)
            updater.Delete("invoicing.defaults");
        else
            updater.Update("invoicing.defaults", defaults);
    }

    public static InvoiceTranslations? GetInvoiceTranslations(this IGlobalAppSettingsSnapshot snapshot) =>
        snapshot.Get<InvoiceTranslations?>("invoicing.translations");

    public static void SetInvoiceTranslations(this IGlobalAppSettingsUpdater updater, InvoiceTranslations? translations)
    {
        if (translations == null)
            updater.Delete("invoicing.translations");
        else
            updater.Update("invoicing.translations", translations);
    }

    public static InvoiceLogo? GetInvoicingLogo(this IGlobalAppSettingsSnapshot snapshot) =>
        snapshot.Get<InvoiceLogo?>("invoicing.logo");

    public static void SetInvoicingLogo(this IGlobalAppSettingsUpdater updater, InvoiceLogo? logo)
    {
        if (logo == null)
            updater.Delete("invoicing.logo");
        else
            updater.Update("invoicing.logo", logo);
    }
}
