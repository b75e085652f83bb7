using System.Text;
using System.Text.Json;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Writer;

namespace RenvaLin.Tests;

/// <summary>
/// Passing InventoryApp gives this class a program whose configuration carries
/// EnableInventoryReceiving, which App also uses to switch the environment to Development.
/// </summary>
public sealed class InventoryTests() : AppTests(new InventoryApp())
{
    async Task<(string BatchId, string Url)> ReviewedLine()
    {
        var batch = await client.ImportWeek(Workspace.Oil);
        var url = $"/api/inventory/{batch.Id()}/invoices/{Workspace.Oil.Number}/lines";
        await client.Post(url + "/review", new
        {
            lineIndex = 0, shipmentNumber = "4567", facilityCode = "123", partNumber = "19300001", billedQuantity = 2, billedExtendedAmount = 100m,
            date = "2026-01-07", reference = "Detail page 1"
        }).Json200();
        return (batch.Id(), url);
    }

    static object Receipt(decimal quantity, string date = "2026-01-08") => new { lineIndex = 0, quantity, date, reference = "Packing slip", kind = "receipt" };

    [Fact]
    public async Task RecordsReceiptsUpToTheBilledQuantity()
    {
        var (_, url) = await ReviewedLine();
        Assert.Equal("Review this invoice line against the original PDF before recording arrivals.",
            await client.Post(url + "/receipts", new { lineIndex = 1, quantity = 1, date = "2026-01-08", reference = "x", kind = "receipt" }).Error());
        await client.Post(url + "/receipts", Receipt(1)).Json200();
        // After 1 has been received, a further 2 would bring the total to 3, above the billed 2,
        // so it is refused. The state then holds only the first entry.
        Assert.Equal("This adjustment would make received quantity negative or exceed the billed quantity.", await client.Post(url + "/receipts", Receipt(2)).Error());
        var state = await client.State();
        Assert.Equal(1, state.GetProperty("receivingEntries").GetArrayLength());
        Assert.Equal(1m, state.GetProperty("receivingLines")[0].GetProperty("receivedQuantity").GetDecimal());
    }

    [Fact]
    public async Task ReportsWhatIsBilledButNotReceivedAsOfADate()
    {
        // The receipt is dated one day after the first report date. The earlier report still shows
        // all 2 outstanding, and from the receipt date it shows 2 - 1 = 1.
        var (batchId, url) = await ReviewedLine();
        await client.Post(url + "/receipts", Receipt(1, "2026-01-09")).Json200();
        var before = await client.GetAsync("/api/inventory/parts-not-received?date=2026-01-08").Json200();
        var after = await client.GetAsync("/api/inventory/parts-not-received?date=2026-01-09").Json200();
        static decimal? Outstanding(JsonElement report) => report.GetProperty("lines").EnumerateArray()
            .Single(line => line.GetProperty("lineIndex").GetInt32() == 0).GetProperty("outstandingQuantity").GetDecimal();
        Assert.Equal((2m, 1m), (Outstanding(before), Outstanding(after)));

        // The PDF form of the report is checked only for the part number in its page text. The
        // annotated invoice is checked only for its first-page heading.
        using (var pdf = PdfDocument.Open(await client.Bytes("/api/inventory/parts-not-received/pdf?date=2026-01-09")))
            Assert.Contains("19300001", string.Join(" ", pdf.GetPages().Select(page => page.Text)));
        using (var annotated = PdfDocument.Open(await client.Bytes($"/api/inventory/{batchId}/invoices/{Workspace.Oil.Number}/annotated?date=2026-01-09")))
            Assert.StartsWith("ANNOTATED DETAIL", annotated.GetPage(1).Text);
    }

