/*
 * Keeps the E-Comm order records in the shared store in step with an Excel export and supports
 * review work on top of them. Preview parses a workbook and runs Diff against the current state,
 * returning a source hash and a Revision token; Import parses again, requires both to be
 * unchanged, reruns Diff with the user's line-matching decisions, hands the result to Apply and
 * appends an import-history entry. Other public methods record local overlays on saved orders
 * (dealer-invoice corrections, manual statuses, core returns and GL reviews) without touching
 * imported line values. Dashboard, State, GlReviewState and Reconciliation build read-only views,
 * and ValidateState checks a whole state against the same rules.
 */
using System.Reflection;
using System.Text.Json;

namespace RenvaLin;

/// <summary>
/// Each public method that changes state does its work inside the callback passed to store.Update,
/// and timestamps come from the injected TimeProvider.
/// </summary>
public sealed class ECommService(Store store, TimeProvider time)
{
    /// <summary>
    /// Statuses that count a line as still open: Summary counts lines whose effective status is in
    /// this set, and IsCompletionUpdate lets only these move to "Complete" on re-import. Matching
    /// ignores case; "Complete" and "Cancelled" are not members.
    /// </summary>
    private static readonly HashSet<string> OpenLineStatuses = new(StringComparer.OrdinalIgnoreCase)
    {
        "Ordered", "Shipped", "Ready", "Pending", "Dealer Back Order", "Back Ordered"
    };
    /// <summary>
    /// Values a user may pick as a manual line status override; UpdateStatus and ValidateState
    /// accept them only with exact case, and an empty string stands for no override.
    /// </summary>
    private static readonly HashSet<string> ManualLineStatuses = new(StringComparer.Ordinal) { "Ordered", "Shipped", "Ready", "Complete", "Cancelled", "Dealer Back Order", "Pending", "Back Ordered", "Core Return", "Line Return", "Credit" };
    /// <summary>
    /// Manual order-status choices, checked with the same exact-case rule as the line statuses
    /// above.
    /// </summary>
    private static readonly HashSet<string> ManualOrderStatuses = new(StringComparer.Ordinal) { "Ordered", "Shipped", "Pending", "Complete", "Cancelled", "Ready" };
    /// <summary>
    /// Whitelist of ECommSourceLine property names a GL coding row may draw from.
    /// BuildCodingAllocations reads each named property by reflection, so the entries are built
    /// with nameof to stay in step with the property names; ValidateState applies the same list to
    /// stored reviews.
    /// </summary>
    private static readonly HashSet<string> ECommCodingColumns = new(StringComparer.Ordinal)
    {
        nameof(ECommSourceLine.Msrp), nameof(ECommSourceLine.DealerCost),
        nameof(ECommSourceLine.SellerPrice), nameof(ECommSourceLine.Shipping),
        nameof(ECommSourceLine.CoreCharge), nameof(ECommSourceLine.Taxes),
        nameof(ECommSourceLine.CoreTax), nameof(ECommSourceLine.Installation),
        nameof(ECommSourceLine.MfgCoupon), nameof(ECommSourceLine.DealerCoupon),
        nameof(ECommSourceLine.Rewards), nameof(ECommSourceLine.TotalCost),
        nameof(ECommSourceLine.GmpsFee), nameof(ECommSourceLine.NetPayout),
        nameof(ECommSourceLine.ECommCost7Percent), nameof(ECommSourceLine.TechCost5Percent)
    };

    /// <summary>
    /// Outcome of Diff: Added and Updated equal the counts of Additions and Updates, Unchanged
    /// counts incoming lines matched to saved ones with no change, Issues lists incoming lines
    /// still waiting for a matching decision, and LineReviews and StatusUpdates feed the preview.
    /// </summary>
    private sealed record DiffResult(
        int Added,
        int Updated,
        int Unchanged,
        List<ECommSourceLine> Additions,
        List<(string Id, ECommSourceLine Line)> Updates,
        List<ECommImportIssue> Issues,
        List<ECommImportLineReview> LineReviews,
        List<ECommImportStatusUpdate> StatusUpdates);

    /// <summary>
    /// Reads the whole current state and passes it to the private overload, which does the parsing
    /// and diffing; nothing is written.
    /// </summary>
    public ECommImportPreview Preview(byte[] bytes, string fileName) =>
        Preview(bytes, fileName, store.Read(state => state));

    /// <summary>
    /// Commits an export previewed earlier. sourceHash and revision are the values Preview
    /// returned, and resolutions carries one decision per incoming row that Diff could not match on
    /// its own.
    /// </summary>
    public ECommImportResult Import(
        byte[] bytes,
        string fileName,
        string sourceHash,
        string revision,
        List<ECommImportResolution>? resolutions = null)
    {
        // The workbook is parsed again outside the store callback; comparing its hash with the
        // previewed one rejects an upload that differs from what the user saw.
        var parsed = ECommWorkbook.Parse(bytes, fileName);
        Accounting.Require(
            parsed.SourceHash == sourceHash,
            "The Excel export changed after preview. Preview it again.");
        return store.Update(state =>
        {
            // Revision hashes the saved orders, GL reviews and history count, so any commit or
            // edit since the preview makes this check fail and forces a fresh preview.
            Accounting.Require(Revision(state) == revision, "E-Comm records changed since this preview. Preview the export again.");
            // Only issues that IsBlockingIssue classifies as required stop the import; the rest
            // are kept as warnings in the history entry.
            var blockingIssues = parsed.Issues.Where(IsBlockingIssue).ToList();
            Accounting.Require(blockingIssues.Count == 0, "Resolve the required Excel import errors before committing. " + blockingIssues.FirstOrDefault()?.Message);
            // An earlier successful import with the same source hash marks this one as repeated:
            // Diff then skips status-only completion updates, and the entry is left out of the
            // last-imported time.
            var repeated = state.ECommImportHistory.Any(
                history => history.Successful && history.SourceHash == parsed.SourceHash);
            // With resolutions supplied, Diff also requires every decision to be used; any line
            // still waiting for a decision stays in Issues and stops the commit on the next line.
            var diff = Diff(state, parsed.Lines, !repeated, resolutions ?? []);
            Accounting.Require(diff.Issues.Count == 0, "Resolve overlapping lines before committing. " + diff.Issues.FirstOrDefault()?.Message);
            var attemptedAt = time.GetUtcNow();
            Apply(state, diff, parsed.SourceHash);
            // Sheet names are joined into one comma-separated string for the history record.
            var worksheet = string.Join(", ", parsed.Sheets.Select(sheet => sheet.Name));
            // History keeps the parse issues only; the diff issues were required to be empty just
            // above.
            state.ECommImportHistory.Add(new()
            {
                FileName = fileName,
                SourceHash = parsed.SourceHash,
                AttemptedAt = attemptedAt,
                Successful = true,
                Repeated = repeated,
                Worksheet = worksheet,
                RowCount = parsed.Lines.Count,
                OrderCount = parsed.Lines.Select(line => line.OrderNumber).Distinct(StringComparer.OrdinalIgnoreCase).Count(),
                Added = diff.Added,
                Updated = diff.Updated,
                Unchanged = diff.Unchanged,
                Issues = [.. parsed.Issues]
            });
            // Computed after this entry is added, so a non-repeated import normally reports its
            // own time, while a repeated one reports the latest earlier non-repeated import, or
            // null if none exists.
            var lastImported = state.ECommImportHistory
                .Where(history => history.Successful && !history.Repeated)
                .MaxBy(history => history.AttemptedAt)?.AttemptedAt;
            return new ECommImportResult(diff.Added, diff.Updated, diff.Unchanged, state.ECommOrders.Count, repeated, lastImported);
        });
    }

