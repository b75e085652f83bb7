/*
 * Maps the minimal-API routes for E-Comm orders: state, a two-step XLSX import (preview, then
 * import), dealer invoice corrections, manual statuses, core returns, sending parts to R&R, and GL
 * review. Most handlers pass the route's order number and the bound JSON body to ECommService and
 * wrap the result in 200 OK. The import route expects the sourceHash and revision form fields that
 * go with a preview. Its check message asks the caller to preview first when either field is
 * absent. Form and JSON problems are raised as ArgumentException or through Accounting.Require,
 * and the routes declare 400 for them.
 */
using System.Text.Json;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.HttpResults;

namespace RenvaLin;

public static class ECommEndpoints
{
    /// <summary>
    /// Extension method on WebApplication that registers every E-Comm route. ECommService, Store
    /// and IReynoldsPartsWriter are resolved by the framework for each request.
    /// </summary>
    public static void MapEComm(this WebApplication app)
    {
        app.MapGet(
                "/api/ecomm/state",
                (ECommService ecomm) => ecomm.State())
            .Produces(StatusCodes.Status200OK);

        // Preview takes only the uploaded file. Reading the form is delegated to ReadWorkbook.
        app.MapPost(
                "/api/ecomm/import-preview",
                async (
                    HttpRequest request,
                    ECommService ecomm,
                    CancellationToken cancellationToken) =>
                {
                    (byte[] workbook, string fileName) =
                        await ReadWorkbook(request, cancellationToken);
                    return TypedResults.Ok(
                        ecomm.Preview(
                            workbook,
                            fileName));
                })
            .WithSummary(
                "Preview a local E-Comm XLSX export without changing saved records.")
            .Produces(StatusCodes.Status400BadRequest);

        // Import reads the form inline instead of using ReadWorkbook because it also needs the
        // sourceHash, revision and resolutions fields from the same form.
        app.MapPost(
                "/api/ecomm/import",
                async (
                    HttpRequest request,
                    ECommService ecomm,
                    CancellationToken cancellationToken) =>
                {
                    Accounting.Require(
                        request.HasFormContentType,
                        "Upload the E-Comm workbook as a multipart form.");
                    IFormCollection form =
                        await request.ReadFormAsync(cancellationToken);
                    Accounting.Require(
                        form.Files.Count == 1,
                        "Upload one E-Comm Excel export.");
                    IFormFile file = form.Files[0];
                    using MemoryStream memory = new();
                    // The whole upload is buffered in memory because Import takes the workbook as
                    // a byte array.
                    await file.CopyToAsync(memory, cancellationToken);
                    // A missing form field yields an empty string here, so it fails the length
                    // check below instead of throwing.
                    string sourceHash = form["sourceHash"].ToString();
                    string revision = form["revision"].ToString();
                    // Both values must be exactly 64 characters. An absent or shortened value is
                    // rejected with the message telling the user to preview first.
                    Accounting.Require(
                        sourceHash.Length == 64
                        && revision.Length == 64,
                        "Preview the E-Comm export before importing it.");
                    string resolutionJson =
                        form["resolutions"].ToString();

                    List<ECommImportResolution> resolutions;
                    try
                    {
                        // An empty resolutions field is treated as an empty JSON array. A literal
                        // JSON null deserializes to null and reaches the throw expression.
                        resolutions =
                            JsonSerializer.Deserialize<List<ECommImportResolution>>(
                                resolutionJson == ""
                                    ? "[]"
                                    : resolutionJson,
                                Store.Json) ??
                            throw new ArgumentException(
                                "Provide the import line matching decisions.");
                    }
                    catch (JsonException)
                    {
                        throw new ArgumentException(
                            "Import line matching decisions are invalid. Preview the export again.");
                    }

                    return TypedResults.Ok(
                        ecomm.Import(
                            memory.ToArray(),
                            file.FileName,
                            sourceHash,
                            revision,
                            resolutions));
                })
            .WithSummary(
                "Transactionally merge a previewed E-Comm Excel export while preserving local records.")
            .Produces(StatusCodes.Status400BadRequest);

        // Dealer invoice corrections are delegated to ECommService with the order number from the
        // route.
        app.MapPost(
                "/api/ecomm/orders/{number}/dealer-invoice",
                (string number,
                 ECommDealerInvoiceRequest request,
                 ECommService ecomm) =>
                    TypedResults.Ok(
                        ecomm.CorrectDealerInvoice(
                            number,
                            request)))
            .WithSummary(
                "Record an audited corrected Dealer Invoice # against selected E-Comm source lines.")
            .Produces(StatusCodes.Status400BadRequest);

        // This is the only ECommService route that declares ECommOrder as its success type.
        app.MapPost(
                "/api/ecomm/orders/{number}/status",
                (string number,
                 UpdateECommStatusRequest request,
                 ECommService ecomm) =>
                    TypedResults.Ok(
                        ecomm.UpdateStatus(
                            number,
                            request)))
            .WithSummary(
                "Save or clear manual statuses for one E-Comm source line.")
            .Produces<ECommOrder>()
            .Produces(StatusCodes.Status400BadRequest);

        app.MapPost(
                "/api/ecomm/orders/{number}/core-returns",
                (string number,
                 ECommCoreReturnRequest request,
                 ECommService ecomm) =>
                    TypedResults.Ok(
                        ecomm.RecordCoreReturn(
                            number,
                            request)))
            .WithSummary(
                "Record a partial or complete local E-Comm core return.")
            .Produces(StatusCodes.Status400BadRequest);

        // Sending parts goes through IReynoldsPartsWriter instead of ECommService. The route is
        // named SendReynoldsParts so it can be referenced by name, and the request's cancellation
        // token is forwarded to Send.
        app.MapPost(
                "/api/ecomm/orders/{number}/reynolds-parts",
                (string number,
                 SendReynoldsPartsRequest request,
                 IReynoldsPartsWriter writer,
                 CancellationToken cancellationToken) =>
                    TypedResults.Ok(
                        writer.Send(
                            number,
                            request,
                            cancellationToken)))
            .WithName("SendReynoldsParts")
            .WithSummary(
                "Replace the local R&R parts file with explicitly selected E-Comm order lines.")
            .Produces<SendReynoldsPartsResponse>()
            .Produces(StatusCodes.Status400BadRequest);

        // GL review state is computed inside store.Read, so ECommService works on the state that
        // the store supplies to the callback. No 400 response is declared for this route.
        app.MapGet(
                "/api/ecomm/gl",
                (Store store, ECommService ecomm) =>
                    store.Read(state => ecomm.GlReviewState(state)))
            .WithSummary(
                "List E-Comm order work items and evidence-based invoice match suggestions.");

        app.MapPost(
                "/api/ecomm/orders/{number}/gl-review",
                (string number,
                 UpdateECommGlReviewRequest request,
                 ECommService ecomm) =>
                    TypedResults.Ok(
                        ecomm.SaveGlReview(
                            number,
                            request)))
            .WithSummary(
                "Save manual E-Comm GL checkoff, notes, and confirmed invoice links.")
            .Produces(StatusCodes.Status400BadRequest);
    }

    /// <summary>
    /// Performs the same multipart checks as the import route: form content type, and exactly one
    /// file. It returns the bytes together with the client-supplied file name.
    /// </summary>
    private static async Task<(byte[] Bytes, string FileName)> ReadWorkbook(
        HttpRequest request,
        CancellationToken cancellationToken)
    {
        Accounting.Require(
            request.HasFormContentType,
            "Upload the E-Comm workbook as a multipart form.");
        IFormCollection form =
            await request.ReadFormAsync(cancellationToken);
        Accounting.Require(
            form.Files.Count == 1,
            "Upload one E-Comm Excel export.");
        IFormFile file = form.Files[0];
        using MemoryStream memory = new();
        await file.CopyToAsync(memory, cancellationToken);
        return (memory.ToArray(), file.FileName);
    }
}
