/*
 * Immutable record for one invoice; StatementNet may be null, and its copies nest inside.
 */
namespace RenvaLin;

public sealed record CoverageInvoiceResponse(
    string Number,
    string Date,
    string Customer,
    decimal? StatementNet,
    string Status,
    List<string> Issues,
    List<CoverageCopyResponse> Copies);
