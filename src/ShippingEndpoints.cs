/*
 * Maps the shipping HTTP endpoints, each passing its input to ShippingService and returning the
 * result as 200 OK. Import preview is the only endpoint that takes a multipart upload. It checks
 * the form, reads the PDF into memory, parses it, stores it through PdfService as a "shipping"
 * document, and returns a preview. Import, per its summary, then applies the skip, overwrite or
 * append decisions chosen for previewed shipments. The other endpoints edit or view a single
 * shipment by id.
 */
namespace RenvaLin;

public static class ShippingEndpoints
{
    public static void MapShipping(this WebApplication app)
    {
        app.MapPost("/api/shipping/import-preview", async (
            HttpRequest request, PdfService pdf, ShippingService shipping, CancellationToken ct) =>
        {
            var form = await request.ReadFormAsync(ct);
            // Exactly one file is accepted; a form with no file or with several files is rejected
            // before any file is read.
            Accounting.Require(form.Files.Count == 1, "Upload one GM shipment-details PDF.");
            var file = form.Files[0];
            // Only the file name's extension is checked here, not the content.
            Accounting.Require(Path.GetExtension(file.FileName).Equals(".pdf", StringComparison.OrdinalIgnoreCase),
                "Shipping source must be a PDF.");
            // bool.TryParse accepts "true" or "false" in any letter case; a missing or other value
            // fails, so the caller must state a choice.
            Accounting.Require(bool.TryParse(form["excludeZeroFreight"], out var excludeZero),
                "Choose whether to exclude zero-cost freight.");
            using var memory = new MemoryStream();
            await file.CopyToAsync(memory, ct);
            var bytes = memory.ToArray();
            // The limit is 40 × 1024 × 1024 = 41,943,040 bytes, checked after the whole upload has
            // been copied into memory.
            Accounting.Require(bytes.Length <= 40 * 1024 * 1024, "Shipping PDF must be at most 40 MB.");
            // Parsing runs before Upload, so if Parse throws, the PDF is never stored.
            var parsed = ShippingPdf.Parse(bytes);
            // The with expression copies the uploaded document record with Kind set to "shipping"
            // before it is passed to Preview.
            var document = pdf.Upload(bytes, file.FileName) with { Kind = "shipping" };
            return TypedResults.Ok(shipping.Preview(document, parsed, excludeZero));
        }).WithSummary("Preview portrait or landscape GM shipment details and overlapping shipments before import.")
            .Produces(400);

        app.MapPost("/api/shipping/import", (ShippingImportRequest request, ShippingService shipping) =>
            TypedResults.Ok(shipping.Import(request)))
            .WithSummary("Import previewed shipments with explicit skip, overwrite, or append decisions.")
            .Produces(400);

        app.MapPost("/api/shipping/{id}/review", (
            string id, ShippingReviewRequest request, ShippingService shipping) =>
                TypedResults.Ok(shipping.Review(id, request)))
            .WithSummary("Save manual shipping review without changing invoices or GL checkoffs.")
            .Produces(400);

        app.MapPost("/api/shipping/{id}/repair-orders", (
            string id, ShippingRepairOrdersRequest request, ShippingService shipping) =>
                TypedResults.Ok(shipping.SaveRepairOrders(id, request)))
            .WithSummary("Save manually edited shipment repair order numbers without changing its review checkoff.")
            .Produces(400);

        app.MapPost("/api/shipping/{id}/tracking", (
            string id, ShippingTrackingRequest request, ShippingService shipping) =>
                TypedResults.Ok(shipping.SaveTracking(id, request)))
            .WithSummary("Save printed, billed, or filed shipment paperwork tracking without changing its review checkoff.")
            .Produces(400);

        app.MapGet("/api/shipping/{id}/document", (string id, ShippingService shipping) =>
            TypedResults.File(shipping.Document(id), "application/pdf"))
            .WithSummary("View only this shipment's original PDF pages, followed by any explicitly appended source copies.")
            .Produces(400);
    }
}
