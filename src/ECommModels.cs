/*
 * Data shapes for E-Comm records: imported spreadsheet rows, orders that group those rows with
 * locally entered additions, and import history. The local additions are payment captures, dealer
 * invoice corrections, manual statuses and core returns. These additions refer to source lines by
 * their string line Id. Mutable classes default strings to empty and lists to empty, so a freshly
 * constructed instance has no null strings or lists. Positional records carry values that are
 * fixed at construction.
 */
namespace RenvaLin;

/// <summary>
/// One imported spreadsheet row, located by SheetName and RowNumber. The numeric columns are
/// nullable so an empty cell stays distinct from zero.
/// </summary>
public sealed class ECommSourceLine
{
    public string Id { get; set; } = "";
    /// <summary>
    /// Kept alongside Id as a separate value, so the row identifier and the fingerprint are not
    /// interchangeable.
    /// </summary>
    public string SourceFingerprint { get; set; } = "";
    public string SheetName { get; set; } = "";
    public int RowNumber { get; set; }
    public string FirstName { get; set; } = "";
    public string LastName { get; set; } = "";
    public string AdiInvoiceNumber { get; set; } = "";
    public string DealerInvoiceNumber { get; set; } = "";
    /// <summary>
    /// Dates stay as strings in the form they were read, with no parsing into date types.
    /// </summary>
    public string OrderDate { get; set; } = "";
    public string OrderNumber { get; set; } = "";
    public string FulfillerNumber { get; set; } = "";
    public string ImsNumber { get; set; } = "";
    public string OrderSource { get; set; } = "";
    public string ProductType { get; set; } = "";
    public string LineStatus { get; set; } = "";
    public string OrderStatus { get; set; } = "";
    public decimal? Quantity { get; set; }
    public decimal? Msrp { get; set; }
    public decimal? DealerCost { get; set; }
    public decimal? SellerPrice { get; set; }
    public decimal? Shipping { get; set; }
    public decimal? CoreCharge { get; set; }
    public decimal? Taxes { get; set; }
    public decimal? CoreTax { get; set; }
    public decimal? Installation { get; set; }
    public decimal? MfgCoupon { get; set; }
    public decimal? DealerCoupon { get; set; }
    public decimal? Rewards { get; set; }
    public decimal? TotalCost { get; set; }
    public string PartNumber { get; set; } = "";
    public string ProcessingDate { get; set; } = "";
    public string BarsInvoiceNumber { get; set; } = "";
    public string BarsInvoiceDate { get; set; } = "";
    public string RewardsBarsInvoiceNumber { get; set; } = "";
    public string RewardsBarsDate { get; set; } = "";
    public string Pmr { get; set; } = "";
    public string DescriptionKind { get; set; } = "";
    public string Psp { get; set; } = "";
    public string ProcessingStatus { get; set; } = "";
    public string PayoutDate { get; set; } = "";
    public decimal? GmpsFee { get; set; }
    public decimal? NetPayout { get; set; }
    public decimal? ECommCost7Percent { get; set; }
    public decimal? TechCost5Percent { get; set; }
}

/// <summary>
/// Number groups the source lines of one order. The local-only lists sit beside Lines, so a later
/// import that changes Lines leaves them as separate data.
/// </summary>
public sealed class ECommOrder
{
    public string Number { get; set; } = "";
    public List<ECommSourceLine> Lines { get; set; } = [];
    public List<string> SourceHashes { get; set; } = [];
    public List<ECommPaymentCapture> PaymentCaptures { get; set; } = [];
    /// <summary>
    /// A single current value, while DealerInvoiceCorrections keeps each change with its previous
    /// and current value, the affected line Ids, and when it was recorded.
    /// </summary>
    public string CorrectedDealerInvoiceNumber { get; set; } = "";
    public List<ECommDealerInvoiceCorrection> DealerInvoiceCorrections { get; set; } = [];
    public List<ECommManualStatus> ManualStatuses { get; set; } = [];
    public List<ECommCoreReturn> CoreReturns { get; set; } = [];
}

/// <summary>
/// A manual status is tied to one source line through LineId and holds both the line-level and the
/// order-level status text.
/// </summary>
public sealed record ECommManualStatus(
    string LineId,
    string LineStatus,
    string OrderStatus);

/// <summary>
/// One capture can cover several source lines through SourceLineIds. Processing and payout dates
/// are kept as strings, like the source rows.
/// </summary>
public sealed class ECommPaymentCapture
{
    public string Id { get; set; } = "";
    public string Pmr { get; set; } = "";
    public string Psp { get; set; } = "";
    public string DescriptionKind { get; set; } = "";
    public List<string> SourceLineIds { get; set; } = [];
    /// <summary>
    /// These are lists rather than single amounts, so more than one observed value per figure can
    /// be kept for a capture.
    /// </summary>
    public List<decimal> ObservedNetPayouts { get; set; } = [];
    public List<decimal> ObservedGmpsFees { get; set; } = [];
    public List<decimal> ObservedECommCosts { get; set; } = [];
    public List<decimal> ObservedTechCosts { get; set; } = [];
    public string ProcessingDate { get; set; } = "";
    public string ProcessingStatus { get; set; } = "";
    public string PayoutDate { get; set; } = "";
}

public sealed record ECommDealerInvoiceCorrection(
    string ImportedValue,
    List<string> LineIds,
    string Previous,
    string Current,
    DateTimeOffset RecordedAt);

public sealed class ECommCoreReturn
{
    /// <summary>
    /// Defaults to a new GUID in the "N" format: 32 hex digits with no hyphens. The setter lets a
    /// stored value replace it when the record is loaded.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string LineId { get; set; } = "";
    /// <summary>
    /// Decimal rather than whole units, so a return can cover part of a line's quantity.
    /// </summary>
    public decimal Quantity { get; set; }
    public string DealerInvoiceNumber { get; set; } = "";
    public string ReturnDate { get; set; } = "";
    public string Note { get; set; } = "";
    public DateTimeOffset RecordedAt { get; set; }
}

public sealed class ECommImportHistory
{
    /// <summary>
    /// Every new history entry gets its own GUID in the "N" format unless the value is overwritten.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string FileName { get; set; } = "";
    public string SourceHash { get; set; } = "";
    public string Worksheet { get; set; } = "";
    public DateTimeOffset AttemptedAt { get; set; }
    public bool Successful { get; set; }
    /// <summary>
    /// Repeated is separate from Successful, so an attempt can be flagged as repeated independently
    /// of whether it succeeded. Added, Updated and Unchanged give the per-outcome counts.
    /// </summary>
    public bool Repeated { get; set; }
    public int RowCount { get; set; }
    public int OrderCount { get; set; }
    public int Added { get; set; }
    public int Updated { get; set; }
    public int Unchanged { get; set; }
    public List<ECommImportIssue> Issues { get; set; } = [];
}
