/*
 * Bundles an invoice's details, allocations, transcription, verification flag and source document
 * references into one positional record.
 */
namespace RenvaLin;

public sealed record HistoryRequest(
    string Id,
    string InvoiceNumber,
    string InvoiceDate,
    string Type,
    string Signature,
    decimal Net,
    List<Allocation> Allocations,
    string SelectedVersion,
    string DocumentId,
    string Transcription,
    bool Verified,
    int DocumentPage,
    string OriginalDocumentId);
