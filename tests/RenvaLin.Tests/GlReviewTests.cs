/*
 * Tests the review stage that follows export. It covers per-invoice GL review, coding-error flags
 * with verification, account corrections and email drafts, and the monthly summary PDF. It also
 * covers statement coverage, feedback screenshots, and backup and restore into a second app. Three
 * tests start from ExportedWeek, which leaves one invoice approved to stock and exported.
 */
using System.IO.Compression;
using System.Text.Json;
using UglyToad.PdfPig;

namespace RenvaLin.Tests;

public sealed class GlReviewTests : AppTests
{
    /// <summary>
    /// Creates stock and shop accounts, imports the oil invoice, approves its 150 net entirely to
    /// stock and exports the batch. Shop is returned unused so tests can recode to it.
    /// </summary>
    async Task<(string BatchId, string Stock, string Shop)> ExportedWeek()
    {
        var stock = await client.Account("Parts stock", "210");
        var shop = await client.Account("Shop supplies", "215");
        var batch = await client.ImportWeek(Workspace.Oil);
        await client.Approve(batch.Id(), batch.Invoice(), (stock, 150m));
        await client.Post($"/api/batches/{batch.Id()}/export").Json200();
        return (batch.Id(), stock, shop);
    }

    [Fact]
    public async Task ReviewsFlagsCorrectsAndEmailsACodingError()
    {
        var (batchId, stock, shop) = await ExportedWeek();
        var url = $"/api/batches/{batchId}/invoices/{Workspace.Oil.Number}";
        // The note is trimmed before it is saved.
        var review = await client.Post(url + "/gl-review", new { reviewed = true, submittedDate = "2026-01-09", note = " checked " }).Json200();
        Assert.Equal("checked", review.GetProperty("note").GetString());
        // Only ISO year-month-day is accepted; a US-style date is refused.
        Assert.Equal("Submission date must be blank or a valid YYYY-MM-DD date.", await client.Post(url + "/gl-review", new { reviewed = true, submittedDate = "01/09/2026", note = "" }).Error());

        var flagged = await client.Post(url + "/coding-error", new { subject = "Wrong account", description = "Coded to stock.", correction = "Move to shop." }).Json200();
        Assert.False(flagged.GetProperty("codingError").GetProperty("correctionVerified").GetBoolean());
        // Verifying the correction also marks the invoice as reviewed.
        var verified = await client.Post(url + "/coding-error/verification", new { verified = true }).Json200();
        Assert.True(verified.GetProperty("codingError").GetProperty("correctionVerified").GetBoolean());
        Assert.True(verified.GetProperty("reviewed").GetBoolean());

        var group = await client.Account("Half and half", "299", true, new { accountId = stock, percent = 50m }, new { accountId = shop, percent = 50m });
        // A split group is refused as a correction target, because rows must name the accounts
        // that actually receive the money.
        Assert.StartsWith("Choose actual destination accounts", await client.Post(url + "/account-corrections", Correction(0, (group, 150m))).Error());
        // 140 against the 150 net is refused, while 100 to shop plus 50 to stock is accepted.
        Assert.StartsWith("Allocations must total", await client.Post(url + "/account-corrections", Correction(0, (shop, 140m))).Error());
        var corrected = await client.Post(url + "/account-corrections", Correction(0, (shop, 100m), (stock, 50m))).Json200();
        var correction = corrected.GetProperty("accountCorrections")[0];
        // The correction keeps the original 210 allocation alongside the new rows, the first of
        // which is 215.
        Assert.Equal("210", correction.GetProperty("originalAllocations")[0].GetProperty("code").GetString());
        Assert.Equal("215", correction.GetProperty("allocations")[0].GetProperty("code").GetString());
        // Revision 0 is stale once a correction has been saved, so a second correction that still
        // expects it is refused.
        Assert.StartsWith("Accounting corrections changed", await client.Post(url + "/account-corrections", Correction(0, (shop, 150m))).Error());

        using var email = await client.Post(url + "/coding-error/email-draft", new { recipient = "gl@example.com", subject = "Wrong account", description = "Coded to stock.", correction = "Move to shop." });
        // The draft comes back as raw message text with a To header and an attachment named
        // stamped-coded-invoice.pdf.
        var message = await email.Content.ReadAsStringAsync();
        Assert.Contains("To: gl@example.com", message);
        Assert.Contains("filename=\"stamped-coded-invoice.pdf\"", message);
        Assert.Equal("Enter one recipient email address.", await client.Post(url + "/coding-error/email-draft", new { recipient = "", subject = "s", description = "d", correction = "c" }).Error());
    }