    /// <summary>
    /// Builds the summary view from a state snapshot supplied by the caller; it reads nothing from
    /// the store itself.
    /// </summary>
    public ECommDashboard Dashboard(AppState state)
    {
        var now = time.GetUtcNow();
        // The current month comes from the machine's local clock rather than the injected
        // TimeProvider, formatted as yyyy-MM, and an order counts for the month when its date text
        // begins with that prefix.
        var localMonth = DateTimeOffset.Now.ToString("yyyy-MM");
        // DefaultIfEmpty supplies one null, so Max returns null rather than failing when no
        // successful non-repeated import exists.
        var lastImported = state.ECommImportHistory
            .Where(history => history.Successful && !history.Repeated)
            .Select(history => (DateTimeOffset?)history.AttemptedAt)
            .DefaultIfEmpty()
            .Max();
        var summaries = state.ECommOrders.Select(Summary).ToList();
        var monthOrders = summaries
            .Where(order => order.OrderDate.StartsWith(localMonth, StringComparison.Ordinal))
            .OrderByDescending(order => order.OrderDate)
            .ThenBy(order => order.Number)
            .ToList();
        // Open orders are those with at least one line whose effective status, manual override
        // first, is in OpenLineStatuses, listed oldest date first.
        var open = summaries.Where(order => order.OpenLineCount > 0)
            .OrderBy(order => order.OrderDate)
            .ThenBy(order => order.Number)
            .ToList();
        // Counts distinct order numbers per date taken from each order's first stored line; orders
        // without lines are skipped because Lines[0] needs one.
        var byDay = state.ECommOrders.Where(order => order.Lines.Count > 0)
            .GroupBy(order => order.Lines[0].OrderDate)
            .Select(group => new ECommDayCount(group.Key,
                group.Select(order => order.Number).Distinct(StringComparer.OrdinalIgnoreCase).Count()))
            .OrderByDescending(day => day.Date)
            .ToList();
        var totalLines = state.ECommOrders.Sum(order => order.Lines.Count);
        // The third value flags the data as stale when there is no counted import or the last one
        // is more than 120 hours (five days) old; the second slot is always null here, and history
        // is cut to the 50 newest attempts.
        return new(
            lastImported,
            null,
            lastImported is null || now - lastImported.Value > TimeSpan.FromHours(120),
            state.ECommOrders.Count,
            totalLines,
            monthOrders,
            open,
            byDay,
            state.ECommImportHistory.OrderByDescending(history => history.AttemptedAt).Take(50).ToList());
    }

    /// <summary>
    /// Bundles dashboard, orders and reconciliation from one store read. Orders sort by their
    /// latest line date as text, which is chronological for yyyy-MM-dd values; DefaultIfEmpty gives
    /// a lineless order an empty key so it sorts last.
    /// </summary>
    public object State() => store.Read(state => new
    {
        Dashboard = Dashboard(state),
        Orders = state.ECommOrders.OrderByDescending(order => order.Lines.Select(line => line.OrderDate).DefaultIfEmpty("").Max()).ToList(),
        Reconciliation = Reconciliation(state)
    });

    /// <summary>
    /// Records a local override of the dealer invoice number for chosen lines of one order, leaving
    /// the imported values intact and appending to a correction log.
    /// </summary>
    public ECommOrder CorrectDealerInvoice(string orderNumber, ECommDealerInvoiceRequest request) =>
        store.Update(state =>
        {
            var order = Order(state, orderNumber);
            // Null ids are refused, and duplicate ids collapse so each line is counted once.
            var lineIds = (request.LineIds ?? throw new ArgumentException("Choose the source lines for the dealer invoice correction."))
                .Distinct(StringComparer.Ordinal)
                .ToList();
            // An empty selection or an id that belongs to no line of this order is rejected.
            Accounting.Require(
                lineIds.Count > 0 && lineIds.All(id => order.Lines.Any(line => line.Id == id)),
                "The dealer invoice correction must reference existing lines from this order.");
            // Null is refused, but an empty value after trimming is accepted, so a correction can
            // clear the number.
            var corrected = (request.CorrectedValue ?? throw new ArgumentException("Corrected Dealer Invoice # must be blank or a value.")).Trim();
            Accounting.Require(corrected.Length <= 100, "Corrected Dealer Invoice # must be at most 100 characters.");
            // Taken before the new entry is appended, so it is the number in force until now: the
            // last earlier correction that touched these lines and changed something, else the
            // imported number of the first selected line.
            var current = EffectiveDealerInvoice(order, lineIds);
            // Distinct non-blank imported numbers among the selected lines, ignoring case; at most
            // one is allowed so the correction has a single Previous value. Example: lines holding
            // "A1" and "a1" count as one reference, while lines holding "A1" and "B2" are
            // rejected.
            var priorReferences = order.Lines
                .Where(line => lineIds.Contains(line.Id))
                .Select(line => line.DealerInvoiceNumber)
                .Where(value => value != "")
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            Accounting.Require(
                priorReferences.Count <= 1,
                "Correct one imported Dealer Invoice # at a time. The selected lines contain different imported references.");
            // Previous is the single imported reference, or empty when none of the selected lines
            // had one.
            order.DealerInvoiceCorrections.Add(new(
                priorReferences.FirstOrDefault() ?? "",
                lineIds,
                current,
                corrected,
                time.GetUtcNow()));
            // The order-level number mirrors the Current value of the newest log entry, which is
            // the one just added.
            order.CorrectedDealerInvoiceNumber = order.DealerInvoiceCorrections.LastOrDefault()?.Current ?? "";
            return order;
        });

    /// <summary>
    /// Sets or clears the manual status pair for one source line; each value overrides the imported
    /// status only where it is non-empty.
    /// </summary>
    public ECommOrder UpdateStatus(string orderNumber, UpdateECommStatusRequest request) =>
        store.Update(state =>
        {
            var order = Order(state, orderNumber);
            ArgumentNullException.ThrowIfNull(request);
            // Null is refused, but an empty string is a legal choice meaning the imported value
            // stays in force for that field.
            var lineStatus = request.LineStatus ?? throw new ArgumentException("Choose a line status.");
            var orderStatus = request.OrderStatus ?? throw new ArgumentException("Choose an order status.");
            Accounting.Require(
                order.Lines.Any(line => line.Id == request.LineId),
                "Choose an existing source line for the status change.");
            Accounting.Require(
                (lineStatus == "" || ManualLineStatuses.Contains(lineStatus)) &&
                (orderStatus == "" || ManualOrderStatuses.Contains(orderStatus)),
                "Choose valid line and order statuses.");
            // At most one override per line: the old entry is always removed, and a new one is
            // stored only if a field is set, so sending two empty strings clears the override.
            // ValidateState expects this same shape.
            order.ManualStatuses.RemoveAll(status => status.LineId == request.LineId);
            if (lineStatus != "" || orderStatus != "")
                order.ManualStatuses.Add(new(request.LineId, lineStatus, orderStatus));
            return order;
        });

