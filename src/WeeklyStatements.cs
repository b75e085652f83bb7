/*
 * Snaps dates to Thursday GM week endings and parses weekly statement text into invoice rows.
 * Parse rejects, through Accounting.Require, text that lacks the header, statement date, dealer
 * code or any recognizable row. Other problems, such as unmatched dated lines, duplicate numbers
 * or a subtotal mismatch, are collected as issues and returned with the rows.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace RenvaLin;

public static class WeeklyStatements
{
    public static DateOnly WeekEnding(DateOnly date)
    {
        // Gives the number of days forward to the next Thursday, or zero when the date is already
        // a Thursday. For a Saturday, (4 - 6 + 7) % 7 = 5.
        var delta = (DayOfWeek.Thursday - date.DayOfWeek + 7) % 7;
        return date.AddDays(delta);
    }

    public static DateOnly ReadWeekEnding(string value)
    {
        Accounting.Require(DateOnly.TryParseExact(value, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed) && parsed.DayOfWeek == DayOfWeek.Thursday, "Choose a GM week ending on Thursday (YYYY-MM-DD).");
        return parsed;
    }

    public static ParsedWeeklyStatement Parse(string text)
    {
        var statementDateText = Regex.Match(text, @"STATEMENT\s+DATE:\s*(\d{2}/\d{2}/\d{4})", RegexOptions.IgnoreCase).Groups[1].Value;
        var code = Regex.Match(text, @"DLR\s+CODE:\s*(\d+)", RegexOptions.IgnoreCase).Groups[1].Value;
        Accounting.Require(text.Contains("WEEKLY STATEMENT", StringComparison.OrdinalIgnoreCase) && DateOnly.TryParseExact(statementDateText, "MM/dd/yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out _) && code != "", "The statement must contain a recognized GM weekly statement, date, and dealer code.");
        var statementDate = DateOnly.ParseExact(statementDateText, "MM/dd/yyyy", CultureInfo.InvariantCulture);
        var rows = new List<WeeklyStatementInvoice>();
        var issues = new List<string>();
        foreach (var raw in text.Split('\n'))
        {
            var line = raw.Trim();
            // A row is an MM/dd date, then a two-letter code, then an optional @, # or * marker.
            // Next comes an eight-character number that the lookahead requires to contain a digit,
            // then a two-decimal amount with an optional leading or trailing minus.
            Match match = Regex.Match(line, @"^(\d{2}/\d{2})\s+([A-Z]{2})\s+[@#*]?((?=[A-Z0-9]{0,7}\d)[A-Z0-9]{8})\s+(-?[\d,]+\.\d{2}-?)(?=\s|$)");
            if (!match.Success)
            {
                if (Regex.IsMatch(line, @"^\d{2}/\d{2}\s+")) issues.Add("A dated statement row could not be recognized. Review the original statement.");
                continue;
            }
            // Rows carry no year, so the statement's year is used. A date later than the statement
            // is moved to the previous year, so 12/29 on a 01/03/2025 statement becomes
            // 2024-12-29.
            var dated = DateOnly.TryParseExact(match.Groups[1].Value + "/" + statementDate.Year.ToString(CultureInfo.InvariantCulture), "MM/dd/yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out var invoiceDate);
            if (dated && invoiceDate > statementDate) invoiceDate = invoiceDate.AddYears(-1);
            if (!dated) issues.Add("A statement invoice date could not be recognized.");
            rows.Add(new WeeklyStatementInvoice(match.Groups[3].Value, dated ? invoiceDate.ToString("yyyy-MM-dd") : "", PdfService.Money(match.Groups[4].Value)));
        }
        Accounting.Require(rows.Count > 0, "No statement invoice rows were recognized.");
        if (rows.Select(r => r.Number).Distinct().Count() != rows.Count) issues.Add("Duplicate invoice numbers in weekly statement.");
        var subtotal = Regex.Match(text, @"SUB-TOTAL\s+(-?[\d,]+\.\d{2}-?)", RegexOptions.IgnoreCase).Groups[1].Value;
        // The check compares against the sum of parsed nets, so a skipped or misread row surfaces
        // here as an issue instead of failing the parse.
        if (subtotal == "" || PdfService.Money(subtotal) != rows.Sum(row => row.Net)) issues.Add("Statement subtotal could not be reconciled to parsed invoice rows.");
        return new ParsedWeeklyStatement(statementDate.ToString("yyyy-MM-dd"), code, rows, [.. issues.Distinct()]);
    }
}

public sealed record WeeklyStatementInvoice(string Number, string Date, decimal Net);
public sealed record ParsedWeeklyStatement(string Date, string Customer, List<WeeklyStatementInvoice> Invoices, List<string> Issues);
public sealed record UpdateMonthlyStatementReviewRequest(bool Reviewed);
