/*
 * Reads, stores and writes the invoice PDFs behind a batch: PdfPig extracts text, and PdfSharp
 * copies pages and draws on them. Upload stores a checked PDF under its SHA-256 hash, and every
 * later step opens documents again through the store by that id. Parse rebuilds each page's text
 * from word positions, then pulls out header fields and line items; Import and ImportInvoices use
 * these to build invoices and record any mismatches as issues. Packet joins statement pages and
 * the selected invoice pages and draws a GL coding stamp on each stamp page. ExportInvoicePages
 * repeats Packet's page order, so SavedCodedInvoice can later cut one invoice back out of a saved
 * export.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using PdfDocument = UglyToad.PdfPig.PdfDocument;

namespace RenvaLin;

/// <summary>
/// Holds no state of its own beyond the store, so every method works only from its arguments and
/// the files the store locates.
/// </summary>
public sealed class PdfService
{
    /// <summary>
    /// Supplies Root for saved exports and DocumentPath for uploaded sources; every read and write
    /// in this class goes through it.
    /// </summary>
    private readonly Store store;
    public PdfService(Store store) => this.store = store;
    /// <summary>
    /// Finds, for this batch, the newest export whose audit places the invoice in the packet. When
    /// the invoice has a GL coding snapshot, that export's coding fingerprint must also match. The
    /// export file is then checked against its recorded hash, and the invoice's pages are copied
    /// into a new PDF.
    /// </summary>
    public byte[] SavedCodedInvoice(AppState state, Batch batch, Invoice invoice)
    {
        // Exports are ordered newest first and expanded lazily, so the search stops at the first
        // match. If nothing matches, FirstOrDefault returns a default tuple whose export is null,
        // which the next line turns into an error.
        var export = state.Exports.Where(export => export.BatchId == batch.Id).OrderByDescending(export => export.Created).SelectMany(export => ExportInvoicePages(export).Select(page => (export, page))).FirstOrDefault(copy => copy.page.InvoiceNumber == invoice.Number && (invoice.GlCodingSnapshot is null || copy.page.CodingFingerprint == invoice.GlCodingSnapshot.Fingerprint));
        var record = export.export ?? throw new ArgumentException("No saved packet matches this invoice's GL coding. Export the reviewed invoice first, or leave the attachment unchecked.");
        var path = Path.Combine(store.Root, "exports", record.FileName);
        Accounting.Require(File.Exists(path), "The saved coded packet PDF is missing. Restore it from a backup before attaching this invoice.");
        var bytes = File.ReadAllBytes(path);
        // Convert.ToHexString yields uppercase hex, so the comparison below ignores case and a
        // fingerprint stored in lowercase still matches.
        var actual = Convert.ToHexString(SHA256.HashData(bytes));
        Accounting.Require(string.Equals(actual, record.Fingerprint, StringComparison.OrdinalIgnoreCase), "The saved coded packet failed its integrity check. Restore it from a backup before attaching this invoice.");
        // The page count comes from the audit snapshot's selected version ("summary" selects
        // summary pages, anything else detail pages). Single throws if the audit lists this
        // invoice number zero times or more than once.
        var (snapshot, _) = GlCoding.ReadExportAudit(record);
        var complete = snapshot.Invoices.Single(item => item.Number == invoice.Number);
        var pageCount = complete.SelectedVersion == "summary" ? complete.SummaryPages.Count : complete.DetailPages.Count;
        using var source = new MemoryStream(bytes);
        // Import mode lets PdfSharp add these pages to another document.
        using var packet = PdfReader.Open(source, PdfDocumentOpenMode.Import);
        // Page from ExportInvoicePages is 1-based, while PdfSharp pages are 0-based. Example: a
        // 3-page statement followed by a 2-page invoice gives Page 4, so start is 3 and pages 3
        // and 4 are copied.
        var start = export.page.Page - 1;
        Accounting.Require(start >= 0 && pageCount > 0 && start + pageCount <= packet.PageCount, "The saved packet does not contain the invoice pages recorded in its audit.");
        using var invoicePdf = new PdfSharp.Pdf.PdfDocument();
        for (var copyPage = start; copyPage < start + pageCount; copyPage++) invoicePdf.AddPage(packet.Pages[copyPage]);
        using var buffer = new MemoryStream();
        // Passing false leaves the stream open, so ToArray can still read it after saving.
        invoicePdf.Save(buffer, false);
        return buffer.ToArray();
    }
    /// <summary>
    /// Recomputes where each invoice begins inside an export packet, from the audit alone, in the
    /// same order Packet writes pages. A full batch starts with its statement pages, a small batch
    /// has none, and invoices already posted to accounting are skipped. Example: a 2-page
    /// statement, then invoice A with 3 pages and invoice B with 1 page, gives A at page 3 and B at
    /// page 6.
    /// </summary>
    public static List<ExportInvoicePage> ExportInvoicePages(ExportRecord export)
    {
        var (batch, accounts) = GlCoding.ReadExportAudit(export);
        var page = batch.IsSmallBatch ? 1 : batch.Statement.PageCount + 1;
        var copies = new List<ExportInvoicePage>();
        foreach (var invoice in batch.Invoices.Where(invoice => !invoice.AlreadyPostedToAccounting))
        {
            var pages = invoice.SelectedVersion == "summary" ? invoice.SummaryPages : invoice.DetailPages;
            Accounting.Require(pages.Count > 0, "Saved packet audit contains an invoice without pages.");
            // The fingerprint is recaptured from the audit's invoice and accounts at the export's
            // creation time, so SavedCodedInvoice can match it against an invoice's saved coding
            // snapshot.
            copies.Add(new(export.Id, export.BatchId, invoice.Number, page, export.Created, GlCoding.Capture(invoice, accounts, export.Created, "export").Fingerprint));
            page += pages.Count;
        }
        return copies;
    }

    /// <summary>
    /// Turns printed money into a decimal: it strips "$", commas and spaces, and moves a trailing
    /// minus to the front. Example: "$1,234.50-" becomes "-1234.50", which gives -1234.50. Any
    /// other leftover text makes decimal.Parse throw a FormatException.
    /// </summary>
    public static decimal Money(string value) { value = value.Trim().Replace("$", "").Replace(",", "").Replace(" ", ""); if (value.EndsWith('-')) value = "-" + value[..^1]; return decimal.Parse(value, System.Globalization.NumberStyles.AllowLeadingSign | System.Globalization.NumberStyles.AllowDecimalPoint, System.Globalization.CultureInfo.InvariantCulture); }
    /// <summary>
    /// Returns capture group 1, trimmed, matching case-insensitively; a failed match yields an
    /// empty string rather than null.
    /// </summary>
    private static string Match(string text, string pattern) => Regex.Match(text, pattern, RegexOptions.IgnoreCase).Groups[1].Value.Trim();
    /// <summary>
    /// Converts MM/dd/yyyy to yyyy-MM-dd, for example "03/07/2024" to "2024-03-07", and returns ""
    /// for empty or unparsable input.
    /// </summary>
    private static string Date(string value) => DateOnly.TryParseExact(value, "MM/dd/yyyy", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var date) ? date.ToString("yyyy-MM-dd") : "";
    /// <summary>
    /// Accepts only content larger than 5 bytes and at most 40 MiB that starts with "%PDF-" and has
    /// 1 to 500 pages. The id is the lowercase SHA-256 of the bytes, so uploading identical content
    /// twice reuses one stored file.
    /// </summary>
    public DocumentRef Upload(byte[] bytes, string name)
    {
        Accounting.Require(bytes.Length > 5 && bytes.Length <= 40 * 1024 * 1024 && Encoding.ASCII.GetString(bytes, 0, 5) == "%PDF-", "Upload a PDF of at most 40 MB.");
        using var pdf = PdfDocument.Open(bytes); Accounting.Require(pdf.NumberOfPages > 0 && pdf.NumberOfPages <= 500, "PDF must contain 1 to 500 pages.");
        var id = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant(); var path = store.DocumentPath(id);
        // Writing to a uniquely named temporary file and then moving it means the final path never
        // holds a partly written file. The finally block removes the temporary file if the write
        // or the move throws, for example when File.Move finds the target already created.
        if (!File.Exists(path)) { var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp"; try { File.WriteAllBytes(temporary, bytes); File.Move(temporary, path); } finally { if (File.Exists(temporary)) File.Delete(temporary); } }
        // Only the file-name part of the supplied name is kept; the id fills both id positions and
        // the kind is "source".
        return new(id, Path.GetFileName(name), id, pdf.NumberOfPages, "source");
    }
    /// <summary>
    /// Pages are separated by a blank line, and each page's text is rebuilt line by line from word
    /// positions by Text.
    /// </summary>
    public string ExtractText(string id) { using var pdf = PdfDocument.Open(store.DocumentPath(id)); return string.Join("\n\n", pdf.GetPages().Select(Text)); }
    public static string ExtractText(byte[] bytes) { using var pdf = PdfDocument.Open(bytes); return string.Join("\n\n", pdf.GetPages().Select(Text)); }
    /// <summary>
    /// Summary page indices are 0-based while PdfPig's GetPage is 1-based, hence the +1; all of the
    /// invoice's summary pages are joined before parsing.
    /// </summary>
    public InvoiceSummary Summary(Batch batch, Invoice invoice)
    {
        using var pdf = PdfDocument.Open(store.DocumentPath(batch.Summary.Id));
        Accounting.Require(invoice.SummaryPages.Count > 0, "This invoice has no summary page.");
        return ReadSummary(string.Join("\n", invoice.SummaryPages.Select(i => Text(pdf.GetPage(i + 1)))));
    }
    /// <summary>
    /// Reads labelled totals and account rows from summary text. Only labels that appear are added
    /// to totals, and "Net Invoice Amount" must be among them or the call throws.
    /// </summary>
    public static InvoiceSummary ReadSummary(string text)
    {
        var accounts = new List<SummaryAccount>(); var totals = new List<SummaryTotal>();
        // Total Quantity takes a whole number with optional commas. Every other label needs an
        // amount with exactly two decimals, an optional "$" and a leading or trailing minus.
        foreach (var label in new[] { "Total Quantity", "Total Gross Amount", "Total Core Amount", "Total Discounts", "Total Shipping Charges", "Total Other Charges", "State Tax", "County Tax", "City Tax", "Net Invoice Amount" })
        { var value = Match(text, Regex.Escape(label) + ":\\s*(" + (label == "Total Quantity" ? "-?[\\d,]+" : "-?\\$?\\s*[\\d,]+\\.\\d{2}-?") + ")"); if (value != "") totals.Add(new(label, Money(value))); }
        // Account rows are taken only between the "Account Summary" heading and "Total Quantity";
        // if either is missing or they are out of order, no accounts are read.
        var start = text.IndexOf("Account Summary", StringComparison.OrdinalIgnoreCase); var end = text.IndexOf("Total Quantity", StringComparison.OrdinalIgnoreCase);
        if (start >= 0 && end > start)
            foreach (var line in text[start..end].Split('\n'))
            {
                // The lookahead makes the match zero-width, so a candidate is tried at each
                // position on the line. A row is a 3-digit code with an optional -X or /X suffix,
                // then a description starting with a capital letter, then an amount at the line
                // end. Taking the last match keeps the rightmost code that still forms a full row;
                // for example, on "100 PARTS 5.00 200 LABOR 7.50" only 200, LABOR, 7.50 is kept.
                var rows = Regex.Matches(line, "(?=(?<![\\w/-])(?<code>\\d{3}(?:[-/][A-Z0-9]+)?)\\s+(?<description>[A-Z][^\\r\\n]*?)\\s+(?<amount>-?\\$?\\s*[\\d,]+\\.\\d{2}-?)\\s*$)");
                if (rows.Count == 0) continue;
                var row = rows[^1]; accounts.Add(new(row.Groups["code"].Value, row.Groups["description"].Value.Trim(), Money(row.Groups["amount"].Value)));
            }
        Accounting.Require(totals.Any(t => t.Label == "Net Invoice Amount"), "Invoice summary totals could not be read. Check the original summary PDF.");
        return new(accounts, totals);
    }
    /// <summary>
    /// Builds invoices from a stored historical PDF in which every page must carry an invoice
    /// number. Pages are grouped by number in order of first appearance, and all of them are
    /// treated as detail pages.
    /// </summary>
    public List<Invoice> HistoricalSource(string id)
    {
        // Parse uses only the document id, so the page count of 0 in this reference has no effect.
        var pages = Parse(new(id, "", id, 0, "source"));
        Accounting.Require(pages.All(p => p.Number != ""), "Historical original contains unrecognized invoice pages. Enter its metadata manually instead.");
        return pages.GroupBy(p => p.Number).Select(group =>
        {
            // Date and customer come from the group's first page; type is the first non-empty type
            // across the group.
            var item = new Invoice { Number = group.Key, Date = group.First().Date, Customer = group.First().Customer }; item.Type = group.Select(p => p.Type).FirstOrDefault(t => t != "") ?? "";
            item.Net = group.FirstOrDefault(p => p.Net != null)?.Net ?? throw new ArgumentException("Historical net amount is missing.");
            item.DetailPages = group.Select(p => p.Index).ToList();
            item.EvidenceText = string.Join("\n", group.Select(p => p.Text));
            item.Lines = group.SelectMany(p => p.Lines).ToList();
            // Date and type must both be recognized. Every page that states a net must agree with
            // the first net found, otherwise the import throws.
            Accounting.Require(item.Date != "" && item.Type != "", "Historical original date/type could not be recognized."); Accounting.Require(group.All(p => p.Net == null || p.Net == item.Net), "Historical original has conflicting net amounts.");
            return item; }).ToList();
    }
    /// <summary>
    /// Groups a page's words into visual lines. Words are sorted top to bottom, which is descending
    /// Bottom because PDF y grows upward. A new line starts when a word's bottom is more than 2.5
    /// points from the current line's first word, so small drifts do not pile up. Example: bottoms
    /// 700, 699 and 697 give one line holding 700 and 699, and a new line for 697. Each line is
    /// then sorted left to right.
    /// </summary>
    internal static List<List<Word>> WordLines(Page page)
    {
        var ordered = page.GetWords().OrderByDescending(w => w.BoundingBox.Bottom).ToList();
        var rows = new List<List<Word>>();
        foreach (var word in ordered)
        {
            var row = rows.LastOrDefault();
            if (row is null || Math.Abs(row[0].BoundingBox.Bottom - word.BoundingBox.Bottom) > 2.5) rows.Add([word]);
            else row.Add(word);
        }
        return rows.Select(line => line.OrderBy(w => w.BoundingBox.Left).ToList()).ToList();
    }
    private static string LineText(List<Word> line) => string.Join(" ", line.Select(w => w.Text));
    private static string Text(Page page) => string.Join("\n", WordLines(page).Select(LineText));
    /// <summary>
    /// Parses every page of a stored document into header fields and line items; page indices in
    /// the result are 0-based.
    /// </summary>
    private List<ParsedPage> Parse(DocumentRef document)
    {
        using var pdf = PdfDocument.Open(store.DocumentPath(document.Id));
        var pages = new List<ParsedPage>();
        foreach (var page in pdf.GetPages())
        {
            var lines = WordLines(page);
            var text = string.Join("\n", lines.Select(LineText));
            // The invoice number is letters and digits containing at least one digit; Match
            // ignores case.
            var number = Match(text, "Invoice\\s+Number:\\s*([A-Z0-9]*\\d[A-Z0-9]*)");
            var date = Date(Match(text, "Invoice\\s+Date:\\s*(\\d{2}/\\d{2}/\\d{4})"));
            var customer = Match(text, "Customer\\s+Code:\\s*(\\d+)");
            // Falls back to a six-digit code written without a colon when the "Customer Code:"
            // form is absent.
            if (customer == "") customer = Match(text, "Customer\\s+Code\\s+(\\d{6})");
            // The type stops lazily at the first line break or at a following "Invoice Date:" or
            // "Due Date:" label, so labels printed on the same line are not included.
            var type = Match(text, "Invoice\\s+Type:\\s*([^\\r\\n]*?)(?:\\r?\\n|Invoice\\s+Date:|Due\\s+Date:|$)");
            var net = Match(text, "Net\\s+Invoice\\s+Amount:\\s*(-?\\$?\\s*[\\d,]+\\.\\d{2}-?)");
            var invoiceLines = new List<InvoiceLine>();
            foreach (var words in lines)
            {
                var line = LineText(words);
                var tokens = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                // A line item needs at least 10 tokens and a dd/dd/dd date. Its last 8 tokens must
                // all be numbers, with optional commas, decimals and a trailing minus. Of those 8,
                // positions 0, 2, 3, 5 and 7 are used below as quantity, gross, core, other and
                // extended.
                if (tokens.Length < 10 || !Regex.IsMatch(line, "\\d{2}/\\d{2}/\\d{2}")) continue;
                var numbers = tokens.TakeLast(8).ToArray();
                if (!numbers.All(c => Regex.IsMatch(c, "^-?[\\d,]+(?:\\.\\d+)?-?$"))) continue;
                var prefix = string.Join(" ", tokens.SkipLast(8));
                // Looks for two 8-digit numbers in the prefix; whatever follows them is the
                // description. When they are missing, the whole prefix serves as the description.
                var parts = Regex.Match(prefix, "\\b(\\d{8})\\s+(\\d{8})(?:\\s+(.+))?$");
                // Reads the 3-digit facility code and the shipment number that follow the date,
                // when a run of at least two capital letters comes later on the line.
                var shipment = Regex.Match(prefix, "\\b\\d{2}/\\d{2}/\\d{2}\\s+(?<pdc>\\d{3})\\s+(?<shipment>\\d+)\\s+\\d+\\s+[A-Z]{2,}\\b");
                var description = parts.Success ? parts.Groups[3].Value : prefix;
                // When the two numbers end the prefix with no text after them, the description is
                // printed on a different baseline. The word pair is found among this line's words;
                // the range stops two short of the end, so index+1 and index+2 stay in bounds.
                if (parts.Success && description == "")
                {
                    var at = Enumerable.Range(0, Math.Max(0, words.Count - 2)).FirstOrDefault(index => words[index].Text == parts.Groups[1].Value && words[index + 1].Text == parts.Groups[2].Value, -1);
                    if (at >= 0)
                    {
                        var shipped = words[at + 1].BoundingBox; var quantityBox = words[at + 2].BoundingBox;
                        // Collects words from every line of the page that lie horizontally between
                        // the second number and the following word, and vertically within 1.5 word
                        // heights of the second number.
                        description = string.Join(" ", lines.SelectMany(row => row).Where(word => word.BoundingBox.Left > shipped.Right && word.BoundingBox.Right < quantityBox.Left && Math.Abs(word.BoundingBox.Bottom - shipped.Bottom) <= shipped.Height * 1.5).Select(word => word.Text));
                    }
                }
                // The line amount is gross plus core unless gross, core and other are all zero, in
                // which case extended is used. Example: gross 10.00 and core 2.00 give 12.00; all
                // three zero with extended 15.00 gives 15.00.
                var gross = Money(numbers[2]); var core = Money(numbers[3]); var other = Money(numbers[5]); var extended = Money(numbers[7]);
                // A trailing minus on the quantity becomes its sign, so "3-" gives -3; an
                // unparsable quantity gives null.
                decimal? quantity = decimal.TryParse(numbers[0].TrimEnd('-').Replace(",", ""), System.Globalization.NumberStyles.AllowLeadingSign | System.Globalization.NumberStyles.AllowDecimalPoint, System.Globalization.CultureInfo.InvariantCulture, out var parsedQuantity) ? (numbers[0].EndsWith('-') ? -parsedQuantity : parsedQuantity) : null;
                // A positive quantity on a line with a negative extended amount is made negative,
                // so the quantity carries the sign of the amount.
                if (quantity > 0 && extended < 0) quantity = -quantity;
                // The two 8-digit numbers are passed in the reverse order of their appearance.
                // BilledQuantity stays null without the number pair or when the quantity is zero.
                invoiceLines.Add(new InvoiceLine(parts.Success ? parts.Groups[2].Value : "", parts.Success ? parts.Groups[1].Value : "", description, gross == 0 && core == 0 && other == 0 ? extended : gross + core, page.Number - 1)
                {
                    FacilityCode = shipment.Success ? shipment.Groups["pdc"].Value : "",
                    ShipmentNumber = shipment.Success ? shipment.Groups["shipment"].Value : "",
                    BilledQuantity = !parts.Success || quantity == 0 ? null : quantity,
                    BilledExtendedAmount = parts.Success ? extended : null
                });
            }
            // PdfPig page numbers are 1-based, so the stored index is shifted to 0-based; net is
            // null when no net label was found.
            pages.Add(new(page.Number - 1, text, number, date, customer, type, net == "" ? null : Money(net), invoiceLines));
        }
        return pages;
    }
    /// <summary>
    /// Builds a weekly batch keyed on the statement's invoice rows; duplicate invoice numbers keep
    /// their first row. Net, date and customer come from the statement, and the summary and detail
    /// pages are checked against them, with each problem recorded as an issue rather than thrown.
    /// </summary>
    public Batch Import(DocumentRef statement, DocumentRef summary, DocumentRef detail)
    {
        var weekly = WeeklyStatements.Parse(ExtractText(statement.Id));
        var statementCustomer = weekly.Customer;
        var summaries = Parse(summary); var details = Parse(detail);
        var batch = new Batch { Statement = statement, Summary = summary, Detail = detail, Issues = weekly.Issues.ToList() };
        foreach (var row in weekly.Invoices.DistinctBy(row => row.Number))
        {
            var number = row.Number; var amount = row.Net; var date = row.Date;
            var summaryPages = summaries.Where(p => p.Number == number).ToList();
            var detailPages = details.Where(p => p.Number == number).ToList();
            var invoice = new Invoice { Number = number, Date = date, StatementNet = amount, Net = amount, SummaryPages = summaryPages.Select(p => p.Index).ToList(), DetailPages = detailPages.Select(p => p.Index).ToList(), EvidenceText = string.Join("\n", detailPages.Select(p => p.Text)), Lines = detailPages.SelectMany(p => p.Lines).ToList() };
            invoice.Type = summaryPages.Concat(detailPages).Select(p => p.Type).FirstOrDefault(t => t != "") ?? "";
            invoice.Customer = statementCustomer;
            if (summaryPages.Count != 1) invoice.Issues.Add("Expected exactly one summary page for this invoice.");
            if (detailPages.Count == 0) invoice.Issues.Add("Detailed invoice pages are missing.");
            if (invoice.Type == "") invoice.Issues.Add("Invoice type could not be extracted.");
            // Each source version is checked separately. Every page must carry the statement date,
            // and pages with an unread customer are tolerated as long as one page matches. An
            // empty version reports a missing net, while HasCompletePages returns true for it,
            // because missing pages are flagged separately above.
            foreach (var version in new[] { summaryPages, detailPages })
            {
                if (!version.Any(p => p.Net != null)) invoice.Issues.Add("Invoice net amount could not be extracted from a source version.");
                if (version.Any(p => p.Net != null && p.Net != amount)) invoice.Issues.Add("Invoice net differs from the weekly statement.");
                if (version.Any(p => p.Date != date)) invoice.Issues.Add("Invoice date differs from the weekly statement.");
                if (version.Any(p => p.Customer != "" && p.Customer != statementCustomer)) invoice.Issues.Add("Customer code differs between documents.");
                if (!version.Any(p => p.Customer == statementCustomer)) invoice.Issues.Add("Customer code could not be verified for a source version.");
                if (!HasCompletePages(version)) invoice.Issues.Add("Missing or duplicate continuation pages in a source version.");
            }
            // The stamp page defaults to the first summary page, or 0 when there is none.
            invoice.StampPage = summaryPages.FirstOrDefault()?.Index ?? 0;
            invoice.Issues = invoice.Issues.Distinct().ToList();
            batch.Invoices.Add(invoice);
        }
        Accounting.Require(batch.Invoices.Count > 0, "No statement invoice rows were recognized.");
        // Batch-level issues flag pages without an invoice number and pages whose invoice is not
        // on the statement; unnumbered pages trigger both.
        foreach (var pages in new[] { summaries, details })
        {
            if (pages.Any(p => p.Number == "")) batch.Issues.Add("An invoice PDF contains pages without a recognized invoice identifier.");
            if (pages.Any(p => !batch.Invoices.Any(i => i.Number == p.Number))) batch.Issues.Add("Invoice PDF includes invoices absent from the weekly statement.");
        }
        return batch;
    }
    /// <summary>
    /// Each page must carry "Page n of m" with m equal to the number of pages, and the n values,
    /// once sorted, must be exactly 1 to that count. Only the first marker on each page is read.
    /// Example: two pages both marked "Page 1 of 2" sort to [1,1], not [1,2], so the check fails.
    /// </summary>
    private static bool HasCompletePages(List<ParsedPage> pages)
    {
        var markers = pages.Select(p => Regex.Match(p.Text, "Page\\s+(\\d+)\\s+of\\s+(\\d+)")).ToList();
        // int.Parse on the second line cannot fail, because the && only reaches it after every
        // marker has passed TryParse.
        return markers.All(p => p.Success && int.TryParse(p.Groups[1].Value, out _) && int.TryParse(p.Groups[2].Value, out var total) && total == pages.Count)
            && markers.Select(p => int.Parse(p.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture)).Order().SequenceEqual(Enumerable.Range(1, pages.Count));
    }
    /// <summary>
    /// Builds a small batch with no statement. Invoice numbers come from all pages, in order of
    /// first appearance with summary pages first, and unnumbered pages are skipped after being
    /// flagged.
    /// </summary>
    public Batch ImportInvoices(DocumentRef summary, DocumentRef detail)
    {
        var summaries = Parse(summary); var details = Parse(detail);
        var batch = new Batch { IsSmallBatch = true, Summary = summary, Detail = detail };
        if (summaries.Concat(details).Any(p => p.Number == "")) batch.Issues.Add("An invoice PDF contains pages without a recognized invoice identifier.");
        foreach (var number in summaries.Concat(details).Select(p => p.Number).Where(n => n != "").Distinct())
        {
            var summaryPages = summaries.Where(p => p.Number == number).ToList();
            var detailPages = details.Where(p => p.Number == number).ToList();
            var all = summaryPages.Concat(detailPages).ToList();
            // The first page, a summary page when one exists, supplies date and customer; each
            // other page is then checked against it.
            var first = all[0];
            var invoice = new Invoice { Number = number, Date = first.Date, Customer = first.Customer };
            invoice.Type = all.Select(p => p.Type).FirstOrDefault(t => t != "") ?? "";
            // With no net on any page the net becomes 0, and each version also reports that its
            // net could not be extracted.
            invoice.Net = all.FirstOrDefault(p => p.Net != null)?.Net ?? 0;
            invoice.SummaryPages = summaryPages.Select(p => p.Index).ToList();
            invoice.DetailPages = detailPages.Select(p => p.Index).ToList();
            invoice.EvidenceText = string.Join("\n", detailPages.Select(p => p.Text));
            invoice.Lines = detailPages.SelectMany(p => p.Lines).ToList();
            invoice.StampPage = summaryPages.FirstOrDefault()?.Index ?? 0;
            if (summaryPages.Count != 1) invoice.Issues.Add("Expected exactly one summary page for this invoice.");
            if (detailPages.Count == 0) invoice.Issues.Add("Detailed invoice pages are missing.");
            if (invoice.Type == "") invoice.Issues.Add("Invoice type could not be extracted.");
            if (invoice.Date == "") invoice.Issues.Add("Invoice date could not be extracted.");
            if (invoice.Customer == "") invoice.Issues.Add("Customer code could not be extracted.");
            foreach (var version in new[] { summaryPages, detailPages })
            {
                if (!version.Any(p => p.Net != null)) invoice.Issues.Add("Invoice net amount could not be extracted from a source version.");
                if (version.Any(p => p.Net != null && p.Net != invoice.Net)) invoice.Issues.Add("Invoice net differs between source documents.");
                if (version.Any(p => p.Date != invoice.Date)) invoice.Issues.Add("Invoice date differs between source documents.");
                if (version.Any(p => p.Customer != "" && p.Customer != invoice.Customer)) invoice.Issues.Add("Customer code differs between documents.");
                if (!version.Any(p => p.Customer != "" && p.Customer == invoice.Customer)) invoice.Issues.Add("Customer code could not be verified for a source version.");
                if (version.Any(p => p.Type != "" && p.Type != invoice.Type)) invoice.Issues.Add("Invoice type differs between source documents.");
                if (!version.Any(p => p.Type != "" && p.Type == invoice.Type)) invoice.Issues.Add("Invoice type could not be verified for a source version.");
                if (!HasCompletePages(version)) invoice.Issues.Add("Missing or duplicate continuation pages in a source version.");
            }
            invoice.Issues = invoice.Issues.Distinct().ToList();
            batch.Invoices.Add(invoice);
        }
        Accounting.Require(batch.Invoices.Count > 0, "No invoice identifiers were recognized.");
        return batch;
    }
    /// <summary>
    /// Builds the packet PDF. A preview may include already posted invoices and may show overlaps;
    /// an export requires clean, approved, confirmed and validly coded invoices whose approval
    /// fingerprint matches the current state. A practice preview draws one invoice's stamp page on
    /// a blank Letter page without opening any source PDF.
    /// </summary>
    public byte[] Packet(Batch batch, AppState state, bool preview, string? onlyInvoice = null, bool showOverlap = false, Action<bool, double, double>? reportPlacement = null, bool practice = false)
    {
        // Practice is allowed only as a preview of a single named invoice.
        Accounting.Require(!practice || preview && onlyInvoice != null, "Practice previews require one invoice.");
        var invoices = batch.Invoices.Where(i => (preview || !i.AlreadyPostedToAccounting) && (onlyInvoice == null || i.Number == onlyInvoice)).ToList();
        if (!preview)
        {
            Accounting.Require(invoices.Count > 0, "No invoices remain to export; all invoices are already posted to accounting.");
            Accounting.Require(batch.Issues.Count == 0, string.Join(" ", batch.Issues));
            foreach (var invoice in invoices)
            {
                Accounting.Require(invoice.Issues.Count == 0 && invoice.Approved && invoice.PlacementConfirmed && invoice.ApprovalFingerprint == Accounting.Fingerprint(state), "Invoice " + invoice.Number + " needs a valid approval.");
                Accounting.ValidateInvoiceCoding(invoice.Allocations, invoice.Net, invoice.IsRalvevan, invoice.ReviewNote, state);
            }
        }
        using var output = new PdfSharp.Pdf.PdfDocument();
        // The statement is not opened for practice previews or small batches; its pages lead the
        // output only when the whole batch is built.
        using var statement = practice || batch.IsSmallBatch ? null : PdfReader.Open(store.DocumentPath(batch.Statement.Id), PdfDocumentOpenMode.Import);
        using var summary = practice ? null : PdfReader.Open(store.DocumentPath(batch.Summary.Id), PdfDocumentOpenMode.Import);
        using var detail = practice ? null : PdfReader.Open(store.DocumentPath(batch.Detail.Id), PdfDocumentOpenMode.Import);
        if (onlyInvoice == null && statement != null)
            foreach (PdfPage statementPage in statement.Pages) output.AddPage(statementPage);
        // Invoices are written in batch order, each with its selected version's pages in stored
        // order; ExportInvoicePages counts pages in this same order.
        foreach (var invoice in invoices)
        {
            var source = invoice.SelectedVersion == "summary" ? summary : detail;
            var pages = invoice.SelectedVersion == "summary" ? invoice.SummaryPages : invoice.DetailPages;
            // The stamp page must belong to the selected version, even in practice mode.
            Accounting.Require(pages.Contains(invoice.StampPage), "Stamp page must belong to the selected invoice version.");
            foreach (var index in practice ? new List<int> { invoice.StampPage } : pages)
            {
                var page = practice ? output.AddPage() : output.AddPage(source!.Pages[index]);
                if (practice)
                {
                    page.Size = PdfSharp.PageSize.Letter;
                    using var sample = XGraphics.FromPdfPage(page);
                    sample.DrawString("SAMPLE PAGE - NOT AN INVOICE", new XFont("Local", 16, XFontStyleEx.Bold), XBrushes.Red, 36, 36);
                    sample.DrawString("Practice preview only. Placement has not been checked against the original invoice.", new XFont("Local", 9), XBrushes.Red, 36, 54);
                }
                // Only the stamp page gets a stamp, and only when the invoice is marked Ralvevan
                // or has allocations; Ralvevan coding is validated again here even in preview.
                if (index != invoice.StampPage || !invoice.IsRalvevan && invoice.Allocations.Count == 0) continue;
                if (invoice.IsRalvevan) Accounting.ValidateInvoiceCoding(invoice.Allocations, invoice.Net, true, invoice.ReviewNote, state);
                // Stamp coordinates assume an unrotated page.
                Accounting.Require(page.Rotate == 0, "Rotated stamp pages need a normalized source PDF before stamping.");
                // The stamp layout is designed for a width of 250 points and scaled by width/250.
                // Example: width 375 gives a scale of 1.5, so each 39-point row becomes 58.5
                // points.
                double x = (double)invoice.StampX, y = (double)invoice.StampY, width = (double)invoice.StampWidth;
                var fixedCodes = state.Settings.StampAccounts.Where(code => !string.IsNullOrWhiteSpace(code)).ToArray();
                // Sums allocations per account, then merges accounts that share a code, joining
                // their distinct labels with "; ". An allocation whose account is not in the state
                // throws.
                var rows = invoice.Allocations.GroupBy(a => a.AccountId).Select(group =>
                {
                    var account = state.Accounts.FirstOrDefault(a => a.Id == group.Key) ?? throw new ArgumentException("Unknown allocation account.");
                    return (Code: account.Code, Label: account.Label, Amount: group.Sum(a => a.Amount));
                }).GroupBy(row => row.Code).Select(group => (Code: group.Key, Label: string.Join("; ", group.Select(row => row.Label).Distinct()), Amount: group.Sum(row => row.Amount))).ToList();
                // Codes not among the fixed stamp accounts are drawn after the fixed rows in the
                // "parts" style.
                var extra = rows.Where(row => !fixedCodes.Contains(row.Code)).ToList();
                var scale = width / 250;
                using var graphics = XGraphics.FromPdfPage(page, XGraphicsPdfPageOptions.Append);
                Accounting.Require(invoice.MessageFontSize >= 8 && invoice.MessageFontSize <= 24, "Message font size must be between 8 and 24 points.");
                // The printed note may hold at most 4000 characters for Ralvevan invoices and 100
                // otherwise, counting line breaks.
                var limit = invoice.IsRalvevan ? 4000 : 100;
                Accounting.Require(invoice.ReviewNote.Length <= limit, $"Printed instruction must be at most {limit} characters including line breaks.");
                var fontSize = (double)invoice.MessageFontSize;
                var messageFont = new XFont("Local", fontSize * scale);
                var lineHeight = (fontSize + 4) * scale;
                // Converts the font's descent from font units to points and uses at least 2*scale,
                // leaving room below the last message line.
                var descent = Math.Max(2 * scale, Math.Abs(messageFont.Metrics.Descent) * messageFont.Size / messageFont.Metrics.UnitsPerEm);
                var messageLines = new List<string>();
                // Breaks the note at line breaks into paragraphs and wraps each one greedily to
                // the stamp width; a single word wider than the stamp throws. A blank paragraph
                // adds an empty line that counts toward the height but is not drawn.
                if (!string.IsNullOrWhiteSpace(invoice.ReviewNote))
                    foreach (var paragraph in invoice.ReviewNote.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n'))
                    {
                        var current = "";
                        foreach (var word in paragraph.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries))
                        {
                            Accounting.Require(graphics.MeasureString(word, messageFont).Width <= width, "A printed message word is too long for the stamp width. Reduce the message font size or increase the width.");
                            var candidate = current == "" ? word : current + " " + word;
                            if (graphics.MeasureString(candidate, messageFont).Width > width) { messageLines.Add(current); current = word; }
                            else current = candidate;
                        }
                        messageLines.Add(current);
                    }
                // Stamp height is (14 + rows*39)*scale, where the "parts" style counts every fixed
                // code plus the extras. Example: 3 fixed codes and 1 extra at scale 1 give 14 +
                // 4*39 = 170 points.
                var stampHeight = (14 + (invoice.StampStyle == "parts" ? fixedCodes.Length + extra.Count : rows.Count) * 39) * scale;
                // A Ralvevan stamp is a 22-point header plus the message lines and a bottom
                // margin; any other stamp is the code rows plus, when a note exists, its lines and
                // the descent.
                var height = invoice.IsRalvevan ? 22 * scale + messageLines.Count * lineHeight + Math.Max(6 * scale, descent) : stampHeight + (messageLines.Count > 0 ? messageLines.Count * lineHeight + descent : 0);
                // Placement uses a top-left origin with y growing downward, and the whole stamp,
                // including the message, must fit on the page.
                Accounting.Require(x >= 0 && y >= 0 && width >= 250 && x + width <= page.Width.Point && y + height <= page.Height.Point, "Stamp falls outside the page. Adjust placement or width.");
                var overlaps = new List<XRect>();
                if (!practice)
                {
                    // The source page is reopened with PdfPig to find printed words that the stamp
                    // would cover.
                    using var text = PdfDocument.Open(store.DocumentPath(invoice.SelectedVersion == "summary" ? batch.Summary.Id : batch.Detail.Id));
                    var sourcePage = text.GetPage(index + 1);
                    foreach (var word in sourcePage.GetWords())
                    {
                        var box = word.BoundingBox;
                        // PdfPig boxes are measured from the bottom of the page, so top and bottom
                        // are flipped against the page height to match the stamp's top-down
                        // coordinates; the test below is a strict rectangle intersection.
                        var top = sourcePage.Height - box.Top;
                        var bottom = sourcePage.Height - box.Bottom;
                        if (box.Left < x + width && box.Right > x && top < y + height && bottom > y) overlaps.Add(new XRect(box.Left, top, box.Width, bottom - top));
                    }
                }
                // Any overlap stops an export; a preview continues only when showOverlap is set,
                // and the overlaps are then drawn in red.
                Accounting.Require(overlaps.Count == 0 || preview && showOverlap, "The stamp overlaps existing printed text. Move it, choose another invoice page, or use the compact style.");
                // Reports whether an overlap exists and the largest x and y that keep the stamp on
                // the page.
                reportPlacement?.Invoke(overlaps.Count > 0, page.Width.Point - width, page.Height.Point - height);
                var font = new XFont("Local", 19 * scale);
                var labelFont = new XFont("Local", 26 * scale, XFontStyleEx.Bold);
                var linePen = new XPen(XColors.Black, 1 * scale);
                // Draws one coding row with its baseline at y + (29 + row*39)*scale. The optional
                // descriptor sits above the row, and the "code -" label is right-aligned to
                // 110*scale; both shrink to fit 110*scale. A rule runs from 120*scale to the right
                // edge, and any amount is written on it and must fit within 130*scale. Example:
                // row 0 at scale 1 has its baseline at y+29 and the rule at y+37.
                void DrawRow(string code, string descriptor, decimal? value, int row)
                {
                    var baseline = y + (29 + row * 39) * scale;
                    if (invoice.ShowCodingDescriptions && !string.IsNullOrWhiteSpace(descriptor))
                    {
                        var descriptorFont = new XFont("Local", 8 * scale);
                        var descriptorWidth = graphics.MeasureString(descriptor, descriptorFont).Width;
                        if (descriptorWidth > 110 * scale) descriptorFont = new XFont("Local", 8 * scale * 110 * scale / descriptorWidth);
                        graphics.DrawString(descriptor, descriptorFont, XBrushes.Black, x, baseline - 21 * scale);
                    }
                    var label = code + " -";
                    var labelWidth = graphics.MeasureString(label, labelFont).Width;
                    var fitted = labelWidth > 110 * scale ? new XFont("Local", labelFont.Size * 110 * scale / labelWidth, XFontStyleEx.Bold) : labelFont;
                    var fittedWidth = graphics.MeasureString(label, fitted).Width;
                    graphics.DrawString(label, fitted, XBrushes.Black, x + 110 * scale - fittedWidth, baseline);
                    graphics.DrawLine(linePen, x + 120 * scale, baseline + 8 * scale, x + width, baseline + 8 * scale);
                    if (value is null) return;
                    var amount = StampAmount(value.Value);
                    Accounting.Require(graphics.MeasureString(amount, font).Width <= 130 * scale, "Amount does not fit the stamp amount area.");
                    graphics.DrawString(amount, font, XBrushes.Black, x + 120 * scale, baseline);
                }
                if (invoice.IsRalvevan)
                {
                    // The first message line's baseline sits (26 + fontSize)*scale below the stamp
                    // top, under the bold header.
                    graphics.DrawString("RALVEVAN", new XFont("Local", 16 * scale, XFontStyleEx.Bold), XBrushes.Black, x, y + 18 * scale);
                    for (var line = 0; line < messageLines.Count; line++)
                        if (messageLines[line] != "") graphics.DrawString(messageLines[line], messageFont, XBrushes.Black, x, y + (26 + fontSize) * scale + line * lineHeight);
                }
                else if (invoice.StampStyle == "parts")
                {
                    // Every fixed code gets a row, even without allocations, and its amount is
                    // left blank. Its descriptor falls back to the labels of active accounts with
                    // that code.
                    for (var row = 0; row < fixedCodes.Length; row++)
                    {
                        var matches = rows.Where(r => r.Code == fixedCodes[row]).ToList();
                        var descriptor = matches.Count > 0 ? matches[0].Label : string.Join("; ", state.Accounts.Where(a => a.Active && a.Code == fixedCodes[row]).Select(a => a.Label).Distinct());
                        DrawRow(fixedCodes[row], descriptor, matches.Count != 0 ? matches.Sum(r => r.Amount) : null, row);
                    }
                    for (var row = 0; row < extra.Count; row++) DrawRow(extra[row].Code, extra[row].Label, extra[row].Amount, fixedCodes.Length + row);
                }
                else
                    for (var row = 0; row < rows.Count; row++) DrawRow(rows[row].Code, rows[row].Label, rows[row].Amount, row);
                // The note goes below the code rows; its first baseline is (fontSize + 4)*scale
                // below the stamp height.
                if (!invoice.IsRalvevan && messageLines.Count > 0)
                    for (var line = 0; line < messageLines.Count; line++)
                        if (messageLines[line] != "") graphics.DrawString(messageLines[line], messageFont, XBrushes.Black, x, y + stampHeight + (fontSize + 4) * scale + line * lineHeight);
                if (preview)
                {
                    // The preview banner uses fixed, unscaled page coordinates near the top-left
                    // corner.
                    graphics.DrawString("PREVIEW - NOT FOR ACCOUNTING", new XFont("Local", 8), XBrushes.Red, 36, 10);
                    if (overlaps.Count > 0)
                    {
                        graphics.DrawString("OVERLAP WARNING - Red boxes mark conflicting text. Move the stamp before approval.", new XFont("Local", 8), XBrushes.Red, 36, 22);
                        var warningPen = new XPen(XColors.Red, 1);
                        graphics.DrawRectangle(warningPen, x, y, width, height);
                        foreach (var overlap in overlaps) graphics.DrawRectangle(warningPen, overlap);
                    }
                }
            }
        }
        using var buffer = new MemoryStream();
        output.Save(buffer, false);
        return buffer.ToArray();
    }
    /// <summary>
    /// Negative amounts are printed in angle brackets, so -12.5 becomes "&lt;12.50&gt;" and 7
    /// becomes "7.00".
    /// </summary>
    internal static string StampAmount(decimal amount) => amount < 0 ? $"<{Math.Abs(amount):F2}>" : $"{amount:F2}";
    /// <summary>
    /// Index is the 0-based page position, Number is "" when no invoice number was read, and Net is
    /// null when no net label was found.
    /// </summary>
    private sealed record ParsedPage(int Index, string Text, string Number, string Date, string Customer, string Type, decimal? Net, List<InvoiceLine> Lines);
}
