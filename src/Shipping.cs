/*
 * Imports shipments parsed from shipping PDFs into the shared application state, lets users
 * review, annotate and track each one, and rebuilds a shipment's pages as a new PDF. A shipment's
 * id is a hash of its customer, date and number, so parsed entries with the same three values
 * collapse into one record. Preview adds the document if absent and returns a revision hash of all
 * shipments. Import requires that same revision and the stored document, so Preview must come
 * first and the shipments must not change in between. Stored PDFs are read back by id and checked
 * against their SHA-256, and backups are validated by re-parsing those PDFs.
 */
namespace RenvaLin;

using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

public sealed class ShippingService(Store store)
{
    /// <summary>
    /// Only Customer, Date and Number are hashed, so two parsed shipments that differ only in lines
    /// or totals still share an id and are grouped together by Preview and Import.
    /// </summary>
    public static string Id(ShippingContent content) =>
        Hash(JsonSerializer.Serialize(new { content.Customer, content.Date, content.Number }, Store.Json));
    /// <summary>
    /// Any edit to any shipment record, such as a review, tracking flag or RO#, changes this hash
    /// and so invalidates a pending preview.
    /// </summary>
    public static string Revision(AppState state) => Hash(JsonSerializer.Serialize(state.Shipments, Store.Json));
    /// <summary>
    /// Warnings are cleared and all whitespace is removed from the JSON, including inside string
    /// values, before hashing. So content that differs only in warnings or spacing counts as equal;
    /// for example, "A B" and "AB" give the same fingerprint.
    /// </summary>
    public static string ContentFingerprint(ShippingContent content) =>
        Hash(Regex.Replace(JsonSerializer.Serialize(content with { Warnings = new() }, Store.Json), @"\s+", ""));

