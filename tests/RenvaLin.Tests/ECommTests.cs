/*
 * Exercises the E-Comm order workflow through the API. Workbooks are first previewed, then
 * committed with the preview's hash and revision. The stored orders are then corrected, reviewed
 * against imported invoices and sent to the parts pick-up file. Helpers build one-sheet workbooks
 * from a fixed header and a row template.
 */
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;

namespace RenvaLin.Tests;

public sealed class ECommTests : AppTests
{
    /// <summary>
    /// These are the twelve column headings the import expects; Row fills its cells in this same
    /// order.
    /// </summary>
    static readonly string[] Header = ["Order Number", "Order Date", "First Name", "Last Name", "Dealer Inv. #", "Line Status", "Order Status", "Part #", "QTY", "Core Charge", "Seller Price", "Total Cost"];
    /// <summary>
    /// Only the part, status, date, quantity and order number vary, and the status fills both the
    /// line and the order status cells. The dealer invoice and the prices stay fixed.
    /// </summary>
    static string[] Row(string part, string status = "Ordered", string date = "2026-01-05", string quantity = "2", string order = "E1001") =>
        [order, date, "Ann", "Lee", "19000001", status, status, part, quantity, "15.00", "100.00", "230.00"];

    Task<JsonElement> Preview(byte[] workbook) => client.Upload("/api/ecomm/import-preview", ("file", "orders.xlsx", workbook)).Json200();

    /// <summary>
    /// The commit repeats the preview's sourceHash and revision and re-sends the same bytes.
    /// Resolutions carries JSON choices for overlapping lines and is blank otherwise.
    /// </summary>
    Task<HttpResponseMessage> Import(byte[] workbook, JsonElement preview, string resolutions = "") =>
        client.Form("/api/ecomm/import", [("sourceHash", preview.GetProperty("sourceHash").GetString()!), ("revision", preview.GetProperty("revision").GetString()!), ("resolutions", resolutions)],
            ("file", "orders.xlsx", workbook));

    /// <summary>
    /// Imports a single-line workbook and returns the first stored order, for tests that start from
    /// a saved order.
    /// </summary>
    async Task<JsonElement> ImportedOrder()
    {
        var workbook = Files.Workbook(Header, Row("19300001"));
        await Import(workbook, await Preview(workbook)).Json200();
        return (await client.GetAsync("/api/ecomm/state").Json200()).GetProperty("orders")[0];
    }

    [Fact]
    public async Task ImportsWorkbooksRecognisesRepeatsCompletionsAndOverlaps()
    {
        var first = Files.Workbook(Header, Row("19300001"));
        var preview = await Preview(first);
        Assert.Equal(1, preview.GetProperty("added").GetInt32());
        Assert.Equal(1, (await Import(first, preview).Json200()).GetProperty("added").GetInt32());
        preview = await Preview(first);
        Assert.True(preview.GetProperty("previouslyImported").GetBoolean());
        // A second commit of identical bytes is reported as a repeat with its line unchanged, not
        // added again.
        var repeated = await Import(first, preview).Json200();
        Assert.Equal((true, 1), (repeated.GetProperty("repeated").GetBoolean(), repeated.GetProperty("unchanged").GetInt32()));

        // Changing only the status to Complete shows up as a status update rather than a new line.
        var completed = Files.Workbook(Header, Row("19300001", "Complete"));
        preview = await Preview(completed);
        Assert.Equal(1, preview.GetProperty("statusUpdates").GetArrayLength());
        Assert.Equal(1, (await Import(completed, preview).Json200()).GetProperty("updated").GetInt32());

        // The same order with a different part is held for review as a possible overlap with the
        // saved line.
        var overlapping = Files.Workbook(Header, Row("19300005"));
        preview = await Preview(overlapping);
        Assert.Equal(1, preview.GetProperty("lineReviews").GetArrayLength());
        Assert.Equal("Resolve overlapping lines before committing. Choose a saved line or confirm a new line for order E1001.", await Import(overlapping, preview).Error());
        // Row 2 is the first data row under the header, and a blank savedLineId confirms it as a
        // new line instead of matching it to a saved one.
        Assert.Equal(1, (await Import(overlapping, preview, """[{"worksheet":"Orders","rowNumber":2,"savedLineId":""}]""").Json200()).GetProperty("added").GetInt32());

        var state = await client.GetAsync("/api/ecomm/state").Json200();
        var lines = state.GetProperty("orders")[0].GetProperty("lines");
        // The order ends with two lines, one completed and one still ordered, and reconciliation
        // counts both as missing a processing date.
        Assert.Equal(["Complete", "Ordered"], lines.EnumerateArray().Select(line => line.GetProperty("lineStatus").GetString()));
        Assert.Equal(2, state.GetProperty("reconciliation").GetProperty("missingProcessingDates").GetInt32());
    }

