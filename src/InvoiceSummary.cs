/*
 * Defines immutable records that pair summary accounts with labelled decimal totals.
 */
namespace RenvaLin;

public sealed record SummaryTotal(
    string Label,
    decimal Amount);

public sealed record InvoiceSummary(
    List<SummaryAccount> Accounts,
    List<SummaryTotal> Totals);
