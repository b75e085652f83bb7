/*
 * Positional records holding e-commerce GL matching data: each work item bundles one order's
 * references, suggestions, source lines and review, and the state record gathers the work items
 * with invoice options and accounts.
 */
namespace RenvaLin;

public sealed record ECommGlSuggestion(
    string BatchId,
    string InvoiceNumber,
    string InvoiceDate,
    string ReferenceField,
    string ReferenceValue,
    string Status,
    decimal Net,
    ECommGlSourceDocument SourceDocument);

/// <summary>
/// Record equality compares these List members by reference, so two work items with identical list
/// contents but separate list instances are not equal.
/// </summary>
public sealed record ECommGlWorkItem(
    string OrderNumber,
    string OrderDate,
    string Customer,
    string EffectiveDealerInvoiceNumber,
    List<string> References,
    List<ECommGlSuggestion> Suggestions,
    List<ECommSourceLine> Lines,
    ECommGlReview Review,
    bool SourceChangedAfterReview);

public sealed record ECommGlInvoiceOption(
    string BatchId,
    string InvoiceNumber,
    string InvoiceDate,
    string Customer,
    decimal Net);

public sealed record ECommGlState(
    List<ECommGlWorkItem> Items,
    List<ECommGlInvoiceOption> Invoices,
    List<Account> Accounts);