    /// <summary>
    /// Each case spoils one required cell: an impossible date, a word for the quantity, or a blank
    /// order number. The preview lists the issue, and the commit refuses with a fixed prefix plus
    /// the same message.
    /// </summary>
    [Theory]
    [InlineData("E1001", "13/45/2026", "2", "'13/45/2026' is not a recognized date.")]
    [InlineData("E1001", "2026-01-05", "two", "'two' is not a valid decimal value.")]
    [InlineData("", "2026-01-05", "2", "Required value is blank.")]
    public async Task AWorkbookWithABadRequiredValueIsRefused(string order, string date, string quantity, string message)
    {
        var workbook = Files.Workbook(Header, Row("19300001", date: date, quantity: quantity, order: order));
        var preview = await Preview(workbook);
        Assert.Equal(message, preview.GetProperty("issues")[0].GetProperty("message").GetString());
        Assert.Equal("Resolve the required Excel import errors before committing. " + message, await Import(workbook, preview).Error());
    }

    [Fact]
    public async Task ReadsAmountsStoredAsNumbersInARedCurrencyFormat()
    {
        // With a number format given, every cell that parses as a decimal is stored as a number in
        // this currency format. That includes the part, quantity and dealer invoice, so the reader
        // must accept numeric cells.
        var preview = await Preview(Files.Workbook("\"$\"#,##0.00_);[Red](\"$\"#,##0.00)", Header, Row("19300001")));
        Assert.Equal((0, 1), (preview.GetProperty("issues").GetArrayLength(), preview.GetProperty("added").GetInt32()));
    }

    [Fact]
    public async Task OrdersKeepDealerInvoiceCorrectionsStatusesAndCoreReturns()
    {
        var order = await ImportedOrder();
        var line = order.GetProperty("lines")[0].Id();
        var url = "/api/ecomm/orders/E1001";
        var corrected = await client.Post(url + "/dealer-invoice", new { lineIds = new[] { line }, correctedValue = "19000002" }).Json200();
        Assert.Equal("19000002", corrected.GetProperty("correctedDealerInvoiceNumber").GetString());
        var status = await client.Post(url + "/status", new { lineId = line, lineStatus = "Shipped", orderStatus = "" }).Json200();
        Assert.Equal("Shipped", status.GetProperty("manualStatuses")[0].GetProperty("lineStatus").GetString());
        Assert.Equal("Choose valid line and order statuses.", await client.Post(url + "/status", new { lineId = line, lineStatus = "Lost", orderStatus = "" }).Error());
        await client.Post(url + "/core-returns", new { lineId = line, quantity = 1, dealerInvoiceNumber = "CR1", returnDate = "2026-01-10", note = "" }).Json200();
        // The line has quantity 2. After a return of 1, a return of 2 exceeds what is left, and
        // the message reports 2 - 1 = 1 remaining.
        Assert.Equal("Core-return quantity exceeds the line quantity; 1 remains.",
            await client.Post(url + "/core-returns", new { lineId = line, quantity = 2, dealerInvoiceNumber = "CR2", returnDate = "", note = "" }).Error());
    }

