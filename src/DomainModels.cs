/*
 * Holds the application's state in one mutable object: a settings record for the workspace and an
 * AppState class whose lists are each initialised empty. AppState.Settings starts from a blank
 * settings record, and SchemaVersion starts at 1.
 */
namespace RenvaLin;

public sealed record WorkspaceSettings(string StoreNumber, string DealershipName, List<string> StampAccounts)
{
    /// <summary>
    /// The three custom message lists default to four entries each, lined up by position, so
    /// message i has label i and mode i; each mode starts as "replace".
    /// </summary>
    public List<string> CustomMessages { get; init; } = ["", "", "", ""];
    public List<string> CustomMessageLabels { get; init; } = ["MESSAGE 1", "MESSAGE 2", "MESSAGE 3", "MESSAGE 4"];
    public List<string> CustomMessageModes { get; init; } = ["replace", "replace", "replace", "replace"];
    public List<string> CodingErrorRecipients { get; init; } = [];
    public List<EmailResponseTemplate> PacketEmailTemplates { get; init; } = [];
    public string ServicePdc { get; init; } = "";
}

public sealed record EmailResponseTemplate(string Id, string Name, string Kind, string Text);

public sealed class AppState
{
    /// <summary>
    /// The default settings have an empty store number and dealership name and four empty stamp
    /// account slots.
    /// </summary>
    public WorkspaceSettings Settings { get; set; } = new("", "", ["", "", "", ""]);
    public int SchemaVersion { get; set; } = 1;
    public List<Account> Accounts { get; set; } = [];
    public List<CodingRule> Rules { get; set; } = [];
    public List<DocumentRef> Documents { get; set; } = [];
    public List<Batch> Batches { get; set; } = [];
    public List<HistoryExample> History { get; set; } = [];
    public List<ExportRecord> Exports { get; set; } = [];
    public List<GlReviewRecord> GlReviews { get; set; } = [];
    public List<MonthlyStatementRecord> MonthlyStatements { get; set; } = [];
    public List<WeeklyStatementRecord> WeeklyStatements { get; set; } = [];
    public List<ShippingRecord> Shipments { get; set; } = [];
    public List<ReceivingLineReview> ReceivingReviews { get; set; } = [];
    public List<ReceivingEntry> ReceivingEntries { get; set; } = [];
    public List<ReceiptImport> ReceiptImports { get; set; } = [];
    public List<ECommOrder> ECommOrders { get; set; } = [];
    public List<ECommImportHistory> ECommImportHistory { get; set; } = [];
    public List<ECommGlReview> ECommGlReviews { get; set; } = [];
}
