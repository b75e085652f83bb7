/*
 * Keeps manual receiving records for invoice lines as two lists in the shared app state, and this
 * code only appends to them. Reviews confirm a line's shipment, facility, part and billed figures
 * against the source PDF, and entries add signed received quantities. Each record is tied to its
 * invoice by a content hash from Key, not by batch id, so Lines, Review, Record and ValidateState
 * rejoin records to invoices by recomputing that hash. A line must be reviewed before Record
 * accepts entries, and the latest review's billed quantity caps the running received total.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace RenvaLin;

/// <summary>
/// One row per invoice line as built by Lines: the latest review, if any, and the signed sum of
/// every entry recorded against the line's key and index.
/// </summary>
public sealed record ReceivingLineStatus(
    string BatchId,
    string InvoiceNumber,
    int LineIndex,
    string InvoiceKey,
    ReceivingLineReview? Review,
    decimal ReceivedQuantity);

public sealed class ReceivingService(Store store) : IReceivingService
{
    /// <summary>
    /// Turns route values into a batch, invoice and line and computes the invoice key. A missing
    /// batch or invoice throws ArgumentException, while duplicate ids make SingleOrDefault throw
    /// InvalidOperationException, and the index check also refuses batches whose detail document id
    /// is empty.
    /// </summary>
    static (Batch batch, Invoice invoice, InvoiceLine line, string key) Find(
        AppState state, string batchId, string number, int index)
    {
        var batch = state.Batches.SingleOrDefault(b => b.Id == batchId) ??
                    throw new ArgumentException("Saved batch not found.");
        var invoice = batch.Invoices.SingleOrDefault(i => i.Number == number) ??
                      throw new ArgumentException("Saved invoice not found.");
        Accounting.Require(index >= 0 && index < invoice.Lines.Count && batch.Detail.Id != "",
            "Choose a detailed invoice line with an original PDF.");
        return (batch, invoice, invoice.Lines[index], Key(batch, invoice));
    }

    /// <summary>
    /// Hashes the invoice header and each line's extracted fields into a 64-character uppercase hex
    /// SHA-256, the form ValidateState checks for. Any change to these fields, including line
    /// order, yields a new key, and older reviews and entries no longer match it.
    /// </summary>
    public static string Key(Batch batch, Invoice invoice)
    {
        // An invoice counts as agreed when it has lines and every line has part, shipment,
        // facility and both billed figures filled in.
        var agreed = invoice.Lines.Count > 0 && invoice.Lines.All(l =>
            l.PartNumber != "" && l.ShipmentNumber != "" && l.FacilityCode != "" &&
            l.BilledQuantity.HasValue && l.BilledExtendedAmount.HasValue);
        // Agreed invoices leave Source empty, so the same fully extracted invoice hashes alike in
        // any batch. Otherwise the key is pinned to the originating batch, using SourceBatchId
        // when set and the batch's own id when it is empty.
        var json = System.Text.Json.JsonSerializer.Serialize(new
        {
            invoice.Number,
            invoice.Date,
            invoice.Customer,
            invoice.Type,
            invoice.Net,
            Lines = invoice.Lines.Select(line => new
            {
                line.PartNumber, line.OrderedPartNumber, line.Description, line.Amount,
                line.ShipmentNumber, line.FacilityCode, line.BilledQuantity, line.BilledExtendedAmount
            }).ToArray(),
            Source = agreed ? "" : batch.SourceBatchId == "" ? batch.Id : batch.SourceBatchId
        }, Store.Json);
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(json)));
    }

    /// <summary>
    /// Lists every line of every invoice in every batch, computing the key once per invoice and
    /// reusing it for its lines. The review is the last match in list order, the most recently
    /// added, and the quantity is zero when no entries exist.
    /// </summary>
    public static List<ReceivingLineStatus> Lines(AppState state)
    {
        return [
            .. state.Batches.SelectMany(batch => batch.Invoices,
                    (batch, invoice) => new { batch, invoice })
                .Select(a => new { a.batch, a.invoice, key = Key(a.batch, a.invoice) })
                .SelectMany(a => Enumerable.Range(0, a.invoice.Lines.Count),
                    (a, index) => new ReceivingLineStatus(
                        a.batch.Id, a.invoice.Number, index, a.key,
                        state.ReceivingReviews.LastOrDefault(r => r.InvoiceKey == a.key && r.LineIndex == index),
                        state.ReceivingEntries.Where(e => e.InvoiceKey == a.key && e.LineIndex == index)
                            .Sum(e => e.Quantity)))
        ];
    }

    /// <summary>
    /// Appends a new review rather than editing one, so a line can be reviewed again; later reads
    /// use whichever review was added last.
    /// </summary>
    public ReceivingLineReview Review(string batchId, string number, ReviewReceivingLineRequest request,
        CancellationToken ct)
    {
        return store.Update(state =>
        {
            // Cancellation is observed only before any state is read or changed.
            ct.ThrowIfCancellationRequested();
            var (batch, invoice, line, key) = Find(state, batchId, number, request.LineIndex);
            ValidateDateReference(request.Date, request.Reference);
            // Each pattern needs at least one character, so a null field fails here, before the
            // null checks below.
            Accounting.Require(Regex.IsMatch(request.ShipmentNumber ?? "", "^[A-Za-z0-9-]{1,40}$") &&
                               Regex.IsMatch(request.FacilityCode ?? "", "^[A-Za-z0-9-]{1,20}$") &&
                               Regex.IsMatch(request.PartNumber ?? "", "^[A-Za-z0-9-]{1,40}$"),
                "Verify the shipment number, facility/PDC code, and shipped part number from the original detailed PDF.");
            var shipment = request.ShipmentNumber ?? throw new ArgumentException("Shipment number is required.");
            var facility = request.FacilityCode ?? throw new ArgumentException("Facility/PDC is required.");
            var part = request.PartNumber ?? throw new ArgumentException("Shipped part number is required.");
            // Quantity must be nonzero. The amount may be zero, otherwise it must share the
            // quantity's sign: quantity -2 with amount -15.50 passes, quantity 2 with amount
            // -15.50 fails.
            Accounting.Require(request.BilledQuantity is >= -1_000_000 and <= 1_000_000 &&
                               request.BilledQuantity != 0 && request.BilledExtendedAmount is >= -100_000_000 and <= 100_000_000 &&
                               (request.BilledExtendedAmount == 0 ||
                                Math.Sign(request.BilledQuantity) == Math.Sign(request.BilledExtendedAmount)),
                "Enter a nonzero signed billed quantity and a billed line amount with the same sign.");
            Accounting.Require(line.Page >= 0 && invoice.DetailPages.Contains(line.Page),
                "The detailed invoice line has no verified source page.");
            // When extraction already filled every field for this line, the entered figures must
            // equal the extracted ones exactly; lines only partly extracted accept any valid
            // values.
            if (line.PartNumber != "" && line.ShipmentNumber != "" && line.FacilityCode != "" &&
                line.BilledQuantity.HasValue && line.BilledExtendedAmount.HasValue)
            {
                Accounting.Require(request.PartNumber == line.PartNumber &&
                                   request.ShipmentNumber == line.ShipmentNumber &&
                                   request.FacilityCode == line.FacilityCode &&
                                   request.BilledQuantity == line.BilledQuantity &&
                                   request.BilledExtendedAmount == line.BilledExtendedAmount,
                    "This source line differs from its extracted evidence. Resolve the conflicting source before sharing receiving records with other copies.");
            }
            // Entries already recorded must still fit under the revised quantity. With 5 received,
            // a review lowering billed from 8 to 3 is refused, and a review flipping the sign is
            // refused unless the total is zero.
            var received = state.ReceivingEntries.Where(e => e.InvoiceKey == key && e.LineIndex == request.LineIndex)
                .Sum(e => e.Quantity);
            Accounting.Require(Math.Sign(received) == 0 || (Math.Sign(received) == Math.Sign(request.BilledQuantity) && Math.Abs(received) <= Math.Abs(request.BilledQuantity)),
                "The revised billed quantity cannot be less than the recorded received quantity.");
            // The review stores the batch's detail document id as its source and a UTC timestamp.
            var review = new ReceivingLineReview(key, request.LineIndex, batch.Id, invoice.Number, batch.Detail.Id,
                shipment.Trim(), facility.Trim(), part.Trim(), request.BilledQuantity, request.BilledExtendedAmount,
                request.Date, (request.Reference ?? throw new ArgumentException("Source reference is required.")).Trim(), DateTimeOffset.UtcNow);
            state.ReceivingReviews.Add(review);
            return review;
        });
    }

    /// <summary>
    /// Appends one signed entry for a reviewed line. Receipts must follow the billed sign and
    /// corrections may go either way, but the resulting total must keep the billed sign and not
    /// exceed the billed quantity in magnitude.
    /// </summary>
    public ReceivingEntry Record(string batchId, string number, RecordReceivingRequest request,
        CancellationToken ct)
    {
        return store.Update(state =>
        {
            ct.ThrowIfCancellationRequested();
            var (_, _, _, key) = Find(state, batchId, number, request.LineIndex);
            // Takes the latest review, so the billed quantity from a later review governs later
            // entries.
            var review = state.ReceivingReviews.LastOrDefault(r => r.InvoiceKey == key && r.LineIndex == request.LineIndex) ??
                         throw new ArgumentException("Review this invoice line against the original PDF before recording arrivals.");
            ValidateDateReference(request.Date, request.Reference);
            Accounting.Require(request.Kind is "receipt" or "correction", "Choose receipt or correction.");
            Accounting.Require(request.Quantity is >= -1_000_000 and <= 1_000_000 && request.Quantity != 0,
                "Enter a nonzero signed quantity within the allowed range.");
            Accounting.Require(request.Kind != "receipt" || Math.Sign(request.Quantity) == Math.Sign(review.BilledQuantity),
                "A receipt must have the same sign as the billed quantity; use a correction to reverse a receipt.");
            // Example with billed 10 and 8 received: a receipt of 3 gives 11 and is refused, and a
            // correction of -8 gives 0 and is accepted. A correction of -9 gives -1, whose sign
            // differs from billed, and is refused.
            var newReceived = state.ReceivingEntries.Where(e => e.InvoiceKey == key && e.LineIndex == request.LineIndex)
                .Sum(e => e.Quantity) + request.Quantity;
            Accounting.Require(newReceived == 0 || (Math.Sign(newReceived) == Math.Sign(review.BilledQuantity) && Math.Abs(newReceived) <= Math.Abs(review.BilledQuantity)),
                "This adjustment would make received quantity negative or exceed the billed quantity.");
            // Each entry gets a fresh GUID in 32-digit N format, the format ValidateState
            // requires.
            var entry = new ReceivingEntry(Guid.NewGuid().ToString("N"), key, request.LineIndex, request.Quantity,
                request.Date, (request.Reference ?? throw new ArgumentException("Source reference is required.")).Trim(), request.Kind, DateTimeOffset.UtcNow);
            state.ReceivingEntries.Add(entry);
            return entry;
        });
    }

    /// <summary>
    /// Shared by requests and backup checks. The date must be exactly yyyy-MM-dd and the reference,
    /// after trimming, 1 to 200 characters.
    /// </summary>
    static void ValidateDateReference(string date, string reference)
    {
        Accounting.Require(date != null && DateOnly.TryParseExact(date, "yyyy-MM-dd", out _) &&
                           reference != null && reference.Trim().Length is > 0 and <= 200,
            "Enter a valid date and a source reference (1 to 200 characters).");
    }

    /// <summary>
    /// Checks a restored state. The service PDC must be empty or up to eight digits, and each
    /// review must be well formed, name a known document and, when its batch and invoice still
    /// exist, match their recomputed key, detail document and a verified page. Entries are then
    /// replayed in list order against running totals.
    /// </summary>
    public static void ValidateState(AppState state)
    {
        Accounting.Require(state.Settings.ServicePdc != null &&
                           (state.Settings.ServicePdc == "" || Regex.IsMatch(state.Settings.ServicePdc, @"^\d{1,8}$")),
            "Backup contains an invalid service PDC.");
        // Keyed by hash and line index; a later review overwrites an earlier one, matching the
        // LastOrDefault choice in Lines and Record.
        var reviews = new Dictionary<(string, int), ReceivingLineReview>();
        foreach (var review in state.ReceivingReviews)
        {
            var key = review.InvoiceKey ?? throw new ArgumentException("Backup receiving key is missing.");
            Accounting.Require(Regex.IsMatch(key, "^[0-9A-F]{64}$") && review.LineIndex >= 0 &&
                               review.SourceDocumentId != null && state.Documents.Any(d => d.Id == review.SourceDocumentId) &&
                               Regex.IsMatch(review.ShipmentNumber ?? "", "^[A-Za-z0-9-]{1,40}$") &&
                               Regex.IsMatch(review.FacilityCode ?? "", "^[A-Za-z0-9-]{1,20}$") &&
                               Regex.IsMatch(review.PartNumber ?? "", "^[A-Za-z0-9-]{1,40}$") &&
                               review.BilledQuantity != 0 &&
                               review.BilledQuantity is >= -1_000_000 and <= 1_000_000 &&
                               review.BilledExtendedAmount is >= -100_000_000 and <= 100_000_000 &&
                               (review.BilledExtendedAmount == 0 ||
                                Math.Sign(review.BilledQuantity) == Math.Sign(review.BilledExtendedAmount)) &&
                               review.RecordedAt != default,
                "Backup contains invalid receiving evidence.");
            ValidateDateReference(review.Date, review.Reference);
            var batch = state.Batches.FirstOrDefault(b => b.Id == review.BatchId);
            var invoice = batch?.Invoices.FirstOrDefault(i => i.Number == review.InvoiceNumber);
            // Reviews whose batch or invoice no longer exists skip this match and keep only the
            // field checks above.
            if (invoice is not null)
                Accounting.Require(review.SourceDocumentId == batch!.Detail.Id && review.InvoiceKey == Key(batch, invoice) &&
                                   review.LineIndex < invoice.Lines.Count && invoice.DetailPages.Contains(invoice.Lines[review.LineIndex].Page),
                    "Backup receiving evidence does not match its saved source invoice.");
            reviews[(key, review.LineIndex)] = review;
        }
        var running = new Dictionary<(string, int), decimal>();
        // Entry ids must be unique across the whole backup, not just per line.
        var ids = new HashSet<string>();
        foreach (var entry in state.ReceivingEntries)
        {
            var key = entry.InvoiceKey ?? throw new ArgumentException("Backup receiving key is missing.");
            Accounting.Require(Guid.TryParseExact(entry.Id, "N", out _) && ids.Add(entry.Id) &&
                               reviews.ContainsKey((key, entry.LineIndex)) &&
                               entry.Kind is "receipt" or "correction" &&
                               entry.Quantity != 0 && entry.Quantity is >= -1_000_000 and <= 1_000_000 &&
                               entry.RecordedAt != default,
                "Backup contains an invalid receiving adjustment.");
            // Entries are checked against the final review for their line after all reviews are
            // read, not the review that was current when the entry was added.
            var review = reviews[(key, entry.LineIndex)];
            Accounting.Require(entry.Kind != "receipt" || Math.Sign(entry.Quantity) == Math.Sign(review.BilledQuantity),
                "Backup receipt sign differs from its billed line.");
            ValidateDateReference(entry.Date, entry.Reference);
            var pair = (key, entry.LineIndex);
            // Replaying in order means every prefix of the entry list must keep the total within
            // bounds, as Record enforced one entry at a time.
            var next = running.GetValueOrDefault(pair) + entry.Quantity;
            Accounting.Require(next == 0 || (Math.Sign(next) == Math.Sign(review.BilledQuantity) && Math.Abs(next) <= Math.Abs(review.BilledQuantity)),
                "Backup receiving quantity exceeds its billed line.");
            running[pair] = next;
        }
        // Rebuilds line rows from the restored state and compares each attached review's key and
        // index with its row.
        foreach (var row in Lines(state).Where(row => row.Review is not null))
            Accounting.Require(row.Review!.InvoiceKey == row.InvoiceKey && row.Review.LineIndex == row.LineIndex,
                "Backup receiving evidence does not match its saved invoice.");
    }
}
