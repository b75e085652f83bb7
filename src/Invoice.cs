/*
 * Invoice is a mutable property bag holding an invoice's header values, page lists, lines, issues,
 * allocations, stamp layout settings and approval flags. GlCodingSnapshot is an immutable record
 * that repeats a subset of those values and adds a capture time and source, with its fingerprint
 * computed on demand.
 */
namespace RenvaLin;

public sealed class Invoice
{
    public string Number { get; set; } = "";
    public string Date { get; set; } = "";
    public string Type { get; set; } = "";
    public string Customer { get; set; } = "";
    public decimal Net { get; set; }
    public decimal StatementNet { get; set; }
    public List<int> SummaryPages { get; set; } = new();
    public List<int> DetailPages { get; set; } = new();
    public List<InvoiceLine> Lines { get; set; } = new();
    public string EvidenceText { get; set; } = "";
    public List<string> Issues { get; set; } = new();
    public List<Allocation> Allocations { get; set; } = new();

    public int StampPage { get; set; }
    public string SelectedVersion { get; set; } = "summary";
    /// <summary>
    /// A newly created invoice gets a stamp position of 185, 480 and a width of 250 unless other
    /// values are assigned.
    /// </summary>
    public decimal StampX { get; set; } = 185m;
    public decimal StampY { get; set; } = 480m;
    public decimal StampWidth { get; set; } = 250m;
    public string StampStyle { get; set; } = "parts";
    public bool ShowCodingDescriptions { get; set; } = true;

    public bool FetCodedSeparate { get; set; }
    public bool PlacementConfirmed { get; set; }
    public bool Approved { get; set; }
    public bool AlreadyPostedToAccounting { get; set; }
    /// <summary>
    /// Stays null until a time is assigned, and nothing in this class ties it to Approved.
    /// </summary>
    public DateTimeOffset? ApprovedAt { get; set; }
    /// <summary>
    /// Null for a newly created invoice until a snapshot is assigned.
    /// </summary>
    public GlCodingSnapshot? GlCodingSnapshot { get; set; }
    public bool IsRalvevan { get; set; }

    public string ReimportNote { get; set; } = "";
    public List<RalvevanInvoiceReference> RalvevanInvoiceReferences { get; set; } = new();
    public string ReviewNote { get; set; } = "";
    public decimal MessageFontSize { get; set; } = 10m;
    public string ApprovalFingerprint { get; set; } = "";
}

public sealed record GlAllocationSnapshot(
    string AccountId,
    string Code,
    string Label,
    string Department,
    decimal Amount,
    string Note);

/// <summary>
/// Record equality compares the List members by reference, so two snapshots with equal list
/// contents but separate list instances are not equal.
/// </summary>
public sealed record GlCodingSnapshot(
    DateTimeOffset CapturedAt,
    string Source,
    string Number,
    string Date,
    string Type,
    string Customer,
    decimal Net,
    List<GlAllocationSnapshot> Allocations,
    bool IsRalvevan,
    string ReviewNote,
    List<RalvevanInvoiceReference> RalvevanInvoiceReferences,
    string SelectedVersion,
    List<int> SummaryPages,
    List<int> DetailPages)
{
    /// <summary>
    /// Being expression-bodied, this is recomputed from the current values on every read rather
    /// than stored.
    /// </summary>
    public string Fingerprint => GlCoding.Fingerprint(this);
}
