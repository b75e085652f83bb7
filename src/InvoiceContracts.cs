/*
 * Declares immutable records for invoice data and receiving data. InvoiceLine holds one billed
 * line and the page it sits on. ReceivingLineReview and ReceivingEntry both carry InvoiceKey and
 * LineIndex, the pair that ties a review or an entry to a particular invoice line.
 */
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.VisualBasic.FileIO;
using Tesseract;
using UglyToad.PdfPig;

namespace RenvaLin;

public sealed record InvoiceLine(string PartNumber, string OrderedPartNumber, string Description, decimal Amount, int Page)
{
    public string ShipmentNumber { get; init; } = "";
    public string FacilityCode { get; init; } = "";
    /// <summary>
    /// Nullable, so a parsed line can lack a billed quantity or amount, while ReceivingLineReview
    /// always requires both.
    /// </summary>
    public decimal? BilledQuantity { get; init; }
    public decimal? BilledExtendedAmount { get; init; }
}

public sealed record ReceivingLineReview(
    string InvoiceKey,
    int LineIndex,
    string BatchId,
    string InvoiceNumber,
    string SourceDocumentId,
    string ShipmentNumber,
    string FacilityCode,
    string PartNumber,
    decimal BilledQuantity,
    decimal BilledExtendedAmount,
    string Date,
    string Reference,
    DateTimeOffset RecordedAt);

public sealed record ReceivingEntry(string Id, string InvoiceKey, int LineIndex, decimal Quantity, string Date, string Reference, string Kind, DateTimeOffset RecordedAt)
{
    /// <summary>
    /// These default to empty strings and can only be set in an object initializer or a
    /// with-expression.
    /// </summary>
    public string ReceiptImportId { get; init; } = "";
    public string ReceiptRowId { get; init; } = "";
}
