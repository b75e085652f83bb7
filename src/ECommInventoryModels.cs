namespace RenvaLin;

/// <summary>
/// Review-proposed state for one import line. Holds parsed and proposal orchestration values for the ECOMMINV parse and review workflow.
/// </summary>
public sealed class ECommImportDraftLine
{
    /// <summary>
    /// Name of the selected cluster account applied to a converted row. Carries the selected-account value used by the import-line review state and normalization logic.
    /// </summary>
    public string SelectedClusterAccountName { get; set; } = "";
    /// <summary>
    /// Identifier of the selected cluster account for the converted row. Carries the selected-account value used by the import-line review state and normalization logic.
    /// </summary>
    public int? SelectedClusterAccountId { get; set; }
    /// <summary>
    /// Name of the selected ECOMM purchase account for the converted row. Carries the selected-account value used by the import-line review state and normalization logic.
    /// </summary>
    public string SelectedEComPurchaseAccountName { get; set; } = "";
    /// <summary>
    /// Identifier of the selected ECOMM purchase account for the converted row. Carries the selected-account value used by the import-line review state and normalization logic.
    /// </summary>
    public int? SelectedEComPurchaseAccountId { get; set; }
    /// <summary>
    /// Name of the selected ECOMM sales account for the converted row. Carries the selected-account value used by the import-line review state and normalization logic.
    /// </summary>
    public string SelectedEComSalesAccountName { get; set; } = "";
    /// <summary>
    /// Identifier of the selected ECOMM sales account for the converted row. Carries the selected-account value used by the import-line review state and normalization logic.
    /// </summary>
    public int? SelectedEComSalesAccountId { get; set; }
}

/// <summary>
/// Result of parsing one ECOMM inventory workbook: file name, source hash, sheet previews, normalized source lines and issues.
/// </summary>
public sealed record ECommParsedWorkbook(string FileName, string SourceHash, List<ECommImportSheetPreview> Sheets, List<ECommSourceLine> Lines, List<ECommImportIssue> Issues);
