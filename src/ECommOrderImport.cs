/*
 * Immutable records that carry an import preview: per-sheet headers, counts and issues keyed by
 * worksheet and row, plus pairings of incoming lines with saved or candidate lines.
 */
namespace RenvaLin;

public sealed record ECommImportIssue(string Worksheet, int RowNumber, string Field, string Message);
public sealed record ECommImportSheetPreview(string Name, List<string> Headers, int RowCount, int OrderCount, List<ECommImportIssue> Issues);
/// <summary>
/// Uses the same worksheet-and-row key as an issue to point one row at a saved line's identifier.
/// </summary>
public sealed record ECommImportResolution(string Worksheet, int RowNumber, string SavedLineId);
public sealed record ECommImportLineReview(ECommSourceLine Incoming, List<ECommSourceLine> Candidates);
public sealed record ECommImportStatusUpdate(ECommSourceLine Saved, ECommSourceLine Incoming);

public sealed record ECommImportPreview(
    string FileName,
    string SourceHash,
    List<ECommImportSheetPreview> Sheets,
    int RowCount,
    int OrderCount,
    int Added,
    int Updated,
    int Unchanged,
    List<ECommImportIssue> Issues,
    string Revision,
    bool PreviouslyImported,
    List<ECommImportLineReview> LineReviews,
    List<ECommImportStatusUpdate> StatusUpdates);
