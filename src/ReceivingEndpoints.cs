/*
 * Registers two POST routes on an invoice line path: one checks a line against its source PDF and
 * the other appends a receipt or correction. Both pass the route values and the JSON body to
 * IReceivingService.
 */
using Microsoft.AspNetCore.Http.HttpResults;

namespace RenvaLin;

public static class ReceivingEndpoints
{
    public static void MapReceiving(this WebApplication app)
    {
        // The line index comes from the request body rather than the route, so one route serves
        // every line of the invoice.
        app.MapPost("/api/inventory/{batchId}/invoices/{number}/lines/review",
                Results<Ok<ReceivingLineReview>, ProblemHttpResult> (string batchId, string number, ReviewReceivingLineRequest request, IReceivingService service,
                    CancellationToken ct) => TypedResults.Ok(service.Review(batchId, number, request, ct)))
            .WithSummary("Verify one detailed invoice line against its original PDF for manual receiving.")
            .ProducesProblem(400);
        app.MapPost("/api/inventory/{batchId}/invoices/{number}/lines/receipts",
                Results<Ok<ReceivingEntry>, ProblemHttpResult> (string batchId, string number, RecordReceivingRequest request, IReceivingService service,
                    CancellationToken ct) => TypedResults.Ok(service.Record(batchId, number, request, ct)))
            .WithSummary("Append a signed manual receipt or correction to a verified invoice line.")
            .ProducesProblem(400);
    }
}
