/*
 * Two immutable positional records that only carry data: a request to update a review with its
 * invoice links and allocations, and one reconciliation row of order, cost and payout figures.
 */
using System.Text.Json.Serialization;

namespace RenvaLin;

/// <summary>
/// CodingAllocations is the only optional parameter and is null when left out, while InvoiceLinks
/// must always be passed.
/// </summary>
public sealed record UpdateECommGlReviewRequest(
    bool Reviewed,
    string? SubmittedDate,
    string? Note,
    List<ECommGlInvoiceLink> InvoiceLinks,
    List<ECommCodingAllocation>? CodingAllocations = null);

/// <summary>
/// Every member is nullable, so any figure or text field may be absent for a given row.
/// </summary>
public sealed record ECommReconciliationLine(
    string? OrderNumber,
    string? PartNumber,
    string? ProductType,
    string? LineStatus,
    string? ProcessingDate,
    decimal? Quantity,
    decimal? TotalCost,
    decimal? GmpsFee,
    decimal? NetPayout,
    decimal? SellerPrice,
    decimal? ECommCost7Percent,
    decimal? TechCost5Percent,
    decimal? ExpectedGmpsFee,
    decimal? PayoutReconciliation,
    decimal? CandidateECommCost,
    decimal? CandidateTechCost,
    string? Pmr);
