/*
 * Immutable records holding a reconciliation result: a report groups per-month summaries,
 * per-order capture entries and text findings. Each month keeps its totals and its passed and
 * failed check counts next to the ECommReconciliationLine items.
 */
using System.Text.Json;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;

namespace RenvaLin;

public sealed record ECommSellingMonth(
    string Month,
    int Orders,
    int SourceLines,
    int MissingProcessingDates,
    decimal SourceTotalCost,
    decimal SourceGmpsFee,
    decimal SourceECommCost,
    decimal SourceTechCost,
    decimal SourceLinePayout,
    decimal DistinctObservedPayoutValues,
    int PayoutDuplicates,
    int GmpsChecksPassed,
    int GmpsChecksFailed,
    int PayoutChecksPassed,
    int PayoutChecksFailed,
    List<ECommReconciliationLine> Lines);

/// <summary>
/// SumAfterUniquePayoutValues is nullable, so an entry can lack that sum while SourceLinePayout is
/// always set.
/// </summary>
public sealed record ECommCaptureReconciliation(
    string OrderNumber,
    string Pmr,
    int SourceLineCount,
    List<decimal> ObservedPayoutValues,
    decimal SourceLinePayout,
    decimal? SumAfterUniquePayoutValues);

public sealed record ECommReconciliationReport(
    int MissingProcessingDates,
    List<ECommSellingMonth> Months,
    List<ECommCaptureReconciliation> Captures,
    List<string> Findings);
