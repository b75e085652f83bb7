/*
 * Holds a fixed snapshot of one month's report figures and its account, open-error, year-to-date
 * and year-over-year detail, with two values computed from the counts on each read.
 */
namespace RenvaLin;

public sealed record ReportYearComparison(int Year, decimal Net, decimal? ChangePercent);

public sealed record MonthlyReportData(
    string Month,
    DateTimeOffset GeneratedAt,
    int Count,
    decimal Net,
    int PurchaseCount,
    decimal Purchases,
    int CreditCount,
    decimal Credits,
    int VerifiedCount,
    decimal PendingActivity,
    int SubmittedCount,
    int FlaggedCount,
    int CorrectedCount,
    int SourceIssueCount,
    int CodingGapCount,
    int DraftCount,
    int PostedCount,
    int LegacyCount,
    int UndatedCount,
    int RepeatedEntryCount,
    int UnknownAccountCount,
    int RalvevanCount,
    decimal RalvevanNet,
    List<ReportAccount> Accounts,
    List<ReportError> OpenErrors,
    List<ReportMonth> YearToDate,
    ReportYearComparison YearOverYear)
{
    public decimal VerifiedPercent => MonthlyReport.Percent(VerifiedCount, Count);
    /// <summary>
    /// Flagged minus corrected, e.g. 5 flagged and 2 corrected give 3.
    /// </summary>
    public int OpenErrorCount => FlaggedCount - CorrectedCount;
    /// <summary>
    /// Not a positional parameter, so only an object initializer sets it; otherwise it stays 0.
    /// </summary>
    public int AccountingCorrectionCount { get; init; }
}
