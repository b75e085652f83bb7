namespace RenvaLin;

/// <summary>
/// One shipping facility's delivery summary from a consolidated shipping notification.
/// </summary>
public sealed record ShippingContent(
    string            Customer,
    string            Number,
    string            Date,
    string            Carrier,
    string            Facility,
    decimal?          FreightAmount,
    decimal           HandlingAmount,
    decimal           ShipmentValue,
    int               FreightPieces,
    decimal           GrossWeight,
    int               TotalLines,
    List<ShippingLine> Lines)
{
    /// <summary>Computed freight — falls back to line sum when no total freight amount is set.</summary>
    public decimal EffectiveFreight => FreightAmount ?? Lines.Sum(line => line.FreightAmount);

    /// <summary>
    /// Not a constructor parameter, so it starts as an empty list unless set in an initializer. A
    /// with-expression copies only the reference, so both records share one list.
    /// </summary>
    public List<string> Warnings { get; init; } = new();
}

/// <summary>A shipping summary together with the document and pages it was imported from.</summary>
public sealed record ShippingSource(
    string               DocumentId,
    List<int>            Pages,
    DateTimeOffset       ImportedAt,
    ShippingContent      Content);
