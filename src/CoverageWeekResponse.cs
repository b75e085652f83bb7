/*
 * Top-level immutable record: a week's date strings, its statement, issues and nested invoices.
 */
namespace RenvaLin;

public sealed record CoverageWeekResponse(
    string Start,
    string End,
    string AvailableOn,
    CoverageStatementResponse Statement,
    List<string> Issues,
    List<CoverageInvoiceResponse> Invoices);
