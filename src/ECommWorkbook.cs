/*
 * Reads an .xlsx export of e-commerce order lines straight from its ZIP package, without a
 * spreadsheet library, and turns each data row into an ECommSourceLine plus a list of import
 * issues. Parse first loads shared strings, date-formatted style indexes and worksheet paths. It
 * then reads each sheet's first row as headers, maps them to canonical names, and parses later
 * rows through ParseLine and its field helpers. Each parsed line gets a SHA-256 fingerprint of its
 * field values, which also serves as its Id. Per-sheet previews collect header names, line and
 * order counts and sorted issues.
 */
using System.Globalization;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace RenvaLin;

public static class ECommWorkbook
{
    private static readonly XNamespace Main = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
    private static readonly XNamespace Relationships = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
    private static readonly XNamespace PackageRelationships = "http://schemas.openxmlformats.org/package/2006/relationships";

    /// <summary>
    /// A sheet missing either of these canonical headers still gets a preview and issues, but none
    /// of its data rows are parsed.
    /// </summary>
    private static readonly string[] RequiredHeaders = ["Order Number", "Order Date"];
    private static readonly string[] KnownHeaders =
    [
        "First Name", "Last Name", "ADI Inv. #", "Dealer Inv. #", "Order Date", "Order Number", "Fulfiller #",
        "IMS #", "Order Source", "Product Type", "Line Status", "Order Status", "Part #", "QTY", "MSRP",
        "Dealer Cost", "Seller Price", "Shipping", "Core Charge", "Taxes", "Core Tax", "Installation",
        "MFG Coupon", "Dealer Coupon", "Rewards", "Total Cost", "GMPS Fee (2.9%)", "Net Payout",
        "Processing Date", "7% eComm Cost", "5% Tech Cost", "BARs Inv. #", "BARs Inv. Date",
        "Rewards BARs Inv. #", "Rewards BARs Date", "PMR", "Description", "PSP", "Processing Status", "Payout Date"
    ];

    /// <summary>
    /// Keys are header text after NormalizeHeader (lowercase letters and digits only), so "Order
    /// No." becomes "orderno" and maps to "Order Number". They are checked before KnownHeaders.
    /// </summary>
    private static readonly Dictionary<string, string> HeaderAliases = new(StringComparer.Ordinal)
    {
        ["ordernumber"] = "Order Number", ["orderno"] = "Order Number", ["orderdate"] = "Order Date",
        ["adiinvoice"] = "ADI Inv. #", ["adiinv"] = "ADI Inv. #", ["dealerinvoice"] = "Dealer Inv. #",
        ["dealerinv"] = "Dealer Inv. #", ["fulfiller"] = "Fulfiller #", ["ordertype"] = "Order Source",
        ["linestatus"] = "Line Status", ["orderstatus"] = "Order Status", ["partnumber"] = "Part #",
        ["quantity"] = "QTY", ["qty"] = "QTY", ["gmpsfee29"] = "GMPS Fee (2.9%)", ["ecommcost7"] = "7% eComm Cost",
        ["techcost5"] = "5% Tech Cost", ["barsinv"] = "BARs Inv. #", ["barsinvdate"] = "BARs Inv. Date",
        ["rewardsbarsinv"] = "Rewards BARs Inv. #", ["rewardsbarsdate"] = "Rewards BARs Date", ["pmr"] = "PMR"
    };