    /// <summary>
    /// Builds a correction request with a fixed note. expectedRevision is the revision the caller
    /// believes is current.
    /// </summary>
    static object Correction(int revision, params (string AccountId, decimal Amount)[] rows) => new
    {
        allocations = rows.Select(row => new { accountId = row.AccountId, amount = row.Amount, note = "" }), note = "Recode", expectedRevision = revision
    };

    [Fact]
    public async Task MonthlySummaryIsOnePageAndRefusesAnEmptyMonth()
    {
        await ExportedWeek();
        var pdf = await client.Bytes("/api/gl-review/monthly-summary?month=2026-01");
        using (var document = PdfDocument.Open(pdf))
        {
            Assert.Equal(1, document.NumberOfPages);
            // The summary's single page includes the stock account code.
            Assert.Contains("210", document.GetPage(1).Text);
        }
        // A month with no invoice entries is refused rather than producing an empty PDF.
        Assert.Equal("There are no invoice entries in the selected month to summarize.", await client.GetAsync("/api/gl-review/monthly-summary?month=2026-03").Error());
    }

    [Fact]
    public async Task CoverageTracksWeeklyAndMonthlyStatementsAndSubmissions()
    {
        var batch = await client.ImportWeek(Workspace.Oil);
        // With no statement attached, the week holding the imported invoice takes its statement
        // from the weekly batch.
        var week = (await client.GetAsync("/api/coverage?month=2026-01").Json200()).GetProperty("weeks").EnumerateArray().Single(item => item.GetProperty("end").GetString() == "2026-01-08");
        Assert.Equal("weekly batch", week.GetProperty("statement").GetProperty("source").GetString());
        Assert.Equal(Workspace.Oil.Number, week.GetProperty("invoices")[0].GetProperty("number").GetString());

        var statement = Files.Statement("2026-01-08", Workspace.Oil, Workspace.Brakes);
        (string, string)[] keep = [("weekEnding", "2026-01-08"), ("replace", "false")];
        // The week already has a statement from its batch, so attaching another needs
        // replace=true.
        Assert.Equal("This week already has a statement. Confirm replacement explicitly.", await client.Form("/api/coverage/weekly-statements", keep, ("file", "week.pdf", statement)).Error());
        // The statement date printed in the file must match the week it is attached to.
        Assert.StartsWith("The PDF is dated 2026-01-08.", await client.Form("/api/coverage/weekly-statements", [("weekEnding", "2026-01-15"), ("replace", "true")], ("file", "week.pdf", statement)).Error());
        var attached = await client.Form("/api/coverage/weekly-statements", [("weekEnding", "2026-01-08"), ("replace", "true")], ("file", "week.pdf", statement)).Json200();
        Assert.Equal(attached.GetProperty("documentId").GetString(), (await client.GetAsync("/api/coverage/weekly-statements/2026-01-08").Json200()).GetProperty("documentId").GetString());
        week = (await client.GetAsync("/api/coverage?month=2026-01").Json200()).GetProperty("weeks").EnumerateArray().Single(item => item.GetProperty("end").GetString() == "2026-01-08");
        Assert.Equal("attachment", week.GetProperty("statement").GetProperty("source").GetString());
        // After replacement the statement comes from the attachment and lists two invoices, as the
        // attached statement does.
        Assert.Equal(2, week.GetProperty("invoices").GetArrayLength());

        // A monthly review can only be recorded after a monthly reference PDF has been uploaded
        // for that month.
        Assert.Equal("Attach the monthly reference before recording its manual review.", await client.Post("/api/coverage/monthly-statements/2026-01/review", new { reviewed = true }).Error());
        await client.Form("/api/gl-statements", [("month", "2026-01")], ("file", "january.pdf", Files.Pdf(["GM MONTHLY STATEMENT JANUARY"]))).Json200();
        var reviewed = await client.Post("/api/coverage/monthly-statements/2026-01/review", new { reviewed = true }).Json200();
        Assert.NotEqual(JsonValueKind.Null, reviewed.GetProperty("reviewedAt").ValueKind);

        // Recording a submission for the invoice sets the submitted date on its GL review.
        await client.Post("/api/coverage/submissions", new { submittedDate = "2026-01-12", invoices = new[] { new { batchId = batch.Id(), invoiceNumber = Workspace.Oil.Number } } }).Json200();
        Assert.Equal("2026-01-12", (await client.State()).GetProperty("glReviews")[0].GetProperty("submittedDate").GetString());
    }