    /// <summary>
    /// Logs a returned core against one line; the running total recorded per line may not exceed
    /// the imported quantity.
    /// </summary>
    public ECommCoreReturn RecordCoreReturn(string orderNumber, ECommCoreReturnRequest request) =>
        store.Update(state =>
        {
            var order = Order(state, orderNumber);
            var line = order.Lines.FirstOrDefault(candidate => candidate.Id == request.LineId)
                ?? throw new ArgumentException("Core-return line not found in this order.");
            // The property pattern fails for a null charge as well as for zero or a negative one.
            Accounting.Require(
                line.CoreCharge is > 0m,
                "Core returns can only be recorded against a line with an imported core charge.");
            Accounting.Require(
                request.Quantity > 0m && line.Quantity is not null,
                "Core-return quantity must be greater than zero and the source quantity must be known.");
            // Example: line quantity 3 with 2 already recorded; a request for 2 gives 4 > 3, and
            // the message reports 1 remaining.
            var alreadyRecorded = order.CoreReturns
                .Where(core => core.LineId == line.Id)
                .Sum(core => core.Quantity);
            Accounting.Require(
                alreadyRecorded + request.Quantity <= line.Quantity.Value,
                $"Core-return quantity exceeds the line quantity; {line.Quantity.Value - alreadyRecorded:0.####} remains.");
            // Trimmed before the length check, so a value of whitespace alone counts as empty and
            // is rejected.
            var dealerInvoice = request.DealerInvoiceNumber?.Trim() ??
                throw new ArgumentException("Enter the dealer core-return invoice number.");
            Accounting.Require(dealerInvoice.Length is > 0 and <= 100, "Dealer core-return invoice number is required and must be at most 100 characters.");
            // A blank date is allowed; any other value must parse exactly as yyyy-MM-dd.
            var returnDate = request.ReturnDate?.Trim() ?? "";
            Accounting.Require(returnDate == "" ||
                DateOnly.TryParseExact(returnDate, "yyyy-MM-dd", out _), "Core-return date must be blank or YYYY-MM-DD.");
            var note = request.Note?.Trim() ?? "";
            Accounting.Require(note.Length <= 500, "Core-return note must be at most 500 characters.");
            var core = new ECommCoreReturn
            {
                LineId = line.Id,
                Quantity = request.Quantity,
                DealerInvoiceNumber = dealerInvoice,
                ReturnDate = returnDate,
                Note = note,
                RecordedAt = time.GetUtcNow()
            };
            // Once recorded, Diff refuses to match this line to an incoming row by decision unless
            // that row keeps a positive core charge and a quantity of at least the recorded total.
            order.CoreReturns.Add(core);
            return core;
        });

    /// <summary>
    /// Gathers one work item per order, newest latest-line date first, plus every saved invoice
    /// across all batches as link options, newest invoice date first with number as tie-break, and
    /// the account list.
    /// </summary>
    public ECommGlState GlReviewState(AppState state) => new(
        state.ECommOrders
            .OrderByDescending(order => order.Lines.Select(line => line.OrderDate).Max())
            .Select(order => GlWorkItem(state, order))
            .ToList(),
        state.Batches.SelectMany(batch => batch.Invoices.Select(invoice => new ECommGlInvoiceOption(
            batch.Id,
            invoice.Number,
            invoice.Date,
            invoice.Customer,
            invoice.Net)))
            .OrderByDescending(invoice => invoice.InvoiceDate)
            .ThenBy(invoice => invoice.InvoiceNumber)
            .ToList(),
        state.Accounts);

    /// <summary>
    /// Creates or replaces the single GL review for an order, validating the date, note, invoice
    /// links and coding rows, and stamps it with the order's current source fingerprint.
    /// </summary>
    public ECommGlReview SaveGlReview(
        string orderNumber,
        UpdateECommGlReviewRequest request) =>
        store.Update(state =>
        {
            var order = Order(state, orderNumber);
            var submittedDate = request.SubmittedDate?.Trim() ?? "";
            Accounting.Require(submittedDate == "" ||
                DateOnly.TryParseExact(submittedDate, "yyyy-MM-dd", out _), "Submission date must be blank or YYYY-MM-DD.");
            var note = request.Note?.Trim() ?? "";
            Accounting.Require(note.Length <= 500, "E-Comm GL review note must be at most 500 characters.");
            var invoiceLinks = request.InvoiceLinks ?? [];
            // The limit of 20 is checked before duplicates are removed below, and each link must
            // name a batch that holds an invoice with that exact number.
            Accounting.Require(
                invoiceLinks.Count <= 20 && invoiceLinks.All(link => state.Batches.Any(batch =>
                    batch.Id == link.BatchId && batch.Invoices.Any(invoice => invoice.Number == link.InvoiceNumber))),
                "Each E-Comm GL link must identify an existing saved invoice; at most 20 links can be attached.");
            // Reviews are keyed by the order's stored number; a missing review is created and
            // added to state, so each order keeps one review.
            var review = state.ECommGlReviews.FirstOrDefault(item => item.OrderNumber == order.Number);
            if (review is null)
            {
                review = new() { OrderNumber = order.Number };
                state.ECommGlReviews.Add(review);
            }
            review.SubmittedDate = submittedDate;
            review.Reviewed = request.Reviewed;
            review.Note = note;
            // Links repeating the same batch, invoice, reference field and value are kept once.
            review.InvoiceLinks = invoiceLinks.DistinctBy(link =>
                (link.BatchId, link.InvoiceNumber, link.ReferenceField, link.ReferenceValue)).ToList();
            // Amounts are recomputed from the order lines, replacing any amount sent in the
            // request.
            review.CodingAllocations = BuildCodingAllocations(order, request.CodingAllocations ?? [], state);
            // GlWorkItem compares this with the current fingerprint to flag a reviewed order whose
            // source lines changed afterwards.
            review.ReviewedSourceFingerprint = SourceFingerprint(order);
            return review;
        });

