namespace RenvaLin;

public sealed record UpdateECommStatusRequest(string LineId, string LineStatus, string OrderStatus);

public sealed record ECommCoreReturnRequest(string LineId, decimal Quantity, string DealerInvoiceNumber, string ReturnDate, string Note);

/// <summary>
/// Mutable holder whose string properties start empty and whose lists start as new empty lists, so
/// a newly constructed review has no null members.
/// </summary>
public sealed class ECommGlReview
{
    public bool Reviewed { get; set; }
    public string OrderNumber { get; set; } = "";
    public string SubmittedDate { get; set; } = "";
    public string Note { get; set; } = "";
    public List<ECommGlInvoiceLink> InvoiceLinks { get; set; } = [];
    public List<ECommCodingAllocation> CodingAllocations { get; set; } = [];
    public string ReviewedSourceFingerprint { get; set; } = "";
}

/// <summary>
/// Record equality compares SourceColumns by list reference, so two allocations naming the same
/// columns in separate lists are not equal.
/// </summary>
public sealed record ECommCodingAllocation(
    string Id,
    string Label,
    string AccountId,
    List<string> SourceColumns,
    int Sign,
    bool MultiplyUnitPricesByQuantity,
    bool DeduplicatePmrValues,
    decimal Amount,
    string Note);

/// <summary>
/// Equality and hashing use all four strings, so two links with identical values compare equal.
/// </summary>
public sealed record ECommGlInvoiceLink(string BatchId, string InvoiceNumber, string ReferenceField, string ReferenceValue);
public sealed record ECommGlSourceDocument(string DocumentId, int Page, string Kind);
