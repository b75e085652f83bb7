/*
 * Builds a PDF for one saved invoice. It opens with an audit listing of each invoice line's
 * receiving status, followed by copies of the invoice's original detail pages. On those copies, a
 * red line is struck through the source row of each line whose recorded receipts equal the
 * reviewed billed quantity. Generate checks the stored detail PDF against its saved SHA-256 hash,
 * then opens it with PdfSharp for copying and drawing and with PdfPig for word positions, and
 * parses candidate rows with ReadRows. A strike is drawn only when the row match is unambiguous
 * and the page geometry is simple; otherwise the audit records that it was skipped.
 */
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using System.Text.RegularExpressions;

namespace RenvaLin;

public sealed class AnnotatedDetailPdfService(Store store)
{
    /// <summary>
    /// Cancellation is checked only before and after generation, not during it; SingleOrDefault
    /// finds the batch and invoice by id and number.
    /// </summary>
    public static byte[] Build(Store store, AppState state, string batchId, string invoiceNumber, CancellationToken ct, string? date = null)
    {
        ct.ThrowIfCancellationRequested();
        var batch = state.Batches.SingleOrDefault(b => b.Id == batchId)
            ?? throw new ArgumentException("Saved batch not found.");
        var invoice = batch.Invoices.SingleOrDefault(i => i.Number == invoiceNumber)
            ?? throw new ArgumentException("Saved invoice not found.");
        var value = new AnnotatedDetailPdfService(store).Generate(state, batch, invoice, date).PdfBytes;
        ct.ThrowIfCancellationRequested();
        return value;
    }

