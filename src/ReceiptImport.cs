/*
 * Records pairing a source's CSV text with its pages and rows; the request adds an optional
 * Revision and omits Id and ImportedAt.
 */
namespace RenvaLin;

public sealed record ReceiptImport(
    string Id,
    string SourceHash,
    string SourceKind,
    string SourceDocumentId,
    string CsvText,
    List<ReceiptPage> Pages,
    List<ReceiptRow> Rows,
    DateTimeOffset ImportedAt);

public sealed record ReceiptImportRequest(
    string SourceHash,
    string SourceKind,
    string SourceDocumentId,
    string CsvText,
    string? Revision,
    List<ReceiptPage> Pages,
    List<ReceiptRow> Rows);