    /// <summary>
    /// Compares imported fee and payout columns with recomputed values, per line, per payment
    /// capture and per processing month; it reports evidence and changes no state.
    /// </summary>
    public ECommReconciliationReport Reconciliation(AppState state)
    {
        var lines = state.ECommOrders.SelectMany(order => order.Lines).ToList();
        var reconciliationLines = lines.Select(line =>
        {
            // The GMPS fee is 2.9% of Total Cost, rounded half away from zero to cents. Example:
            // 125.50 × 0.029 = 3.6395, giving 3.64.
            var expectedGmpsFee = line.TotalCost is null
                ? (decimal?)null
                : decimal.Round(line.TotalCost.Value * 0.029m, 2, MidpointRounding.AwayFromZero);
            // Expected net subtracts the imported fee, not the recomputed one, so it tests the
            // payout arithmetic separately from the fee rate.
            var expectedNet = line.TotalCost is null || line.GmpsFee is null
                ? (decimal?)null : line.TotalCost.Value - line.GmpsFee.Value;
            // Example: Seller Price 40 and quantity 3 give 120, so 8.40 is expected at 7% here and
            // 6.00 at 5% below. Any missing input yields null.
            var expectedECommCost = line.SellerPrice is null || line.Quantity is null
                ? (decimal?)null
                : decimal.Round(line.SellerPrice.Value * line.Quantity.Value * 0.07m, 2, MidpointRounding.AwayFromZero);
            var expectedTechCost = line.SellerPrice is null || line.Quantity is null
                ? (decimal?)null
                : decimal.Round(line.SellerPrice.Value * line.Quantity.Value * 0.05m, 2, MidpointRounding.AwayFromZero);
            return new ECommReconciliationLine(
                line.OrderNumber, line.PartNumber, line.ProductType, line.LineStatus,
                line.ProcessingDate, line.Quantity, line.TotalCost, line.GmpsFee, line.NetPayout,
                line.SellerPrice, line.ECommCost7Percent, line.TechCost5Percent,
                expectedGmpsFee, expectedNet, expectedECommCost, expectedTechCost, line.Pmr);
        }).ToList();
        // Capture groups are per order and PMR, compared with exact case; lines without a PMR are
        // left out.
        var captures = lines
            .Where(line => line.Pmr != "")
            .GroupBy(line => (line.OrderNumber, line.Pmr))
            .Select(group =>
            {
                var observedPayouts = group.Select(line => line.NetPayout)
                    .Where(value => value is not null)
                    .Select(value => value!.Value)
                    .Distinct()
                    .OrderBy(value => value)
                    .ToList();
                // Reports both the plain sum of line payouts, with null counted as zero, and the
                // sum of distinct payouts, null when there are none. Example: payouts 50, 50 and
                // 20 give 120 plain but 70 distinct.
                return new ECommCaptureReconciliation(
                    group.Key.OrderNumber,
                    group.Key.Pmr,
                    group.Count(),
                    observedPayouts,
                    group.Sum(line => line.NetPayout ?? 0m),
                    observedPayouts.Count == 0 ? null : observedPayouts.Sum());
            })
            .OrderBy(capture => capture.OrderNumber, StringComparer.OrdinalIgnoreCase)
            .ThenBy(capture => capture.Pmr, StringComparer.OrdinalIgnoreCase)
            .ToList();
        // Lines are grouped by the first seven characters of ProcessingDate; lines without one are
        // only counted separately below.
        var months = reconciliationLines
            .Where(line => line.ProcessingDate != "")
            .GroupBy(line => line.ProcessingDate[..7])
            .Select(group =>
            {
                var monthLines = group.ToList();
                // Only lines with both inputs take part in the fee match counts, and only lines
                // with a payout and a payout expectation in the payout counts, so missing data
                // counts as neither match nor mismatch.
                var priced = monthLines.Where(line => line.TotalCost is not null && line.GmpsFee is not null).ToList();
                var payouts = monthLines.Where(line => line.NetPayout is not null && line.PayoutReconciliation is not null).ToList();
                // After the plain payout sum comes a deduplicated one: lines without a PMR add
                // their payout as is, while each PMR in the month adds each distinct payout once.
                // Example: PMR lines paying 50, 50 and 20 plus an unlinked line paying 10 give 80.
                // Next comes the number of PMR and payout pairs seen on more than one line.
                return new ECommSellingMonth(
                    group.Key,
                    monthLines.Select(line => line.OrderNumber).Distinct(StringComparer.OrdinalIgnoreCase).Count(),
                    monthLines.Count,
                    0,
                    monthLines.Sum(line => line.TotalCost ?? 0m),
                    monthLines.Sum(line => line.GmpsFee ?? 0m),
                    monthLines.Sum(line => line.ECommCost7Percent ?? 0m),
                    monthLines.Sum(line => line.TechCost5Percent ?? 0m),
                    monthLines.Sum(line => line.NetPayout ?? 0m),
                    monthLines.Where(line => line.Pmr == "").Sum(line => line.NetPayout ?? 0m)
                    + monthLines.Where(line => line.Pmr != "")
                        .GroupBy(line => line.Pmr)
                        .Sum(payment => payment.Select(line => line.NetPayout)
                            .Where(value => value is not null)
                            .Select(value => value!.Value)
                            .Distinct()
                            .Sum()),
                    monthLines.Where(line => line.Pmr != "")
                        .GroupBy(line => (line.Pmr, line.NetPayout))
                        .Count(payment => payment.Count() > 1),
                    priced.Count(line => line.ExpectedGmpsFee == line.GmpsFee),
                    priced.Count(line => line.ExpectedGmpsFee != line.GmpsFee),
                    payouts.Count(line => line.NetPayout == line.PayoutReconciliation),
                    payouts.Count(line => line.NetPayout != line.PayoutReconciliation),
                    monthLines);
            })
            .OrderByDescending(month => month.Month)
            .ToList();
        // Lines without a processing date cannot be placed in a month and are reported only as
        // this count.
        var unknownMonths = reconciliationLines.Count(line => line.ProcessingDate == "");
        return new(
            unknownMonths,
            months,
            captures,
            [
                "GMPS Fee is checked at 2.9% of imported Total Cost with two-decimal rounding. No other fee is deducted from this check.",
                "Net Payout is compared to Total Cost minus the imported GMPS Fee by source line. This is evidence, not a posting rule.",
                "7% E-Comm Cost and 5% Tech Cost are compared with Seller Price × Quantity, but the export does not support one universal trigger. Imported values remain authoritative.",
                "PMR identifies a repeated payment/capture group in this workbook, but a single export cannot prove whether repeated line payout values are separate allocations or duplicated capture totals. No final payout total is released.",
                "Taxes, refundable cores, Core Tax, Rewards, coupons, shipping, and installation are shown separately until dealership GL mappings and reimbursement treatment are confirmed."
            ]);
    }

    /// <summary>
    /// Checks a whole state, such as one restored from a backup, against the rules the mutating
    /// methods keep; each rule is a separate Require with its own message.
    /// </summary>
    public static void ValidateState(AppState state)
    {
        // Order numbers must be unique ignoring case, because Diff and Order look orders up that
        // way and the case-insensitive ToDictionary in Diff fails on a duplicate key.
        Accounting.Require(
            state.ECommOrders is not null && state.ECommOrders.All(order => order is not null) &&
            state.ECommOrders.Select(order => order.Number).Distinct(StringComparer.OrdinalIgnoreCase).Count() == state.ECommOrders.Count,
            "Backup contains invalid or duplicate E-Comm orders.");
        Accounting.Require(
            state.ECommImportHistory is not null && state.ECommImportHistory.All(history => history is not null),
            "Backup contains invalid E-Comm import history.");
        Accounting.Require(
            state.ECommGlReviews is not null && state.ECommGlReviews.All(review => review is not null) &&
            state.ECommGlReviews.Select(review => review.OrderNumber).Distinct(StringComparer.OrdinalIgnoreCase).Count() == state.ECommGlReviews.Count,
            "Backup contains invalid or duplicate E-Comm GL reviews.");
        foreach (var order in state.ECommOrders)
        {
            // Each order needs a non-blank number and at least one line, and every line must carry
            // exactly that number, a 64-character fingerprint, an id of at least 64 characters and
            // an OrderDate in yyyy-MM-dd, which the text sorting and month filter rely on.
            Accounting.Require(
                !string.IsNullOrWhiteSpace(order.Number) && order.Lines is { Count: > 0 } &&
                order.Lines.All(line => line is not null &&
                    line.OrderNumber == order.Number &&
                    line.SourceFingerprint.Length == 64 &&
                    line.Id.Length >= 64 &&
                    DateOnly.TryParseExact(line.OrderDate, "yyyy-MM-dd", out _)),
                $"Backup contains an invalid E-Comm order {order.Number}.");
            // Line ids must be unique within the order, since updates and overlays find lines by
            // id.
            Accounting.Require(
                order.Lines.Select(line => line.Id).Distinct(StringComparer.Ordinal).Count() == order.Lines.Count,
                $"Backup contains duplicate source lines for E-Comm order {order.Number}.");
            // Capture ids are derived from the order number and PMR in Apply, so two equal ids
            // within one order are rejected.
            Accounting.Require(
                order.PaymentCaptures is not null &&
                order.PaymentCaptures.Select(capture => capture.Id).Distinct(StringComparer.Ordinal).Count() == order.PaymentCaptures.Count,
                $"Backup contains duplicate payment captures for E-Comm order {order.Number}.");
            // Corrections and core returns must point at existing lines and respect the same
            // length and quantity limits that CorrectDealerInvoice and RecordCoreReturn apply.
            Accounting.Require(
                order.DealerInvoiceCorrections is not null && order.CoreReturns is not null &&
                order.DealerInvoiceCorrections.All(correction =>
                    correction.LineIds is { Count: > 0 } &&
                    correction.LineIds.All(id => order.Lines.Any(line => line.Id == id)) &&
                    correction.Previous.Length <= 100 &&
                    correction.Current.Length <= 100) &&
                order.CoreReturns.All(core =>
                    core.Quantity > 0m &&
                    order.Lines.Any(line => line.Id == core.LineId) &&
                    core.DealerInvoiceNumber.Length is > 0 and <= 100 &&
                    core.Note.Length <= 500),
                $"Backup contains invalid local corrections or core returns for E-Comm order {order.Number}.");
            // Mirrors UpdateStatus: one entry per line, allowed exact-case values or empty, and
            // never both fields empty.
            Accounting.Require(
                order.ManualStatuses is not null &&
                order.ManualStatuses.All(status =>
                    status is not null &&
                    order.Lines.Any(line => line.Id == status.LineId) &&
                    status.LineStatus is not null &&
                    (status.LineStatus == "" || ManualLineStatuses.Contains(status.LineStatus)) &&
                    status.OrderStatus is not null &&
                    (status.OrderStatus == "" || ManualOrderStatuses.Contains(status.OrderStatus)) &&
                    (status.LineStatus != "" || status.OrderStatus != "")) &&
                order.ManualStatuses.Select(status => status.LineId).Distinct(StringComparer.Ordinal).Count() == order.ManualStatuses.Count,
                $"Backup contains invalid manual statuses for E-Comm order {order.Number}.");
        }
        // Each GL review needs an order with exactly its number, the date and note limits
        // SaveGlReview applies, and coding rows on known accounts with allowed columns and a sign
        // of 1 or -1; whether the account is active is not checked here.
        foreach (var review in state.ECommGlReviews)
        {
            Accounting.Require(
                state.ECommOrders.Any(order => order.Number == review.OrderNumber) &&
                (review.SubmittedDate == "" || DateOnly.TryParseExact(review.SubmittedDate, "yyyy-MM-dd", out _)) &&
                review.Note is { Length: <= 500 } &&
                review.CodingAllocations is not null &&
                review.CodingAllocations.All(row =>
                    state.Accounts.Any(account => account.Id == row.AccountId) &&
                    row.Label.Length <= 100 &&
                    row.SourceColumns.All(ECommCodingColumns.Contains) &&
                    row.Sign is -1 or 1 &&
                    row.Note.Length <= 120),
                "Backup contains an invalid E-Comm GL review.");
        }
    }

