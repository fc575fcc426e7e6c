/*
 * Renders an invoice into A4 PDF bytes in three passes: the content is drawn with iTextSharp, then
 * the result is read back to stamp page numbers, then read again to set the document info. Drawing
 * uses PDF points with the origin at the bottom left. A float currentY is passed through the
 * section writers and only goes down the page until a new page resets it. Sections that may
 * overflow are first laid out with simulate set, which measures their final Y without drawing. If
 * that Y reaches the bottom limit, a page break is made before the section is drawn for real. All
 * positions come from the constants at the top of the class.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Invoicing.Invoices;
using iTextSharp.text;
using iTextSharp.text.pdf;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Invoicing;

public static class InvoicePdfGenerator
{
    private const float DefaultLineAfterMargin = 15;
    private const float DefaultLineBeforeMargin = 8f;
    private const float DefaultItemsSpacing = 20;
    private const float HeaderAfterLineMargin = 15;
    private const float HeaderBeforeLineMargin = 8f;
    private const float ItemsAfterLineMargin = 15;
    private const float ItemsSpacing = 20;
    private const float ItemsBeforeLineMargin = 8f;
    private const float TotalsAfterLineMargin = 15;
    private const float TotalsItemsSpacing = 20;
    private const float TotalsBeforeLineMargin = 8f;
    private const float LineAfterBilledToMargin = 15;
    private const float DescriptionAndNotesMargin = 3;

    private const int TextSize = 11;

    private const float DescriptionMargin = 14;
    private const float ItemNotesLineMaxLength = 440;
    private const float NotesLineMaxLength = 440;
    private const float ItemNotesTextSize = 8;
    private const float DefaultLineSpacing = 15;
    private const float ItemNotesMargin = 10;
    
    /// <summary>
    /// Horizontal rules run from MinX, or from the totals X, to MaxX; an A4 page is 595 points
    /// wide.
    /// </summary>
    private const float MinX = 15;
    private const float MinWriteX = 30;
    private const float MaxX = 580;
    /// <summary>
    /// Content whose measured bottom Y is at or below this value starts a new page; page numbers
    /// are later drawn at Y 40, beneath this limit.
    /// </summary>
    private const float LastWritePosition = 90;
    private const float ItemTagMaxLength = 200;
    private const float ItemTaxMaxLength = 90;
    private const float DescriptionAndTaxSameHeightAsNumbersMargin = 14;
    private const float ItemTaxStartX = 210;

    /// <summary>
    /// A new page restarts writing at Y 780; an A4 page is 842 points high.
    /// </summary>
    private const float DefaultTopMargin = 780;
    private const float FromTopMargin = 815;
    private const float StartTopMargin = 780;
    private const float StartBillToTopMargin = 690;

    private const float FromLeftMargin = 305;
    private const float InvoiceDataNamesLeftMargin = 305;
    private const float InvoiceDataValuesLeftMargin = 475;
    private const float BilledToLeftMargin = 45;
    private const float AmountAndSubtotalLeftMargin = 570;
    private const float NotesAfterTotalsMargin = 60;

    /// <summary>
    /// These offsets are added to MinWriteX (30), so column right edges fall at 330 (tax), 390
    /// (quantity), 470 (rate) and 570 (amount).
    /// </summary>
    private const float ItemTaxHeaderAdditionalLeftMargin = 300;
    private const float ItemQuantityAdditionalLeftMargin = 360;
    private const float ItemRateAdditionalLeftMargin = 440;
    private const float ItemAmountAdditionalLeftMargin = 540;

    /// <summary>
    /// Page numbers can only be added once the final page count is known, so they are stamped after
    /// all content is drawn; the metadata pass comes last.
    /// </summary>
    public static byte[] CreatePdf(InvoicePdfViewModel invoicePdfViewModel)
    {
        var numberFormat = CreateNumberFormat(invoicePdfViewModel);

        var pdf = WritePdf(invoicePdfViewModel, numberFormat);
        var pdfWithPages = AddPageNumber(pdf);

        var pdfWithMetadata = CreateMetadata(pdfWithPages);
        
        return pdfWithMetadata;
    }

    private static NumberFormatInfo CreateNumberFormat(InvoicePdfViewModel invoicePdfViewModel)
    {
        // InvariantCulture's NumberFormat is read-only, so a writable clone is changed instead.
        var numberFormat = (NumberFormatInfo)CultureInfo.InvariantCulture.NumberFormat.Clone();
        // An empty group separator makes the "##,##0.##" quantity format print without grouping,
        // e.g. 12345.5 prints as "12345.5", with at most two decimals.
        numberFormat.NumberGroupSeparator = "";
        numberFormat.NumberDecimalSeparator = invoicePdfViewModel.DecimalSeparator;
        numberFormat.NumberDecimalDigits = invoicePdfViewModel.Invoice.Currency.DecimalDigits;
        numberFormat.CurrencyDecimalSeparator = invoicePdfViewModel.DecimalSeparator;
        numberFormat.CurrencyDecimalDigits = invoicePdfViewModel.Invoice.Currency.DecimalDigits;
        // Currency amounts are grouped with spaces: 1234.5 with 2 digits and "." as separator
        // prints as "1 234.50".
        numberFormat.CurrencyGroupSeparator = " ";
        numberFormat.CurrencySymbol = invoicePdfViewModel.Invoice.Currency.Symbol;
        // Positive pattern 3 puts the symbol after the number with a space ("1 234.50 €"); pattern
        // 2 puts it before ("€ 1 234.50").
        numberFormat.CurrencyPositivePattern = invoicePdfViewModel.Invoice.CurrencySignPositionRight ? 3 : 2;
        numberFormat.CurrencyNegativePattern = invoicePdfViewModel.Invoice.CurrencySignPositionRight ? 3 : 2;
        return numberFormat;
    }

    private static byte[] CreateMetadata(byte[] content)
    {
        using (var ms = new MemoryStream())
        {
            var pdfReader = new PdfReader(content);
                    
            // The stamper copies the read PDF into ms. Its Close finishes writing, and
            // MemoryStream.ToArray still works after the stream is closed.
            var pdfStamper = new PdfStamper(pdfReader, ms);
            // Title, Author and Subject are standard PDF info dictionary keys; assigning the
            // dictionary to MoreInfo writes them into the output.
            var d = pdfReader.Info;
            d["Title"] = "CyveTor Invoice";
            d["Author"] = "CyveTor";
            d["Subject"] = "CyveTor Invoice";
                    
            pdfStamper.MoreInfo = d;
            pdfStamper.Close();
            pdfReader.Close();
            ms.Close();
                
            return ms.ToArray();
        }
    }

    private static byte[] WritePdf(InvoicePdfViewModel invoicePdfViewModel,
                                   NumberFormatInfo numberFormat)
    {
        var fontPath = GetFontPath();

        // Text is encoded as Windows-1252, and the font is embedded in the file.
        var baseFont = BaseFont.CreateFont(fontPath, BaseFont.CP1252, true);
        var font = new Font(baseFont, TextSize, Font.NORMAL, BaseColor.Black);
        var itemNotesFont = new Font(baseFont, ItemNotesTextSize, Font.NORMAL, BaseColor.Black);
        var fontBold = new Font(baseFont, TextSize, Font.BOLD, BaseColor.Black);

        var document = new Document(PageSize.A4);
        
        using (var ms = new MemoryStream())
        {
            // The writer must be attached before document.Open so it receives the document's
            // pages.
            var writer = PdfWriter.GetInstance(document, ms);
            document.Open();
            
            // Direct content draws at absolute coordinates and ignores document margins and flow,
            // which is why page breaks are made by hand through CreateNewPage.
            var cb = writer.DirectContent; 

            WriteLogoAndFrom(cb, invoicePdfViewModel.Logo, invoicePdfViewModel.Invoice.From, font);

            // Returns the Y at which the items section starts.
            var currentY = WriteToAndInvoiceData(cb,
                                                 invoicePdfViewModel.Invoice,
                                                 invoicePdfViewModel.Translations,
                                                 invoicePdfViewModel.DateFormat,
                                                 font,
                                                 fontBold);

            currentY = WriteItemsHeaderAndItems(cb, document, invoicePdfViewModel.Invoice, invoicePdfViewModel.Translations, numberFormat, currentY, font, itemNotesFont);
            
            currentY = WriteTotals(cb, document, invoicePdfViewModel, invoicePdfViewModel.Translations, numberFormat, currentY, fontBold, font);

            WriteNotes(cb, document, invoicePdfViewModel.Invoice.Notes, currentY, font);
            
            // The document is closed before ms is read so that the last page is flushed into the
            // stream.
            document.Close();
            writer.Close();
            return ms.ToArray();
        }
    }

    private static void WriteLogoAndFrom(PdfContentByte cb,
                                         InvoiceLogo? invoiceLogo,
                                         string from,
                                         Font font)
    {   
        // The first From line's baseline sits at Y 800.
        var fromTopMargin = FromTopMargin;
        fromTopMargin -= DefaultLineSpacing;

        if (invoiceLogo != null)
        {
            var img = Image.GetInstance(invoiceLogo.FileContents);
            // Logos are only shrunk, never enlarged. ScaleToFit keeps the aspect ratio, so 340×70
            // becomes 170×35.
            if (img.PlainWidth > 170 || img.PlainHeight > 70)
            {
                img.ScaleToFit(170, 70);
            }
            
            // After scaling, PlainHeight is the scaled height, so the image's top edge sits at
            // 808, near the top of the first From line. For example, a 35-point-high logo has its
            // bottom at 773.
            var imageY = fromTopMargin - img.PlainHeight + TextSize - DescriptionAndNotesMargin;
            img.SetAbsolutePosition(MinWriteX, imageY);
            cb.AddImage(img);
        }

        const float fromLeftMargin = FromLeftMargin;
        // Each "\n"-separated line is written 15 points below the previous one, left-aligned at x
        // 305.
        var splitFrom = from.Split("\n");
        foreach (var line in splitFrom)
        {
            WriteTextAlignedLeft(cb, line, font, fromLeftMargin, fromTopMargin);
            fromTopMargin -= DefaultLineSpacing;
        }
    }

    /// <summary>
    /// Writes two columns that both start at Y 690: invoice data on the right and "bill to" on the
    /// left. Returns the lower of the two columns' end positions, plus 15.
    /// </summary>
    private static float WriteToAndInvoiceData(PdfContentByte cb,
                                               Invoice invoice,
                                               IReadOnlyDictionary<string, string> translations,
                                               string dateFormat,
                                               Font font,
                                               Font boldFont)
    {
        var currentX = FromLeftMargin;
        var currentY = StartBillToTopMargin + DefaultLineAfterMargin;

        // A separator line across the page at Y 705, above both columns.
        WriteLine(cb, MinX, currentY);

        currentY = StartBillToTopMargin;
        WriteTextAlignedLeft(cb, $"{translations.GetValueOrDefault("invoicing.invoiceNumber")}:", font, currentX, currentY);
        // Values are right-aligned, so their right edge lies at x 475.
        WriteTextAlignedRight(cb, invoice.InvoiceNumber, boldFont, InvoiceDataValuesLeftMargin, currentY);
        currentY -= DefaultLineSpacing;

        if (invoice.Reference != null)
        {
            WriteTextAlignedLeft(cb, $"{translations.GetValueOrDefault("invoicing.reference")}:", font, currentX, currentY);
            WriteTextAlignedRight(cb, invoice.Reference, boldFont, InvoiceDataValuesLeftMargin, currentY);
            currentY -= DefaultLineSpacing;
        }

        WriteTextAlignedLeft(cb, $"{translations.GetValueOrDefault("invoicing.invoiceDate")}:", font, currentX, currentY);
        WriteTextAlignedRight(cb, invoice.InvoiceDate.ToString(dateFormat), boldFont, InvoiceDataValuesLeftMargin, currentY);
        currentY -= DefaultLineSpacing;

        WriteTextAlignedLeft(cb, $"{translations.GetValueOrDefault("invoicing.dueDate")}:", font, currentX, currentY);
        WriteTextAlignedRight(cb, invoice.DueDate.ToString(dateFormat), boldFont, InvoiceDataValuesLeftMargin, currentY);

        // Holds the point 20 below the last invoice data row (the due date), used below as one
        // bound for where the items may start.
        var invoiceDataLastY = currentY - DefaultItemsSpacing;

        currentY = StartBillToTopMargin;

        currentX = BilledToLeftMargin;
        WriteTextAlignedLeft(cb, $"{translations.GetValueOrDefault("invoicing.billTo")}:", font, currentX, currentY);

        // With a null Client this yields two empty lines. An address containing "\n" adds a row
        // per line.
        var clientInfo = $"{invoice.Client?.Name}\n{invoice.Client?.Address}";
        var splitClientInfo = clientInfo.Split("\n");
        currentY -= DefaultLineSpacing;

        foreach (var line in splitClientInfo)
        {
            WriteTextAlignedLeft(cb, line, boldFont, currentX, currentY);
            currentY -= DefaultLineSpacing;
        }

        // Example without a reference: data rows sit at 690, 675 and 660, so invoiceDataLastY is
        // 640. A one-line address leaves the left column at 645. Math.Min picks 640, and adding 15
        // returns 655.
        currentY = Math.Min(currentY, invoiceDataLastY);

        // The added 15 is taken off again as the first step of WriteItemsHeaderAndItems, so the
        // rule lands exactly at the Math.Min value.
        currentY += DefaultLineAfterMargin;

        return currentY;
    }

    /// <summary>
    /// Draws the items table and repeats the headers on each new page. Returns the Y below the
    /// table's closing rule, which is 780 if the rule ended at or below the bottom limit.
    /// </summary>
    private static float WriteItemsHeaderAndItems(PdfContentByte cb,
                                                  Document document,
                                                  Invoice invoice,
                                                  IReadOnlyDictionary<string, string> translations,
                                                  NumberFormatInfo numberFormat,
                                                  float currentY,
                                                  Font font,
                                                  Font itemNotesFont)
    {
        currentY -= DefaultLineAfterMargin;
        WriteLine(cb, MinX, currentY);

        currentY -= HeaderAfterLineMargin;

        var currentX = MinWriteX;

        // The tax header appears only if some item has taxes; each item's own tax text is drawn
        // whenever that item has taxes.
        var showTaxesColumn = invoice.Items.Any(x => x.Taxes?.Length > 0);

        currentY = WriteItemHeaders(cb,
                                    translations,
                                    showTaxesColumn,
                                    font,
                                    currentX,
                                    currentY);

        foreach (var item in invoice.Items)
        {
            // With simulate set, nothing is drawn and only the item's bottom Y is returned.
            var height = WriteItemEntry(cb, currentX, currentY, font, itemNotesFont, item, numberFormat, simulate: true);
            if (height <= LastWritePosition)
            {
                // Undoes the previous item's spacing and draws the closing rule, as done after the
                // loop, before the page break and repeated headers.
                currentY += ItemsSpacing;
                WriteLine(cb, MinX, currentY - ItemsBeforeLineMargin);
                currentY = CreateNewPage(document);

                currentY = WriteItemHeaders(cb,
                                            translations,
                                            showTaxesColumn,
                                            font,
                                            currentX,
                                            currentY);
            }

            currentY = WriteItemEntry(cb, currentX, currentY, font, itemNotesFont, item, numberFormat);
            currentY -= ItemsSpacing;
        }

        // Removes the trailing 20-point gap left after the last item, then places the closing rule
        // 8 points lower.
        currentY += ItemsSpacing;

        currentY -= ItemsBeforeLineMargin;

        WriteLine(cb, MinX, currentY);
        // If the rule ended at or below Y 90, the totals start on a new page at 780.
        if (currentY <= LastWritePosition)
        {
            currentY = CreateNewPage(document);
        }

        return currentY;
    }

    private static float WriteItemHeaders(PdfContentByte cb,
                                          IReadOnlyDictionary<string, string> translations,
                                          bool showTaxesColumn,
                                          Font font,
                                          float currentX,
                                          float currentY)
    {
        // Unlike the other header keys, this one has no "invoicing." prefix. A missing key gives
        // null from GetValueOrDefault.
        WriteTextAlignedLeft(cb, translations.GetValueOrDefault("description"), font, currentX, currentY);

        if (showTaxesColumn)
        {
            WriteTextAlignedRight(cb, translations.GetValueOrDefault("invoicing.taxName"), font,
                                  currentX + ItemTaxHeaderAdditionalLeftMargin, currentY);
        }

        WriteTextAlignedRight(cb, translations.GetValueOrDefault("invoicing.quantity"),
                              font, currentX + ItemQuantityAdditionalLeftMargin, currentY);
        WriteTextAlignedRight(cb, translations.GetValueOrDefault("invoicing.rate"),
                              font, currentX + ItemRateAdditionalLeftMargin, currentY);
        WriteTextAlignedRight(cb, translations.GetValueOrDefault("invoicing.amount"),
                              font, currentX + ItemAmountAdditionalLeftMargin, currentY);

        // The rule sits 8 below the header baseline, and the first item's baseline sits 15 below
        // the rule.
        currentY -= ItemsBeforeLineMargin;
        WriteLine(cb, MinX, currentY);

        currentY -= DefaultLineSpacing;
        return currentY;
    }

    /// <summary>
    /// Draws, or with simulate only measures, one item row. Returns the bottom Y of the item's
    /// notes, which lie below the name and tax text.
    /// </summary>
    private static float WriteItemEntry(PdfContentByte cb,
                                        float currentX,
                                        float currentY,
                                        Font font,
                                        Font itemNotesFont,
                                        InvoiceItem item,
                                        NumberFormatInfo numberFormat,
                                        bool simulate=false)
    {   
        var textColumn = new ColumnText(cb);
        var textChunk = new Phrase(item.Name, font);
        // The top is set at currentY+14 with a leading of 14, so the first baseline of the wrapped
        // name falls on currentY, level with the numbers. Wrapping happens at 200 points width,
        // and the bottom of 0 keeps the column from stopping early.
        textColumn.SetSimpleColumn(textChunk, currentX, currentY + DescriptionMargin, currentX + ItemTagMaxLength, 0, DescriptionMargin, Element.ALIGN_LEFT);
        textColumn.Go(simulate);
        var textBottomY = textColumn.YLine;

        // This sentinel is far above any Y on the page, so Math.Min ignores the tax column for
        // items without taxes.
        var taxColumnBottomY = 10000f;
        
        if (item.Taxes?.Length > 0)
        {
            var taxColumn = new ColumnText(cb);
            // Tax names are joined with ", " and right-aligned in a 90-point column from x+210 to
            // x+300.
            var taxChunk = new Phrase(string.Join(", ", item.Taxes.Select(x => x.Name.ToString())) ?? "", font);
            taxColumn.SetSimpleColumn(taxChunk, currentX + ItemTaxStartX, currentY + DescriptionMargin, currentX + ItemTaxStartX + ItemTaxMaxLength, 0, DescriptionMargin, Element.ALIGN_RIGHT);
            taxColumn.Go(simulate);
            taxColumnBottomY = taxColumn.YLine;
        }

        if (!simulate)
        {
            WriteTextAlignedRight(cb, item.Quantity.ToString("##,##0.##", numberFormat), font, currentX + ItemQuantityAdditionalLeftMargin, currentY);
            WriteTextAlignedRight(cb, item.Rate.ToString("C", numberFormat), font, currentX + ItemRateAdditionalLeftMargin, currentY);
            // The line amount is not rounded here; "C" rounds it to the currency's digits when
            // formatting, e.g. 3 × 9.99 gives 29.97.
            WriteTextAlignedRight(cb, (item.Rate * item.Quantity).ToString("C", numberFormat), font, currentX + ItemAmountAdditionalLeftMargin, currentY);
        }
        
        // The row ends at the lowest of the name text, the tax text and the row baseline.
        currentY = Math.Min(Math.Min(textBottomY, taxColumnBottomY), currentY);

        currentY -= DescriptionAndNotesMargin;

        var itemsNotesColumn = new ColumnText(cb);
        var itemsNotesChunk = new Phrase(item.Notes, itemNotesFont);
        // Notes use the 8-point font with a leading of 10, wrap at 440 points and start 3 below
        // the row.
        itemsNotesColumn.SetSimpleColumn(itemsNotesChunk, currentX, currentY, currentX + ItemNotesLineMaxLength, 0, ItemNotesMargin, Element.ALIGN_LEFT);
        itemsNotesColumn.Go(simulate);
        currentY = itemsNotesColumn.YLine;

        return currentY;
    }
    
    /// <summary>
    /// Measures the totals block first so the whole block lands on a single page. Returns the Y of
    /// the final rule.
    /// </summary>
    private static float WriteTotals(PdfContentByte cb,
                                     Document document,
                                     InvoicePdfViewModel invoice,
                                     IReadOnlyDictionary<string, string> translations,
                                     NumberFormatInfo numberFormat,
                                     float currentY,
                                     Font fontBold,
                                     Font normal)
    {
        currentY -= DefaultLineSpacing;
        
        // The block is drawn from x 350. With simulate set, only its final Y is computed.
        var height = DoWriteTotals(cb, invoice, translations, numberFormat, 350, currentY, fontBold, normal, simulate: true);
        if (height <= LastWritePosition)
        {
            currentY = CreateNewPage(document);
        }
        
        currentY = DoWriteTotals(cb, invoice, translations, numberFormat, 350, currentY, fontBold, normal, simulate: false);

        return currentY;
    }

    public static float DoWriteTotals(PdfContentByte cb, InvoicePdfViewModel invoice,
                               IReadOnlyDictionary<string, string> translations,
                               NumberFormatInfo numberFormat,
                               float currentX,
                               float currentY,
                               Font fontBold,
                               Font font,
                               bool simulate)
    {
        // Amounts are right-aligned to x 570.
        var totalsHorizontalMargin = AmountAndSubtotalLeftMargin;
        
        WriteTextAlignedLeft(cb, $"{translations.GetValueOrDefault("invoicing.subtotal")}:", font, currentX, currentY, simulate);
        WriteTextAlignedRight(cb, invoice.Subtotal.ToString("C", numberFormat), font, totalsHorizontalMargin, currentY, simulate);
        currentY -= TotalsItemsSpacing;

        // The row appears only when the rounded discount is nonzero, so a percentage that rounds
        // to 0.00 shows no row.
        if (invoice.DiscountTotal != 0m)
        {
            WriteTextAlignedLeft(cb, $"{translations.GetValueOrDefault("invoicing.discount")} ({invoice.Invoice.Discount}%):", font, currentX, currentY, simulate);
            // A minus sign is placed before the formatted positive amount.
            WriteTextAlignedRight(cb, $"-{invoice.DiscountTotal.ToString("C", numberFormat)}", font, totalsHorizontalMargin, currentY, simulate);
            currentY -= TotalsItemsSpacing;
        }

        // Tax rows appear only when the view model has taxes; each tuple is deconstructed as name,
        // amount and rate.
        if (invoice.Taxes?.Length > 0)
        {
            WriteTextAlignedLeft(cb, $"{translations.GetValueOrDefault("invoicing.totalBeforeTax")}:", font, currentX, currentY, simulate);
            WriteTextAlignedRight(cb, invoice.TotalBeforeTax.ToString("C", numberFormat), font, totalsHorizontalMargin, currentY, simulate);
            currentY -= TotalsItemsSpacing;
                    
            foreach (var (taxName, taxAmount, taxRate) in invoice.Taxes)
            {
                WriteTextAlignedLeft(cb, $"{taxName}:", font, currentX, currentY, simulate);
                WriteTextAlignedRight(cb, taxAmount.ToString("C", numberFormat), font, totalsHorizontalMargin, currentY, simulate);
                currentY -= TotalsItemsSpacing;
            }
        }

        // Example from Y 500 with no discount or taxes: the subtotal is at 500 and Y drops to 480.
        // Adding 20 back gives 500, and the rule goes at 492. The total is at 477, and the final
        // rule and return value are 469.
        currentY += TotalsItemsSpacing;

        currentY -= TotalsBeforeLineMargin;
        // This rule runs from x 350 to 580.
        WriteLine(cb, currentX, currentY, simulate);

        currentY -= TotalsAfterLineMargin;
        WriteTextAlignedLeft(cb, $"{translations.GetValueOrDefault("invoicing.total")}:", fontBold, currentX, currentY, simulate);
        WriteTextAlignedRight(cb, invoice.TotalSum.ToString("C", numberFormat), fontBold, totalsHorizontalMargin, currentY, simulate);

        currentY -= TotalsBeforeLineMargin;
        WriteLine(cb, currentX, currentY, simulate);

        return currentY;
    }

    /// <summary>
    /// WriteNotes trigger newpage if written text extends beyond the page
    /// </summary>
    private static void WriteNotes(PdfContentByte cb,
                                   Document document,
                                   string text,
                                   float currentY,
                                   Font font)
    {
        // Notes begin 60 points below the final totals rule.
        currentY -= NotesAfterTotalsMargin;

        var height = DoWriteNotes(cb, text, currentY, font, true);
        if (height < LastWritePosition)
        {
            currentY = CreateNewPage(document);
        }

        // Writes at 780 if a page break was made, otherwise at the measured position.
        DoWriteNotes(cb, text, currentY, font);
    }

    private static float DoWriteNotes(PdfContentByte cb,
                                      string text,
                                      float currentY,
                                      Font font,
                                      bool simulate=false)
    {
        var currentX = MinWriteX;
        
        var phrase = new Phrase(text, font);
        var notesColumn = new ColumnText(cb);
        
        // The notes column is 440 points wide with a leading of 14. It runs down to Y 0, so it is
        // never cut off.
        notesColumn.SetSimpleColumn(phrase, currentX, currentY, currentX + NotesLineMaxLength, 0, DescriptionMargin, Element.ALIGN_LEFT);
        
        notesColumn.Go(simulate);
        return notesColumn.YLine;
    }
    
    /// <summary>
    /// Rebuilds the PDF by placing each page of the input as a template in a new document. A single
    /// page is copied without a number.
    /// </summary>
    private static byte[] AddPageNumber(byte[] content)
    {
        // The value of ItemNotesMargin (10) is used as the font size here.
        var font = FontFactory.GetFont(GetFontPath(), ItemNotesMargin, BaseColor.Black);

        using (var ms = new MemoryStream())
        {
            var reader = new PdfReader(content);

            // we retrieve the total number of pages
            var pagesNumber = reader.NumberOfPages;

            if (pagesNumber < 2)
            {
                // step 1: creation of a document-object
                var pageSize = reader.GetPageSize(1);
                // The margins do not affect the templates, which are added at absolute position
                // 0,0.
                var document = new Document(pageSize, 50, 50, 50, 50);
                // step 2: we create a writer that listens to the document
                var writer = PdfWriter.GetInstance(document, ms);

                // step 3: we open the document
                document.Open();
                
               var cb = writer.DirectContent;
               document.NewPage();
               // The imported page is placed at the origin unchanged.
               var page = writer.GetImportedPage(reader, 1);
               cb.AddTemplate(page, 0, 0);

                // step 5: we close the document
                document.Close();
                return ms.ToArray();
            }
            else
            {
                // step 1: creation of a document-object
                var pageSize = reader.GetPageSize(1);
                // Every page uses the size of the first page.
                var document = new Document(pageSize, 50, 50, 50, 50);
                // step 2: we create a writer that listens to the document
                var writer = PdfWriter.GetInstance(document, ms);
                // step 3: we open the document
                document.Open();

                var cb = writer.DirectContent;

                for (var i = 1; i <= pagesNumber; i++)
                {
                    document.NewPage();
                    var page = writer.GetImportedPage(reader, i);
                    cb.AddTemplate(page, 0, 0);
                    // Writes "2/3" left-aligned from x 300 at Y 40, so it starts near the
                    // horizontal center of an A4 page.
                    WriteTextAlignedLeft(cb, $"{i}/{pagesNumber}", font, 300, 40);
                }

                // step 5: we close the document
                document.Close();
                return ms.ToArray();
            }
        }
    }

    /// <summary>
    /// When simulating, nothing is drawn. Otherwise it draws a light gray rule from lineFrom to x
    /// 580. A line width of 0 is the thinnest line the output device can render.
    /// </summary>
    private static void WriteLine(PdfContentByte cb, float lineFrom, float currentY, bool simulate=false)
    {
        if (!simulate)
        {
            cb.SetLineWidth(0.0f);
            cb.SetColorStroke(BaseColor.LightGray);
            cb.MoveTo(lineFrom, currentY);
            cb.LineTo(MaxX, currentY);
            cb.Stroke();
        }
    }

    /// <summary>
    /// Returns the top Y of the new page, so callers must replace their currentY with it.
    /// </summary>
    private static float CreateNewPage(Document document)
    {
        document.NewPage();
        return DefaultTopMargin;
    }

    /// <summary>
    /// Draws a single unwrapped line, so long text runs past the page edge. Nothing is drawn when
    /// simulating.
    /// </summary>
    private static void WriteTextAlignedLeft(PdfContentByte cb, string text, Font font, float currentX, float currentY, bool simulate=false)
    {
        if (!simulate)
        {
            ColumnText.ShowTextAligned(cb, Element.ALIGN_LEFT, new Phrase(text, font), currentX, currentY, 0);
        }
    }

    /// <summary>
    /// Here currentX is the right edge of the text.
    /// </summary>
    private static void WriteTextAlignedRight(PdfContentByte cb, string text, Font font, float currentX, float currentY, bool simulate=false)
    {
        if (!simulate)
        {
            ColumnText.ShowTextAligned(cb, Element.ALIGN_RIGHT, new Phrase(text, font), currentX, currentY, 0);
        }
    }

    /// <summary>
    /// The font file is read from the Fonts folder under Paths.ApplicationDir, both for the content
    /// and for the page numbers.
    /// </summary>
    private static string GetFontPath()
    {
        var fontsFolder = Path.Combine(Paths.ApplicationDir, "Fonts");
        var fontPath = Path.Combine(fontsFolder, "Roboto-Light.ttf");
        return fontPath;
    }
}
