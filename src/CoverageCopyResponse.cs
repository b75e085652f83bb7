/*
 * Immutable positional record holding one copy's batch, number, text dates, net amount and status
 * flags; invoice responses nest lists of these.
 */
namespace RenvaLin;

public sealed record CoverageCopyResponse(
    string BatchId,
    string BatchName,
    string Number,
    string Date,
    string Customer,
    decimal Net,
    string Type,
    bool HasSources,
    bool Approved,
    bool AlreadyPosted,
    bool Exported,
    string SubmittedDate,
    bool GlReviewed);