    public static ECommParsedWorkbook Parse(byte[] bytes, string fileName)
    {
        // Accepts 1 byte up to 50 MiB (52,428,800 bytes); an empty array fails the same check.
        Accounting.Require(bytes.Length is > 0 and <= 50 * 1024 * 1024, "E-Comm Excel export must be at most 50 MB.");
        Accounting.Require(Path.GetExtension(fileName).Equals(".xlsx", StringComparison.OrdinalIgnoreCase), "E-Comm export must be an .xlsx workbook.");
        // Lowercase hex SHA-256 of the raw file bytes, returned with the result so the exact
        // upload can be recognised later.
        var hash = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
        try
        {
            using var stream = new MemoryStream(bytes, false);
            using var zip = new ZipArchive(stream, ZipArchiveMode.Read, false);
            var strings = ReadSharedStrings(zip);
            var dates = ReadDateStyles(zip);
            var sheets = ReadWorksheetPaths(zip);
            Accounting.Require(sheets.Count > 0, "The workbook has no worksheets.");
            var previews = new List<ECommImportSheetPreview>();
            var rows = new List<ECommSourceLine>();
            var issues = new List<ECommImportIssue>();
            foreach (var sheet in sheets)
            {
                // An InvalidDataException passes the outer catch unchanged, so this message
                // reaches the caller as written.
                var entry = zip.GetEntry(sheet.Path) ?? throw new InvalidDataException($"Worksheet {sheet.Name} is missing from the workbook.");
                using var sheetStream = entry.Open();
                var sheetRows = XDocument.Load(sheetStream).Descendants(Main + "row").ToList();
                if (sheetRows.Count == 0)
                {
                    // Issues use row 1 for sheet-level and header problems. Later steps depend on
                    // that number to tell them apart from data-row issues.
                    issues.Add(new(sheet.Name, 1, "Worksheet", "The worksheet is empty."));
                    previews.Add(new(sheet.Name, [], 0, 0, [issues[^1]]));
                    continue;
                }
                var headerValues = ReadRow(sheetRows[0], strings, dates);
                var headerMap = MapHeaders(sheet.Name, headerValues, issues);
                var missing = RequiredHeaders.Where(required => !headerMap.Values.Contains(required, StringComparer.Ordinal)).ToList();
                foreach (var required in missing) issues.Add(new(sheet.Name, 1, required, $"Required header '{required}' was not found."));
                var sheetIssues = new List<ECommImportIssue>();
                var sheetRowsImported = new List<ECommSourceLine>();
                if (missing.Count == 0)
                    foreach (var row in sheetRows.Skip(1))
                    {
                        // Uses the row's own "r" number when present. Otherwise it counts imported
                        // lines plus two, one for the header row and one for one-based numbering.
                        int rowNumber = row.Attribute("r") is { } reference ? (int)reference : sheetRowsImported.Count + 2;
                        var values = ReadRow(row, strings, dates);
                        // Skips rows whose cells are all blank, including rows with no cells at
                        // all, because All is true on an empty set.
                        if (values.Values.All(string.IsNullOrWhiteSpace)) continue;
                        var parsed = ParseLine(sheet.Name, rowNumber, values, headerMap);
                        sheetIssues.AddRange(parsed.Issues);
                        if (parsed.Line is not null) sheetRowsImported.Add(parsed.Line);
                    }
                // Header issues were already added to the shared list by MapHeaders and the
                // missing-header loop. Copying them here lets the sheet preview show them too.
                sheetIssues.AddRange(issues.Where(issue => issue.Worksheet == sheet.Name && issue.RowNumber == 1));
                var orderedSheetIssues = sheetIssues.OrderBy(issue => issue.RowNumber).ThenBy(issue => issue.Field).ToList();
                rows.AddRange(sheetRowsImported);
                // Only row issues go to the shared list, because the row-1 issues are already in
                // it and would otherwise appear twice.
                issues.AddRange(sheetIssues.Where(issue => issue.RowNumber > 1));
                // Header names are listed in column order. Order count is the number of distinct
                // order numbers, ignoring case, so lines "A1" and "a1" count as one order.
                previews.Add(new(sheet.Name,
                    headerMap.Keys.OrderBy(key => key).Select(key => headerMap.TryGetValue(key, out var map) ? map : headerValues.GetValueOrDefault(key)?.Trim() ?? "").ToList(),
                    sheetRowsImported.Count,
                    sheetRowsImported.Select(line => line.OrderNumber).Distinct(StringComparer.OrdinalIgnoreCase).Count(),
                    orderedSheetIssues));
            }
            return new(fileName, hash, previews, rows, issues);
        }
        catch (InvalidDataException) { throw; }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or FormatException or OverflowException or System.Xml.XmlException)
        {
            // Low-level ZIP, XML and number errors are wrapped in one user-facing message, keeping
            // the cause as the inner exception.
            throw new InvalidDataException("The Excel workbook could not be read. Re-download it as .xlsx and try again.", ex);
        }
    }

    /// <summary>
    /// Serialises the listed fields with Store.Json and hashes the JSON. SheetName and RowNumber
    /// are left out, so identical content on two rows or sheets yields the same fingerprint. With
    /// includeStatuses false, both statuses are blanked, so lines that differ only in Line Status
    /// or Order Status hash the same.
    /// </summary>
    public static string Fingerprint(ECommSourceLine line, bool includeStatuses = true)
    {
        var fields = new
        {
            line.FirstName, line.LastName, line.AdiInvoiceNumber, line.DealerInvoiceNumber, line.OrderDate,
            line.OrderNumber, line.FulfillerNumber, line.ImsNumber, line.OrderSource, line.ProductType,
            LineStatus = includeStatuses ? line.LineStatus : "", OrderStatus = includeStatuses ? line.OrderStatus : "", line.PartNumber, line.Quantity,
            line.Msrp, line.DealerCost, line.SellerPrice, line.Shipping, line.CoreCharge, line.Taxes,
            line.CoreTax, line.Installation, line.MfgCoupon, line.DealerCoupon, line.Rewards, line.TotalCost,
            line.GmpsFee, line.NetPayout, line.ProcessingDate, line.ECommCost7Percent, line.TechCost5Percent,
            line.BarsInvoiceNumber, line.BarsInvoiceDate, line.RewardsBarsInvoiceNumber, line.RewardsBarsDate,
            line.Pmr, line.DescriptionKind, line.Psp, line.ProcessingStatus, line.PayoutDate
        };
        return Hash(JsonSerializer.Serialize(fields, Store.Json));
    }

    /// <summary>
    /// SHA-256 over the UTF-8 bytes, returned as 64 lowercase hex characters.
    /// </summary>
    public static string Hash(string value) => Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(value))).ToLowerInvariant();

    /// <summary>
    /// Returns a null line when the order number or order date is unusable. Field-level problems
    /// still produce a line, with the bad fields set to null or "" and an issue added for each.
    /// </summary>
    private static (ECommSourceLine? Line, List<ECommImportIssue> Issues) ParseLine(string sheet, int rowNumber, Dictionary<int, string> values, Dictionary<int, string> headerMap)
    {
        var row = new Dictionary<string, string>(StringComparer.Ordinal);
        // Builds a row keyed by canonical header; a mapped column with no cell in this row becomes
        // "", which Text and the parsers treat as blank.
        foreach (var pair in headerMap) row[pair.Value] = values.GetValueOrDefault(pair.Key)?.Trim() ?? "";
        var issues = new List<ECommImportIssue>();
        // Both required fields are evaluated before the early return, so a row lacking both
        // reports two issues rather than one.
        var order = Required(row, "Order Number", sheet, rowNumber, issues);
        var date = ParseDate(row, "Order Date", sheet, rowNumber, issues);
        if (order == "" || date == "") return (null, issues);
        var part = Text(row, "Part #");
        // A blank part number is only a warning; the line is still imported.
        if (part == "") issues.Add(new(sheet, rowNumber, "Part #", "Part number is blank; this row will remain searchable but cannot be matched to a repeated part line."));
        var line = new ECommSourceLine
        {
            SheetName = sheet, RowNumber = rowNumber, FirstName = Text(row, "First Name"), LastName = Text(row, "Last Name"),
            AdiInvoiceNumber = Reference(row, "ADI Inv. #", sheet, rowNumber, issues), DealerInvoiceNumber = Reference(row, "Dealer Inv. #", sheet, rowNumber, issues),
            OrderDate = date, OrderNumber = order, FulfillerNumber = Text(row, "Fulfiller #"), ImsNumber = Text(row, "IMS #"), OrderSource = Text(row, "Order Source"), ProductType = Text(row, "Product Type"),
            LineStatus = Text(row, "Line Status"), OrderStatus = Text(row, "Order Status"), PartNumber = part,
            Quantity = Decimal(row, "QTY", sheet, rowNumber, issues), Msrp = Decimal(row, "MSRP", sheet, rowNumber, issues),
            DealerCost = Decimal(row, "Dealer Cost", sheet, rowNumber, issues), SellerPrice = Decimal(row, "Seller Price", sheet, rowNumber, issues),
            Shipping = Decimal(row, "Shipping", sheet, rowNumber, issues), CoreCharge = Decimal(row, "Core Charge", sheet, rowNumber, issues),
            Taxes = Decimal(row, "Taxes", sheet, rowNumber, issues), CoreTax = Decimal(row, "Core Tax", sheet, rowNumber, issues),
            Installation = Decimal(row, "Installation", sheet, rowNumber, issues), MfgCoupon = Decimal(row, "MFG Coupon", sheet, rowNumber, issues),
            DealerCoupon = Decimal(row, "Dealer Coupon", sheet, rowNumber, issues), Rewards = Decimal(row, "Rewards", sheet, rowNumber, issues),
            TotalCost = Decimal(row, "Total Cost", sheet, rowNumber, issues), GmpsFee = Decimal(row, "GMPS Fee (2.9%)", sheet, rowNumber, issues),
            NetPayout = Decimal(row, "Net Payout", sheet, rowNumber, issues), ProcessingDate = ParseOptionalDate(row, "Processing Date", sheet, rowNumber, issues),
            ECommCost7Percent = Decimal(row, "7% eComm Cost", sheet, rowNumber, issues), TechCost5Percent = Decimal(row, "5% Tech Cost", sheet, rowNumber, issues),
            BarsInvoiceNumber = Text(row, "BARs Inv. #"), BarsInvoiceDate = ParseOptionalDate(row, "BARs Inv. Date", sheet, rowNumber, issues),
            RewardsBarsInvoiceNumber = Text(row, "Rewards BARs Inv. #"), RewardsBarsDate = ParseOptionalDate(row, "Rewards BARs Date", sheet, rowNumber, issues),
            Pmr = Text(row, "PMR"), DescriptionKind = PaymentDescription(Text(row, "Description")), Psp = Text(row, "PSP"), ProcessingStatus = Text(row, "Processing Status"),
            PayoutDate = ParseOptionalDate(row, "Payout Date", sheet, rowNumber, issues)
        };
        line.SourceFingerprint = Fingerprint(line);
        // Id equals the fingerprint, so two rows with the same field values get the same Id.
        line.Id = line.SourceFingerprint;
        return (line, issues);
    }

    /// <summary>
    /// Returns column index to canonical header for recognised columns. Unrecognised headers are
    /// reported and ignored. For a duplicate, the first column wins and the later one is reported
    /// with one-based numbers: indexes 2 and 5 show as columns 3 and 6.
    /// </summary>
    private static Dictionary<int, string> MapHeaders(string sheet, Dictionary<int, string> values, List<ECommImportIssue> issues)
    {
        var mapped = new Dictionary<int, string>();
        var reverse = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var pair in values.OrderBy(pair => pair.Key))
        {
            var raw = pair.Value.Trim();
            if (raw == "") continue;
            var normalized = NormalizeHeader(raw);
            // An alias takes priority; otherwise a known header whose normalised form matches, so
            // "Quantity" and "QTY" both map to "QTY".
            var canonical = HeaderAliases.GetValueOrDefault(normalized) ?? KnownHeaders.FirstOrDefault(header => NormalizeHeader(header) == normalized);
            if (canonical is null) { issues.Add(new(sheet, 1, raw, "Unrecognized header; this column will be ignored.")); continue; }
            if (reverse.TryGetValue(canonical, out var first)) issues.Add(new(sheet, 1, canonical, $"Header is duplicated in columns {first + 1} and {pair.Key + 1}."));
            else { reverse[canonical] = pair.Key; mapped[pair.Key] = canonical; }
        }
        foreach (var canonical in KnownHeaders.Where(canonical => !reverse.ContainsKey(canonical) && RequiredHeaders.Contains(canonical))) reverse.TryAdd(canonical, -1);
        return mapped;
    }

    /// <summary>
    /// Returns sheets in workbook.xml order, resolving each sheet's relationship id through
    /// workbook.xml.rels to a path inside the ZIP.
    /// </summary>
    private static List<(string Name, string Path)> ReadWorksheetPaths(ZipArchive zip)
    {
        var workbook = ReadXml(zip, "xl/workbook.xml");
        var rels = ReadXml(zip, "xl/_rels/workbook.xml.rels").Descendants(PackageRelationships + "Relationship").ToDictionary(item => ((string?)item.Attribute("Id"))!, item => ((string?)item.Attribute("Target"))!);
        return workbook.Descendants(Main + "sheet").Select(sheet =>
        {
            var name = (string?)sheet.Attribute("name") ?? "Sheet";
            var id = (string?)sheet.Attribute(Relationships + "id") ?? "";
            Accounting.Require(rels.TryGetValue(id, out var target), $"Worksheet relationship {id} is missing.");
            // Examples: "worksheets/sheet1.xml" becomes "xl/worksheets/sheet1.xml",
            // "/xl/worksheets/sheet1.xml" becomes "xl/worksheets/sheet1.xml", and "sheets/a.xml"
            // becomes "xl/sheets/a.xml".
            var path = target!.StartsWith("worksheets/", StringComparison.Ordinal) ? "xl/" + target : target.StartsWith("/", StringComparison.Ordinal) ? target.TrimStart('/') : "xl/" + target.TrimStart('/');
            return (name, path);
        }).ToList();
    }

    /// <summary>
    /// Shared strings are addressed by position, so the key is the zero-based index as an invariant
    /// string. Rich-text runs are joined by concatenating every text element in the item.
    /// </summary>
    private static Dictionary<string, string> ReadSharedStrings(ZipArchive zip)
    {
        var entry = zip.GetEntry("xl/sharedStrings.xml");
        if (entry is null) return new();
        using var stream = entry.Open();
        return XDocument.Load(stream).Descendants(Main + "si").Select((item, index) => (index.ToString(CultureInfo.InvariantCulture), string.Concat(item.Descendants(Main + "t").Select(text => text.Value)))).ToDictionary(pair => pair.Item1, pair => pair.Item2);
    }

    /// <summary>
    /// Returns indexes into cellXfs whose number format is a date or time format. A cell's "s"
    /// attribute holds this index, not the format id. If the third xf uses a date format, style 2
    /// is returned.
    /// </summary>
    private static HashSet<int> ReadDateStyles(ZipArchive zip)
    {
        var entry = zip.GetEntry("xl/styles.xml");
        if (entry is null) return [];
        using var stream = entry.Open();
        var document = XDocument.Load(stream);
        // Removes quoted literals and bracketed sections such as a locale prefix, but keeps
        // elapsed-time brackets like [h]. It then looks for y, m, d, h or s not escaped by a
        // backslash. So "[$-409]m/d/yyyy" counts as a date and "0.00" does not.
        var custom = document.Descendants(Main + "numFmt").Where(format => Regex.IsMatch(Regex.Replace(((string?)format.Attribute("formatCode") ?? "").ToLowerInvariant(), @"""[^""]*""|\[(?![hms]+\])[^\]]*\]", ""), @"(^|[^\\])([ymdhs])")).Select(format => int.TryParse((string?)format.Attribute("numFmtId"), out var id) ? id : -1).Where(id => id >= 0).ToHashSet();
        // Built-in format ids in these ranges and in the list below are treated as dates, since
        // workbooks do not declare them in numFmts.
        custom.UnionWith(Enumerable.Range(14, 9));
        custom.UnionWith(Enumerable.Range(27, 10));
        custom.UnionWith([45, 46, 47, 50, 51, 52, 53, 54, 55, 56, 57, 58]);
        var styles = new HashSet<int>();
        int xf = 0;
        foreach (var item in document.Descendants(Main + "cellXfs").Elements(Main + "xf"))
        {
            if (int.TryParse((string?)item.Attribute("numFmtId"), out var id) && custom.Contains(id)) styles.Add(xf);
            xf++;
        }
        return styles;
    }

    /// <summary>
    /// Returns a sparse map of zero-based column index to text; cells absent from the XML have no
    /// entry.
    /// </summary>
    private static Dictionary<int, string> ReadRow(XElement row, Dictionary<string, string> sharedStrings, HashSet<int> dateStyles)
    {
        var result = new Dictionary<int, string>();
        int next = 0;
        foreach (var cell in row.Elements(Main + "c"))
        {
            var reference = (string?)cell.Attribute("r");
            // With no reference, a cell takes the column after the previous cell, so gaps are only
            // known from explicit references.
            var index = reference is null ? next : ColumnIndex(reference);
            next = index + 1;
            var type = (string?)cell.Attribute("t");
            // Inline strings are read from their text elements. Every other cell type uses the raw
            // "v" value, so formula string results and error codes pass through as stored.
            var raw = type == "inlineStr" ? string.Concat(cell.Descendants(Main + "t").Select(text => text.Value)) : cell.Element(Main + "v")?.Value ?? "";
            if (type == "s" && int.TryParse(raw, CultureInfo.InvariantCulture, out var stringIndex)) raw = sharedStrings.GetValueOrDefault(stringIndex.ToString(CultureInfo.InvariantCulture)) ?? "";
            else if (type == "b") raw = raw == "1" ? "TRUE" : "FALSE";
            else if (type is null && int.TryParse((string?)cell.Attribute("s"), out var style) && dateStyles.Contains(style) && double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out var serial)) raw = DateOnly.FromDateTime(DateTime.FromOADate(serial)).ToString("yyyy-MM-dd");
            result[index] = raw;
        }
        return result;
    }

    private static XDocument ReadXml(ZipArchive zip, string path)
    {
        using var stream = (zip.GetEntry(path) ?? throw new InvalidDataException($"Workbook part '{path}' is missing.")).Open();
        return XDocument.Load(stream);
    }
    /// <summary>
    /// Converts the letters as base 26 with A=1, then shifts to zero-based: "AB12" gives 1*26+2=28,
    /// returning 27. Digits after the letters are ignored.
    /// </summary>
    private static int ColumnIndex(string reference)
    {
        var letters = new string(reference.TakeWhile(char.IsLetter).ToArray());
        int value = 0;
        foreach (var character in letters.ToUpperInvariant()) value = value * 26 + (character - 'A' + 1);
        return value - 1;
    }
    /// <summary>
    /// Trims, then keeps only letters and digits in lowercase: "GMPS Fee (2.9%)" becomes
    /// "gmpsfee29".
    /// </summary>
    private static string NormalizeHeader(string value) => new(value.Trim().Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant).ToArray());
    private static string Text(Dictionary<string, string> row, string header) => row.GetValueOrDefault(header)?.Trim() ?? "";
    /// <summary>
    /// Returns the trimmed value and adds an issue when it is blank; callers decide whether blank
    /// rejects the row.
    /// </summary>
    private static string Required(Dictionary<string, string> row, string header, string sheet, int rowNumber, List<ECommImportIssue> issues)
    {
        var value = Text(row, header);
        if (value == "") issues.Add(new(sheet, rowNumber, header, "Required value is blank."));
        return value;
    }
    /// <summary>
    /// Values over 80 characters are flagged but returned unchanged, so the stored line keeps the
    /// source text.
    /// </summary>
    private static string Reference(Dictionary<string, string> row, string header, string sheet, int rowNumber, List<ECommImportIssue> issues)
    {
        var value = Text(row, header);
        if (value.Length > 80) issues.Add(new(sheet, rowNumber, header, $"Imported value is not an expected invoice reference: '{Shorten(value)}'. The source value is preserved but flagged."));
        return value;
    }
    /// <summary>
    /// Keeps the text before the first hyphen, trimmed: "Refund - partial" gives "Refund". Without
    /// a hyphen the whole trimmed value is kept.
    /// </summary>
    private static string PaymentDescription(string value) => value.IndexOf('-') is var index and >= 0 ? value[..index].Trim() : value.Trim();
    /// <summary>
    /// Blank gives null with no issue. "$1,234.50" parses to 1234.50, and "(12.00)" loses its
    /// parentheses and returns -12.00. Exponent forms such as "1E3" fail because only a sign and a
    /// decimal point are allowed.
    /// </summary>
    private static decimal? Decimal(Dictionary<string, string> row, string header, string sheet, int rowNumber, List<ECommImportIssue> issues)
    {
        var raw = Text(row, header); if (raw == "") return null;
        var cleaned = raw.Replace("$", "").Replace(",", "").Trim();
        var negative = cleaned.StartsWith('(') && cleaned.EndsWith(')');
        if (negative) cleaned = cleaned[1..^1];
        if (!decimal.TryParse(cleaned, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var result))
        { issues.Add(new(sheet, rowNumber, header, $"'{Shorten(raw)}' is not a valid decimal value.")); return null; }
        // A value like 1.23456 rounds to 1.2346, which differs, so a warning is added. The
        // unrounded value is still returned.
        if (decimal.Round(result, 4) != result) issues.Add(new(sheet, rowNumber, header, "The value has more than four decimal places and may lose precision."));
        return negative ? -result : result;
    }
    /// <summary>
    /// Returns "" on failure so ParseLine can reject the row; the issue text tells a blank date
    /// apart from an unreadable one.
    /// </summary>
    private static string ParseDate(Dictionary<string, string> row, string header, string sheet, int rowNumber, List<ECommImportIssue> issues)
    {
        var raw = Text(row, header);
        var parsed = ParseDateValue(raw);
        if (parsed is null) { issues.Add(new(sheet, rowNumber, header, raw == "" ? "Required date is blank." : $"'{Shorten(raw)}' is not a recognized date.")); return ""; }
        return parsed.Value.ToString("yyyy-MM-dd");
    }
    /// <summary>
    /// Unlike ParseDate, blank is accepted silently and only unreadable text is reported; either
    /// way "" is stored.
    /// </summary>
    private static string ParseOptionalDate(Dictionary<string, string> row, string header, string sheet, int rowNumber, List<ECommImportIssue> issues)
    {
        var raw = Text(row, header); if (raw == "") return "";
        var parsed = ParseDateValue(raw);
        if (parsed is null) { issues.Add(new(sheet, rowNumber, header, $"'{Shorten(raw)}' is not a recognized date.")); return ""; }
        return parsed.Value.ToString("yyyy-MM-dd");
    }
    /// <summary>
    /// Tries the text formats first, with two-digit years resolved by the invariant calendar. A
    /// plain number strictly between 1 and 100000 is then read as a spreadsheet serial, covering
    /// date cells that ReadRow did not convert.
    /// </summary>
    private static DateOnly? ParseDateValue(string value)
    {
        string[] formats = ["yyyy-MM-dd", "M/d/yyyy", "M/d/yy", "yyyy/MM/dd"];
        if (DateOnly.TryParseExact(value, formats, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out var date)) return date;
        if (double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var serial) && serial > 1 && serial < 100000)
            return DateOnly.FromDateTime(DateTime.FromOADate(serial));
        return null;
    }
    /// <summary>
    /// Cuts long text to 77 characters plus "...", so shown values never exceed 80 characters,
    /// matching the Reference limit.
    /// </summary>
    private static string Shorten(string value) => value.Length <= 80 ? value : value[..77] + "...";
}
