/*
 * Registers the receipt import routes on the app: a fixed CSV template, a preview that takes an
 * uploaded file, check and confirm routes that take a JSON request, and a source download by id.
 * All routes except the template hand their work to ReceiptImportService.
 */
#pragma warning disable CS1591

namespace RenvaLin;

/// <summary>
/// Maps the receipt import endpoints: CSV template download, preview, check,
/// confirmation and download of the saved source file.
/// </summary>
public static class ReceiptImportEndpoints
{
    public static void MapReceiptImports(this WebApplication app)
    {
        // The header row names the seven expected columns, and the second row shows one sample
        // line.
        app.MapGet("/api/inventory/receipt-template", () => TypedResults.Text(
            "PDC,Shipment Number,Part Number,Received Quantity,Date,BOL,Invoice Reference\r\n" +
            "00000,1234567,12345678,2,2026-11-19,DEMO-001,Fictional example\r\n",
            "text/csv", System.Text.Encoding.UTF8, 200))
            .WithSummary("Download the local receiving CSV template.");

        app.MapPost("/api/inventory/import-preview", async (
            HttpRequest request, ReceiptImportService service, CancellationToken ct) =>
        {
            Accounting.Require(request.HasFormContentType, "Upload a PDF or UTF-8 CSV using multipart form data.");
            var form = await request.ReadFormAsync(ct);
            // Only the form field named "file" is read. If it is absent, an ArgumentException is
            // thrown.
            var file = form.Files.GetFile("file") ?? throw new ArgumentException("Choose a receipt PDF or CSV.");
            // The limit 40L * 1024L * 1024L is 41,943,040 bytes, and the L suffixes keep the
            // product in long. An empty file, or a second file under any field name, also fails
            // this check.
            Accounting.Require(form.Files.Count == 1 && file.Length > 0 && file.Length <= 40L * 1024L * 1024L,
                "Upload one receipt file of at most 40 MB.");
            // The whole upload is buffered in memory, and ToArray copies it again, so the service
            // receives one byte array.
            using var memory = new MemoryStream();
            await file.CopyToAsync(memory, ct);
            return service.Preview(memory.ToArray(), file.FileName, ct);
        }).WithSummary("OCR a local TotalVis scan or parse a CSV without recording arrivals.")
            .ProducesProblem(400);

        // Check and confirm take the same request type, so the reviewed body can be checked and
        // then sent unchanged to confirm.
        app.MapPost("/api/inventory/import-check", (ReceiptImportRequest request, ReceiptImportService service,
            CancellationToken ct) => TypedResults.Ok(service.Check(request, ct)))
            .WithSummary("Validate every corrected receipt row and its unique invoice-line match before confirmation.")
            .ProducesProblem(400);

        app.MapPost("/api/inventory/import-confirm", (ReceiptImportRequest request, ReceiptImportService service,
            CancellationToken ct) => TypedResults.Ok(service.Confirm(request, ct)))
            .WithSummary("Explicitly confirm a reviewed receipt and atomically append its arrivals.")
            .ProducesProblem(400);

        // The route id goes to the service as-is, and the service's result is returned directly.
        app.MapGet("/api/inventory/receipts/{id}/source", (string id, ReceiptImportService service) =>
            service.Source(id)).WithSummary("Download the unchanged saved receipt PDF or original CSV.");
    }
}
