/*
 * Two records that bundle PDF bytes with their detail annotation lines.
 */
using System.Collections.Generic;

namespace RenvaLin;

public sealed record DetailAnnotationLine(int LineIndex, int SourcePage, string PartNumber, string Status,
    string Placement);

/// <summary>
/// Record equality compares the array and list by reference, not contents.
/// </summary>
public sealed record AnnotatedDetailPdf(byte[] PdfBytes, List<DetailAnnotationLine> Lines);