    /// <summary>
    /// Runs Diff without decisions, so every unmatched line of an already saved order comes back as
    /// a line-identity issue together with its candidate saved lines.
    /// </summary>
    private ECommImportPreview Preview(byte[] bytes, string fileName, AppState state)
    {
        var parsed = ECommWorkbook.Parse(bytes, fileName);
        var repeated = state.ECommImportHistory.Any(
            history => history.Successful && history.SourceHash == parsed.SourceHash);
        var diff = Diff(state, parsed.Lines, !repeated);
        // Parse issues and matching issues are shown together, though Import handles them
        // separately.
        var issues = parsed.Issues.Concat(diff.Issues).ToList();
        // The hash and Revision token returned here are the values Import must be given back.
        return new(
            parsed.FileName,
            parsed.SourceHash,
            parsed.Sheets,
            parsed.Lines.Count,
            parsed.Lines.Select(line => line.OrderNumber).Distinct(StringComparer.OrdinalIgnoreCase).Count(),
            diff.Added,
            diff.Updated,
            diff.Unchanged,
            issues,
            Revision(state),
            repeated,
            diff.LineReviews,
            diff.StatusUpdates);
    }

    /// <summary>
    /// Name and order date come from the line with the lowest RowNumber, so the order must have at
    /// least one line. References pair a label with each non-blank number, exact duplicates
    /// removed, and statuses use the manual overrides.
    /// </summary>
    private static ECommOrderSummary Summary(ECommOrder order)
    {
        var lines = order.Lines;
        var first = lines.OrderBy(line => line.RowNumber).First();
        var references = lines.SelectMany(line => new[] {
            ("Dealer Inv. #", line.DealerInvoiceNumber),
            ("ADI Inv. #", line.AdiInvoiceNumber),
            ("Fulfiller #", line.FulfillerNumber),
            ("Part #", line.PartNumber)
        })
            .Where(pair => pair.Item2 != "")
            .Select(pair => $"{pair.Item1}: {pair.Item2}")
            .Distinct()
            .ToList();
        return new(
            order.Number,
            first.OrderDate,
            string.Join(" ", new[] { first.FirstName, first.LastName }.Where(value => value != "")),
            lines.Select(line => line.ProductType).Where(value => value != "").Distinct(StringComparer.OrdinalIgnoreCase).ToList(),
            lines.Select(line => EffectiveOrderStatus(order, line)).Where(value => value != "").Distinct(StringComparer.OrdinalIgnoreCase).ToList(),
            lines.Count,
            lines.Count(line => OpenLineStatuses.Contains(EffectiveLineStatus(order, line))),
            references);
    }

    /// <summary>
    /// A manual line status wins only when non-empty; otherwise the imported status stands. The
    /// order-status helper below follows the same rule.
    /// </summary>
    private static string EffectiveLineStatus(ECommOrder order, ECommSourceLine line) =>
        order.ManualStatuses.Find(status => status.LineId == line.Id)?.LineStatus is { Length: > 0 } value
            ? value
            : line.LineStatus;
    private static string EffectiveOrderStatus(ECommOrder order, ECommSourceLine line) =>
        order.ManualStatuses.Find(status => status.LineId == line.Id)?.OrderStatus is { Length: > 0 } value
            ? value
            : line.OrderStatus;

    /// <summary>
    /// Turns requested GL coding rows into amounts computed from the order's lines: each row sums
    /// its chosen columns over all lines, optionally counting repeated payment values once, then
    /// applies the sign and rounds to cents.
    /// </summary>
    private static List<ECommCodingAllocation> BuildCodingAllocations(
        ECommOrder order,
        List<ECommCodingAllocation> requested,
        AppState state)
    {
        // Shape limits are checked on every row before any account is looked up; the label length
        // is measured before trimming.
        Accounting.Require(
            requested is not null && requested.Count <= 30 && requested.All(row =>
                row is { Label: { } label, AccountId: { } accountId, SourceColumns: { } sourceColumns } &&
                label.Length is > 0 and <= 100 &&
                accountId.Length > 0 &&
                sourceColumns.Count is > 0 and <= 8 &&
                sourceColumns.All(ECommCodingColumns.Contains) &&
                sourceColumns.Distinct(StringComparer.Ordinal).Count() == sourceColumns.Count &&
                row.Sign is -1 or 1 && row.Note is { } note && note.Length <= 120),
            "E-Comm coding accepts at most 30 rows, each with a label, account, 1–8 distinct source columns, a sign, and a note of at most 120 characters.");
        return requested.Select(row =>
        {
            // The account must exist and be active at save time.
            var account = state.Accounts.FirstOrDefault(candidate => candidate.Id == row.AccountId)
                ?? throw new ArgumentException($"E-Comm coding account {row.AccountId} was not found.");
            Accounting.Require(account.Active, $"Account {account.Label} is inactive. Activate or choose a different account before saving E-Comm coding.");
            var units = new List<(string Pmr, string LineId, string Column, decimal Amount)>();
            foreach (var line in order.Lines)
                foreach (var column in row.SourceColumns)
                {
                    // Reads the column by name; a null decimal? boxes to null, fails the pattern
                    // and adds nothing for that line.
                    if (typeof(ECommSourceLine).GetProperty(column)
                            ?.GetValue(line) is not decimal rawAmount)
                        continue;
                    // When the row asks for it, the three unit-price columns are scaled by
                    // quantity, using 1 when quantity is missing. Example: Dealer Cost 12.50 on a
                    // line of 4 gives 50.00; other columns are taken as read.
                    var lineAmount = row.MultiplyUnitPricesByQuantity &&
                        column is nameof(ECommSourceLine.Msrp)
                            or nameof(ECommSourceLine.DealerCost)
                            or nameof(ECommSourceLine.SellerPrice)
                            ? rawAmount * (line.Quantity ?? 1m)
                            : rawAmount;
                    units.Add((line.Pmr, line.Id, column, lineAmount));
                }
            // With deduplication, amounts are keyed by PMR, or by line id when a line has none,
            // together with column and value, and each key counts once. Example: two lines under
            // one PMR with Net Payout 80 give 80 instead of 160, while two different values under
            // that PMR are both kept.
            var amount = row.DeduplicatePmrValues
                ? units.GroupBy(value => (Payment: value.Pmr == "" ? value.LineId : value.Pmr,
                        value.Column, value.Amount))
                    .Sum(group => group.Key.Amount)
                : units.Sum(value => value.Amount);
            // The sign is applied before rounding half away from zero to two decimals.
            amount = decimal.Round(amount * row.Sign, 2, MidpointRounding.AwayFromZero);
            // An existing id is kept so a row stays identifiable across saves; a new row gets a
            // GUID in 32-digit form without hyphens.
            return row with
            {
                Id = row.Id is { Length: > 0 } ? row.Id : Guid.NewGuid().ToString("N"),
                Label = row.Label.Trim(),
                Note = row.Note.Trim(),
                SourceColumns = [.. row.SourceColumns],
                Amount = amount
            };
        }).ToList();
    }