    public AnnotatedDetailPdf Generate(AppState state, Batch batch, Invoice invoice,
        string? date = null)
    {
        // The exact fixed-width format matters because receipts are later filtered by ordinal
        // string comparison, which orders correctly only for yyyy-MM-dd.
        Accounting.Require(date == null || DateOnly.TryParseExact(date, "yyyy-MM-dd",
            System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None, out _),
            "Choose a valid annotated detail date (YYYY-MM-DD).");
        // Repeated page indexes are rejected because they would copy a page twice, and IndexOf
        // would then find only its first copy.
        Accounting.Require(state.Batches.Any(b =>
            b.Id == batch.Id && b.Invoices.Any(i => i.Number == invoice.Number)) &&
            batch.Detail.Id != "" && invoice.DetailPages.Count > 0 &&
            invoice.DetailPages.Distinct().Count() == invoice.DetailPages.Count,
            "Choose a saved invoice with original detail pages.");
        // The hash check ties the saved page indexes and row values to these exact bytes.
        var bytes = File.ReadAllBytes(store.DocumentPath(batch.Detail.Id));
        Accounting.Require(Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes))
            .Equals(batch.Detail.Hash, StringComparison.OrdinalIgnoreCase),
            "The original detail PDF failed its integrity check.");
        using var stream = new MemoryStream(bytes);
        using var source = PdfReader.Open(stream, PdfDocumentOpenMode.Import);
        using var pdfpig = UglyToad.PdfPig.PdfDocument.Open(bytes);
        // Both libraries must agree on the page count; page indexes here are zero-based, while
        // PdfPig's GetPage is one-based, hence the +1.
        Accounting.Require(source.PageCount == pdfpig.NumberOfPages &&
            invoice.DetailPages.All(p => p >= 0 && p < source.PageCount), "Saved detail pages do not match the original PDF.");
        var rows = new List<SourceRow>();
        foreach (var page in invoice.DetailPages)
            rows.AddRange(ReadRows(pdfpig.GetPage(page + 1), page));
        var key = ReceivingService.Key(batch, invoice);
        var lines = new List<DetailAnnotationLine>();
        using var annotated = new PdfSharp.Pdf.PdfDocument();
        // Annotated pages follow DetailPages order, so IndexOf on that list maps a source page to
        // its position in the annotated document.
        foreach (var page in invoice.DetailPages) annotated.AddPage(source.Pages[page]);
        var usedCoordinates = new HashSet<SourceRow>();
        for (var index = 0; index < invoice.Lines.Count; index++)
        {
            var line = invoice.Lines[index];
            // The latest review for the line is used, and only entries dated up to and including
            // the chosen date are summed.
            var review = state.ReceivingReviews.LastOrDefault(r => r.InvoiceKey == key &&
                r.LineIndex == index);
            var received = state.ReceivingEntries
                .Where(e => e.InvoiceKey == key && e.LineIndex == index &&
                    (date is null || string.CompareOrdinal(e.Date, date) <= 0))
                .Sum(e => e.Quantity);
            // For example, billed 10 with 4 received gives "PARTIAL - 4 of 10 arrived", and no
            // receipts gives the unknown-arrival text.
            var status = review is null ? "UNKNOWN - not reviewed" :
                received == review.BilledQuantity ? "FULLY ARRIVED" :
                received == 0m ? "UNKNOWN ARRIVAL - no receipts recorded" :
                    $"PARTIAL - {received.ToString(System.Globalization.CultureInfo.InvariantCulture)} of {review.BilledQuantity.ToString(System.Globalization.CultureInfo.InvariantCulture)} arrived";
            var placement = "Not crossed out (not fully arrived)";
            if (review is not null && received == review.BilledQuantity)
            {
                // Facility, shipment, quantity and amount come from the review; only page and part
                // come from the invoice line.
                var matches = rows.Where(r => r.Page == line.Page &&
                    r.Part == line.PartNumber && r.Pdc == review.FacilityCode &&
                    r.Shipment == review.ShipmentNumber &&
                    r.Quantity == review.BilledQuantity &&
                    r.Amount == review.BilledExtendedAmount).ToList();
                // If several invoice lines share these keys, no row can be tied to one of them, so
                // none of them is drawn.
                var duplicateLines = invoice.Lines.Count(other => other.Page == line.Page &&
                    other.PartNumber == line.PartNumber &&
                    other.FacilityCode == review.FacilityCode &&
                    other.ShipmentNumber == review.ShipmentNumber &&
                    other.BilledQuantity == review.BilledQuantity &&
                    other.BilledExtendedAmount == review.BilledExtendedAmount);
                var pageIndex = invoice.DetailPages.IndexOf(line.Page);
                var drawn = false;
                if (matches.Count == 1 && duplicateLines == 1 && pageIndex >= 0)
                {
                    var outputPage = source.Pages[line.Page];
                    var sourcePage = pdfpig.GetPage(line.Page + 1);
                    var row = matches[0];
                    // PdfPig coordinates are used directly only when the page is unrotated, has no
                    // CropBox, has a MediaBox origin of 0,0 and matches PdfPig's size within 0.1
                    // pt. The row must also lie inside the page. Add runs last, so a row is marked
                    // used only after every other check passes; a second claim on the same
                    // value-equal record fails.
                    if (outputPage.Rotate == 0 &&
                        !outputPage.Elements.ContainsKey("/CropBox") &&
                        outputPage.MediaBox.X1 == 0 &&
                        outputPage.MediaBox.Y1 == 0 &&
                        Math.Abs(outputPage.Width.Point - sourcePage.Width) < .1 &&
                        Math.Abs(outputPage.Height.Point - sourcePage.Height) < .1 &&
                        row.Left >= 0 && row.Right <= sourcePage.Width && row.Bottom >= 0 && row.Top <= sourcePage.Height && row.Right > row.Left && row.Top > row.Bottom &&
                        usedCoordinates.Add(row))
                    {
                        // Drawing goes onto the imported copy, and the source document is only
                        // read.
                        using var graphics = XGraphics.FromPdfPage(annotated.Pages[pageIndex]);
                        // PdfPig measures y upward from the bottom, XGraphics downward from the
                        // top: with height 792, bottom 500 and top 510, y = 792 - 505 = 287.
                        var y = sourcePage.Height - ((row.Bottom + row.Top) / 2.0);
                        graphics.DrawLine(new XPen(XColors.Red, 1.4), row.Left, y, row.Right, y);
                        drawn = true;
                        placement = "Crossed out on source page";
                    }
                }
                // This is reached for any fully arrived line that failed any uniqueness or
                // geometry check.
                if (!drawn) placement = "SKIPPED CROSSOUT - source coordinates could not be uniquely verified";
            }
            lines.Add(new DetailAnnotationLine(index, line.Page, line.PartNumber,
                status, placement));
        }
        // The annotated pages are saved and reopened in Import mode so their pages can be added to
        // a new document, with the audit placed first.
        using var output = new MemoryStream();
        annotated.Save(output);
        using var audit = PdfReader.Open(new MemoryStream(WriteAudit(invoice.Number, lines, date)), PdfDocumentOpenMode.Import);
        using var original = PdfReader.Open(new MemoryStream(output.ToArray()), PdfDocumentOpenMode.Import);
        using var combined = new PdfSharp.Pdf.PdfDocument();
        foreach (PdfPage page in audit.Pages) combined.AddPage(page);
        foreach (PdfPage page in original.Pages) combined.AddPage(page);
        using var final = new MemoryStream();
        combined.Save(final);
        return new AnnotatedDetailPdf(final.ToArray(), lines);
    }

    private sealed record SourceRow(int Page, string Part, string Pdc, string Shipment,
        decimal Quantity, decimal Amount, double Left, double Right, double Bottom,
        double Top);

    /// <summary>
    /// A line counts as a row when it has at least ten tokens, contains a dd/dd/dd date and its
    /// last eight tokens look numeric. The first of those eight is the quantity and the last is the
    /// extended amount.
    /// </summary>
    private static List<SourceRow> ReadRows(UglyToad.PdfPig.Content.Page page, int pageIndex)
    {
        var result = new List<SourceRow>();
        foreach (var words in PdfService.WordLines(page))
        {
            var text = string.Join(" ", words.Select(w => w.Text));
            var tokens = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (tokens.Length < 10 || !Regex.IsMatch(text, @"\d{2}/\d{2}/\d{2}")) continue;
            var numbers = tokens.TakeLast(8).ToArray();
            if (!numbers.All(c => Regex.IsMatch(c, @"^-?[\d,]+(?:\.\d+)?-?$"))) continue;
            var prefix = string.Join(" ", tokens.SkipLast(8));
            // The part is an eight-digit token that follows another eight-digit token; the PDC is
            // three digits after the date, followed by the shipment digits, another number and an
            // uppercase word.
            var part = Regex.Match(prefix, @"\b\d{8}\s+(?<part>\d{8})(?:\s+.+)?$");
            var trailer = Regex.Match(prefix,
                @"\b\d{2}/\d{2}/\d{2}\s+(?<pdc>\d{3})\s+(?<shipment>\d+)\s+\d+\s+[A-Z]{2,}\b");
            if (!part.Success || !trailer.Success ||
                !decimal.TryParse(numbers[0].TrimEnd('-').Replace(",", ""),
                System.Globalization.NumberStyles.AllowLeadingSign |
                System.Globalization.NumberStyles.AllowDecimalPoint,
                System.Globalization.CultureInfo.InvariantCulture, out var quantity)) continue;
            // A FormatException from PdfService.Money drops just that row.
            try
            {
                // A trailing minus marks a negative value. If the amount is negative and the
                // quantity positive, the quantity is flipped to match: 3 with -12.00 becomes -3.
                if (numbers[0].EndsWith('-')) quantity = -quantity;
                var amount = PdfService.Money(numbers[7]);
                if (quantity > 0 && amount < 0) quantity = -quantity;
                // The box is the union of every word on the line, so the strike spans the whole
                // row.
                var boxes = words.Select(w => w.BoundingBox).ToList();
                result.Add(new SourceRow(pageIndex, part.Groups["part"].Value,
                    trailer.Groups["pdc"].Value, trailer.Groups["shipment"].Value, quantity,
                    amount,
                    boxes.Min(b => b.Left), boxes.Max(b => b.Right), boxes.Min(b => b.Bottom), boxes.Max(b => b.Top)));
            }
            catch (FormatException) { }
        }
        return result;
    }

    private static byte[] WriteAudit(string invoiceNumber,
        List<DetailAnnotationLine> lines, string? date)
    {
        // A font resolver is installed only if none is set, because the "Local" fonts depend on
        // it.
        PdfSharp.Fonts.GlobalFontSettings.FontResolver ??= new LocalFontResolver();
        using var document = new PdfSharp.Pdf.PdfDocument();
        var font = new XFont("Local", 9);
        var title = new XFont("Local", 13, XFontStyleEx.Bold);
        XGraphics? graphics = null;
        var y = 0;
        // Each page is Letter size, 612 by 792 pt, with two header lines; entries start at y 80.
        void NewPage()
        {
            graphics?.Dispose();
            var next = document.AddPage();
            next.Width = XUnit.FromPoint(612);
            next.Height = XUnit.FromPoint(792);
            graphics = XGraphics.FromPdfPage(next);
            y = 40;
            graphics.DrawString("ANNOTATED DETAIL - " +
                (date is null ? "current" : "as of " + date) + " receiving status",
                title, XBrushes.Black, 35, y);
            y += 22;
            graphics.DrawString("Invoice " + invoiceNumber + " | Source detail pages remain unchanged in the original PDF.", font, XBrushes.Black, 35, y);
            y += 18;
        }
        try
        {
            NewPage();
            foreach (var line in lines)
            {
                // Each entry takes 33 pt, and a new page starts once y passes 740.
                if (y > 740) NewPage();
                graphics!.DrawString($"Line {line.LineIndex + 1}, source page {line.SourcePage + 1}, part {line.PartNumber}: {line.Status}", font, XBrushes.Black, 35, y);
                y += 13;
                graphics.DrawString(line.Placement, font, XBrushes.Black, 52, y);
                y += 20;
            }
            // An empty line list still gets a note, so the audit page is never blank below its
            // header.
            if (lines.Count == 0)
                graphics!.DrawString("No extracted invoice lines; no rows crossed out.",
                    font, XBrushes.Black, 35, y);
        }
        finally { graphics?.Dispose(); }
        using var stream = new MemoryStream();
        document.Save(stream);
        return stream.ToArray();
    }
}
