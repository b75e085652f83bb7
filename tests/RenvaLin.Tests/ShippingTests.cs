/*
 * Tests the shipping report import. A generated shipping PDF is previewed, imported with the
 * preview's revision token, and imported again with explicit decisions for overlapping shipments.
 * One imported shipment is then reviewed, given repair orders and tracking flags, and downloaded
 * as a document. A PDF that is not a shipping report is refused at preview.
 */
using System.Text.Json;
using UglyToad.PdfPig;

namespace RenvaLin.Tests;

public sealed class ShippingTests : AppTests
{
    /// <summary>
    /// Sends the zero-freight option as a form field next to the file.
    /// </summary>
    Task<JsonElement> Preview(byte[] pdf, bool excludeZero = false) =>
        client.Form("/api/shipping/import-preview", [("excludeZeroFreight", excludeZero ? "true" : "false")], ("file", "shipments.pdf", pdf)).Json200();

    /// <summary>
    /// The import body echoes the preview's document and revision. The zero-freight option is
    /// always false here, and decisions are passed through as given.
    /// </summary>
    static object Import(JsonElement preview, params object[] decisions) => new
    {
        documentId = preview.GetProperty("document").Id(), excludeZeroFreight = false, revision = preview.GetProperty("revision").GetString(), decisions
    };

    [Fact]
    public async Task ImportsReviewsAndShowsEachShipment()
    {
        var pdf = Files.Shipping(("S1001", "2026-01-05", 10m, ["19300001", "19300002"]), ("S1002", "2026-01-06", 0m, ["19300003"]));
        // With exclusion on, the zero-freight shipment is dropped from the list and counted
        // instead.
        var preview = await Preview(pdf, excludeZero: true);
        var shipment = Assert.Single(preview.GetProperty("shipments").EnumerateArray());
        Assert.Equal(1, preview.GetProperty("excludedZeroFreight").GetInt32());
        Assert.Equal("S1001", shipment.GetProperty("content").GetProperty("number").GetString());
        Assert.Equal(["19300001", "19300002"], shipment.GetProperty("content").GetProperty("lines").EnumerateArray().Select(line => line.GetProperty("shippedPartNumber").GetString()));
        Assert.Equal(10m, shipment.GetProperty("content").GetProperty("freightAmount").GetDecimal());
        Assert.Equal(1250.5m, shipment.GetProperty("content").GetProperty("grossWeight").GetDecimal());

        preview = await Preview(pdf);
        var stale = preview.GetProperty("revision").GetString();
        // A preview without exclusion imports both shipments, and importing that preview again is
        // refused because its revision is now out of date.
        var imported = await client.Post("/api/shipping/import", Import(preview)).Json200();
        Assert.Equal(2, imported.GetProperty("added").GetInt32());
        Assert.Equal("Shipping Review changed since this preview. Preview the file again before importing.", await client.Post("/api/shipping/import", Import(preview)).Error());

        // The id taken from the first preview is used below as the decision id for that shipment
        // and for the per-shipment endpoints.
        var id = shipment.Id();
        preview = await Preview(pdf);
        Assert.Equal("matching", preview.GetProperty("shipments")[0].GetProperty("conflict").GetString());
        // Both shipments now overlap stored ones, so an import without decisions is refused.
        Assert.StartsWith("Every overlapping shipment needs an explicit", await client.Post("/api/shipping/import", Import(preview)).Error());
        var other = preview.GetProperty("shipments")[1].Id();
        // Appending the first shipment and skipping the other adds just one.
        imported = await client.Post("/api/shipping/import", Import(preview, new { id, action = "append" }, new { id = other, action = "skip" })).Json200();
        Assert.Equal(1, imported.GetProperty("appended").GetInt32());

        // The review note is stored trimmed.
        var reviewed = await client.Post($"/api/shipping/{id}/review", new { reviewed = true, note = " freight ok " }).Json200();
        Assert.Equal("freight ok", reviewed.GetProperty("reviewNote").GetString());
        var repaired = await client.Post($"/api/shipping/{id}/repair-orders", new { numbers = "RO123" }).Json200();
        Assert.True(repaired.GetProperty("reviewed").GetBoolean());
        var tracked = await client.Post($"/api/shipping/{id}/tracking", new { billed = true }).Json200();
        // Only billed was set, so printed and filed stay false, and the repair order number is
        // kept.
        Assert.Equal((false, true, false, "RO123"), (tracked.GetProperty("printed").GetBoolean(), tracked.GetProperty("billed").GetBoolean(),
            tracked.GetProperty("filed").GetBoolean(), tracked.GetProperty("repairOrderNumbers").GetString()));

        using var document = PdfDocument.Open(await client.Bytes($"/api/shipping/{id}/document"));
        // After the append, the shipment's document has two pages, each showing its number.
        Assert.Equal(2, document.NumberOfPages);
        Assert.All(document.GetPages(), page => Assert.Contains("S1001", page.Text));
    }

    [Fact]
    public async Task APdfThatIsNotAShippingReportIsRefused()
    {
        Assert.Equal("Shipping shipment number could not be read on PDF page 1.",
            await client.Form("/api/shipping/import-preview", [("excludeZeroFreight", "false")], ("file", "invoice.pdf", Files.Summary(Workspace.Oil))).Error());
    }
}