    [Fact]
    public async Task ImportsAReceiptCsvFilledFromTheTemplate()
    {
        // The tuple is discarded, because only the reviewed line has to exist for the CSV row to
        // match.
        await ReviewedLine();
        using var templateResponse = await client.GetAsync("/api/inventory/receipt-template");
        // Reuses the template's first CRLF-separated line as the header, so the column names are
        // exactly the ones the preview expects.
        var header = (await templateResponse.Content.ReadAsStringAsync()).Split("\r\n")[0];
        // The facility code is written with leading zeros as 00123, while the review used 123, and
        // the preview still proposes a match. The quantity of 2 equals the billed quantity.
        var csv = Encoding.UTF8.GetBytes(header + "\r\n00123,4567,19300001,2,2026-01-08,BOL-1,Invoice 19000001\r\n");
        var preview = await client.Upload("/api/inventory/import-preview", ("file", "receipt.csv", csv)).Json200();
        Assert.Equal("proposed", preview.GetProperty("matches")[0].GetProperty("status").GetString());

        // Each preview row is turned into a dictionary so that only its action changes and every
        // other field goes back as the preview produced it.
        var rows = preview.GetProperty("rows").EnumerateArray().Select(row => JsonSerializer.Deserialize<Dictionary<string, object?>>(row.GetRawText())!).ToList();
        foreach (var row in rows) row["action"] = "apply";
        // The same request, echoing the preview's sourceHash, csvText and revision, is sent to
        // import-check and then to import-confirm.
        var request = new
        {
            sourceHash = preview.GetProperty("sourceHash").GetString(), sourceKind = "csv", sourceDocumentId = "", csvText = preview.GetProperty("csvText").GetString(),
            revision = preview.GetProperty("revision").GetString(), pages = Array.Empty<object>(), rows
        };
        await client.Post("/api/inventory/import-check", request).Json200();
        var confirmed = await client.Post("/api/inventory/import-confirm", request).Json200();
        // The CSV row received the full billed quantity of 2.
        Assert.Equal(2m, (await client.State()).GetProperty("receivingLines")[0].GetProperty("receivedQuantity").GetDecimal());
        using var source = await client.GetAsync($"/api/inventory/receipts/{confirmed.Id()}/source");
        Assert.Contains("00123,4567,19300001,2", await source.Content.ReadAsStringAsync());
        // Sending the confirmed request a second time is refused, because the inventory revision
        // it carries is now out of date.
        Assert.Equal("Inventory changed since preview. Upload the receipt again.", await client.Post("/api/inventory/import-confirm", request).Error());

        // A header without the required distinct columns is refused already at preview.
        Assert.StartsWith("CSV must have distinct PDC, Shipment Number", await client.Upload("/api/inventory/import-preview", ("file", "bad.csv", "PDC,Part\r\n1,2\r\n"u8.ToArray())).Error());
    }

    [Fact]
    public async Task ReadsAScannedReceiptWithOfflineOcr()
    {
        // The scan is built from three text lines. The preview reads the BOL number and expected
        // total from the page, and the part number and quantity from the part row.
        var scan = Files.ScannedPdf("TotalVis BOL Number: 12345678", "Total Parts Shipped: 2", "00123 4567890 19300001 2");
        var preview = await client.Upload("/api/inventory/import-preview", ("file", "scan.pdf", scan)).Json200();
        var page = preview.GetProperty("pages")[0];
        Assert.Equal(("12345678", 2m), (page.GetProperty("bol").GetString(), page.GetProperty("expectedQuantity").GetDecimal()));
        var row = preview.GetProperty("rows")[0];
        Assert.Equal(("19300001", 2m), (row.GetProperty("partNumber").GetString(), row.GetProperty("quantity").GetDecimal()));

        // A blank Letter page still gives a successful preview, and the empty page is reported as
        // a warning.
        var blank = new PdfDocumentBuilder();
        blank.AddPage(PageSize.Letter);
        var empty = await client.Upload("/api/inventory/import-preview", ("file", "blank.pdf", blank.Build())).Json200();
        Assert.Equal("Page 1: No readable text or scanned image on this page.", empty.GetProperty("warnings")[0].GetString());
    }
}
