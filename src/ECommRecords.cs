/*
 * Immutable records that hold e-commerce import counts, order summaries, dashboard figures and
 * dealer invoice requests as plain values.
 */
namespace RenvaLin;

public sealed record ECommImportResult(int Added, int Updated, int Unchanged, int Orders, bool Repeated, DateTimeOffset? SuccessfulAt);

public sealed record ECommOrderSummary(
    string Number, string OrderDate, string Customer,
    List<string> ProductTypes, List<string> OrderStatuses,
    int LineCount, int OpenLineCount, List<string> Matches);

public sealed record ECommDashboard(
    DateTimeOffset? LastSuccessfulImport, DateTimeOffset? OldestUnresolved,
    bool ImportReminder, int OrderCount, int LineCount,
    List<ECommOrderSummary> ThisMonth, List<ECommOrderSummary> OpenOrders,
    List<ECommDayCount> OrdersPerDay, List<ECommImportHistory> ImportHistory);

public sealed record ECommDayCount(string Date, int Count);

/// <summary>
/// LineIds is nullable, so a request can carry no line list at all, which is a different case from
/// an empty list.
/// </summary>
public sealed record ECommDealerInvoiceRequest(List<string>? LineIds, string CorrectedValue);
