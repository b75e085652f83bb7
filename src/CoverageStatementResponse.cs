/*
 * Immutable record describing one statement document; each week response embeds one.
 */
namespace RenvaLin;

public sealed record CoverageStatementResponse(
    string DocumentId,
    string FileName,
    string Date,
    string Customer,
    string Source);