    [Fact]
    public async Task FeedbackTakesUpToThreeScreenshots()
    {
        byte[] png = [137, 80, 78, 71, 13, 10, 26, 10, 0, 0, 0, 13, .. "IHDR"u8, 0, 0, 0, 1, 0, 0, 0, 1, 8, 0, 0, 0];
        (string, string)[] fields = [("category", "Fix"), ("message", "The stamp is too small.")];
        // The same small byte array is attached under three form fields. Each becomes a screenshot
        // link in the markdown inbox under the data root.
        await client.Form("/api/feedback", fields, ("a", "1.png", png), ("b", "2.png", png), ("c", "3.png", png)).Json200();
        var inbox = await File.ReadAllTextAsync(Path.Combine(app.DataRoot, "feedback", "FEATURES_AND_FIXES.md"));
        Assert.Contains("The stamp is too small.", inbox);
        Assert.Equal(3, inbox.Split("![Screenshot]").Length - 1);
        // A fourth attachment is refused.
        Assert.Equal("Attach no more than 3 screenshots.", await client.Form("/api/feedback", fields, ("a", "1.png", png), ("b", "2.png", png), ("c", "3.png", png), ("d", "4.png", png)).Error());
    }

    [Fact]
    public async Task BackupRestoresIntoAnUnusedWorkspaceOnly()
    {
        var (batchId, _, _) = await ExportedWeek();
        await client.Post($"/api/batches/{batchId}/invoices/{Workspace.Oil.Number}/gl-review", new { reviewed = true, submittedDate = "", note = "kept" }).Json200();
        var backup = await client.Bytes("/api/backup");
        // The backup is a zip archive with state.json among its entries.
        using (var zip = new ZipArchive(new MemoryStream(backup))) Assert.NotNull(zip.GetEntry("state.json"));

        // A separate app instance gives a workspace that has never been used.
        using var fresh = new App();
        var other = fresh.CreateClient();
        // The confirmation must be RESTORE in upper case; lower case is refused.
        Assert.StartsWith("Type RESTORE to confirm", await other.Form("/api/restore", [("confirmation", "restore")], ("file", "backup.zip", backup)).Error());
        await other.Form("/api/restore", [("confirmation", "RESTORE")], ("file", "backup.zip", backup)).Json200();
        var state = await other.State();
        Assert.Equal(1, state.GetProperty("exports").GetArrayLength());
        Assert.Equal("kept", state.GetProperty("glReviews")[0].GetProperty("note").GetString());
        // Exports and review notes come back, but the restored invoice is no longer marked
        // approved.
        Assert.False(state.GetProperty("batches")[0].Invoice().GetProperty("approved").GetBoolean());
        var document = state.GetProperty("batches")[0].GetProperty("summary").Id();
        // Stored documents are restored byte for byte under the same ids.
        Assert.Equal(await client.Bytes($"/api/documents/{document}"), await other.Bytes($"/api/documents/{document}"));
        // Once restored, the workspace counts as used and a second restore is refused.
        Assert.StartsWith("Restore is only allowed into an unused workspace.", await other.Form("/api/restore", [("confirmation", "RESTORE")], ("file", "backup.zip", backup)).Error());
    }
}