    /// <summary>
    /// Lowercase hex of SHA-256 over the UTF-8 bytes, giving 64 characters.
    /// </summary>
    private static string Hash(string text) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text))).ToLowerInvariant();

    public ShippingImportPreview Preview(DocumentRef document, List<ParsedShippingShipment> parsed, bool excludeZero) => store.Update(state =>
    {
        if (!state.Documents.Any(existing => existing.Id == document.Id)) state.Documents.Add(document);
        // Several parsed entries with one id become a single item whose page count is the sum over
        // all entries in the group.
        var groups = parsed.GroupBy(shipment => Id(shipment.Content)).ToList();
        // With excludeZero set, a group is dropped when its first entry's EffectiveFreight is
        // exactly zero; later entries in the group are not checked.
        var selected = groups.Where(group => !excludeZero || group.First().Content.EffectiveFreight != 0m).ToList();
        var items = selected.Select(group =>
        {
            var id = group.Key;
            var first = group.First();
            var existing = state.Shipments.FirstOrDefault(record => record.Id == id);
            // Status is empty for a new shipment, "matching" when the existing record's content
            // has the same fingerprint as the first parsed entry, and "changed" otherwise.
            var status = existing is null ? "" : ContentFingerprint(existing.Content) == ContentFingerprint(first.Content) ? "matching" : "changed";
            return new ShippingImportItem(id, first.Content, group.Sum(copy => copy.Pages.Count), status);
        }).ToList();
        // The third value is the number of groups dropped for zero freight; the revision lets
        // Import detect edits made after this preview.
        return new ShippingImportPreview(document, items, groups.Count - selected.Count, Revision(state));
    });

    public ShippingImportResult Import(ShippingImportRequest request)
    {
        // A null list is rejected, while an empty list is accepted when nothing overlaps.
        var decisions = request.Decisions ?? throw new ArgumentException("Provide overlapping shipment decisions.");
        Accounting.Require(decisions.All(decision => decision is { Action: "skip" or "overwrite" or "append" }) &&
            decisions.Select(decision => decision.Id).Distinct().Count() == decisions.Count,
            "Choose Skip, Overwrite, or Append once for each overlapping shipment.");
        return store.Update<ShippingImportResult>(state =>
        {
            // The revision is checked inside the same update that applies the import, so no edit
            // can slip in between the check and the writes.
            Accounting.Require(request.Revision == Revision(state), "Shipping Review changed since this preview. Preview the file again before importing.");
            var document = state.Documents.FirstOrDefault(document => document.Id == request.DocumentId) ?? throw new ArgumentException("Preview the shipping PDF before importing.");
            // The PDF is parsed again from disk rather than taken from the request, and
            // ReadDocument verifies its hash first.
            var parsed = ShippingPdf.Parse(ReadDocument(document.Id));
            var groups = parsed.GroupBy(shipment => Id(shipment.Content)).ToList();
            var selected = groups.Where(group => !request.ExcludeZeroFreight || group.First().Content.EffectiveFreight != 0m).ToList();
            // The ids that already exist must exactly equal the ids in the decisions, so both
            // missing and extra decisions are rejected; new shipments need no decision.
            Accounting.Require(selected.Select(group => group.Key).Where(id => state.Shipments.Any(record => record.Id == id)).ToHashSet().SetEquals(decisions.Select(decision => decision.Id)),
                "Every overlapping shipment needs an explicit Skip, Overwrite, or Append choice. Preview the file again.");
            var added = 0; var skipped = 0; var overwritten = 0; var appended = 0;
            foreach (var group in selected)
            {
                var id = group.Key;
                var index = state.Shipments.FindIndex(record => record.Id == id);
                var copies = group.Select(shipment => new ShippingSource(document.Id, shipment.Pages, DateTimeOffset.UtcNow, shipment.Content)).ToList();
                // A new record starts unreviewed, with an empty note and every tracking flag
                // false.
                if (index < 0) { state.Shipments.Add(new(id, copies, false, "", null, null, false, false, false)); added++; continue; }
                var current = state.Shipments[index];
                // Single cannot fail here, because the check above and the uniqueness check give
                // exactly one decision per overlapping id.
                var action = decisions.Single(decision => decision.Id == id).Action;
                if (action == "skip") { skipped++; continue; }
                // Overwrite replaces the copies and append adds the new copies after the existing
                // ones. Both clear the review, because the content may have changed.
                state.Shipments[index] = current with
                {
                    Copies = action == "append" ? [.. current.Copies, .. copies] : copies,
                    Reviewed = false,
                    ReviewedAt = null
                };
                if (action == "append") appended++; else overwritten++;
            }
            return new(added, skipped, overwritten, appended, groups.Count - selected.Count);
        });
    }

    public ShippingRecord Review(string id, ShippingReviewRequest request) => store.Update(state =>
    {
        // A null note is rejected, but a blank note is accepted.
        var note = request.Note ?? throw new ArgumentException("Shipping review note is required; leave it blank if unused.");
        // The limit applies before trimming, so 500 characters counts any surrounding whitespace.
        Accounting.Require(note.Length <= 500, "Shipping review note must be at most 500 characters.");
        var index = state.Shipments.FindIndex(record => record.Id == id);
        Accounting.Require(index >= 0, "Shipment not found.");
        var current = state.Shipments[index];
        var updated = current with
        {
            Reviewed = request.Reviewed,
            ReviewNote = note.Trim(),
            ReviewedAt = request.Reviewed ? current.ReviewedAt ?? DateTimeOffset.UtcNow : null
        };
        state.Shipments[index] = updated;
        return updated;
    });

    public ShippingRecord SaveRepairOrders(string id, ShippingRepairOrdersRequest request) => store.Update(state =>
    {
        var value = request.Numbers ?? throw new ArgumentException("RO# is required; leave it blank if unused.");
        // As with the review note, the length is checked on the untrimmed value.
        Accounting.Require(value.Length <= 500, "RO# must be at most 500 characters.");
        var index = state.Shipments.FindIndex(record => record.Id == id);
        Accounting.Require(index >= 0, "Shipment not found.");
        var updated = state.Shipments[index] with { RepairOrderNumbers = value.Trim() };
        state.Shipments[index] = updated;
        return updated;
    });

    public ShippingRecord SaveTracking(string id, ShippingTrackingRequest request) => store.Update(state =>
    {
        // A null field leaves that flag unchanged, so at least one of the three must be given.
        Accounting.Require(request.Printed is not null || request.Billed is not null || request.Filed is not null,
            "Choose at least one shipping tracking status to update.");
        var index = state.Shipments.FindIndex(record => record.Id == id);
        Accounting.Require(index >= 0, "Shipment not found.");
        var current = state.Shipments[index];
        var updated = current with
        {
            Printed = request.Printed ?? current.Printed,
            Billed = request.Billed ?? current.Billed,
            Filed = request.Filed ?? current.Filed
        };
        state.Shipments[index] = updated;
        return updated;
    });

    /// <summary>
    /// Builds one PDF by appending each copy's pages in order, reading each copy's source document
    /// fresh.
    /// </summary>
    public byte[] Document(string id) => store.Read(state =>
    {
        var record = state.Shipments.FirstOrDefault(record => record.Id == id) ?? throw new ArgumentException("Shipment not found.");
        using var output = new PdfDocument();
        foreach (var copy in record.Copies)
        {
            using var input = new MemoryStream(ReadDocument(copy.DocumentId));
            using var source = PdfReader.Open(input, PdfDocumentOpenMode.Import);
            // Page numbers are zero-based; for a 3-page source only 0, 1 and 2 are accepted.
            Accounting.Require(copy.Pages.Count > 0 && copy.Pages.All(page => page >= 0 && page < source.PageCount),
                "A shipping source copy has invalid page references.");
            foreach (var page in copy.Pages) output.AddPage(source.Pages[page]);
        }
        // Passing false keeps the stream open after saving, so ToArray can still read it.
        using var result = new MemoryStream(); output.Save(result, false); return result.ToArray();
    });

    private byte[] ReadDocument(string id)
    {
        var path = store.DocumentPath(id);
        Accounting.Require(File.Exists(path), "The shipping source PDF is missing. Restore it from a backup.");
        var bytes = File.ReadAllBytes(path);
        // The id is the hex SHA-256 of the file's bytes. The comparison ignores case because
        // ToHexString gives uppercase while stored ids may be lowercase.
        Accounting.Require(Convert.ToHexString(SHA256.HashData(bytes)).Equals(id, StringComparison.OrdinalIgnoreCase),
            "The shipping source PDF failed its integrity check. Restore it from a backup.");
        return bytes;
    }

    public static void ValidateContent(ShippingContent content)
    {
        // Dates must be exactly yyyy-MM-dd, TotalLines must equal the line count, and each warning
        // must be 1 to 500 characters.
        Accounting.Require(content is { Customer: not null, Number: not null } &&
            !string.IsNullOrWhiteSpace(content.Customer) && !string.IsNullOrWhiteSpace(content.Number) &&
            DateOnly.TryParseExact(content.Date, "yyyy-MM-dd", out _) && !string.IsNullOrWhiteSpace(content.Carrier) &&
            !string.IsNullOrWhiteSpace(content.Facility) && content.FreightPieces >= 0 && content.GrossWeight >= 0 &&
            content.Lines is { Count: > 0 } && content.TotalLines == content.Lines.Count && content.Warnings is not null &&
            content.Warnings.All(warning => warning is { Length: > 0 and <= 500 }),
            "Shipment identity, totals, or item count is incomplete. Import all pages of the shipment.");
        // Null OrderNotes or LineNotes fail, because the lifted comparison on a null length yields
        // false. Line freight may have at most two decimal places.
        foreach (var line in content.Lines) Accounting.Require(line is not null && !string.IsNullOrWhiteSpace(line.PoNumber) && !string.IsNullOrWhiteSpace(line.OrderNumber) && !string.IsNullOrWhiteSpace(line.ItemNumber) && !string.IsNullOrWhiteSpace(line.OrderedPartNumber) && !string.IsNullOrWhiteSpace(line.ShippedPartNumber) && !string.IsNullOrWhiteSpace(line.PartName) && line.QuantityOrdered >= 0 && line.QuantityShipped >= 0 && decimal.Round(line.FreightAmount, 2) == line.FreightAmount && line.OrderNotes?.Length <= 4000 && line.LineNotes?.Length <= 4000 && line.BinLocation is not null && line.TrackingNumber is not null && line.FreightPieceNumber is not null && line.Status is not null && line.Eta is not null, "Shipment contains an invalid or incomplete item line.");
        // A missing printed freight total skips this check; otherwise the line freight must sum to
        // it exactly, so 10.00 and 5.50 must total 15.50.
        bool lineFreightMatches = content.FreightAmount is null || content.FreightAmount == content.Lines.Sum(line => line.FreightAmount);
        Accounting.Require(lineFreightMatches,
            $"Shipment {content.Number}: item freight does not match the printed shipment freight total.");
        Accounting.Require(decimal.Round(content.HandlingAmount, 2) == content.HandlingAmount && decimal.Round(content.ShipmentValue, 2) == content.ShipmentValue,
            "Shipment amounts must have at most two decimal places.");
    }

    /// <summary>
    /// parsedSources maps a document id to that document's parsed shipments, so a restored backup
    /// is compared against its source PDFs.
    /// </summary>
    public static void ValidateState(AppState state, Func<string, List<ParsedShippingShipment>> parsedSources)
    {
        Accounting.Require(state.Shipments is not null && state.Shipments.All(record => record is not null) &&
            state.Shipments.Select(record => record.Id).Distinct().Count() == state.Shipments.Count,
            "Backup contains invalid or duplicate shipping records.");
        foreach (var record in state.Shipments)
        {
            // A null ReviewNote fails the length check for the same reason as the notes above,
            // while a null RepairOrderNumbers is allowed explicitly.
            Accounting.Require(record.Copies is { Count: > 0 } && record.ReviewNote?.Length <= 500 && (record.RepairOrderNumbers is null || record.RepairOrderNumbers.Length <= 500) && record.Reviewed == record.ReviewedAt.HasValue, "Backup contains an invalid shipping review.");
            foreach (var copy in record.Copies)
            {
                Accounting.Require(copy is not null && state.Documents.Any(document => document.Id == copy.DocumentId) &&
                    copy.Pages is { Count: > 0 } && copy.Pages.Count == copy.Pages.Distinct().Count(),
                    "Backup contains invalid shipping source references.");
                ValidateContent(copy.Content);
                Accounting.Require(record.Id == Id(copy.Content), "Backup shipping source identity does not match its shipment.");
                // The matching parsed shipment must have the same id and the same page numbers in
                // the same order.
                var parsed = parsedSources(copy.DocumentId).FirstOrDefault(shipment => Id(shipment.Content) == record.Id && copy.Pages.SequenceEqual(shipment.Pages));
                // Warnings are compared separately because the fingerprint ignores them.
                Accounting.Require(parsed is not null && ContentFingerprint(parsed.Content) == ContentFingerprint(copy.Content) && parsed.Content.Warnings.SequenceEqual(copy.Content.Warnings), "Backup shipping contents or page references do not match the original source PDF.");
            }
        }
    }
}
