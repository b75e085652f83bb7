/*
 * Records one billed part line, located by batch, invoice, document, page and line index.
 * Quantities and amounts may be null.
 */
using System.Collections.Generic;

namespace RenvaLin;

public sealed record PartsNotReceivedLine(
    string BatchId,
    string InvoiceNumber,
    string InvoiceDate,
    string DocumentId,
    int Page,
    int LineIndex,
    string PartNumber,
    decimal? BilledQuantity,
    decimal? ReceivedQuantity,
    decimal? OutstandingQuantity,
    decimal? BilledExtendedAmount,
    decimal? OutstandingAmount,
    List<PartsNotReceivedReceipt> Receipts);

/// <summary>
/// Each receipt records a date, quantity, kind, reference and receipt import id.
/// </summary>
public sealed record PartsNotReceivedReceipt(
    string Date,
    decimal Quantity,
    string Kind,
    string Reference,
    string ReceiptImportId);
