/*
 * Declares the records for importing shipping documents: a preview lists parsed shipments with
 * possible conflicts and excluded zero-freight counts, and the request returns a decision per
 * shipment id.
 */
using System.Security.Cryptography;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;

namespace RenvaLin;

public sealed record ShippingRecord(
    string Id,
    List<ShippingSource> Copies,
    bool Reviewed = false,
    string ReviewNote = "",
    DateTimeOffset? ReviewedAt = null,
    string? RepairOrderNumbers = null,
    bool Printed = false,
    bool Billed = false,
    bool Filed = false)
{
    /// <summary>
    /// Content comes from the first copy only, so a record with an empty Copies list throws
    /// ArgumentOutOfRangeException when Content is read.
    /// </summary>
    public ShippingContent Content => Copies[0].Content;
}

public sealed record ParsedShippingShipment(ShippingContent Content, List<int> Pages);
public sealed record ShippingImportItem(string Id, ShippingContent Content, int PageCount, string? Conflict);
public sealed record ShippingImportPreview(DocumentRef Document, List<ShippingImportItem> Shipments, int ExcludedZeroFreight, string Revision);
public sealed record ShippingImportDecision(string Id, string Action);
public sealed record ShippingImportRequest(string DocumentId, bool ExcludeZeroFreight, string Revision, List<ShippingImportDecision> Decisions);
