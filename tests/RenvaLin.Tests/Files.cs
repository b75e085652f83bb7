/*
 * Builds the input files the tests feed to the program. These are text PDFs with lines drawn top
 * down, and statements, summaries and detail pages laid out from TestInvoice records. There are
 * also a ruled shipment table, minimal one-sheet .xlsx packages and an image-only scanned PDF. The
 * statement, invoice and shipment documents all carry the same dealer code.
 */
using System.Globalization;
using System.IO.Compression;
using System.Security;
using System.Text;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;

namespace RenvaLin.Tests;

/// <summary>
/// One invoice line: part number, line amount and quantity, which defaults to 1.
/// </summary>
public sealed record TestLine(string Part, decimal Amount, int Quantity = 1);
/// <summary>
/// Date is an ISO yyyy-MM-dd string. Net is printed as given and is not checked against the line
/// amounts.
/// </summary>
public sealed record TestInvoice(string Number, string Date, decimal Net, string Type = "STOCK ORDER", params TestLine[] Lines);

/// <summary>Makers of the input files the program reads: GM invoices and statements, shipping PDFs, workbooks, scans.</summary>
public static class Files
{
    public const string Dealer = "123456";

    /// <summary>A PDF whose pages hold the given lines, top down, in Helvetica.</summary>
    public static byte[] Pdf(params string[][] pages)
    {
        var builder = new PdfDocumentBuilder();
        var font = builder.AddStandard14Font(Standard14Font.Helvetica);
        foreach (var lines in pages)
        {
            var page = builder.AddPage(PageSize.Letter);
            for (var index = 0; index < lines.Length; index++) page.AddText(lines[index], 9, new PdfPoint(30, 750 - 14 * index), font);
        }
        return builder.Build();
    }

    /// <summary>
    /// Uses invariant culture, two decimals and no grouping, so 1234.5 becomes 1234.50.
    /// </summary>
    static string Money(decimal value) => value.ToString("0.00", CultureInfo.InvariantCulture);
    static string Us(string isoDate) => DateOnly.ParseExact(isoDate, "yyyy-MM-dd", CultureInfo.InvariantCulture).ToString("MM/dd/yyyy", CultureInfo.InvariantCulture);

    /// <summary>
    /// Header fields and a page marker come first, then the body lines, with the net amount always
    /// last.
    /// </summary>
    static string[] InvoicePage(TestInvoice invoice, IEnumerable<string> body) =>
    [
        $"Invoice Number: {invoice.Number}", $"Invoice Date: {Us(invoice.Date)}", $"Customer Code: {Dealer}",
        $"Invoice Type: {invoice.Type}", "Page 1 of 1", .. body, $"Net Invoice Amount: {Money(invoice.Net)}"
    ];

    public static byte[] Statement(string statementDate, params TestInvoice[] invoices) => Pdf(
    [
        "GM WEEKLY STATEMENT", $"STATEMENT DATE: {Us(statementDate)}", $"DLR CODE: {Dealer}",
        .. invoices.Select(invoice => $"{Us(invoice.Date)[..5]} PA {invoice.Number} {Money(invoice.Net)}"),
        $"SUB-TOTAL {Money(invoices.Sum(invoice => invoice.Net))}"
    ]);

    /// <summary>
    /// Makes one page per invoice, booking the whole net to a single 210 line and summing the line
    /// quantities.
    /// </summary>
    public static byte[] Summary(params TestInvoice[] invoices) => Pdf(invoices.Select(invoice => InvoicePage(invoice,
        ["Account Summary", $"210 PARTS STOCK {Money(invoice.Net)}", $"Total Quantity: {invoice.Lines.Sum(line => line.Quantity)}"])).ToArray());

    public static byte[] Detail(params TestInvoice[] invoices) => Pdf(invoices.Select(invoice => InvoicePage(invoice,
        invoice.Lines.Select(line => $"{Us(invoice.Date)[..6]}{invoice.Date[2..4]} 123 4567 1 GM {line.Part} {line.Part} OIL FILTER " +
            $"{line.Quantity} 0 {Money(line.Amount)} 0.00 0.00 0.00 0.00 {Money(line.Amount)}"))).ToArray());