    /// <summary>
    /// Order numbers are matched ignoring case; an unknown number is an argument error.
    /// </summary>
    private static ECommOrder Order(AppState state, string orderNumber) =>
        state.ECommOrders.FirstOrDefault(order => order.Number.Equals(orderNumber, StringComparison.OrdinalIgnoreCase))
            ?? throw new ArgumentException("E-Comm order not found.");
    /// <summary>
    /// Returns the Current value of the latest correction that touches any of the given lines and
    /// changed something, otherwise the imported number of the first of those lines in stored
    /// order. Example: a correction from A1 to B2 on line X makes B2 effective for any selection
    /// that includes line X.
    /// </summary>
    private static string EffectiveDealerInvoice(ECommOrder order, List<string> lineIds) =>
        order.DealerInvoiceCorrections
            .LastOrDefault(correction => correction.LineIds.Any(lineIds.Contains) && correction.Current != correction.Previous)
            ?.Current ?? order.Lines.First(line => lineIds.Contains(line.Id)).DealerInvoiceNumber;

    /// <summary>
    /// Collects every reference number on the order, including both sides of each dealer-invoice
    /// correction, and searches all saved invoices for each one to suggest GL links.
    /// </summary>
    private ECommGlWorkItem GlWorkItem(AppState state, ECommOrder order)
    {
        var references = order.Lines
            .SelectMany(line => new[] {
                ("Dealer Inv. #", line.DealerInvoiceNumber),
                ("ADI Inv. #", line.AdiInvoiceNumber),
                ("Fulfiller #", line.FulfillerNumber),
                ("IMS #", line.ImsNumber),
                ("BARs Inv. #", line.BarsInvoiceNumber),
                ("Rewards BARs Inv. #", line.RewardsBarsInvoiceNumber)
            })
            .Concat(order.DealerInvoiceCorrections.SelectMany(correction => new[] {
                ("Corrected Dealer Inv. #", correction.Current),
                ("Prior Dealer Inv. #", correction.Previous)
            }))
            .Where(reference => reference.Item2 != "")
            .Distinct()
            .ToList();
        var suggestions = new List<ECommGlSuggestion>();
        foreach (var reference in references)
        {
            // An invoice matches exactly on its number, ignoring case, or by reference when its
            // evidence text contains the value; the text search only counts for values of four or
            // more characters.
            var matches = state.Batches.SelectMany(batch => batch.Invoices.Select(invoice => (
                    Batch: batch,
                    Invoice: invoice,
                    Exact: invoice.Number.Equals(
                        reference.Item2, StringComparison.OrdinalIgnoreCase),
                    Contains: reference.Item2.Length >= 4 &&
                        (invoice.EvidenceText?.Contains(
                            reference.Item2, StringComparison.OrdinalIgnoreCase) ?? false))))
                .Where(match => match.Exact || match.Contains)
                .ToList();
            foreach (var match in matches)
            {
                // Confidence is judged per reference: a reference matching two or more invoices
                // marks all of them ambiguous, and a sole match is exact or reference depending on
                // how it was found.
                var confidence = matches.Count > 1 ? "ambiguous" : match.Exact ? "exact" : "reference";
                suggestions.Add(new(
                    match.Batch.Id,
                    match.Invoice.Number,
                    match.Invoice.Date,
                    reference.Item1,
                    reference.Item2,
                    confidence,
                    match.Invoice.Net,
                    SourceDocument(match.Batch, match.Invoice)));
            }
        }
        // An order without a saved review gets a fresh unsaved one for display; it is not added to
        // state.
        var review = state.ECommGlReviews.FirstOrDefault(item => item.OrderNumber == order.Number) ?? new()
        {
            OrderNumber = order.Number
        };
        // LastOrDefault on a tuple list yields a default tuple with a null Item2 when no corrected
        // reference exists, which lets ?? fall back to the first non-blank imported dealer
        // invoice. A correction to blank was filtered out of references above, so it falls back
        // too.
        var invoiceReference = references.LastOrDefault(reference => reference.Item1 == "Corrected Dealer Inv. #").Item2 ??
            order.Lines.Select(line => line.DealerInvoiceNumber).FirstOrDefault(value => value != "") ?? "";
        // The final flag marks a reviewed order whose lines changed since the review was saved.
        return new(
            order.Number,
            order.Lines.Max(line => line.OrderDate) ?? "",
            string.Join(" ", new[] { order.Lines[0].FirstName, order.Lines[0].LastName }.Where(value => value != "")),
            invoiceReference,
            references.Select(reference => $"{reference.Item1}: {reference.Item2}").ToList(),
            suggestions.Distinct().ToList(),
            order.Lines,
            review,
            review.Reviewed && review.ReviewedSourceFingerprint != SourceFingerprint(order));
    }

    /// <summary>
    /// Points a suggestion at the first usable page, trying the batch's detail document before its
    /// summary. A document counts only with a non-blank id, and a page must be non-negative and,
    /// when the page count is above zero, below it. Returns null when neither document has such a
    /// page.
    /// </summary>
    private static ECommGlSourceDocument? SourceDocument(Batch batch, Invoice invoice)
    {
        var candidates = new (DocumentRef Document, List<int> Pages, string Role)[]
        {
            (batch.Detail, invoice.DetailPages, "detail"),
            (batch.Summary, invoice.SummaryPages, "summary")
        };
        foreach (var (document, pages, role) in candidates)
        {
            if (string.IsNullOrWhiteSpace(document.Id)) continue;
            // Pages are cast to int? so that FirstOrDefault yields null, not page 0, when none
            // qualify.
            int? firstValidPage = pages.Where(value => value >= 0 &&
                (document.PageCount <= 0 || value < document.PageCount)).Select(value => (int?)value)
                .FirstOrDefault();
            if (firstValidPage is not null)
                return new(document.Id, firstValidPage.Value, role);
        }
        return null;
    }

    /// <summary>
    /// Line fingerprints are sorted before hashing, so the result depends on the fingerprints and
    /// not on line order.
    /// </summary>
    private static string SourceFingerprint(ECommOrder order) => ECommWorkbook.Hash(string.Join(
        "|", order.Lines.Select(line => line.SourceFingerprint).OrderBy(value => value)));

    /// <summary>
    /// Token that changes whenever the serialized orders or GL reviews change or a history entry is
    /// added; history contents beyond the count are not part of it.
    /// </summary>
    private static string Revision(AppState state) => ECommWorkbook.Hash(JsonSerializer.Serialize(new
    {
        state.ECommOrders,
        state.ECommGlReviews,
        History = state.ECommImportHistory.Count
    }, Store.Json));

