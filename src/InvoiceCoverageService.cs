/*
 * Builds a month's invoice coverage view by matching parsed weekly statement PDFs against imported
 * invoice copies, and records submission dates, weekly statement attachments and monthly review
 * stamps. Get gathers statement evidence inside a store read, parsing each PDF through a cache
 * keyed by document ID, and hands it to the static Build projection. Build walks each
 * Friday-through-Thursday period overlapping the month and turns each statement line or unmatched
 * copy into a row with a status and issues. Write methods check their input, then check again
 * against current state inside the store update before changing anything. The parsed-statement
 * cache is shared by every call, and no shown code removes entries from it.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;

namespace RenvaLin;

/// <summary>
/// Exposes statement-to-copy coverage as a recomputed read model. It reads immutable stored documents once and never
/// mutates invoice records, batches, or backups.
/// </summary>
public sealed class InvoiceCoverageService(Store store, PdfService pdf, TimeProvider time) : IInvoiceCoverageService
{
    // Immutable document bytes deterministically produce one parsed statement. Keying by stored document ID makes the
    // cache cover all imported copies of the same weekly PDF.
    private readonly ConcurrentDictionary<string, ParsedWeeklyStatement> parsedStatements = new();

    /// <summary>
    /// Checks the whole request, then in one store update confirms every selected invoice exists in
    /// its batch before any GL review record changes.
    /// </summary>
    public CoverageSubmissionResponse SetSubmittedDates(
        UpdateCoverageSubmissionsRequest request, CancellationToken cancellationToken)
    {
        // A null date is rejected with the same message as a malformed one. An empty string is
        // allowed and means the date should be cleared.
        string submittedDate = request.SubmittedDate ?? throw new ArgumentException(
            "Submission date must be blank or a valid YYYY-MM-DD date.");
        Accounting.Require(
            submittedDate == "" || DateOnly.TryParseExact(
                submittedDate, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out _),
            "Submission date must be blank or a valid YYYY-MM-DD date.");
        // Duplicates are found with the element type's default equality, so two selections count
        // as the same only when that equality says so.
        Accounting.Require(
            request.Invoices is { Count: > 0 } &&
            request.Invoices.All(invoice => invoice is not null && !string.IsNullOrWhiteSpace(invoice.BatchId) && !string.IsNullOrWhiteSpace(invoice.InvoiceNumber)) &&
            request.Invoices.Distinct().Count() == request.Invoices.Count,
            "Select saved invoices once each to update their submission dates.");
        // Persistence is the only point where this endpoint mutates storage or backup-derived state. Validate the
        // complete explicit selection first, then apply it atomically so partial failures cannot be mistaken for
        // intentional partial updates.
        return store.Update<CoverageSubmissionResponse>(state =>
        {
            // Cancellation is checked once, before any change. After this point the loops run to
            // completion.
            cancellationToken.ThrowIfCancellationRequested();
            // The first loop only validates. A missing invoice therefore stops the update before
            // the second loop touches any review record.
            foreach (CoverageSubmissionInvoice invoice in request.Invoices)
            {
                Accounting.Require(
                    state.Batches.Any(batch => batch.Id == invoice.BatchId &&
                        batch.Invoices.Any(saved => saved.Number == invoice.InvoiceNumber)),
                    $"Invoice {invoice.InvoiceNumber} was not found in its saved batch. Refresh coverage.");
            }

            foreach (CoverageSubmissionInvoice invoice in request.Invoices)
            {
                // Reviews are matched on the batch ID and invoice number pair. Build puts the same
                // pair into a dictionary, so duplicate reviews for one pair would make Build fail.
                GlReviewRecord? review = state.GlReviews.FirstOrDefault(saved =>
                    saved.BatchId == invoice.BatchId && saved.InvoiceNumber == invoice.InvoiceNumber);
                if (review is null)
                {
                    // Clearing a date on an invoice that has no review has nothing to clear, so no
                    // empty record is created.
                    if (submittedDate == "") continue;
                    review = new() { BatchId = invoice.BatchId, InvoiceNumber = invoice.InvoiceNumber };
                    state.GlReviews.Add(review);
                }
                // An empty date clears the submission on an existing review and leaves its other
                // fields as they were.
                review.SubmittedDate = submittedDate;
            }
            // The count is the size of the request, including invoices skipped because there was
            // nothing to clear.
            return new(request.Invoices.Count);
        });
    }

    // Parsing happens outside the store lock so independent page reads can proceed; the immutable result is cached
    // for later month requests. A concurrent miss may parse twice, but the deterministic result makes that safe.
    private ParsedWeeklyStatement Parse(string id) =>
        parsedStatements.GetOrAdd(id, key => WeeklyStatements.Parse(pdf.ExtractText(key)));

    public InvoiceCoverageResponse Get(string month, CancellationToken cancellationToken) =>
        store.Read(state =>
        {
            List<CoverageStatementEvidence> statements = [];
            // Each explicit record must resolve to exactly one stored document. Otherwise the
            // whole read fails rather than dropping that week.
            foreach (WeeklyStatementRecord record in state.WeeklyStatements)
            {
                cancellationToken.ThrowIfCancellationRequested();
                DocumentRef document = state.Documents.SingleOrDefault(item => item.Id == record.DocumentId) ??
                    throw new InvalidDataException("A weekly statement attachment is missing its document reference.");
                ParsedWeeklyStatement parsed = Parse(document.Id);
                // The parsed date is compared as a string with the saved week ending, so any
                // mismatch fails the entire coverage request.
                Accounting.Require(parsed.Date == record.WeekEnding,
                    "A weekly statement date differs from its saved attachment.");
                // The "attachment" source tag is what Build uses to prefer these over legacy batch
                // statements.
                statements.Add(new(document, parsed, "attachment"));
            }

            // Legacy weekly batch statements are additional evidence until they are promoted into the explicit
            // Weekly Statements setup.
            foreach (DocumentRef document in state.Batches.Where(batch => !batch.IsSmallBatch && batch.Statement.Id != "")
                .Select(batch => batch.Statement).DistinctBy(document => document.Id))
            {
                cancellationToken.ThrowIfCancellationRequested();
                // DistinctBy stops a PDF shared by several batches from being counted twice. Two
                // different legacy PDFs for one week are both kept, and Build reports that as a
                // conflict.
                ParsedWeeklyStatement parsed = Parse(document.Id);
                // A legacy statement is dropped only when an explicit record has exactly the same
                // week-ending string.
                if (!state.WeeklyStatements.Any(record => record.WeekEnding == parsed.Date))
                    statements.Add(new(document, parsed, "weekly batch"));
            }

            // Today's date comes from the local clock and is used only for the response's date
            // field.
            return Build(state, month, DateOnly.FromDateTime(time.GetLocalNow().DateTime), statements);
        });

    public WeeklyStatementRecord Attach(
        string weekEnding, byte[] bytes, string fileName, bool replace, CancellationToken cancellationToken)
    {
        // Called only for its checks on the argument, since its return value is discarded.
        WeeklyStatements.ReadWeekEnding(weekEnding);
        cancellationToken.ThrowIfCancellationRequested();
        Accounting.Require(Path.GetExtension(fileName).Equals(".pdf", StringComparison.OrdinalIgnoreCase),
            "Weekly statement must be a PDF.");
        DocumentRef document = pdf.Upload(bytes, fileName) with { Kind = "weekly-statement" };
        // Parsing here also fills the cache, so later coverage reads reuse this result.
        ParsedWeeklyStatement parsed = Parse(document.Id);
        Accounting.Require(parsed.Date == weekEnding,
            $"The PDF is dated {parsed.Date}. Choose its matching Thursday week ending; the Friday download date is not the statement date.");

        return store.Update(state =>
        {
            cancellationToken.ThrowIfCancellationRequested();
            WeeklyStatementRecord? existing = state.WeeklyStatements.SingleOrDefault(record => record.WeekEnding == weekEnding);
            // Attaching the same document again returns the existing record without needing the
            // replace flag.
            if (existing?.DocumentId == document.Id) return existing;
            // Parse can run inside the update here when a legacy statement is not yet cached.
            bool hasLegacy = state.Batches.Any(batch => !batch.IsSmallBatch && batch.Statement.Id != "" &&
                batch.Statement.Id != document.Id && Parse(batch.Statement.Id).Date == weekEnding);
            // && binds tighter than ||, so this passes when the week is free or replace is set.
            // For example, a different existing record with replace false is rejected.
            Accounting.Require(existing is null && !hasLegacy || replace,
                "This week already has a statement. Confirm replacement explicitly.");
            // Stored documents are identified by ID, so re-uploading identical content adds no
            // second entry.
            if (!state.Documents.Any(item => item.Id == document.Id)) state.Documents.Add(document);
            WeeklyStatementRecord replacement = new(weekEnding, document.Id, time.GetUtcNow());
            // RemoveAll then Add keeps at most one record per week ending, which the
            // SingleOrDefault lookup above relies on.
            state.WeeklyStatements.RemoveAll(item => item.WeekEnding == weekEnding);
            state.WeeklyStatements.Add(replacement);
            return replacement;
        });
    }

    /// <summary>
    /// Needs an existing monthly record. Passing true stamps the current UTC time on every call,
    /// overwriting any earlier stamp, and passing false clears it.
    /// </summary>
    public MonthlyStatementRecord ReviewMonth(string month, bool reviewed, CancellationToken cancellationToken) =>
        store.Update(state =>
        {
            cancellationToken.ThrowIfCancellationRequested();
            int index = state.MonthlyStatements.FindIndex(statement => statement.Month == month);
            Accounting.Require(index >= 0, "Attach the monthly reference before recording its manual review.");
            MonthlyStatementRecord updated = state.MonthlyStatements[index] with
            {
                ReviewedAt = reviewed ? time.GetUtcNow() : null,
            };
            state.MonthlyStatements[index] = updated;
            return updated;
        });

    // Pure projection: the same state, month, and evidence produce identical output.
    public static InvoiceCoverageResponse Build(
        AppState state, string month, DateOnly today, List<CoverageStatementEvidence> statements)
    {
        // The month must be "yyyy-MM". The year range keeps AddMonths and the weekly date
        // arithmetic inside DateOnly's range.
        Accounting.Require(DateOnly.TryParseExact(month + "-01", "yyyy-MM-dd", CultureInfo.InvariantCulture,
                DateTimeStyles.None, out DateOnly start) && start.Year is >= 1900 and <= 9998,
            "Choose a valid coverage month (YYYY-MM).");
        // Weekly statements are dated on their Thursday week ending. A month's first seven days may therefore belong
        // to the prior month's final week. Show every overlapping weekly period.
        DateOnly nextMonth = start.AddMonths(1);
        // The last day of the month is used as the final week's anchor.
        DateOnly end = nextMonth.AddDays(-1);
        // Each invoice is paired with its owning batch, because copies are identified by batch ID
        // plus invoice number.
        List<(Batch Batch, Invoice Invoice)> invoices = [.. state.Batches.SelectMany(batch =>
            batch.Invoices.Select(invoice => (batch, invoice)))];
        // Holds the batch and invoice pairs that appear on any export page, for each copy's
        // exported flag.
        HashSet<(string BatchId, string Number)> exported = state.Exports.SelectMany(PdfService.ExportInvoicePages)
            .Select(page => (page.BatchId, page.InvoiceNumber)).ToHashSet();
        // ToDictionary throws on a duplicate batch and invoice pair.
        Dictionary<(string BatchId, string Number), GlReviewRecord> reviews = state.GlReviews
            .ToDictionary(review => (review.BatchId, review.InvoiceNumber));
        List<CoverageWeekResponse> weeks = [];
        // Each period runs from weekEnd minus six days to weekEnd, so the first period can begin
        // in the prior month.
        for (DateOnly weekEnd = WeeklyStatements.WeekEnding(start); weekEnd <= WeeklyStatements.WeekEnding(end);
            weekEnd = weekEnd.AddDays(7))
        {
            string startText = weekEnd.AddDays(-6).ToString("yyyy-MM-dd");
            string endText = weekEnd.ToString("yyyy-MM-dd");
            // Ordering by document ID makes the choice of first statement deterministic. A parsed
            // date that is not yyyy-MM-dd makes ParseExact throw.
            List<CoverageStatementEvidence> periodStatements = [.. statements
                .Where(statement => WeeklyStatements.WeekEnding(DateOnly.ParseExact(
                    statement.Parsed.Date, "yyyy-MM-dd", CultureInfo.InvariantCulture)) == weekEnd)
                .OrderBy(statement => statement.Document.Id)];
            // When any explicit attachment exists for the period, legacy batch statements are
            // ignored entirely.
            List<CoverageStatementEvidence> selected = [.. periodStatements.Where(statement => statement.Source == "attachment")];
            if (selected.Count > 0) periodStatements = selected;
            CoverageStatementEvidence? evidence = periodStatements.FirstOrDefault();
            List<string> periodIssues = evidence is null ? [] : [.. evidence.Parsed.Issues];
            // Several distinct documents only add an issue. The first by document ID is still used
            // as evidence.
            if (periodStatements.Select(statement => statement.Document.Id).Distinct().Count() > 1)
                periodIssues.Add("Different weekly statements exist for this period. Attach the intended statement explicitly; no version was assumed correct.");
            // The statement falls in this week but is dated on a day other than its Thursday end.
            if (evidence is not null && evidence.Parsed.Date != endText)
                periodIssues.Add("The statement is not dated on the Thursday week ending.");

            // Ordinal string comparison works here because yyyy-MM-dd text sorts in date order.
            // Invoices with unparseable dates are excluded and handled after the loop.
            List<(Batch Batch, Invoice Invoice)> copies = [.. invoices.Where(source =>
                DateOnly.TryParseExact(source.Invoice.Date, "yyyy-MM-dd", out _) && string.CompareOrdinal(source.Invoice.Date, startText) >= 0 &&
                string.CompareOrdinal(source.Invoice.Date, endText) <= 0)];
            HashSet<(string BatchId, string Number)> used = [];
            List<CoverageInvoiceResponse> rows = [];
            if (evidence is not null)
            {
                foreach (WeeklyStatementInvoice expected in evidence.Parsed.Invoices)
                {
                    // Out-of-period or undated statement lines are flagged but still matched and
                    // listed.
                    if (expected.Date == "" || string.CompareOrdinal(expected.Date, startText) < 0 || string.CompareOrdinal(expected.Date, endText) > 0)
                        periodIssues.Add($"Statement invoice {expected.Number} is outside the Friday-through-Thursday period or has an invalid date.");
                    // The first attempt is an exact identity match across all batches, whatever
                    // their period.
                    List<(Batch Batch, Invoice Invoice)> sources = invoices.Where(source =>
                        source.Invoice.Number == expected.Number && source.Invoice.Date == expected.Date &&
                        source.Invoice.Customer == evidence.Parsed.Customer).ToList();
                    // The fallback uses same-numbered copies inside this period, and a date or
                    // customer difference then becomes a row issue.
                    if (sources.Count == 0) sources = copies.Where(source => source.Invoice.Number == expected.Number).ToList();
                    // Marked copies are not repeated below as unlisted rows.
                    foreach ((Batch batch, Invoice invoice) in sources) used.Add((batch.Id, invoice.Number));
                    rows.Add(BuildRow(expected.Number, expected.Date, evidence.Parsed.Customer, expected.Net, sources, true));
                }
            }

            // Copies not claimed by any statement line are grouped by number, date and customer.
            // Each group becomes one row with no expected net.
            foreach (IGrouping<(string Number, string Date, string Customer), (Batch Batch, Invoice Invoice)> group in copies
                .Where(source => !used.Contains((source.Batch.Id, source.Invoice.Number)))
                .GroupBy(source => (source.Invoice.Number, source.Invoice.Date, source.Invoice.Customer)))
            {
                // An imported-only copy contains a full statement Customer string, not the statement's transaction
                // identity. Do not replace the authority from a different identity-bearing weekly statement.
                rows.Add(BuildRow(group.Key.Number, group.Key.Date, group.Key.Customer, null, [.. group], evidence is not null));
            }

            CoverageStatementResponse? statement = evidence is null ? null : new(
                evidence.Document.Id, evidence.Document.OriginalName, evidence.Parsed.Date,
                evidence.Parsed.Customer, evidence.Source);
            // The third value is the Friday after the week end. Issues are de-duplicated, and rows
            // are sorted by date, then number.
            weeks.Add(new(startText, endText, weekEnd.AddDays(1).ToString("yyyy-MM-dd"), statement,
                [.. periodIssues.Distinct()], [.. rows.OrderBy(row => row.Date).ThenBy(row => row.Number)]));
        }
        // Invoices with unparseable dates belong to no week, so they are reported separately as
        // unverified.
        List<CoverageInvoiceResponse> unverifiedRows = invoices.Where(source =>
            !DateOnly.TryParseExact(source.Invoice.Date, "yyyy-MM-dd", out _))
            .GroupBy(source => (source.Invoice.Number, source.Invoice.Date, source.Invoice.Customer))
            .Select(group => BuildRow(group.Key.Number, group.Key.Date, group.Key.Customer, null, [.. group], false)).ToList();
        return new(month, today.ToString("yyyy-MM-dd"), weeks, state.MonthlyStatements.SingleOrDefault(statement => statement.Month == month), unverifiedRows);

        // A local function that reads the reviews and exported lookups built above.
        CoverageInvoiceResponse BuildRow(
            string number, string date, string customer, decimal? expected, List<(Batch Batch, Invoice Invoice)> sources,
            bool hasStatement)
        {
            // Batch-level issues are carried onto every row that draws a copy from that batch.
            List<string> rowIssues = [.. sources.SelectMany(source => source.Batch.Issues.Concat(source.Invoice.Issues)).Distinct()];
            List<CoverageCopyResponse> copies = sources.Select(source =>
            {
                // A copy with no review shows an empty submitted date and not reviewed.
                reviews.TryGetValue((source.Batch.Id, source.Invoice.Number), out GlReviewRecord? review);
                // Small batches name their summary file, and other batches name their statement
                // file.
                return new CoverageCopyResponse(source.Batch.Id,
                    source.Batch.IsSmallBatch ? source.Batch.Summary.OriginalName : source.Batch.Statement.OriginalName,
                    source.Invoice.Number, source.Invoice.Date, source.Invoice.Customer, source.Invoice.Net, source.Invoice.Type,
                    source.Invoice.SummaryPages.Count > 0 && source.Invoice.DetailPages.Count > 0,
                    source.Invoice.Approved, source.Invoice.AlreadyPostedToAccounting,
                    exported.Contains((source.Batch.Id, source.Invoice.Number)),
                    review?.SubmittedDate ?? "", review?.Reviewed ?? false);
            }).ToList();
            // A statement-listed number with no parsed source rows is incomplete, not neutral evidence.
            if (sources.Count > 0 && copies.Any(copy => !copy.HasSources))
                rowIssues.Add("A retained invoice copy is missing summary or detailed source pages.");
            if (sources.Any(source => source.Invoice.Date != date || source.Invoice.Customer != customer))
                rowIssues.Add("Invoice date or customer differs from the statement identity.");
            if (expected is not null && sources.Any(source => source.Invoice.Net != expected.Value))
                rowIssues.Add("Recorded invoice net differs from the weekly statement.");
            if (sources.Select(source => (source.Invoice.Net, source.Invoice.Type)).Distinct().Count() > 1)
                rowIssues.Add("Retained invoice copies have conflicting amounts or types.");
            // Rows with no expected net are unlisted when the week has a statement, otherwise
            // unverified. Example: a listed invoice with two copies, one lacking detail pages, is
            // "conflict" rather than "missing", because the other copy has both page sets and the
            // missing-pages issue makes rowIssues non-empty.
            string status = expected is null ? hasStatement ? "unlisted" : "unverified"
                : copies.Count == 0 || !copies.Any(copy => copy.HasSources) ? "missing"
                : rowIssues.Count > 0 ? "conflict" : "matched";
            // Missing is judged on complete copies, so a missing row may still show incomplete
            // copies.
            if (status == "missing")
                rowIssues.Add("The statement lists this invoice, but complete summary and detailed sources have not been uploaded.");
            if (status == "unlisted")
                rowIssues.Add("This imported invoice is not listed on the weekly statement.");
            return new(number, date, customer, expected, status, [.. rowIssues.Distinct()], copies);
        }
    }
}
