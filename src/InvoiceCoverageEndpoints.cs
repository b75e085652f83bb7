/*
 * Maps the HTTP routes under /api/coverage, which read invoice coverage, set submission dates,
 * attach and read weekly statements, and record monthly review. Most handlers pass their input to
 * IInvoiceCoverageService and wrap its result in a 200 response. The weekly statement read goes
 * straight to the Store instead. The upload route reads a multipart form, copies the one file into
 * memory, and passes its bytes, file name, week and replace flag to Attach, which produces a 201.
 */
using Microsoft.AspNetCore.Http.HttpResults;

namespace RenvaLin;

public static class InvoiceCoverageEndpoints
{
    public static void MapInvoiceCoverage(this WebApplication app)
    {
        // month comes from the query string and is optional, so a missing value arrives as null
        // and is passed to Get as it is.
        _ = app.MapGet("/api/coverage", (
            string? month,
            IInvoiceCoverageService coverage,
            CancellationToken ct) =>
                TypedResults.Ok(coverage.Get(month, ct)))
            .WithSummary("Read deduplicated Friday-through-Thursday invoice source coverage across all saved batches.")
            .Produces(StatusCodes.Status400BadRequest);

        _ = app.MapPost("/api/coverage/submissions", (
            UpdateCoverageSubmissionsRequest request,
            IInvoiceCoverageService coverage,
            CancellationToken ct) =>
                TypedResults.Ok(coverage.SetSubmittedDates(request, ct)))
            .WithSummary("Set or clear submission dates for selected saved invoices without changing CLR checkoffs or notes.")
            .Produces(StatusCodes.Status400BadRequest);

        _ = app.MapPost("/api/coverage/weekly-statements", async Task<Created<WeeklyStatementRecord>> (
            HttpRequest request,
            IInvoiceCoverageService coverage,
            CancellationToken ct) =>
        {
            // The buffer is disposed when the handler ends, after ToArray has copied its bytes for
            // Attach.
            await using var memory = new MemoryStream();
            var form = await request.ReadFormAsync(ct);
            // The form must carry exactly one file, so a form with no file or with several fails
            // this check before anything is copied.
            Accounting.Require(form.Files is { Count: 1 }, "Upload one weekly statement PDF.");
            // replace must be text that bool.TryParse accepts as true or false. A missing field or
            // a value such as "yes" fails the check.
            Accounting.Require(
                bool.TryParse(form["replace"], out var replace),
                "Choose whether to replace an existing weekly statement.");
            var file = form.Files[0];
            await file.CopyToAsync(memory, ct);
            var statement = coverage.Attach(form["weekEnding"].ToString(), memory.ToArray(), file.FileName, replace, ct);
            // The Location path uses the WeekEnding returned by the service, not the submitted
            // weekEnding text.
            return TypedResults.Created($"/api/coverage/weekly-statements/{statement.WeekEnding}", statement);
        })
            .DisableAntiforgery()
            .WithSummary("Attach or explicitly replace a weekly statement without importing or modifying invoices.")
            .Produces(StatusCodes.Status400BadRequest);

        _ = app.MapGet("/api/coverage/weekly-statements/{weekEnding}", (
            string weekEnding,
            Store store,
            CancellationToken ct) =>
        {
            // The parsed value is thrown away, so this call serves only to check the route value.
            // The lookup below compares the raw string.
            _ = WeeklyStatements.ReadWeekEnding(weekEnding);
            ct.ThrowIfCancellationRequested();
            // SingleOrDefault throws if two statements share this week, and when none matches an
            // ArgumentException is raised.
            return store.Read(state => TypedResults.Ok(
                state.WeeklyStatements.SingleOrDefault(statement => statement.WeekEnding == weekEnding)
                ?? throw new ArgumentException("No standalone statement is attached for this week.")));
        })
            .WithSummary("Read a standalone weekly statement attachment.")
            .Produces(StatusCodes.Status400BadRequest);

        _ = app.MapPost("/api/coverage/monthly-statements/{month}/review", (
            string month,
            UpdateMonthlyStatementReviewRequest request,
            IInvoiceCoverageService coverage,
            CancellationToken ct) =>
                TypedResults.Ok(coverage.ReviewMonth(month, request.Reviewed, ct)))
            .WithSummary("Record or clear manual monthly reference review without matching invoices or changing GL checkoffs.")
            .Produces(StatusCodes.Status400BadRequest);
    }
}
