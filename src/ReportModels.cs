namespace RenvaLin;

/// <summary>
/// One account's line in a report: <c>Caption</c>, its <c>Net</c> balance and its total <c>Activity</c>.
/// </summary>
public sealed record ReportAccount(string Caption, decimal Net, decimal Activity);

/// <summary>
/// One month of a report's trend line: a <c>Count</c> plus a summed <c>Net</c>.
/// </summary>
public sealed record ReportMonth(string Month, int Count, decimal Net);

/// <summary>
/// One logged invoice error in a report: the invoice number and the error's subject.
/// </summary>
public sealed record ReportError(string InvoiceNumber, string Subject);
