/*
 * Turns a shipping-details PDF into a list of shipments, each holding its header totals, item
 * rows, warnings and the zero-based indexes of its source pages. Parse walks the pages in order: a
 * page numbered 1 in its "Page n of m" footer opens a new shipment from the words above the table,
 * and later pages must continue that shipment and add their rows. ReadTable finds the item table
 * from the thin drawn rules on the page, with vertical rules giving column edges and horizontal
 * rules giving row bands, then reads each band as an item or a notes row. Once every page has been
 * read, each shipment is validated and repeated shipments are marked with warnings.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;

namespace RenvaLin;

public static class ShippingPdf
{
    public static List<ParsedShippingShipment> Parse(byte[] bytes)
    {
        using var document = PdfDocument.Open(bytes);
        Accounting.Require(document.NumberOfPages is > 0 and <= 500, "Shipping PDF must contain 1 to 500 pages.");
        var shipments = new List<ParsedShippingShipment>();
        // The shipment being built, and the page count its first page declared; continuation pages
        // are checked against both.
        ParsedShippingShipment? current = null;
        var expectedPages = 0;
        foreach (var page in document.GetPages())
        {
            var wordLines = PdfService.WordLines(page);
            var text = string.Join("\n", wordLines.Select(LineText));
            var number = Required(text, @"Shipment No\.\s*:\s*(\S+)", "shipment number", page.Number);
            var date = Required(text, @"Shipment Date:\s*(\d{2}/\d{2}/\d{4})", "shipment date", page.Number);
            Accounting.Require(DateOnly.TryParseExact(date, "MM/dd/yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out var shipmentDate),
                $"Invalid shipment date on PDF page {page.Number}.");
            // Without RegexOptions.Multiline the $ anchor matches only at the end of the joined
            // text, so the "Page n of m" footer must be the last line on the page.
            var pageMatch = Regex.Match(text, @"Page\s+(\d+)\s+of\s+(\d+)\s*$");
            Accounting.Require(pageMatch.Success, $"Shipping page {page.Number} is missing its page count.");
            var pageNumber = int.Parse(pageMatch.Groups[1].Value, CultureInfo.InvariantCulture);
            var pageCount = int.Parse(pageMatch.Groups[2].Value, CultureInfo.InvariantCulture);
            // "Page 2 of 3" passes, while "Page 4 of 3" or "Page 0 of 3" fails.
            Accounting.Require(pageCount is > 0 and <= 500 && pageNumber is > 0 && pageNumber <= pageCount,
                $"Invalid shipment page sequence on PDF page {page.Number}.");
            var (items, totalsWords, warnings, orderNotes, lineNotes) = ReadTable(page, wordLines);
            if (pageNumber == 1)
            {
                // On a first page there is no earlier item that leading notes could attach to.
                Accounting.Require(orderNotes == "" && lineNotes == "", $"Shipping notes have no preceding item on PDF page {page.Number}.");
                // A new shipment may start only after the previous one has collected every page it
                // declared; if it said "of 3" but holds 2 pages, this fails.
                Accounting.Require(current == null || current.Pages.Count == expectedPages,
                    "A shipment is missing continuation pages. Export its complete details before importing.");
                // The leftmost "Total" word sets the edge of the totals block, with 2 units of
                // slack. Words left of it hold customer and carrier, and words from it up to the
                // "Facility:" word hold the totals.
                var markers = totalsWords.Where(word => word.Text == "Total").ToList();
                Accounting.Require(markers.Count > 0, $"Shipping totals are missing on PDF page {page.Number}.");
                var totalsX = markers.Min(word => word.BoundingBox.Left);
                var facility = totalsWords.FirstOrDefault(word => word.Text == "Facility:");
                var left = Text(totalsWords.Where(word => word.BoundingBox.Left < totalsX - 2));
                var totals = Text(totalsWords.Where(word => word.BoundingBox.Left >= totalsX - 2 &&
                    (facility == null || word.BoundingBox.Left < facility.BoundingBox.Left - 2)));
                var customer = Required(left, @"Customer Code:\s*(\S+)", "customer code", page.Number);
                var carrier = Required(left, @"Carrier:\s*(\S+)", "carrier", page.Number);
                // Freight may be blank and becomes null, while handling and shipment value must
                // carry an amount.
                var freight = OptionalMoney(totals, "Total Freight Amount");
                var handling = RequiredMoney(totals, "Total Handling Amount", page.Number);
                var value = RequiredMoney(totals, "Total Shipment Value", page.Number);
                var pieces = Integer(totals, @"Total Freight Pieces:\s*(\d+)", "freight pieces", page.Number);
                var lines = Integer(totals, @"Total Lines:\s*(\d+)", "total lines", page.Number);
                var header = Text(totalsWords);
                var facilityNumber = Required(header, @"Facility:\s*(\S+)", "facility", page.Number);
                // Accepts values such as "1,234.5", which NumberStyles.Number then parses as
                // 1234.5.
                var weight = Required(header, @"Gross Weight:\s*(\d[\d,]*(?:\.\d+)?)", "gross weight", page.Number);
                var content = new ShippingContent(customer, number, shipmentDate.ToString("yyyy-MM-dd"), carrier, facilityNumber,
                    freight, handling, value, pieces, decimal.Parse(weight, NumberStyles.Number, CultureInfo.InvariantCulture), lines, items)
                    { Warnings = warnings };
                // Page indexes are stored zero-based, while messages show the one-based
                // page.Number.
                current = new ParsedShippingShipment(content, [page.Number - 1]);
                shipments.Add(current);
                expectedPages = pageCount;
            }
            else
            {
                // A continuation page must repeat the shipment number and date, be the next page
                // in sequence and declare the same page count.
                Accounting.Require(current != null && current.Content.Number == number &&
                    current.Content.Date == shipmentDate.ToString("yyyy-MM-dd") &&
                    pageNumber == current.Pages.Count + 1 && pageCount == expectedPages,
                    $"Shipment continuation page {page.Number} is missing, out of order, or belongs to a different shipment.");
                // All() is true when there are no matches, so a continuation page without a
                // customer code passes; only a different code fails.
                Accounting.Require(Regex.Matches(text, @"Customer Code:\s*(\S+)").All(match =>
                    match.Groups[1].Value == current!.Content.Customer), $"Shipment continuation page {page.Number} belongs to a different customer.");
                // Notes found above the first row of this page carry over from the previous page's
                // last item. They are joined with a space and empty parts are skipped. This has to
                // run before AddRange below, or the notes would land on this page's last item.
                if (orderNotes != "" || lineNotes != "")
                {
                    // Lines is never empty here, because ReadTable requires at least one item on
                    // the first page.
                    var lastItem = current!.Content.Lines[^1];
                    current.Content.Lines[^1] = lastItem with
                    {
                        OrderNotes = string.Join(" ", new[] { lastItem.OrderNotes, orderNotes }.Where(note => note != "")),
                        LineNotes = string.Join(" ", new[] { lastItem.LineNotes, lineNotes }.Where(note => note != ""))
                    };
                }
                current!.Pages.Add(page.Number - 1);
                current.Content.Lines.AddRange(items);
                current.Content.Warnings.AddRange(warnings);
            }
        }
        // Catches a final shipment whose later pages are absent, since no following first page
        // triggers the check above.
        Accounting.Require(current != null && current.Pages.Count == expectedPages, "The last shipment is missing continuation pages.");
        foreach (var shipment in shipments) ShippingService.ValidateContent(shipment.Content);
        // Copies grouped under the same ShippingService.Id must agree on freight. Every copy then
        // gets a warning, which says "with different details" when their content fingerprints
        // differ.
        foreach (var repeated in shipments.GroupBy(shipment => ShippingService.Id(shipment.Content)).Where(group => group.Count() > 1))
        {
            var first = repeated.First();
            Accounting.Require(repeated.All(copy => copy.Content.EffectiveFreight == first.Content.EffectiveFreight),
                $"Repeated shipment {first.Content.Number} has conflicting freight totals. Import its copies separately to review them.");
            var materialDifference = repeated.Select(copy => ShippingService.ContentFingerprint(copy.Content)).Distinct().Count() > 1;
            var warning = $"Shipment {first.Content.Number} appears {repeated.Count()} times in this PDF" +
                (materialDifference ? " with different details" : "") + ". The register uses the first copy; review all source pages in View document.";
            foreach (var copy in repeated) copy.Content.Warnings.Add(warning);
        }
        return shipments;
    }

    /// <summary>
    /// Returns the page's items, the words above the table heading, page warnings, and any notes
    /// that appear before the first item on the page.
    /// </summary>
    private static (List<ShippingLine> Items, List<Word> TotalsWords, List<string> Warnings, string OrderNotes, string LineNotes) ReadTable(Page page, List<List<Word>> wordLines)
    {
        var words = wordLines.SelectMany(line => line).ToList();
        // The first "PO" word anchors the table, and only rules that cross it vertically count as
        // column edges.
        var header = words.FirstOrDefault(word => word.Text == "PO");
        Accounting.Require(header != null, $"No recognizable shipping item table on PDF page {page.Number}.");
        // OfType drops paths whose bounding rectangle is null.
        var border = page.Paths.SelectMany(path => path).Select(path => path.GetBoundingRectangle())
            .OfType<PdfRectangle>().ToList();
        var verticals = border.Where(box => box.Width <= 2 && box.Height > 5 &&
            box.Bottom < header!.BoundingBox.Bottom && box.Top > header.BoundingBox.Top).ToList();
        // Rules within 1.5 units are merged into one edge. 14 or 15 edges give 13 or 14 columns.
        var columns = DistinctCoordinates(verticals.Select(box => box.Left)).Order().ToList();
        Accounting.Require(columns.Count is 14 or 15, $"Unrecognized shipping columns on PDF page {page.Number}. Export the GM shipment-details table with all columns.");
        // The heading band is the span shared by every column rule: the highest bottom up to the
        // lowest top.
        var headerBottom = verticals.Max(box => box.Bottom);
        var headerTop = verticals.Min(box => box.Top);
        var headers = words.Where(word => CenterY(word) > headerBottom && CenterY(word) < headerTop).ToList();
        var columnNames = Enumerable.Range(0, columns.Count - 1)
            .Select(index => Cell(headers, columns[index], columns[index + 1])).ToList();
        var expectedHeaders = new[] { "PO (Control) No.", "Order No.", "Item No.", "Part No. Ordered", "Part No. Shipped",
            "Part Name", "Qty Ordered", "Quantity Shipped", "Freight Amount", "Bin Location",
            "Tracking Number", "Freight Piece Number", "Status" };
        // The first 11 headings must match exactly. The 12th is compared as a sorted set of words,
        // so its words may come out in a different order. Status may read blank only when its left
        // edge lies at or beyond the page width. An optional 14th column must be "ETA" or blank.
        Accounting.Require(columnNames.Take(11).SequenceEqual(expectedHeaders.Take(11)) &&
            columnNames[11].Split(' ').Order().SequenceEqual(expectedHeaders[11].Split(' ').Order()) &&
            (columnNames[12] == "Status" || (columnNames[12] == "" && columns[12] >= page.Width)) &&
            (columnNames.Count == 13 || columnNames[13] is "ETA" or ""),
            $"Unrecognized shipping table headings on PDF page {page.Number}: {string.Join(" | ", columnNames)}.");
        // Row borders come from thin horizontal rules inside the table at or below the heading.
        // The ends of vertical rules below the heading are added as borders too.
        var horizontals = border.Where(box => box.Height <= 2 && box.Width > 10 && box.Left >= columns[0] - 2 && box.Right <= columns[^1] + 2 &&
            box.Top <= headerBottom + 2).Select(box => box.Bottom).ToList();
        var headingHorizontals = border.Where(box => box.Width <= 2 && box.Height > 5 && box.Left >= columns[0] - 2 && box.Right <= columns[^1] + 2 &&
            box.Top <= headerBottom + 2).SelectMany(box => new[] { box.Bottom, box.Top }).ToList();
        // Appending headerBottom makes the first band start right under the headings. Sorting in
        // descending order reads the bands from the top of the page down.
        var separators = DistinctCoordinates(horizontals.Concat(headingHorizontals).Append(headerBottom)).OrderDescending().ToList();
        Accounting.Require(separators.Count >= 2, $"Shipping item row borders are missing on PDF page {page.Number}.");
        var items = new List<ShippingLine>();
        var orderNotes = "";
        var lineNotes = "";
        for (var index = 0; index < separators.Count - 1; index++)
        {
            // A word belongs to a band when its vertical centre lies strictly between two adjacent
            // borders and its left edge lies inside the table.
            var band = words.Where(word => CenterY(word) < separators[index] && CenterY(word) > separators[index + 1] &&
                word.BoundingBox.Left >= columns[0] && word.BoundingBox.Left < columns[^1]).ToList();
            if (band.Count == 0) continue;
            var note = Text(band);
            if (note.StartsWith("Order Notes:", StringComparison.Ordinal) || note.StartsWith("Line Notes:", StringComparison.Ordinal))
            {
                // The order-notes capture stops before "Line Notes:" or at the end, so a band
                // holding both labels splits into two parts.
                var parsedOrderNotes = Regex.Match(note, @"Order Notes:\s*(.*?)(?=\s*Line Notes:|$)", RegexOptions.Singleline).Groups[1].Value.Trim();
                var parsedLineNotes = Regex.Match(note, @"Line Notes:\s*(.*)$", RegexOptions.Singleline).Groups[1].Value.Trim();
                // Notes before any item on this page are collected and returned to Parse. Later
                // notes replace, rather than extend, the previous item's notes, and only when
                // non-empty.
                if (items.Count == 0)
                {
                    orderNotes = string.Join(" ", new[] { orderNotes, parsedOrderNotes }.Where(value => value != ""));
                    lineNotes = string.Join(" ", new[] { lineNotes, parsedLineNotes }.Where(value => value != ""));
                }
                else
                {
                    items[^1] = items[^1] with
                    {
                        OrderNotes = parsedOrderNotes == "" ? items[^1].OrderNotes : parsedOrderNotes,
                        LineNotes = parsedLineNotes == "" ? items[^1].LineNotes : parsedLineNotes
                    };
                }
                continue;
            }
            var line = Enumerable.Range(0, columns.Count - 1).Select(column =>
                Cell(band, columns[column], columns[column + 1])).ToList();
            // A row counts as an item only when the item number is all digits and the first six
            // cells other than the item number are non-empty. A single failing row rejects the
            // page.
            var identity = line[0] != "" && line[1] != "" && Regex.IsMatch(line[2], @"^\d+$") &&
                line[3] != "" && line[4] != "" && line[5] != "";
            Accounting.Require(identity, $"Shipping item identity could not be read on PDF page {page.Number} at row {index + 1}: {string.Join(" | ", line.Take(6))}. No rows were imported.");
            items.Add(new ShippingLine(line[0], line[1], line[2], line[3], line[4], line[5],
                Decimal(line[6], "quantity ordered", page.Number), Decimal(line[7], "quantity shipped", page.Number),
                Decimal(line[8].Replace("$", "").Replace(",", ""), "item freight", page.Number),
                line[9], line[10], line[11], line[12], line.Count == 14 ? line[13] : "", "", ""));
        }
        Accounting.Require(items.Count > 0, $"No shipment items were recognized on PDF page {page.Number}.");
        // A right table edge more than 1 unit past the page width means columns were clipped.
        var warnings = columns[^1] > page.Width + 1
            ? new List<string> { $"PDF page {page.Number}: right-side columns extend beyond the page edge. Use a landscape export to review clipped fields." }
            : [];
        // Words whose centre lies above the heading band feed the header and totals parsing in
        // Parse.
        return (items, words.Where(word => CenterY(word) > headerTop).ToList(), warnings, orderNotes, lineNotes);
    }

    /// <summary>
    /// Sorts the values and keeps each one that lies more than 1.5 above the last kept value. For
    /// 100, 101 and 102.6 it keeps 100 and 102.6, because 101 is compared with 100 and 102.6 is
    /// also compared with 100.
    /// </summary>
    private static List<double> DistinctCoordinates(IEnumerable<double> coordinates)
    {
        var result = new List<double>();
        foreach (var coordinate in coordinates.Order())
        {
            if (result.Count == 0 || coordinate - result[^1] > 1.5) result.Add(coordinate);
        }
        return result;
    }

    private static double CenterY(Word word) => (word.BoundingBox.Bottom + word.BoundingBox.Top) / 2;

    private static string LineText(IEnumerable<Word> words) =>
        string.Join(" ", words.OrderBy(word => word.BoundingBox.Left).Select(word => word.Text));

    /// <summary>
    /// Words are grouped into lines by rounding centre Y / 2.5, and lines run from top to bottom.
    /// Centres 700.2 and 701.0 give 280.08 and 280.4, which both round to 280 and share a line.
    /// </summary>
    private static string Text(IEnumerable<Word> words) =>
        string.Join(" ", words.GroupBy(word => Math.Round(CenterY(word) / 2.5))
            .OrderByDescending(group => group.Key).Select(LineText));

    /// <summary>
    /// A word falls in the column that holds its horizontal midpoint, with the left edge inclusive
    /// and the right edge exclusive. Whitespace after a hyphen is removed, so a wrapped "AB- 12"
    /// reads "AB-12".
    /// </summary>
    private static string Cell(List<Word> words, double left, double right)
    {
        var value = Text(words.Where(word => (word.BoundingBox.Left + word.BoundingBox.Right) / 2 >= left &&
            (word.BoundingBox.Left + word.BoundingBox.Right) / 2 < right));
        return Regex.Replace(value, @"(?<=-)\s+", "");
    }

    /// <summary>
    /// Every match must capture the same value, so a page repeating a field with two different
    /// values is rejected. The first capture is returned.
    /// </summary>
    private static string Required(string text, string pattern, string field, int page)
    {
        var matches = Regex.Matches(text, pattern);
        Accounting.Require(matches.Count > 0, $"Shipping {field} could not be read on PDF page {page}.");
        Accounting.Require(matches.Select(match => match.Groups[1].Value).Distinct().Count() == 1,
            $"Conflicting shipping {field} values on PDF page {page}.");
        return matches[0].Groups[1].Value;
    }

    private static int Integer(string text, string pattern, string field, int page) =>
        int.Parse(Required(text, pattern, field, page), CultureInfo.InvariantCulture);

    private static decimal? OptionalMoney(string text, string label)
    {
        // The value runs up to the next "Total " label or the end of the text. The label itself
        // must be present, even if its value is blank.
        var match = Regex.Match(text, Regex.Escape(label) + @":\s*(.*?)(?=\s*Total |$)");
        Accounting.Require(match.Success, "Shipping " + label + " is missing.");
        var value = match.Groups[1].Value.Trim();
        if (value == "") return null;
        // Accepts forms such as "$1,234.56" or "$-12.00", with exactly two decimal places.
        Accounting.Require(Regex.IsMatch(value, @"^\$-?[\d,]+\.\d{2}$"), "Shipping " + label + " is malformed.");
        return PdfService.Money(value);
    }

    /// <summary>
    /// Unlike OptionalMoney, a blank amount is an error here and throws ArgumentException.
    /// </summary>
    private static decimal RequiredMoney(string text, string label, int page) =>
        OptionalMoney(text, label) ?? throw new ArgumentException($"Shipping {label} could not be read on PDF page {page}.");

    private static decimal Decimal(string text, string field, int page)
    {
        // Allows a sign, a decimal point and thousands separators, but no currency symbol; "1,200"
        // parses as 1200, and an empty cell fails.
        Accounting.Require(decimal.TryParse(text, NumberStyles.AllowDecimalPoint | NumberStyles.AllowLeadingSign | NumberStyles.AllowThousands,
            CultureInfo.InvariantCulture, out var value), $"Shipping {field} could not be read on PDF page {page}.");
        return value;
    }
}
