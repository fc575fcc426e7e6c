/*
 * Serves the invoicing screen's HTTP API under ui-api/invoices: reading, creating, updating,
 * cloning and deleting invoices, rendering them to PDF, and editing the shared invoicing taxes,
 * defaults, translations and logo. Every action asserts the ViewInvoices operation on the caller's
 * token before doing any work, except GetLastInvoice, which checks softly and returns null
 * instead. Invoice records go through InvoiceDatabase. Taxes, defaults, translations and the logo
 * live in GlobalAppSettings: they are read from a snapshot and written through an updater that is
 * chosen by whether multitenancy is enabled and must be committed. PDF actions combine an invoice
 * with that snapshot and a translation mapper from TranslationCache, and the cache is invalidated
 * after translations change.
 */
using Oblatix.CyveTor.Server.Controllers.WebSite.Invoicing;
using Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Invoicing.Models;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Server.TranslationServices;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Http;
using Oblatix.CyveTor.Shared.Invoicing.Invoices;
using Oblatix.CyveTor.Shared.Multitenancy;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Invoicing;

/// <summary>
/// Class-level [Authorize] requires an authenticated user for every action; the per-operation
/// permission is then checked inside each action through the token accessor.
/// </summary>
[Route("ui-api/invoices")]
[Authorize]
public class InvoicesController : Controller
{
    private readonly InvoiceDatabase _invoiceDatabase;
    private readonly GlobalAppSettings _globalAppSettings;
    private readonly TranslationCache _translationCache;
    private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;
    private readonly IMultitenancySettings _multitenancySettings;

    public InvoicesController(
        InvoiceDatabase invoiceDatabase,
        IAuthorizationTokenAccessor authorizationTokenAccessor,
        GlobalAppSettings globalAppSettings,
        TranslationCache translationCache,
        IMultitenancySettings multitenancySettings)
    {
        _invoiceDatabase = invoiceDatabase;
        _globalAppSettings = globalAppSettings;
        _translationCache = translationCache;
        _multitenancySettings = multitenancySettings;
        _authorizationTokenAccessor = authorizationTokenAccessor;
    }

    [HttpGet]
    public async Task<Invoice?> GetInvoice(int? id, CancellationToken cancellationToken)
    {
        // The permission check runs before the null test, so even a request without an id requires
        // ViewInvoices.
        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.ViewInvoices);

        // A missing id yields null rather than an error; ASP.NET Core's default output formatters
        // send a null result as 204 No Content.
        if (id == null) return null;