    /// <summary>
    /// An issue blocks the commit when it concerns the order number, any field ending in Date, or
    /// any listed amount column, or when its message mentions a duplicated or empty value; all
    /// other parse issues only warn.
    /// </summary>
    private static bool IsBlockingIssue(ECommImportIssue issue) =>
        issue.Field is "Order Number" or "Order Date" ||
        issue.Field.EndsWith("Date", StringComparison.OrdinalIgnoreCase) ||
        issue.Field is
            "QTY" or
            "MSRP" or
            "Dealer Cost" or
            "Core Charge" or
            "Seller Price" or
            "Installation" or
            "5% Tech Cost" or
            "Shipping" or
            "Core Tax" or
            "Taxes" or
            "MFG Coupon" or
            "Total Cost" or
            "Net Payout" or
            "Dealer Coupon" or
            "7% eComm Cost" or
            "Rewards" or
            "GMPS Fee (2.9%)" ||
            issue.Message.Contains("duplicated", StringComparison.OrdinalIgnoreCase) ||
            issue.Message.Contains("empty", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Pairs incoming lines with saved ones in three passes: identical fingerprints, then
    /// status-only completion updates, then user decisions for whatever remains in orders already
    /// saved. Lines for unknown orders are always additions, and saved lines nothing matches are
    /// left in place. It rewrites incoming order numbers to the saved spelling, so it changes the
    /// parsed lines it is given.
    /// </summary>
    private static DiffResult Diff(
        AppState state,
        List<ECommSourceLine> incoming,
        bool allowCompletionUpdates,
        List<ECommImportResolution>? resolutions = null)
    {
        var ordersByNumber = state.ECommOrders.ToDictionary(
            order => order.Number, StringComparer.OrdinalIgnoreCase);

        // Maps any casing of an order number to one spelling: the saved one, or for a new order
        // the first spelling seen in this file. Example: saved "ab12" and incoming "AB12" rewrite
        // the incoming line to "ab12" and recompute its fingerprint, so exact matching can still
        // succeed.
        var orderAliases = ordersByNumber.Values.ToDictionary(
            order => order.Number, order => order.Number, StringComparer.OrdinalIgnoreCase);
        foreach (var line in incoming)
        {
            if (!orderAliases.TryGetValue(line.OrderNumber, out var canonical))
                orderAliases.Add(line.OrderNumber, canonical = line.OrderNumber);
            if (line.OrderNumber == canonical) continue;
            line.OrderNumber = canonical;
            line.SourceFingerprint = ECommWorkbook.Fingerprint(line, includeStatuses: true);
        }

        var savedLines = state.ECommOrders.SelectMany(order => order.Lines).ToList();
        // Saved lines sharing a fingerprint are ordered by id so the index pairing below is
        // repeatable.
        var savedByFingerprint = savedLines
            .GroupBy(line => line.SourceFingerprint)
            .ToDictionary(group => group.Key, group => group.OrderBy(line => line.Id).ToList());
        var incomingByFingerprint = incoming
            .GroupBy(line => line.SourceFingerprint)
            .ToDictionary(group => group.Key, group => group.ToList());
        // Groups by order and part number in upper case, the key LineKey gives.
        var savedGroups = savedLines
            .GroupBy(LineKey)
            .ToDictionary(group => group.Key, group => group.ToList());
        var incomingGroups = incoming
            .GroupBy(LineKey)
            .ToDictionary(group => group.Key, group => group.ToList());
        // A key is ambiguous when either side has several lines for the same order and part and
        // the file holds some fingerprint more times than saved lines do. Example: one saved line
        // and two identical incoming lines for one part give 2 > 1. Such keys skip automatic
        // matching and go to user decisions.
        var ambiguousGroups = incomingGroups.Where(group =>
            {
                var old = savedGroups.GetValueOrDefault(group.Key) ?? [];
                return (old.Count > 1 || group.Value.Count > 1) &&
                    group.Value.GroupBy(line => line.SourceFingerprint)
                        .Any(fingerprint => fingerprint.Count() >
                            old.Count(line => line.SourceFingerprint == fingerprint.Key));
            })
            .Select(group => group.Key)
            .ToHashSet();
        var matchedIds = new HashSet<string>(StringComparer.Ordinal);
        var matchedIncoming = new HashSet<ECommSourceLine>();
        var unchanged = 0;
        var updates = new List<(string Id, ECommSourceLine Line)>();
        var additions = new List<ECommSourceLine>();
        var issues = new List<ECommImportIssue>();
        var lineReviews = new List<ECommImportLineReview>();
        var statusUpdates = new List<ECommImportStatusUpdate>();
        var decisions = resolutions ?? [];
        // Decisions must be complete objects and unique per worksheet and row, since that pair is
        // the dictionary key below.
        Accounting.Require(
            decisions.All(decision => decision is not null && decision.Worksheet is not null &&
                decision.SavedLineId is not null) &&
            decisions.Select(decision => (decision.Worksheet, decision.RowNumber))
                .Distinct().Count() == decisions.Count,
            "Each import line must have at most one matching decision.");
        var resolutionByLine = decisions.ToDictionary(
            decision => (decision.Worksheet, decision.RowNumber));
        var usedDecisions = new HashSet<(string Worksheet, int RowNumber)>();

        // Exact pass: a fingerprint group matches only when saved holds at least as many lines,
        // and then lines pair by index and count as unchanged. If the file has more copies than
        // saved, none of that group matches here.
        foreach (var group in incomingByFingerprint)
        {
            var old = savedByFingerprint.GetValueOrDefault(group.Key) ?? [];
            // The group's order and part key is taken from its first line.
            if (old.Count < group.Value.Count || ambiguousGroups.Contains(LineKey(group.Value[0])))
                continue;
            for (var index = 0; index < group.Value.Count; index++)
            {
                matchedIds.Add(old[index].Id);
                matchedIncoming.Add(group.Value[index]);
                unchanged++;
            }
        }

        // Completion pass, skipped for repeated files: a still-unmatched line with a part number
        // becomes an update when its order and part key is unique on both sides, the saved line is
        // still free and IsCompletionUpdate holds.
        if (allowCompletionUpdates)
            foreach (var line in incoming.Where(line => !matchedIncoming.Contains(line) && line.PartNumber != ""))
            {
                var key = (line.OrderNumber.ToUpperInvariant(), line.PartNumber.ToUpperInvariant());
                var old = savedGroups.GetValueOrDefault(key) ?? [];
                if (old.Count != 1 || incomingGroups[key].Count != 1 || matchedIds.Contains(old[0].Id) ||
                    !IsCompletionUpdate(old[0], line)) continue;
                matchedIds.Add(old[0].Id);
                matchedIncoming.Add(line);
                updates.Add((old[0].Id, line));
                statusUpdates.Add(new(old[0], line));
            }

        // Saved lines still free become the candidates offered for each remaining incoming line of
        // the same order.
        var remainingSaved = savedLines.Where(line => !matchedIds.Contains(line.Id)).ToList();
        foreach (var line in incoming.Where(line => !matchedIncoming.Contains(line)))
        {
            // A line for an order not saved before needs no decision and is added.
            if (!ordersByNumber.TryGetValue(line.OrderNumber, out var order))
            {
                additions.Add(line);
                continue;
            }

            var sameOrderCandidates = remainingSaved
                .Where(saved => saved.OrderNumber.Equals(line.OrderNumber, StringComparison.OrdinalIgnoreCase))
                .ToList();
            lineReviews.Add(new(line, sameOrderCandidates));
            var reviewKey = (line.SheetName, line.RowNumber);
            // Without a decision the line becomes an issue and is skipped; Import refuses to
            // commit while any remain.
            if (!resolutionByLine.TryGetValue(reviewKey, out var decision))
            {
                issues.Add(new(line.SheetName, line.RowNumber, "Line identity",
                    $"Choose a saved line or confirm a new line for order {line.OrderNumber}."));
                continue;
            }
            usedDecisions.Add(reviewKey);
            // An empty SavedLineId is the user's choice to keep the line as new.
            if (decision.SavedLineId == "")
            {
                additions.Add(line);
                continue;
            }

            var candidate = sameOrderCandidates.SingleOrDefault(saved => saved.Id == decision.SavedLineId);
            // The chosen line must be a free candidate of the same order; matchedIds.Add also
            // fails when two rows pick the same saved line.
            Accounting.Require(
                candidate is not null && matchedIds.Add(decision.SavedLineId),
                $"The selected saved line for order {line.OrderNumber}, row {line.RowNumber}, is unavailable or already matched.");
            // If core returns were recorded on the chosen line, the incoming row must still have a
            // positive core charge and a quantity of at least the recorded total; a null quantity
            // fails the comparison.
            var recordedQuantity = order.CoreReturns
                .Where(core => core.LineId == candidate!.Id)
                .Sum(core => core.Quantity);
            Accounting.Require(
                recordedQuantity == 0m ||
                    (line.CoreCharge is > 0m && line.Quantity >= recordedQuantity),
                $"Order {line.OrderNumber}, row {line.RowNumber}, conflicts with recorded core returns. Resolve the source data before importing.");
            // A decision onto an identical line counts as unchanged; otherwise the saved line will
            // be overwritten.
            if (candidate!.SourceFingerprint == line.SourceFingerprint)
                unchanged++;
            else updates.Add((candidate.Id, line));
        }
        // Every submitted decision must have been used; a decision for a row now matched
        // automatically or belonging to a new order means the preview is out of date.
        Accounting.Require(usedDecisions.Count == decisions.Count,
            "Import decisions do not match the current preview. Preview the export again.");

        return new(additions.Count, updates.Count, unchanged,
            additions, updates, issues, lineReviews, statusUpdates);
    }

    /// <summary>
    /// Upper-cases with the invariant culture so the key compares order and part number without
    /// regard to case.
    /// </summary>
    internal static (string OrderNumber, string PartNumber) LineKey(ECommSourceLine line) =>
        (line.OrderNumber.ToUpperInvariant(), line.PartNumber.ToUpperInvariant());

    /// <summary>
    /// Accepts an incoming line as an update of a saved one when only statuses differ and each one
    /// either stays the same or moves from an open status to Complete. Example: Shipped to Complete
    /// passes; Complete to Shipped or Cancelled to Complete fails; identical statuses return false
    /// because nothing would change.
    /// </summary>
    private static bool IsCompletionUpdate(ECommSourceLine saved, ECommSourceLine incoming)
    {
        bool Allowed(string before, string after) =>
            before == after || OpenLineStatuses.Contains(before) && after.Equals("Complete", StringComparison.OrdinalIgnoreCase);
        if (saved.LineStatus == incoming.LineStatus && saved.OrderStatus == incoming.OrderStatus ||
            !Allowed(saved.LineStatus, incoming.LineStatus) ||
            !Allowed(saved.OrderStatus, incoming.OrderStatus))
            return false;
        // All other fields must agree, checked by comparing fingerprints built without statuses.
        return ECommWorkbook.Fingerprint(saved, includeStatuses: false) == ECommWorkbook.Fingerprint(incoming, includeStatuses: false);
    }

    /// <summary>
    /// Writes a Diff result into state: updates overwrite saved lines in place, additions are
    /// copied in with new ids, and every order's payment captures are rebuilt from its lines.
    /// </summary>
    private static void Apply(AppState state, DiffResult diff, string sourceHash)
    {
        var existingIds = state.ECommOrders.SelectMany(order => order.Lines).Select(line => line.Id).ToHashSet(StringComparer.Ordinal);
        foreach (var update in diff.Updates)
        {
            // Single requires the id to exist exactly once across all orders; the saved object is
            // kept and its values replaced, so its id stays.
            var target = state.ECommOrders.SelectMany(order => order.Lines).Single(line => line.Id == update.Id);
            CopyLine(update.Line, target);
        }
        foreach (var line in diff.Additions)
        {
            // Ids derive from the fingerprint plus a counter that rises until the id is unused.
            // Example: two identical new lines get the hashes of fingerprint:0 and fingerprint:1.
            string id;
            var suffix = 0;
            do id = ECommWorkbook.Hash($"{line.SourceFingerprint}:{suffix++}");
            while (!existingIds.Add(id));
            // A copy is stored so the state does not share objects with the parsed workbook.
            var copy = CopyLine(line);
            copy.Id = id;
            // Diff already rewrote the number to the saved spelling, so a new order is created
            // only for a number not yet saved in any casing.
            var order = state.ECommOrders.FirstOrDefault(order => order.Number.Equals(line.OrderNumber, StringComparison.OrdinalIgnoreCase));
            if (order is null)
            {
                order = new() { Number = line.OrderNumber };
                state.ECommOrders.Add(order);
            }
            // Only orders that received new lines record this file's hash.
            if (!order.SourceHashes.Contains(sourceHash, StringComparer.OrdinalIgnoreCase))
                order.SourceHashes.Add(sourceHash);
            order.Lines.Add(copy);
        }
        foreach (var order in state.ECommOrders)
        {
            // Every order must still have a line carrying its exact number.
            if (!order.Lines.Any(line => line.OrderNumber == order.Number))
                throw new InvalidDataException($"E-Comm order {order.Number} lost its source lines.");
            // Captures are rebuilt from scratch on each import, grouping by PMR ignoring case; the
            // id hashes the order number with the group's key, the first spelling seen, so it
            // stays the same while that spelling does.
            order.PaymentCaptures =
            [
                .. order.Lines
                    .Where(line => line.Pmr != "")
                    .GroupBy(line => line.Pmr, StringComparer.OrdinalIgnoreCase)
                    .Select(group =>
                    {
                        // Processing and payout details come from the group's first line in stored
                        // order; observed values are distinct and sorted.
                        var first = group.First();
                        return new ECommPaymentCapture
                        {
                            Id = ECommWorkbook.Hash($"{order.Number}:{group.Key}"),
                            Pmr = group.Key,
                            Psp = group.Select(line => line.Psp).Distinct(StringComparer.Ordinal).FirstOrDefault(value => value != "") ?? "",
                            DescriptionKind = group.Select(line => line.DescriptionKind).Distinct(StringComparer.OrdinalIgnoreCase).FirstOrDefault(value => value != "") ?? "",
                            SourceLineIds = group.Select(line => line.Id).Distinct(StringComparer.Ordinal).ToList(),
                            ObservedNetPayouts = group.Where(line => line.NetPayout is not null).Select(line => line.NetPayout!.Value).Distinct().OrderBy(value => value).ToList(),
                            ObservedGmpsFees = group.Where(line => line.GmpsFee is not null).Select(line => line.GmpsFee!.Value).Distinct().OrderBy(value => value).ToList(),
                            ObservedECommCosts = group.Where(line => line.ECommCost7Percent is not null).Select(line => line.ECommCost7Percent!.Value).Distinct().OrderBy(value => value).ToList(),
                            ObservedTechCosts = group.Where(line => line.TechCost5Percent is not null).Select(line => line.TechCost5Percent!.Value).Distinct().OrderBy(value => value).ToList(),
                            ProcessingDate = first.ProcessingDate,
                            ProcessingStatus = first.ProcessingStatus,
                            PayoutDate = first.PayoutDate
                        };
                    })
            ];
        }
    }

    /// <summary>
    /// Deep copy by a JSON round trip with the store's serializer options, so only what those
    /// options serialize carries over.
    /// </summary>
    private static ECommSourceLine CopyLine(ECommSourceLine source) =>
        JsonSerializer.Deserialize<ECommSourceLine>(JsonSerializer.Serialize(source, Store.Json), Store.Json)!;

    /// <summary>
    /// Overwrites the target's public properties with a copy of the source, keeping the target
    /// object and its Id, so anything holding the saved line sees the new values.
    /// </summary>
    private static void CopyLine(ECommSourceLine source, ECommSourceLine target)
    {
        var id = target.Id;
        var copy = CopyLine(source);
        copy.Id = id;
        var properties = typeof(ECommSourceLine).GetProperties();
        var idProperty = typeof(ECommSourceLine).GetProperty(nameof(ECommSourceLine.Id));
        foreach (var property in properties.Where(property => property != idProperty))
            property.SetValue(target, property.GetValue(copy));
    }
}
