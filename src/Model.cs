/*
 * Plain data shapes for a batch of source documents and its invoices, with records of past coding
 * examples, exports and the invoice pages tied to an export.
 */
using System.Text.Json.Serialization;

namespace RenvaLin;

public sealed record DocumentRef(string Id, string OriginalName, string Hash, int PageCount, string Kind = "source");

public sealed class Batch
{
    /// <summary>
    /// A new Batch gets a fresh GUID as 32 hex digits without hyphens, and a UTC creation time;
    /// setting either property afterwards replaces it.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public DateTimeOffset Created { get; set; } = DateTimeOffset.UtcNow;
    public string SourceBatchId { get; set; } = "";
    /// <summary>
    /// The three document slots start as placeholder refs with zero pages and Kind "source", so
    /// they are not null on a new Batch.
    /// </summary>
    public DocumentRef Statement { get; set; } = new("", "", "", 0);
    public DocumentRef Summary { get; set; } = new("", "", "", 0);
    public DocumentRef Detail { get; set; } = new("", "", "", 0);
    public List<Invoice> Invoices { get; set; } = [];
    public List<string> Issues { get; set; } = [];
    public bool IsSmallBatch { get; set; }
    public bool IsExportArchive { get; set; }
}

public sealed record HistoryExample(
    string Id, string InvoiceNumber, string InvoiceDate, string Type, string Signature, decimal Net,
    List<Allocation> Allocations, string SelectedVersion, string DocumentId, string Transcription,
    bool Verified, DateTimeOffset Created, int DocumentPage = 0, string OriginalDocumentId = "");

public sealed record ExportRecord(string Id, string BatchId, DateTimeOffset Created, string Fingerprint, string FileName, string AuditSnapshot, string DisplayName = "");

public sealed record ExportInvoicePage(string ExportId, string BatchId, string InvoiceNumber, int Page, DateTimeOffset Created, string CodingFingerprint = "");
