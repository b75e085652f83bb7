/*
 * Builds an as-of-date report of invoice lines that were billed but not fully received, then
 * renders it as a Letter-size PDF. Build walks every batch's invoices dated on or before the
 * chosen date and pairs each line with its latest receiving review and its receiving entries up to
 * that date. It values each outstanding quantity as a share of the billed amount; lines it cannot
 * value are kept with no amount. Pdf reads only the finished record and lays out a summary, the
 * rows, their receipts and the warnings, starting a new page whenever a running y position would
 * pass the bottom margin.
 */
using System.Globalization;
using PdfSharp.Drawing;
using PdfSharp.Pdf;

namespace RenvaLin;

/// <summary>
/// RoundingDifference shows the drift from rounding each row. For example, two rows of 0.005 each
/// round to 0.01 apiece, so the rows sum to 0.02. The total of 0.010 rounds to 0.01, which gives a
/// difference of -0.01.
/// </summary>
public sealed record PartsNotReceivedReport(string Date, DateTimeOffset GeneratedAt, List<PartsNotReceivedLine> Lines, decimal UnroundedTotal, decimal Total,
    decimal RoundedLineSum, int FullyArrivedLines, List<string> Warnings)
{
    public decimal RoundingDifference => Total - RoundedLineSum;
}

public static class InventoryPaperwork
{
    public static PartsNotReceivedReport Build(AppState state, string date, DateTimeOffset generatedAt, CancellationToken ct = default)
    {
        // The exact yyyy-MM-dd format lets the ordinal string comparisons below follow calendar
        // order.
        Accounting.Require(date is not null && DateOnly.TryParseExact(date, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out _),
            "Choose a valid Parts Billed Not Received date (YYYY-MM-DD).");
        var lines = new List<PartsNotReceivedLine>();
        var warnings = new List<string>();
        var fullyArrived = 0;
        // An invoice that appears in more than one batch is counted once, under the first batch
        // that lists it.
        var seen = new HashSet<string>();
        foreach (var batch in state.Batches)
        foreach (var invoice in batch.Invoices)
        {
            ct.ThrowIfCancellationRequested();
            if (!DateOnly.TryParseExact(invoice.Date, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out _))
            { warnings.Add($"Invoice {invoice.Number} in batch {batch.Id} has no valid invoice date and is excluded."); continue; }
            // Invoices dated after the as-of date are skipped without a warning.
            if (string.CompareOrdinal(invoice.Date, date) > 0) continue;
            var key = ReceivingService.Key(batch, invoice);
            if (!seen.Add(key)) continue;
            if (batch.Detail.Id == "" || invoice.DetailPages.Count == 0 || invoice.Lines.Count == 0)
            { warnings.Add($"Invoice {invoice.Number} in batch {batch.Id} has no usable detailed lines or original PDF."); continue; }
            for (var index = 0; index < invoice.Lines.Count; index++)
            {
                var original = invoice.Lines[index];
                // A page of -1 marks a detail page that cannot be matched, and Pdf prints it as
                // unknown.
                var page = invoice.DetailPages.Contains(original.Page) ? original.Page : -1;
                if (page < 0) warnings.Add($"Invoice {invoice.Number}, line {index + 1}: original detail page cannot be verified.");
                // If several reviews exist for a line, the last one in list order is used.
                var review = state.ReceivingReviews.LastOrDefault(r => r.InvoiceKey == key && r.LineIndex == index);
                // Only entries dated on or before the as-of date count toward the received
                // quantity.
                var receipts = state.ReceivingEntries.Where(e => e.InvoiceKey == key && e.LineIndex == index && string.CompareOrdinal(e.Date, date) <= 0)
                    .Select(e => new PartsNotReceivedReceipt(e.Date, e.Quantity, e.Kind, e.Reference, e.ReceiptImportId)).ToList();
                var received = receipts.Sum(e => e.Quantity);
                // A line is valued only if received is zero or has the same sign as billed, and is
                // no larger in size. With billed 10, received 4 passes, while -2 or 12 does not.
                // When billed is 0, received must be 0, so the division below never sees a zero
                // quantity.
                if (review is not null && (received == 0 || Math.Sign(received) == Math.Sign(review.BilledQuantity)) && Math.Abs(received) <= Math.Abs(review.BilledQuantity))
                {
                    var outstanding = review.BilledQuantity - received;
                    if (outstanding == 0) { fullyArrived++; continue; }
                    // The outstanding amount is the billed amount scaled by the outstanding share.
                    // For example, 250 billed for 10 units with 6 outstanding gives 150.
                    var amount = review.BilledExtendedAmount * outstanding / review.BilledQuantity;
                    lines.Add(new PartsNotReceivedLine(batch.Id, invoice.Number, invoice.Date, batch.Detail.Id, page, index, review.PartNumber,
                        review.BilledQuantity, received, outstanding, review.BilledExtendedAmount, amount, receipts));
                }
                else
                {
                    // A line with no review gets no warning and is listed with unknown quantities
                    // and value.
                    if (review is not null) warnings.Add($"Invoice {invoice.Number}, line {index + 1}: dated adjustments do not reconcile; amount is unknown.");
                    lines.Add(new PartsNotReceivedLine(batch.Id, invoice.Number, invoice.Date, batch.Detail.Id, page, index, review?.PartNumber ?? original.PartNumber,
                        review?.BilledQuantity, review is null ? null : received, null, review?.BilledExtendedAmount, null, receipts));
                }
            }
        }
        // Unknown amounts count as zero in both sums.
        var unrounded = lines.Sum(row => row.OutstandingAmount ?? 0m);
        var rowRounded = lines.Sum(row => Math.Round(row.OutstandingAmount ?? 0m, 2, MidpointRounding.AwayFromZero));
        return new PartsNotReceivedReport(date, generatedAt, lines, unrounded, Math.Round(unrounded, 2, MidpointRounding.AwayFromZero), rowRounded, fullyArrived, warnings);
    }

