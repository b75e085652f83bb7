/*
 * Describes one invoice's review state within a batch, with an optional coding error and recorded
 * account corrections, plus the requests that change them.
 */
namespace RenvaLin;

public sealed class GlReviewRecord
{
    public string BatchId { get; set; } = "";
    public string InvoiceNumber { get; set; } = "";
    public bool Reviewed { get; set; }
    public string SubmittedDate { get; set; } = "";
    public string Note { get; set; } = "";
    public GlCodingError? CodingError { get; set; }
    /// <summary>
    /// Starts empty rather than null, so corrections can be appended directly.
    /// </summary>
    public List<GlAccountCorrection> AccountCorrections { get; set; } = [];
}

public sealed record GlAccountCorrection(
    List<GlAllocationSnapshot> OriginalAllocations,
    List<GlAllocationSnapshot> Allocations,
    decimal Net,
    string Note,
    DateTimeOffset RecordedAt);

public sealed record RecordGlAccountCorrectionRequest(
    List<Allocation> Allocations,
    string Note,
    int ExpectedRevision);

/// <summary>
/// Verification fields default to false and null, so flagging needs only the text and time.
/// </summary>
public sealed record GlCodingError(
    string Subject,
    string Description,
    string Correction,
    DateTimeOffset FlaggedAt,
    bool CorrectionVerified = false,
    DateTimeOffset? CorrectedAt = null);

public sealed record UpdateGlReviewRequest(
    bool Reviewed,
    string SubmittedDate,
    string Note);
