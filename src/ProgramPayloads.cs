/*
 * Record payloads carrying rename, review, posting-status and suggestion data, with value equality
 * and init-only properties.
 */
namespace RenvaLin;

public sealed record RenameExportRequest(string Name);
/// <summary>
/// IsRalvevan, MessageFontSize and RalvevanInvoiceReferences are optional, defaulting to false,
/// null and null.
/// </summary>
public sealed record ReviewRequest(List<Allocation> Allocations, string SelectedVersion, int StampPage, decimal StampX, decimal StampY, decimal StampWidth, string StampStyle, bool PlacementConfirmed, bool Approved, string ReviewNote, bool IsRalvevan = false, decimal? MessageFontSize = null, List<RalvevanInvoiceReference>? RalvevanInvoiceReferences = null)
{
    public bool FetCodedSeparate { get; init; }
    /// <summary>
    /// Defaults to true when omitted, unlike FetCodedSeparate, which defaults to false.
    /// </summary>
    public bool ShowCodingDescriptions { get; init; } = true;
}
public sealed record RalvevanInvoiceReference(string PartNumber, List<string> InvoiceNumbers);
public sealed record UpdateInvoicePostedRequest(bool AlreadyPostedToAccounting);
public sealed record Suggestion(List<Allocation> Allocations, string SelectedVersion, List<string> Reasons, List<string> Questions);