    public static byte[] Pdf(PartsNotReceivedReport report, CancellationToken ct = default)
    {
        using var document = new PdfDocument();
        document.Info.Title = "Parts Billed Not Received - " + report.Date;
        PdfPage? page = null;
        XGraphics? g = null;
        var y = 0d;
        // NewPage disposes the previous page's graphics before opening a new page and repeats the
        // header on it.
        void NewPage()
        {
            g?.Dispose();
            page = document.AddPage();
            page.Size = PdfSharp.PageSize.Letter;
            g = XGraphics.FromPdfPage(page);
            y = 36;
            Line("Parts Billed Not Received - as of " + report.Date, 13, true);
            Line($"Generated {report.GeneratedAt:u}  |  Inventory receiving evidence, not a GL entry", 8);
            y += 8;
        }
        void Line(string value, double size = 9, bool bold = false)
        {
            // Splitting on null separators breaks the text on any whitespace, so runs of spaces
            // and line breaks collapse into single spaces.
            var trimmed = String.Join(" ", value.Split((char[])null!, StringSplitOptions.RemoveEmptyEntries));
            if (trimmed.Length > 116) trimmed = trimmed[..113] + "...";
            g!.DrawString(trimmed, new XFont("Local", size, bold ? XFontStyleEx.Bold : XFontStyleEx.Regular), XBrushes.Black, 32, y);
            y += size + 8;
        }
        // Each requested line is reserved as 21 points against a 740-point limit. The first call
        // always creates a page because page starts as null.
        void Need(int lines) { if (page is null || y + lines * 21 > 740) NewPage(); }
        Need(4);
        Line("Signed outstanding value (rounded once at total): " + report.Total.ToString("C2", Culture), 11, true);
        Line("Unrounded sum: " + report.UnroundedTotal.ToString(Culture) + "; sum of rounded rows: " + report.RoundedLineSum.ToString("C2", Culture), 9);
        Line($"Total reconciliation adjustment: {report.RoundingDifference.ToString("C2", Culture)}; {report.FullyArrivedLines} fully arrived lines omitted.", 9);
        Line("Unknown lines have no value. Review the original and receipts before using this report.", 9);
        foreach (var row in report.Lines)
        {
            ct.ThrowIfCancellationRequested();
            Need(3);
            var value = row.OutstandingAmount?.ToString("C2", Culture) ?? "UNKNOWN - not valued";
            Line($"Invoice {row.InvoiceNumber} ({row.InvoiceDate})  part {row.PartNumber}  line {row.LineIndex + 1}  {value}", 9, true);
            Line($"Billed {row.BilledQuantity?.ToString(Culture) ?? "unknown"}; received {row.ReceivedQuantity?.ToString(Culture) ?? "unknown"}; outstanding {row.OutstandingQuantity?.ToString(Culture) ?? "unknown"}", 9);
            Line($"Original detail: document {row.DocumentId}, page {(row.Page < 0 ? "unknown" : (row.Page + 1).ToString(Culture))}; annotated view: invoice {row.InvoiceNumber}", 9);
            foreach (var entry in row.Receipts)
            {
                Need(1);
                Line($"  {entry.Date}  {entry.Kind} {entry.Quantity.ToString(Culture)}  {entry.Reference}" + (entry.ReceiptImportId == "" ? "" : "  receipt original " + entry.ReceiptImportId), 8);
            }
            // Adds a small gap between invoice rows.
            y += 4;
        }
        foreach (var warning in report.Warnings) { Need(1); Line("Review warning: " + warning, 8); }
        // The last page's graphics are disposed before the document is saved.
        g?.Dispose();
        using var stream = new MemoryStream();
        document.Save(stream, false);
        return stream.ToArray();
    }

    /// <summary>
    /// Currency and number text is always formatted as en-US, whatever the machine's culture.
    /// </summary>
    private static readonly CultureInfo Culture = CultureInfo.GetCultureInfo("en-US");
}