    [Fact]
    public async Task GlReviewSuggestsTheMatchingInvoiceAndCodesSourceColumns()
    {
        await ImportedOrder();
        var stock = await client.Account("E-Comm sales", "410");
        var batch = await client.ImportWeek(Workspace.Oil);
        var item = (await client.GetAsync("/api/ecomm/gl").Json200()).GetProperty("items")[0];
        var suggestion = item.GetProperty("suggestions")[0];
        // The test expects the oil invoice, whose number equals the row's dealer invoice, to be
        // suggested with status exact.
        Assert.Equal((Workspace.Oil.Number, "exact"), (suggestion.GetProperty("invoiceNumber").GetString(), suggestion.GetProperty("status").GetString()));

        var review = await client.Post("/api/ecomm/orders/E1001/gl-review", new
        {
            reviewed = true, submittedDate = "2026-01-12", note = "matched",
            invoiceLinks = new[] { new { batchId = batch.Id(), invoiceNumber = Workspace.Oil.Number, referenceField = "Dealer Inv. #", referenceValue = "19000001" } },
            codingAllocations = new[] { new { id = "", label = "Sale", accountId = stock, sourceColumns = new[] { "SellerPrice" }, sign = -1, multiplyUnitPricesByQuantity = true, deduplicatePmrValues = false, amount = 0m, note = "" } }
        }).Json200();
        // Seller price 100 times quantity 2 times sign -1 gives -200.00.
        Assert.Equal(-200.00m, review.GetProperty("codingAllocations")[0].GetProperty("amount").GetDecimal());
        Assert.Equal(Workspace.Oil.Number, review.GetProperty("invoiceLinks")[0].GetProperty("invoiceNumber").GetString());
    }

    [Fact]
    public async Task SendsSelectedPartsToTheReynoldsPickUpFolder()
    {
        var line = (await ImportedOrder()).GetProperty("lines")[0];
        var sent = await client.Post("/api/ecomm/orders/E1001/reynolds-parts", new { lines = new[] { new { lineId = line.Id(), sourceFingerprint = line.GetProperty("sourceFingerprint").GetString() } } }).Json200();
        Assert.Equal(1, sent.GetProperty("linesWritten").GetInt32());
        // The line item carries the part number and the quantity padded to two digits.
        Assert.Contains("PP.LINEITEM: 19300001, 02, P,\"\"", File.ReadAllText(Path.Combine(app.DataRoot, "AMDSGMPP.txt")));
        // A fingerprint that no longer matches the stored line makes the send refuse.
        Assert.StartsWith("Selected lines changed", await client.Post("/api/ecomm/orders/E1001/reynolds-parts", new { lines = new[] { new { lineId = line.Id(), sourceFingerprint = "stale" } } }).Error());
    }

    [Fact]
    public async Task WritesTheReynoldsHeaderTimeOnA24HourClock()
    {
        var line = (await ImportedOrder()).GetProperty("lines")[0];
        // The writer is built directly with the app's store and data root, so it writes the same
        // file the test then reads, but it uses a fixed clock.
        var writer = new ReynoldsPartsWriter(app.Services.GetRequiredService<Store>(), new Afternoon(), NullLogger<ReynoldsPartsWriter>.Instance, app.DataRoot);
        writer.Send("E1001", new([new(line.Id(), line.GetProperty("sourceFingerprint").GetString()!)]), default);
        // The time 15:43:42 must appear as 154342, not the 12-hour 034342, after the date written
        // as eight digits.
        Assert.Contains(", 20261210, 154342, ", File.ReadAllText(Path.Combine(app.DataRoot, "AMDSGMPP.txt")));
    }

    /// <summary>
    /// A fixed clock; setting the local zone to UTC keeps the written time independent of the
    /// machine's zone.
    /// </summary>
    sealed class Afternoon : TimeProvider
    {
        public override DateTimeOffset GetUtcNow() => new(2026, 12, 10, 15, 43, 42, TimeSpan.Zero);
        public override TimeZoneInfo LocalTimeZone => TimeZoneInfo.Utc;
    }
}
