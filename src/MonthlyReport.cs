/*
 * Summarizes a month of invoice GL coding from the app state and renders the summary as a one-page
 * Letter PDF. Build turns every invoice of every batch into an entry, assigns each entry a month,
 * and totals counts and sums for the chosen month, the year to date and the same month a year
 * earlier. Each entry's coding is the frozen snapshot or a live capture, overridden by the latest
 * review correction. Pdf takes Build's result plus workspace settings and draws fixed-position
 * sections through local helpers that share one XGraphics. Pdf re-parses report.Month in the
 * "yyyy-MM" form that Build validated, so reports come from Build.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Globalization;
using System.Linq;
using System.Threading;
using PdfSharp.Drawing;
using PdfSharp.Pdf;

namespace RenvaLin;

public static class MonthlyReport
{
    /// <summary>
    /// Fixed en-US culture for month names, counts, percentages and currency, so the PDF looks the
    /// same whatever the machine's locale.
    /// </summary>
    private static readonly CultureInfo Culture = CultureInfo.GetCultureInfo("en-US");

    /// <summary>
    /// Returns 0 instead of dividing by zero, so empty groups show 0.0%; for example, 1 of 4 gives
    /// 25.
    /// </summary>
    public static decimal Percent(decimal numerator, decimal denominator) => denominator == 0m ? 0m : numerator / denominator * 100m;

    public static MonthlyReportData Build(AppState state, string month, DateTimeOffset generatedAt)
    {
        // The month must be exactly seven characters and must parse once "-01" is appended:
        // "2024-03" passes, while "2024-3" fails the length check even though it could parse.
        Accounting.Require(month is { Length: 7 } && DateOnly.TryParseExact(month + "-01", "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out _), "Choose a valid monthly report month (YYYY-MM).");
        var selected = DateOnly.ParseExact(month + "-01", "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None);
        // Keys reviews by batch and invoice number; ToDictionary throws on a duplicate key pair.
        var reviews = state.GlReviews.ToDictionary(review => (review.BatchId, review.InvoiceNumber));
        var entries = state.Batches.SelectMany(batch => batch.Invoices.Select(invoice =>
        {
            // Uses the invoice's frozen snapshot when there is one, otherwise captures the current
            // coding as of generatedAt.
            var coding = invoice.GlCodingSnapshot ?? GlCoding.Capture(invoice, state.Accounts, generatedAt, "draft");
            invoice.CapturedAiCodingReview(state.Accounts)?.ApplyTo(ref coding);
            var review = reviews.GetValueOrDefault((batch.Id, invoice.Number));
            var correction = review?.AccountCorrections.LastOrDefault();
            // Only the last recorded correction counts; it replaces the allocations and clears
            // IsRalvevan, so a corrected entry is never counted as a manual transfer.
            if (correction is not null) coding = coding with { Allocations = correction.Allocations, IsRalvevan = false };
            var month = DateOnly.TryParseExact(coding.Date, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed)
                ? parsed.ToString("yyyy-MM", CultureInfo.InvariantCulture)
                : batch.Created.ToString("yyyy-MM", CultureInfo.InvariantCulture);
            // SourceIssue is true when either the invoice or its batch has any issues.
            return new Entry(invoice, coding, review, month, !DateOnly.TryParseExact(coding.Date, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out _), invoice.Issues.Count > 0 || batch.Issues.Count > 0);
        })).ToList();
        var scoped = entries.Where(entry => entry.Month == month).ToList();
        Accounting.Require(scoped.Count > 0, "There are no invoice entries in the selected month to summarize.");
        // Allocations are grouped by code, or by label when the code is empty, and comparison is
        // ordinal. Net is the signed sum and Activity is the absolute sum, so rows of 100 and -40
        // under one code give Net 60 and Activity 140. The largest activity comes first.
        var accounts = scoped.SelectMany(entry => entry.Coding.Allocations).ToList().GroupBy(row => row.Code.Length > 0 ? row.Code : row.Label, StringComparer.Ordinal)
            .Select(group => new ReportAccount(group.Key, group.Sum(row => row.Amount), group.Sum(row => Math.Abs(row.Amount)))).OrderByDescending(account => account.Activity).ThenBy(account => account.Caption, StringComparer.Ordinal).ToList();
        // Ordinal comparison works because months are zero-padded "yyyy-MM"; for 2024-03 this
        // keeps 2024-01 through 2024-03 and excludes later months and other years.
        var yearEntries = entries.Where(entry => entry.Month.StartsWith($"{selected.Year:D4}-", StringComparison.Ordinal) && string.CompareOrdinal(entry.Month, month) <= 0).ToList();
        // The year-to-date list is only built when an earlier month of the year has entries;
        // otherwise it is empty and the PDF omits that section. Months with no entries get no row
        // at all.
        var activeMonths = yearEntries.Any(entry => string.CompareOrdinal(entry.Month, month) < 0)
            ? yearEntries.GroupBy(entry => entry.Month).OrderBy(group => group.Key).Select(group => new ReportMonth(group.Key, group.Count(), group.Sum(entry => entry.Coding.Net))).ToList()
            : [];
        // Same month of the previous year, for example 2024-03 gives 2023-03.
        var priorMonth = $"{selected.Year - 1:D4}-{selected.Month:D2}";
        var priorEntries = entries.Where(entry => entry.Month == priorMonth).ToList();
        var netForComparison = scoped.Sum(entry => entry.Coding.Net);
        var priorNet = priorEntries.Sum(entry => entry.Coding.Net);
        // Comparison is null when the prior month has no entries, and its percent is null when the
        // prior net is zero. The change is measured against the prior net's magnitude: current 150
        // against prior -100 gives (150 + 100) / 100 * 100 = 250.
        var yearOverYear = priorEntries.Count == 0 ? null : new ReportYearComparison(selected.Year - 1, priorNet, priorNet == 0m ? null : (netForComparison - priorNet) / Math.Abs(priorNet) * 100m);
        // Pending activity sums the absolute net of entries not marked reviewed. A coding gap is a
        // non-RALVEVAN, not-yet-posted entry with no allocations or allocations not summing to its
        // net. Repeats add n - 1 per case-insensitive invoice number seen n times, so "a1", "A1",
        // "A1" adds 2. Open errors run from largest absolute net down.
        return new MonthlyReportData(month, generatedAt, scoped.Count,
            scoped.Sum(entry => entry.Coding.Net), scoped.Count(entry => entry.Coding.Net > 0m), scoped.Where(entry => entry.Coding.Net > 0m).Sum(entry => entry.Coding.Net),
            scoped.Count(entry => entry.Coding.Net < 0m), scoped.Where(entry => entry.Coding.Net < 0m).Sum(entry => entry.Coding.Net),
            scoped.Count(entry => entry.Review?.Reviewed == true), scoped.Where(entry => entry.Review?.Reviewed != true).Sum(entry => Math.Abs(entry.Coding.Net)),
            scoped.Count(entry => !string.IsNullOrEmpty(entry.Review?.SubmittedDate)), scoped.Count(entry => entry.Review?.CodingError is not null), scoped.Count(entry => entry.Review?.CodingError?.CorrectionVerified == true),
            scoped.Count(entry => entry.SourceIssue), scoped.Count(entry => !entry.Coding.IsRalvevan && !entry.Invoice.AlreadyPostedToAccounting && (entry.Coding.Allocations.Count == 0 || entry.Coding.Allocations.Sum(row => row.Amount) != entry.Coding.Net)),
            scoped.Count(entry => entry.Invoice.GlCodingSnapshot is null), scoped.Count(entry => entry.Invoice.AlreadyPostedToAccounting), scoped.Count(entry => entry.Coding.Source == "legacy-current"),
            scoped.Count(entry => entry.Undated), scoped.GroupBy(entry => entry.Coding.Number, StringComparer.OrdinalIgnoreCase).Where(group => group.Count() > 1).Sum(group => group.Count() - 1),
            scoped.Count(entry => entry.Coding.Allocations.Any(row => row.Code.Length == 0)), scoped.Count(entry => entry.Coding.IsRalvevan), scoped.Where(entry => entry.Coding.IsRalvevan).Sum(entry => entry.Coding.Net),
            accounts, scoped.Where(entry => entry.Review?.CodingError is { CorrectionVerified: false }).OrderByDescending(entry => Math.Abs(entry.Coding.Net)).ThenBy(entry => entry.Coding.Number, StringComparer.Ordinal).Select(entry => new ReportError(entry.Coding.Number, entry.Review!.CodingError!.Subject)).ToList(), activeMonths, yearOverYear) { AccountingCorrectionCount = scoped.Count(entry => entry.Review?.AccountCorrections.Count > 0) };
    }

    /// <summary>
    /// Cancellation is checked once at the start and again before every string is drawn, so a
    /// cancelled token stops the layout partway through.
    /// </summary>
    public static byte[] Pdf(MonthlyReportData report, WorkspaceSettings settings, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        using var document = new PdfDocument { Info = { Title = "GM invoice monthly summary - " + report.Month } };
        var page = document.AddPage();
        page.Size = PdfSharp.PageSize.Letter;
        using var graphics = XGraphics.FromPdfPage(page);
        var pen = new XPen(XColors.Black, 0.8);
        var boldPen = new XPen(XColors.Black, 1.5);
        Text("GM INVOICE / MONTHLY SUMMARY", 32, 48, 548, 19, true);
        // Re-parses the month for the "MMMM yyyy" heading, relying on the format checked in Build.
        var selected = DateOnly.ParseExact(report.Month + "-01", "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None);
        Text(selected.ToString("MMMM yyyy", Culture), 32, 71, 360, 14, true);
        Text($"Generated {report.GeneratedAt.LocalDateTime:MM/dd/yyyy}", 424, 70, 156, 9);
        // Empty parts are dropped before joining, so with no store number only the dealership name
        // appears, with no separator.
        Text(string.Join(" | ", new[] { settings.StoreNumber == "" ? "" : "Store " + settings.StoreNumber, settings.DealershipName }.Where(value => value != "")), 32, 88, 548, 9);
        var stats = new (string Label, string Value)[] { ("REGISTER NET", Money(report.Net)), ("INVOICE ENTRIES", report.Count.ToString(Culture)), ("CLR VERIFIED", Pct(report.VerifiedPercent)), ("OPEN CODING ERRORS", report.OpenErrorCount.ToString(Culture)) };
        // Four boxes sit 140 points apart and are 128 wide; the first goes through Amount so a
        // long net shrinks its font instead of being cut off.
        for (var i = 0; i < stats.Length; i++) { var x = 32 + i * 140; graphics.DrawRectangle(pen, x, 102, 128, 61); Text(stats[i].Label, x + 8, 119, 112, 8, true); if (i == 0) Amount(report.Net, x + 8, 144, 112, 17, true); else Text(stats[i].Value, x + 8, 144, 112, 22, true); }
        Section("PURCHASES & CREDITS", 32, 187, 264);
        // Credits are summed from negative nets, so their magnitude is added: purchases 300 and
        // credits -100 give gross 400 and bars of 75% and 25%.
        var gross = report.Purchases + Math.Abs(report.Credits);
        Text($"Purchases / {report.PurchaseCount} entries", 32, 211, 144, 9); Amount(report.Purchases, 177, 211, 119, 10, true); Bar(32, 220, 184, gross == 0 ? 0 : report.Purchases / gross, true); Text(Pct(Percent(report.Purchases, gross)), 229, 228, 67, 9);
        Text($"Credits / {report.CreditCount} entries", 32, 245, 144, 9); Amount(report.Credits, 177, 245, 119, 10, true); Bar(32, 254, 184, gross == 0 ? 0 : Math.Abs(report.Credits) / gross, false); Text(Pct(Percent(Math.Abs(report.Credits), gross)), 229, 262, 67, 9);
        Section("MANUAL GL CHECKOFF", 316, 187, 264);
        Text($"{report.VerifiedCount} verified / {report.Count - report.VerifiedCount} awaiting CLR", 316, 211, 264, 10, true); Bar(316, 220, 264, report.VerifiedPercent / 100m, true); Text($"Submitted dates entered: {report.SubmittedCount} ({Pct(Percent(report.SubmittedCount, report.Count))})", 316, 245, 264, 9);
        Text("Awaiting CLR / absolute invoice activity:", 316, 263, 187, 8); Amount(report.PendingActivity, 505, 263, 75, 9, true);
        Section("ACCOUNT ACTIVITY / CURRENT GL CODING", 32, 291, 548); Text("Bars = share of absolute allocation activity. Dollar values = signed net by account.", 32, 309, 548, 8);
        // Shows the five busiest accounts and folds the rest into one "Other" row; eight accounts
        // give five rows plus "Other (3 accounts)". Six rows at 17-point spacing end above the
        // corrections note at 428.
        var chartAccounts = report.Accounts.Take(5).ToList();
        if (report.Accounts.Count > 5) chartAccounts.Add(new ReportAccount($"Other ({report.Accounts.Count - 5} accounts)", report.Accounts.Skip(5).Sum(account => account.Net), report.Accounts.Skip(5).Sum(account => account.Activity)));
        // Shares use activity over all accounts, so the top five plus "Other" add up to 100%.
        var totalActivity = report.Accounts.Sum(account => account.Activity);
        if (chartAccounts.Count == 0) Text("No saved account allocations in this month; no account distribution can be calculated.", 32, 337, 548, 9);
        for (var index = 0; index < chartAccounts.Count; index++)
        {
            var account = chartAccounts[index];
            var y = 331 + index * 17;
            // Accounts with a non-negative net get a solid bar and negative ones a hatched
            // outline.
            Text(account.Caption, 32, y, 119, 9, true); Bar(159, y - 8, 246, totalActivity == 0 ? 0 : account.Activity / totalActivity, account.Net >= 0); Amount(account.Net, 415, y, 105, 9); Text(Pct(Percent(account.Activity, totalActivity)), 531, y, 49, 9, true);
        }
        if (report.AccountingCorrectionCount > 0) Text($"Recorded accounting corrections: {report.AccountingCorrectionCount}. Original coding is retained in GL Review.", 32, 428, 548, 8);
        Text($"RALVEVAN manual transfers: {report.RalvevanCount} / {Money(report.RalvevanNet)} net; not allocated in the account chart.", 32, 440, 548, 8);
        Section("EXCEPTIONS & DATA QUALITY", 32, 468, 264);
        Text($"Source reconciliation issues: {report.SourceIssueCount} ({Pct(Percent(report.SourceIssueCount, report.Count))})", 32, 490, 264, 9); Text($"Ordinary coding gaps: {report.CodingGapCount} ({Pct(Percent(report.CodingGapCount, report.Count))})", 32, 507, 264, 9);
        Text($"Drafts: {report.DraftCount} / Already posted: {report.PostedCount}", 32, 524, 264, 9); Text($"Legacy baselines: {report.LegacyCount} / Unknown accounts: {report.UnknownAccountCount}", 32, 541, 264, 9); Text($"Undated: {report.UndatedCount} / Repeated-number entries: {report.RepeatedEntryCount}", 32, 558, 264, 9);
        Section("CODING ERROR FOLLOW-UP", 316, 468, 264);
        Text($"Flagged: {report.FlaggedCount} ({Pct(Percent(report.FlaggedCount, report.Count))} of entries)", 316, 490, 264, 9, true); Text($"Corrected: {report.CorrectedCount} / Open: {report.OpenErrorCount}", 316, 507, 264, 9);
        if (report.OpenErrors.Count == 0) Text("No open coding errors recorded.", 316, 524, 264, 9);
        for (var index = 0; index < Math.Min(2, report.OpenErrors.Count); index++) Text(report.OpenErrors[index].InvoiceNumber + ": " + report.OpenErrors[index].Subject, 316, 524 + index * 17, 264, 8);
        if (report.OpenErrors.Count > 2) Text($"+ {report.OpenErrors.Count - 2} other open errors; see GL Review for full details.", 316, 558, 264, 8);
        if (report.YearToDate.Count > 0)
        {
            Section("OBSERVED YEAR-TO-DATE", 32, 590, 548);
            // The month number comes from the text after "yyyy-": "2024-03" yields "03", then 3,
            // so this reads "n of 3 months".
            Amount(report.YearToDate.Sum(month => month.Net), 32, 619, 155, 17, true); Text($"{report.YearToDate.Sum(month => month.Count)} entries", 32, 638, 155, 9); Text($"{report.YearToDate.Count} of {int.Parse(report.Month[5..], Culture)} months have data", 32, 654, 155, 8);
            Text("Monthly net / black = positive; outline = negative", 201, 613, 379, 8);
            // Divides the 379-point chart width evenly among the months that have data, and the
            // largest absolute net scales to the full 24-point bar height.
            var max = report.YearToDate.Max(month => Math.Abs(month.Net)); var box = 379.0 / report.YearToDate.Count; graphics.DrawLine(pen, 201, 649, 580, 649);
            // Positive months are filled upward from the 649 baseline and negative months outlined
            // downward, so sign is visible without color; zero-height months get only a label.
            for (var index = 0; index < report.YearToDate.Count; index++) { var month = report.YearToDate[index]; var height = max == 0 ? 0 : (double)(Math.Abs(month.Net) / max) * 24; var x = 201f + index * box + 4; if (height > 0) { if (month.Net > 0) graphics.DrawRectangle(XBrushes.Black, x, 649 - height, box - 8, height); else graphics.DrawRectangle(pen, x, 649, box - 8, height); } Text(month.Month[5..], x, 686, box - 8, 8); }
            Text("Scale: +/- " + Money(max) + "; absent months are omitted, not treated as zero.", 201, 701, 379, 8);
        }
        // The year-over-year line moves up to 602 when the year-to-date section is absent. Its
        // format prints an explicit sign, as in +12.5 or -3.0.
        if (report.YearOverYear is { } yoy) { var yearY = report.YearToDate.Count > 0 ? 720 : 602; Text($"YOY / same month {yoy.Year}: {Money(yoy.Net)}", 32, yearY, 320, 10, true); Text(yoy.ChangePercent is { } change ? $"Net change: {change:+0.0;-0.0;0.0}% vs prior |net|" : "Prior net is zero; % change is undefined.", 360, yearY, 220, 9); }
        graphics.DrawLine(pen, 32, 737, 580, 737); Text("Scope: all stored entries for the month; drafts, already-posted and repeated entries are included.", 32, 749, 548, 8); Text("Recorded account corrections, otherwise frozen/live coding. Not a complete GM or GL statement.", 32, 760, 548, 8);
        if (report.UndatedCount > 0) Text("Undated entries use their batch month. Full error text remains in GL Review.", 32, 771, 548, 7); else Text("Full error text remains in GL Review. Print at actual size on Letter paper; no color or gray fills required.", 32, 771, 548, 7);
        // Graphics is disposed before Save so the page drawing is finished before the document is
        // written to the stream.
        graphics.Dispose(); using var stream = new MemoryStream(); document.Save(stream, false); return stream.ToArray();

        string Pct(decimal value) => value.ToString("0.0", Culture) + "%";

        // Every string on the page is drawn through this helper, which also checks cancellation
        // each time.
        void Text(string value, double x, double y, double width, double size = 9, bool bold = false)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Splitting with a null separator breaks on any whitespace, so line breaks and runs of
            // spaces collapse to single spaces before measuring.
            var text = string.Join(" ", value.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)); var font = new XFont("Local", size, bold ? XFontStyleEx.Bold : XFontStyleEx.Regular);
            // Binary search for the longest prefix that still fits with "..." appended. The
            // midpoint rounds up so low always advances; if even "..." is too wide, the result is
            // just "...".
            if (graphics.MeasureString(text, font).Width > width) { var low = 0; var high = text.Length; while (low < high) { var mid = (low + high + 1) / 2; if (graphics.MeasureString(text[..mid] + "...", font).Width <= width) low = mid; else high = mid - 1; } text = text[..low] + "..."; }
            graphics.DrawString(text, font, XBrushes.Black, x, y);
        }

        // Shrinks the font one point at a time down to 7, then passes whether the amount fits at
        // that size, with a message, to Accounting.Require instead of truncating a figure.
        void Amount(decimal amount, double x, double y, double width, double size = 10, bool bold = false)
        {
            var text = Money(amount);
            while (size > 7 && graphics.MeasureString(text, new XFont("Local", size, bold ? XFontStyleEx.Bold : XFontStyleEx.Regular)).Width > width) size--;
            Accounting.Require(graphics.MeasureString(text, new XFont("Local", size, bold ? XFontStyleEx.Bold : XFontStyleEx.Regular)).Width <= width, "A report amount is too large to fit legibly on one page.");
            Text(text, x, y, width, size, bold);
        }

        // Draws the title and then a heavier rule 6 points below its baseline.
        void Section(string title, double x, double y, double width) { Text(title, x, y, width, 11, true); graphics.DrawLine(boldPen, x, y + 6, x + width, y + 6); }

        // Always draws the 9-point outline and clamps the share to 0 through 1, so negative or
        // overflowing shares never draw outside it. Unfilled bars are hatched with vertical lines
        // every 5 points, starting 4 points in.
        void Bar(double x, double y, double width, decimal share, bool filled)
        {
            graphics.DrawRectangle(pen, x, y, width, 9); var fill = width * (double)Math.Clamp(share, 0m, 1m); if (fill <= 0) return;
            if (filled) graphics.DrawRectangle(XBrushes.Black, x, y, fill, 9);
            else { graphics.DrawRectangle(pen, x, y, fill, 9); for (var lineX = 4.0; lineX < fill; lineX += 5) graphics.DrawLine(pen, x + lineX, y + 1, x + lineX, y + 8); }
        }
    }

    /// <summary>
    /// Currency with two decimals in the fixed en-US culture.
    /// </summary>
    internal static string Money(decimal value) => value.ToString("C2", Culture);

    /// <summary>
    /// One invoice with its effective coding, its review if any, the month it counts toward, and
    /// its undated and source-issue flags.
    /// </summary>
    private sealed record Entry(Invoice Invoice, GlCodingSnapshot Coding, GlReviewRecord? Review, string Month, bool Undated, bool SourceIssue);
}

public sealed class AiCodingReview
{
    public void ApplyTo(ref GlCodingSnapshot coding) { }
}

public static class AiCodingReviews
{
    // Nothing in the program captures an AI coding review for an invoice, so there is never one to apply.
    public static AiCodingReview? CapturedAiCodingReview(this Invoice invoice, List<Account> accounts) => null;
}
