namespace RenvaLin;

public record ECommSourceLine
{
    public string SheetName { get; init; } = "";
    public int RowNumber { get; init; }
    public string FirstName { get; init; } = "";
    public string LastName { get; init; } = "";
    public string AdiInvoiceNumber { get; init; } = "";
    public string DealerInvoiceNumber { get; init; } = "";
    public string OrderDate { get; init; } = "";
    public string OrderNumber { get; init; } = "";
    public string FulfillerNumber { get; init; } = "";
    public string ImsNumber { get; init; } = "";
    public string OrderSource { get; init; } = "";
    public string ProductType { get; init; } = "";
    public string LineStatus { get; init; } = "";
    public string OrderStatus { get; init; } = "";
    public string PartNumber { get; init; } = "";
    public decimal? Quantity { get; init; }
    public decimal? Msrp { get; init; }
    public decimal? DealerCost { get; init; }
    public decimal? SellerPrice { get; init; }
    public decimal? Shipping { get; init; }
    public decimal? CoreCharge { get; init; }
    public decimal? Taxes { get; init; }
    public decimal? CoreTax { get; init; }
    public decimal? Installation { get; init; }
    public decimal? MfgCoupon { get; init; }
    public decimal? DealerCoupon { get; init; }
    public decimal? Rewards { get; init; }
    public decimal? TotalCost { get; init; }
    public decimal? GmpsFee { get; init; }
    public decimal? NetPayout { get; init; }
    public string ProcessingDate { get; init; } = "";
    public decimal? ECommCost7Percent { get; init; }
    public decimal? TechCost5Percent { get; init; }
    public string BarsInvoiceNumber { get; init; } = "";
    public string BarsInvoiceDate { get; init; } = "";
    public string RewardsBarsInvoiceNumber { get; init; } = "";
    public string RewardsBarsDate { get; init; } = "";
    public string Pmr { get; init; } = "";
    public string DescriptionKind { get; init; } = "";
    public string Psp { get; init; } = "";
    public string ProcessingStatus { get; init; } = "";
    public string PayoutDate { get; init; } = "";
    public string Id { get; set; } = "";
    public string SourceFingerprint { get; set; } = "";
}

public record ECommRun(string Id, string FileName, string WorkbookSha256, string OriginalWorkbookPath, DateTimeOffset ImportedAt, int SheetCount, int RowsRead, int RowsImported, int DuplicatesIgnored, int PriorLinesMarked, int LinesMatched, string Status);
public record ECommImportSheetPreview(string Name, List<string> Headers, int MappedColumnCount, int RowsImported, IReadOnlyList<ECommImportIssue> Issues);
public record ECommImportIssue(string Worksheet, int RowNumber, string Field, string Message);
public record ECommParsedWorkbook(string FileName, string WorkbookSha256, List<ECommImportSheetPreview> Sheets, List<ECommSourceLine> Rows, List<ECommImportIssue> Issues);
public record ECommImportResolution(string WorksheetName, string InvoiceFileName, string SourceHash, string Action, DateTimeOffset ResolvedAt);
public record ECommImportSummary(string Id, string FileName, string WorkbookSha256, DateTimeOffset ImportedAt, int SheetCount, int RowsRead, int RowsImported, int DuplicatesIgnored, int PriorLinesMarked, int LinesMatched, string Status, string SharedStoragePath);
public record ECommAllocationResponse(IReadOnlyList<ECommLine> Lines, ECommImportSummary? LatestImport, IReadOnlyList<ECommInvoiceLineMatch> Matches, IReadOnlyList<ECommImportResolution> Resolutions, IReadOnlyList<string> Warnings);
public record ECommPreviewResponse(ECommParsedWorkbook Preview, ECommAllocationResponse ExistingAllocations, IReadOnlyList<string> BlockingIssues);
