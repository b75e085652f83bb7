/*
 * Positional records carry receipt import previews, per-line receiving requests and summary
 * account amounts. They hold no logic and need no call order.
 */
using System.Collections.Generic;

namespace RenvaLin;

public sealed record ReceiptRowMatch(string Id, string Status, string Detail, string InvoiceNumber, string BatchId, int LineIndex);

/// <summary>
/// Record equality compares these lists by reference, so two previews whose lists hold equal items
/// in separate instances are not equal.
/// </summary>
public sealed record ReceiptImportPreview(
    string SourceHash,
    string SourceKind,
    string SourceDocumentId,
    string CsvText,
    string Revision,
    List<ReceiptPage> Pages,
    List<ReceiptRow> Rows,
    List<ReceiptRowMatch> Matches,
    List<string> Warnings);

public sealed record ReviewReceivingLineRequest(
    int LineIndex,
    string ShipmentNumber,
    string FacilityCode,
    string PartNumber,
    decimal BilledQuantity,
    decimal BilledExtendedAmount,
    string Date,
    string Reference);

public sealed record RecordReceivingRequest(
    int LineIndex,
    decimal Quantity,
    string Date,
    string Reference,
    string Kind);

public sealed record SummaryAccount(string Code, string Description, decimal Amount);