    /// <summary>A GM shipment-details report: header fields, totals and a ruled 13-column item table.</summary>
    public static byte[] Shipping(params (string Number, string Date, decimal Freight, string[] Parts)[] shipments)
    {
        var builder = new PdfDocumentBuilder();
        var font = builder.AddStandard14Font(Standard14Font.Helvetica);
        string[] headings = ["PO (Control) No.", "Order No.", "Item No.", "Part No. Ordered", "Part No. Shipped", "Part Name",
            "Qty Ordered", "Quantity Shipped", "Freight Amount", "Bin Location", "Tracking Number", "Freight Piece Number", "Status"];
        foreach (var shipment in shipments)
        {
            // The page is 1200 by 612 so that thirteen 88-point columns (1144 points) fit after
            // the 20-point margin.
            var page = builder.AddPage(1200, 612);
            void Text(string text, double x, double y) => page.AddText(text, 7, new PdfPoint(x, y), font);
            Text($"Shipment No.: {shipment.Number}", 20, 590);
            Text($"Shipment Date: {Us(shipment.Date)}", 300, 590);
            Text($"Customer Code: {Dealer}", 20, 570);
            Text("Carrier: UPS", 20, 558);
            Text($"Total Freight Amount: ${Money(shipment.Freight)}", 300, 570);
            Text("Total Handling Amount: $0.00", 300, 558);
            Text($"Total Shipment Value: ${Money(100m * shipment.Parts.Length)}", 300, 546);
            Text("Total Freight Pieces: 1", 300, 534);
            Text($"Total Lines: {shipment.Parts.Length}", 300, 522);
            Text("Facility: 123", 700, 570);
            Text("Gross Weight: 1,250.5", 700, 558);
            // The header band spans heights 460 to 480. Each item row is 20 points tall and each
            // column 88 wide.
            const double top = 480, headerBottom = 460, row = 20, width = 88;
            // Draws columns + 1 vertical rules (14 for 13 columns) as thin filled rectangles over
            // the header band only.
            for (var column = 0; column <= headings.Length; column++)
                page.DrawRectangle(new PdfPoint(20 + column * width, headerBottom), 0.5, top - headerBottom, 0.5, true);
            // Draws parts + 1 horizontal rules, starting at the header's bottom edge and stepping
            // 20 points down per item.
            for (var line = 0; line <= shipment.Parts.Length; line++)
                page.DrawRectangle(new PdfPoint(20, headerBottom - row * line), width * headings.Length, 0.5, 0.5, true);
            for (var column = 0; column < headings.Length; column++) Text(headings[column], 22 + column * width, 467);
            for (var line = 0; line < shipment.Parts.Length; line++)
            {
                string[] cells = ["PO1", "ORD1", $"{line + 1}", shipment.Parts[line], shipment.Parts[line], "FILTER", "1", "1",
                    Money(shipment.Freight / shipment.Parts.Length), "A1", $"1Z{line}", "1", "Shipped"];
                // Each cell sits 2 points right of its column rule and 12 points below its row's
                // top rule.
                for (var column = 0; column < cells.Length; column++) Text(cells[column], 22 + column * width, headerBottom - row * line - 12);
            }
            Text("Page 1 of 1", 1100, 20);
        }
        return builder.Build();
    }

    /// <summary>An .xlsx with one worksheet of inline strings: the parts the E-Comm import reads.</summary>
    public static byte[] Workbook(params string[][] rows) => Workbook("", rows);

    /// <summary>The same, with numeric cells stored as numbers in the given number format when one is given.</summary>
    public static byte[] Workbook(string numberFormat, params string[][] rows)
    {
        using var memory = new MemoryStream();
        // The archive must be disposed before ToArray so that its central directory is written
        // into the stream.
        using (var zip = new ZipArchive(memory, ZipArchiveMode.Create))
        {
            void Entry(string path, string xml)
            {
                using var writer = new StreamWriter(zip.CreateEntry(path).Open(), new UTF8Encoding(false));
                writer.Write(xml);
            }
            const string main = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
            Entry("xl/workbook.xml", $"<workbook xmlns=\"{main}\" xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\"><sheets><sheet name=\"Orders\" sheetId=\"1\" r:id=\"rId1\"/></sheets></workbook>");
            Entry("xl/_rels/workbook.xml.rels", "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\"><Relationship Id=\"rId1\" Target=\"worksheets/sheet1.xml\"/></Relationships>");
            // Styles exist only when a number format is given. Cell style 0 is the default and
            // style 1 applies the custom format.
            if (numberFormat != "")
                Entry("xl/styles.xml", $"<styleSheet xmlns=\"{main}\"><numFmts><numFmt numFmtId=\"164\" formatCode=\"{SecurityElement.Escape(numberFormat)}\"/></numFmts>" +
                    "<cellXfs><xf numFmtId=\"0\"/><xf numFmtId=\"164\"/></cellXfs></styleSheet>");
            Entry("xl/worksheets/sheet1.xml", $"<worksheet xmlns=\"{main}\"><sheetData>" + string.Concat(rows.Select((row, index) =>
                $"<row r=\"{index + 1}\">" + string.Concat(row.Select(cell => numberFormat != "" && decimal.TryParse(cell, CultureInfo.InvariantCulture, out _)
                    ? $"<c s=\"1\"><v>{cell}</v></c>"
                    : $"<c t=\"inlineStr\"><is><t>{SecurityElement.Escape(cell)}</t></is></c>")) + "</row>")) +
                "</sheetData></worksheet>");
        }
        return memory.ToArray();
    }

    /// <summary>A scanned page: the text drawn by pdftoppm into a PNG, and that PNG alone put into a PDF.</summary>
    public static byte[] ScannedPdf(params string[] lines)
    {
        // A fresh temporary folder holds the rendered files and is deleted in finally even if
        // rendering fails.
        var folder = Directory.CreateTempSubdirectory("renvalin-scan-").FullName;
        try
        {
            var builder = new PdfDocumentBuilder();
            var font = builder.AddStandard14Font(Standard14Font.Helvetica);
            var source = builder.AddPage(PageSize.Letter);
            for (var index = 0; index < lines.Length; index++) source.AddText(lines[index], 18, new PdfPoint(40, 740 - 30 * index), font);
            File.WriteAllBytes(Path.Combine(folder, "text.pdf"), builder.Build());
            // Renders the page at 150 dpi into one file. With -singlefile the output is the given
            // prefix plus .png, which is why scan.png is read next.
            using (var render = System.Diagnostics.Process.Start("pdftoppm", ["-png", "-r", "150", "-singlefile", Path.Combine(folder, "text.pdf"), Path.Combine(folder, "scan")]))
                render.WaitForExit();
            var png = File.ReadAllBytes(Path.Combine(folder, "scan.png"));
            var scanned = new PdfDocumentBuilder();
            // The image fills the whole letter page (612 by 792 points) and is the page's only
            // content, so the PDF has no text layer.
            scanned.AddPage(PageSize.Letter).AddPng(png, new PdfRectangle(0, 0, 612, 792));
            return scanned.Build();
        }
        finally { Directory.Delete(folder, true); }
    }
}