        return await _invoiceDatabase.GetAsync(id.Value, cancellationToken);
    }

    [HttpGet("all")]
    public async Task<Invoice[]> GetAll(CancellationToken cancellationToken)
    {
        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.ViewInvoices);

        var invoices = await _invoiceDatabase.GetAllAsync(cancellationToken);
        // Sorted newest first by InvoiceDate; OrderByDescending is stable, so invoices with equal
        // dates keep the order the database returned.
        return invoices.OrderByDescending(x => x.InvoiceDate).ToArray();
    }

    [HttpGet("getLastInvoice")]
    public async Task<Invoice?> GetLastInvoice(CancellationToken cancellationToken)
    {
        // Unlike the other actions, a caller without ViewInvoices gets a null result here instead
        // of a failed assertion.
        if (!_authorizationTokenAccessor.Token.IsAuthorized(Operation.ViewInvoices)) return null;

        var invoices = await _invoiceDatabase.GetAllAsync(cancellationToken);

        // The last invoice is the one with the highest Id, not the latest InvoiceDate. With ids 3,
        // 7 and 5 it returns 7 whatever their dates, and it returns null when the database holds
        // no invoices.
        return invoices.MaxBy(x => x.Id);
    }

    [HttpGet("getCurrencies")]
    public Currency[] GetCurrencies()
    {
        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.ViewInvoices);

        return Currency.All;
    }

    [HttpGet("getTaxes")]
    public InvoiceTax[] GetTaxes()
    {
        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.ViewInvoices);

        // Every settings read in this controller goes through GetSnapshot with the same null
        // argument.
        var snapshot = _globalAppSettings.GetSnapshot(null);
        var settings = snapshot.GetInvoiceTaxes();

        return settings;
    }

    [HttpPost("saveTaxes")]
    public async Task SaveTaxes([FromBody] InvoiceTax[] taxes, CancellationToken cancellationToken)
    {
        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.ViewInvoices);

        // Writes go through an updater. With multitenancy enabled the updater comes from
        // GetUpdaterAsync, otherwise from the global-scope variant, and the using disposes it
        // after CommitAsync. The same pattern repeats in every action below that writes settings.
        using var updater = _multitenancySettings.Enabled
                                ? await _globalAppSettings.GetUpdaterAsync(CancellationToken.None)
                                : await _globalAppSettings.GetUpdaterForGlobalScopeAsync(CancellationToken.None);
        // Taxes without an Id are new and get a fresh GUID string as their id, while taxes that
        // already have one pass through unchanged. For example, (null, VAT, 20) and (t1, GST, 5)
        // become (new guid, VAT, 20) and (t1, GST, 5).
        var updatedTaxes = taxes.Select(t => t.Id == null
                                                 ? new InvoiceTax(Guid.NewGuid().ToString(), t.Name, t.Rate)
                                                 : t).ToArray();
        // The whole submitted array is handed to the updater, and nothing is stored until
        // CommitAsync runs.
        updater.SetInvoicingTaxes(updatedTaxes);
        await updater.CommitAsync(CancellationToken.None);
    }

    [HttpGet("getSettings")]
    public InvoicingDefaultsDto? GetSettings()
    {
        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.ViewInvoices);

        var snapshot = _globalAppSettings.GetSnapshot(null);
        var settings = snapshot.GetInvoicingSettings();

        // Returns null when the snapshot holds no invoicing settings; otherwise the settings are
        // converted to the DTO the UI edits.
        return settings?.CreateDto();
    }

    [HttpPost("saveSettings")]
    public async Task SaveSettings([FromBody] InvoicingDefaultsDto? settings)
    {
        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.ViewInvoices);

        using var updater = _multitenancySettings.Enabled
                                ? await _globalAppSettings.GetUpdaterAsync(CancellationToken.None)
                                : await _globalAppSettings.GetUpdaterForGlobalScopeAsync(CancellationToken.None);
        // A null body sets the invoicing settings to null. Otherwise the DTO is mapped back to
        // InvoicingDefaults, and the currency is converted only when the DTO carries one.
        var config = settings == null ? null : new InvoicingDefaults(
                         settings.DefaultRate,
                         settings.CurrencySignPositionRight,
                         settings.Currency?.CreateCurrency());
        updater.SetInvoicingSettings(config);
        await updater.CommitAsync(CancellationToken.None);
    }

    [HttpGet("translationsFileWithoutInvoiceTranslations")]
    public async Task<object> GetTranslationsFile(CancellationToken cancellationToken)
    {
        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.ViewInvoices);

        // Passes false to GetTranslationAsync, whereas both PDF actions pass true; the cached
        // result's ForHttp content is returned as is.
        var translation = await _translationCache.GetTranslationAsync(false, cancellationToken).ConfigureAwait(false);
        return translation.ForHttp.Content;
    }

    [HttpPost("saveInvoiceTranslations")]
    public async Task SaveTranslations([FromBody] InvoiceTranslations translations)
    {
        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.ViewInvoices);

        using var updater = _multitenancySettings.Enabled
                                ? await _globalAppSettings.GetUpdaterAsync(CancellationToken.None)
                                : await _globalAppSettings.GetUpdaterForGlobalScopeAsync(CancellationToken.None);
        updater.SetInvoiceTranslations(translations);
        await updater.CommitAsync(CancellationToken.None);
        // The cache is invalidated only after CommitAsync, so its next rebuild reads the committed
        // translations. Without this call, PDFs and the translations file would keep serving the
        // cached texts.
        _translationCache.Invalidate();
    }

    [HttpPost("clone")]
    public async Task<IActionResult> Clone(int id, string name, CancellationToken cancellationToken)
    {
        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.ViewInvoices);

        var invoiceToClone = await _invoiceDatabase.GetAsync(id, CancellationToken.None);
        // A missing source invoice or a blank name answers 400 Bad Request before anything is
        // written.
        if (invoiceToClone is null || string.IsNullOrWhiteSpace(name))
        {
            return BadRequest();
        }

        // The copy is built through CreateNew, with name placed in the invoice-number position.
        // The client and each item are copied into new objects, while currency, dates, reference,
        // discount, notes and payments are passed as they are.
        var invoice = await _invoiceDatabase.SaveAsync(Invoice.CreateNew(
            invoiceToClone.Client == null ? null : new InvoiceClient(invoiceToClone.Client.Id, invoiceToClone.Client.Name, invoiceToClone.Client.Address),
            invoiceToClone.Currency,
            invoiceToClone.CurrencySignPositionRight,
            invoiceToClone.From,
            name,
            invoiceToClone.InvoiceDate,
            invoiceToClone.DueDate,
            invoiceToClone.Items?.Select(x => new InvoiceItem(x.Name, x.Quantity, x.Rate, x.Notes, x.Taxes)).ToArray(),
            invoiceToClone.Reference,
            invoiceToClone.Discount,
            invoiceToClone.Notes,
            invoiceToClone.Payments), cancellationToken);

        await _invoiceDatabase.SaveAsync(invoice, CancellationToken.None);
        return Ok();
    }

    [HttpPost("save")]
    public async Task<int?> Save([FromBody] InvoiceModel viewModel, CancellationToken cancellationToken)
    {
        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.ViewInvoices);

        // A null Id means a new invoice: it is created and saved, and the Id of the saved record
        // is returned to the caller.
        if (viewModel.Id == null)
        {
            var newModel = await _invoiceDatabase.SaveAsync(Invoice.CreateNew(
                viewModel.Client == null ? null : new InvoiceClient(viewModel.Client.Id, viewModel.Client.Name, viewModel.Client.Address),
                viewModel.Currency,
                viewModel.CurrencySignPositionRight,
                viewModel.From,
                viewModel.InvoiceNumber,
                viewModel.InvoiceDate,
                viewModel.DueDate,
                viewModel.Items?.Select(x => new InvoiceItem(x.Name, x.Quantity, x.Rate, x.Notes, x.Taxes)).ToArray(),
                viewModel.Reference,
                viewModel.Discount,
                viewModel.Notes,
                viewModel.Payments), CancellationToken.None);
            return newModel.Id;
        }

        // For an existing Id the stored invoice is loaded, Update receives every field of the
        // model, and the result is saved. Fields left null in the model are passed on as null.
        var invoice = await _invoiceDatabase.GetAsync(viewModel.Id.Value, CancellationToken.None);
        var updated = invoice.Update(
            viewModel.Client == null ? null : new InvoiceClient(viewModel.Client.Id, viewModel.Client.Name, viewModel.Client.Address),
            viewModel.Currency,
            viewModel.CurrencySignPositionRight,
            viewModel.From,
            viewModel.InvoiceNumber,
            viewModel.InvoiceDate,
            viewModel.DueDate,
            viewModel.Items?.Select(x => new InvoiceItem(x.Name, x.Quantity, x.Rate, x.Notes, x.Taxes)).ToArray(),
            viewModel.Reference,
            viewModel.Discount,
            viewModel.Notes,
            viewModel.Payments);
        var stored = await _invoiceDatabase.SaveAsync(updated, CancellationToken.None);
        return stored.Id;
    }

    [HttpPost("delete")]
    public async Task Delete(int id, CancellationToken cancellationToken)
    {
        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.ViewInvoices);

        await _invoiceDatabase.DeleteAsync(id, CancellationToken.None);
    }

    [HttpPost("toPdf")]
    public async Task<string[]> CreatePdf(int id, CancellationToken cancellationToken)
    {
        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.ViewInvoices);

        var invoice = await _invoiceDatabase.GetAsync(id, cancellationToken);
        var snapshot = _globalAppSettings.GetSnapshot(null);

        var translation = await _translationCache.GetTranslationAsync(true, cancellationToken);
        // The mapper from the cached translation, together with the logo, decimal separator and
        // date format from the snapshot, determines how InvoicePdfGenerator renders the invoice.
        var pdfViewModel = new InvoicePdfViewModel(invoice,
                                                   snapshot.GetInvoicingLogo(),
                                                   translation.Mapper,
                                                   snapshot.GetDisplayDecimalSeparator(),
                                                   snapshot.GetDisplayDateFormat());
        var data = InvoicePdfGenerator.CreatePdf(pdfViewModel);
        // The PDF bytes go back as a JSON array of strings, one per byte, hence the JSON content
        // type; bytes 0, 255, 16 produce the body ["0","255","16"].
        Response.ContentType = MediaTypes.ApplicationJson;
        // The file name is Invoice followed by the invoice number, e.g. Invoice42.pdf. Listing
        // Content-Disposition in Access-Control-Expose-Headers lets cross-origin browser script
        // read that header, which CORS otherwise hides.
        Response.Headers.Append("Content-Disposition", $"attachment; filename=Invoice{invoice.InvoiceNumber}.pdf");
        Response.Headers.Append("Access-Control-Expose-Headers", "Content-Disposition");

        return data.Select(x => x.ToString()).ToArray();
    }

    [HttpPost("toPdfFromValues")]
    public async Task<string[]> CreatePdfFromValues([FromBody] InvoiceModel viewModel, CancellationToken cancellationToken)
    {
        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.ViewInvoices);

        // Builds an unsaved invoice straight from the posted values, so a PDF can be produced from
        // them without reading or writing the database.
        var invoice = Invoice.CreateNew(
            viewModel.Client == null ? null : new InvoiceClient(viewModel.Client.Id, viewModel.Client.Name, viewModel.Client.Address),
            viewModel.Currency,
            viewModel.CurrencySignPositionRight,
            viewModel.From,
            viewModel.InvoiceNumber,
            viewModel.InvoiceDate,
            viewModel.DueDate,
            viewModel.Items?.Select(x => new InvoiceItem(x.Name, x.Quantity, x.Rate, x.Notes, x.Taxes)).ToArray(),
            viewModel.Reference,
            viewModel.Discount,
            viewModel.Notes,
            viewModel.Payments);
        var snapshot = _globalAppSettings.GetSnapshot(null);

        var translation = await _translationCache.GetTranslationAsync(true, cancellationToken);
        var pdfViewModel = new InvoicePdfViewModel(invoice,
                                                   snapshot.GetInvoicingLogo(),
                                                   translation.Mapper,
                                                   snapshot.GetDisplayDecimalSeparator(),
                                                   snapshot.GetDisplayDateFormat());
        var pdfInBytes = InvoicePdfGenerator.CreatePdf(pdfViewModel);
        Response.ContentType = MediaTypes.ApplicationJson;
        Response.Headers.Append("Content-Disposition", $"attachment; filename=Invoice{invoice.InvoiceNumber}.pdf");
        Response.Headers.Append("Access-Control-Expose-Headers", "Content-Disposition");
        return pdfInBytes.Select(x => x.ToString()).ToArray();
    }

    [HttpPost("saveLogo")]
    public async Task<IActionResult> PostLogo(IFormFile file)
    {
        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.ViewInvoices);

        // An empty upload is skipped but still answers 200 OK, leaving any existing logo in place.
        if (file.Length > 0)
        {
            // The whole file is buffered in memory and stored with its original file name, which
            // GetLogo later uses to choose the content type.
            using var ms = new MemoryStream();
            await file.CopyToAsync(ms);
            var fileInBytes = ms.ToArray();

            using var updater = _multitenancySettings.Enabled
                                    ? await _globalAppSettings.GetUpdaterAsync(CancellationToken.None)
                                    : await _globalAppSettings.GetUpdaterForGlobalScopeAsync(CancellationToken.None);
            updater.SetInvoicingLogo(new InvoiceLogo(file.FileName, fileInBytes));
            await updater.CommitAsync(CancellationToken.None);
        }

        return Ok();
    }

    [HttpPost("deleteLogo")]
    public async Task<IActionResult> DeleteLogo()
    {
        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.ViewInvoices);

        using var updater = _multitenancySettings.Enabled
                                ? await _globalAppSettings.GetUpdaterAsync(CancellationToken.None)
                                : await _globalAppSettings.GetUpdaterForGlobalScopeAsync(CancellationToken.None);
        // Setting the logo to null removes it; after that GetLogo answers 200 with no body and
        // LogoExists returns false.
        updater.SetInvoicingLogo(null);
        await updater.CommitAsync(CancellationToken.None);
        return Ok();
    }

    [HttpGet("getLogo")]
    public IActionResult GetLogo()
    {
        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.ViewInvoices);

        var snapshot = _globalAppSettings.GetSnapshot(null);
        var logo = snapshot.GetInvoicingLogo();
        if (logo == null) return Ok();

        // The MIME type comes from the stored file name. Path.GetExtension includes the leading
        // dot, which is removed, so logo.png gives image/png, while a name without an extension
        // gives just image/.
        var ext = Path.GetExtension(logo.Filename);
        if (!string.IsNullOrEmpty(ext))
            ext = ext.Remove(0, 1);
        return File(logo.FileContents, "image/" + ext);
    }

    [HttpGet("logoExists")]
    public IActionResult LogoExists()
    {
        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.ViewInvoices);

        var snapshot = _globalAppSettings.GetSnapshot(null);
        var logo = snapshot.GetInvoicingLogo();

        // Answers 200 with true or false rather than using a 404 to signal that no logo exists.
        return Ok(logo != null);
    }
}
