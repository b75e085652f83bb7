/*
 * Maps a DELETE route that removes one invoice from a saved batch, identified by batch id and
 * invoice number. It turns the deletion service's result into a 204 No Content or a problem
 * response.
 */
using Microsoft.AspNetCore.Http.HttpResults;

namespace RenvaLin;

public static class InvoiceDeletionEndpoints
{
    public static void MapInvoiceDeletion(this WebApplication app)
    {
        app.MapDelete("/api/batches/{id}/invoices/{number}", (
            string id,
            string number,
            IInvoiceDeletionService service,
            CancellationToken ct) =>
        {
            var result = service.Delete(id, number, ct);
            // Both not-found cases return 404 and differ only in their detail text. Frozen returns
            // 409 because the invoice exists but cannot be removed. Any other enum value throws
            // instead of falling back to a default response.
            Results<NoContent, ProblemHttpResult> response = result switch
            {
                InvoiceDeletionResult.Deleted => TypedResults.NoContent(),
                InvoiceDeletionResult.BatchNotFound => TypedResults.Problem("Batch not found.", statusCode: StatusCodes.Status404NotFound),
                InvoiceDeletionResult.InvoiceNotFound => TypedResults.Problem("Invoice not found in this batch.", statusCode: StatusCodes.Status404NotFound),
                InvoiceDeletionResult.Frozen => TypedResults.Problem(
                    "This invoice cannot be deleted because it has frozen GL history.",
                    statusCode: StatusCodes.Status409Conflict),
                _ => throw new InvalidOperationException("Unexpected invoice deletion result.")
            };
            return response;
        })
        .WithName("DeleteBatchInvoice")
        .WithSummary("Delete one invoice from its saved batch.")
        .WithDescription(
            "Preserves other batches, source PDFs, and saved packets. Invoices with frozen GL history cannot be deleted.")
        .ProducesProblem(StatusCodes.Status404NotFound)
        .ProducesProblem(StatusCodes.Status409Conflict);
    }
}
