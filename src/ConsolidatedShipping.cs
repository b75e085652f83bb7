namespace RenvaLin;

/// <summary>
/// A single detail line from a consolidated shipping notification.
/// One line = one PO number at this shipping destination.
/// </summary>
public sealed record ShippingLine(
    string  PoNumber,
    string  OrderNumber,
    string  ItemNumber,
    string  OrderedPartNumber,
    string  ShippedPartNumber,
    string  PartName,
    decimal QuantityOrdered,
    decimal QuantityShipped,
    decimal FreightAmount,
    string  BinLocation,
    string  TrackingNumber,
    string  FreightPieceNumber,
    string  Status,
    string  Eta,
    string  OrderNotes,
    string  LineNotes);
