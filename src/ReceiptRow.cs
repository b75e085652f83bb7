/*
 * Row and page records; every field except Id and Page is nullable, and Date is kept as unparsed
 * text.
 */
namespace RenvaLin;

public sealed record ReceiptRow(
    string Id,
    int Page,
    string? Bol,
    string? Pdc,
    string? ShipmentNumber,
    string? PartNumber,
    decimal? Quantity,
    string? Date,
    string? Reference,
    string? Action,
    string? Note);

public sealed record ReceiptPage(
    int Page,
    string? Bol,
    decimal? ExpectedQuantity,
    string? Disposition,
    string? Note);
