/*
 * Drives the invoice workflow end to end over HTTP on a fresh app with default settings. The tests
 * import a week's statement, summary and detail PDFs and then review and code invoices to
 * accounts. They also cover approval, export packets and archives, posting, parts lists and
 * suggestions drawn from verified history. Assertions read the JSON replies, the error messages
 * and the text of returned PDFs, and amounts are kept consistent with the Oil invoice's net of
 * 150.
 */
using System.Text.Json;
using UglyToad.PdfPig;

namespace RenvaLin.Tests;

/// <summary>
/// No constructor argument is passed, so AppTests builds a default App without the inventory
/// setting.
/// </summary>
public sealed class InvoiceWorkflowTests : AppTests
{
    [Fact]
    public async Task ImportsAWeekOnceAndRefusesMissingOrRepeatedFiles()
    {
        (string, string, byte[])[] week = [("statement", "statement.pdf", Files.Statement("2026-01-08", Workspace.Oil, Workspace.Brakes)),
            ("summary", "summary.pdf", Files.Summary(Workspace.Oil, Workspace.Brakes)), ("detail", "detail.pdf", Files.Detail(Workspace.Oil, Workspace.Brakes))];
        // The three form parts are named statement, summary and detail, and these names are how
        // the import tells the files apart.
        var batch = await client.Upload("/api/import", week).Json200();
        Assert.Equal(0, batch.GetProperty("issues").GetArrayLength());
        Assert.Equal(2, batch.GetProperty("invoices").GetArrayLength());
        var oil = batch.Invoice();
        Assert.Equal("2026-01-05", oil.GetProperty("date").GetString());
        // This net of 150 is the total that later approvals must match, as in 120 + 30 or a single
        // 150.
        Assert.Equal(150.00m, oil.GetProperty("net").GetDecimal());
        Assert.Equal(0, oil.GetProperty("issues").GetArrayLength());
        Assert.Equal(["19300001", "19300002"], oil.GetProperty("lines").EnumerateArray().Select(line => line.GetProperty("partNumber").GetString()));
        // Uploading the identical files again returns the existing batch id, and the state still
        // holds one batch.
        Assert.Equal(batch.Id(), (await client.Upload("/api/import", week).Json200()).Id());
        Assert.Equal(1, (await client.State()).GetProperty("batches").GetArrayLength());

        var summary = Files.Summary(Workspace.Oil);
        // A statement and summary without a detail part are refused.
        Assert.Equal("Missing detail PDF.", await client.Upload("/api/import", ("statement", "s.pdf", Files.Statement("2026-01-08", Workspace.Oil)), ("summary", "m.pdf", summary)).Error());
        // Sending the same bytes as both the summary and the detail is refused by the small-batch
        // import.
        Assert.Equal("Choose distinct summary and detailed source documents.", await client.Upload("/api/import-small", ("summary", "m.pdf", summary), ("detail", "d.pdf", summary)).Error());

        var small = await client.ImportSmall(Workspace.Brakes);
        Assert.True(small.GetProperty("isSmallBatch").GetBoolean());
        var document = small.GetProperty("summary").Id();
        // The stored summary is served back as a one-page PDF, and its extracted text contains the
        // invoice number.
        using (var pdf = PdfDocument.Open(await client.Bytes($"/api/documents/{document}"))) Assert.Equal(1, pdf.NumberOfPages);
        Assert.Contains("Invoice Number: 19000002", (await client.GetAsync($"/api/documents/{document}/text").Json200()).GetProperty("text").GetString());
        // A plain upload without a kind field is stored with the kind evidence.
        var evidence = await client.Upload("/api/upload", ("file", "evidence.pdf", Files.Pdf(["Credit memo evidence"]))).Json200();
        Assert.Equal("evidence", evidence.GetProperty("document").GetProperty("kind").GetString());
    }

    [Fact]
    public async Task AStatementListingAnInvoiceTwiceImportsItOnceAndHoldsItBack()
    {
        var stock = await client.Account("Parts stock", "210");
        // The statement lists the Brakes invoice twice. The batch keeps a single invoice and
        // records a duplicate issue.
        var batch = await client.Upload("/api/import", ("statement", "statement.pdf", Files.Statement("2026-01-08", Workspace.Brakes, Workspace.Brakes)),
            ("summary", "summary.pdf", Files.Summary(Workspace.Brakes)), ("detail", "detail.pdf", Files.Detail(Workspace.Brakes))).Json200();
        Assert.Equal(Workspace.Brakes.Number, Assert.Single(batch.GetProperty("invoices").EnumerateArray()).GetProperty("number").GetString());
        Assert.Contains("Duplicate invoice numbers in weekly statement.", batch.GetProperty("issues").EnumerateArray().Select(issue => issue.GetString()));
        // Because of that issue, an approving review is refused. The same 80 is used elsewhere to
        // approve Brakes successfully, so the amount itself is not the cause.
        Assert.StartsWith("Resolve document reconciliation issues", await client.Post($"/api/batches/{batch.Id()}/invoices/{Workspace.Brakes.Number}/review",
            Workspace.Review(batch.Invoice(), true, (stock, 80m))).Error());
    }

    [Fact]
    public async Task CodesApprovesExportsAndEmailsAPacket()
    {
        var stock = await client.Account("Parts stock", "210");
        var shop = await client.Account("Shop supplies", "215");
        var batch = await client.ImportWeek(Workspace.Oil);
        var id = batch.Id();
        var oil = batch.Invoice();
        var invoiceUrl = $"/api/batches/{id}/invoices/{Workspace.Oil.Number}";

        var summary = await client.GetAsync(invoiceUrl + "/summary").Json200();
        // The coding summary lists the account with code 210 first. That is the stock account, the
        // only one with an allocation on this invoice at this point.
        Assert.Equal("210", summary.GetProperty("accounts")[0].GetProperty("code").GetString());
        Assert.Equal(id, (await client.GetAsync($"/api/batches/{id}/audit").Json200()).GetProperty("batch").Id());

        // An approving review allocating 100 against a net of 150 is refused. The same allocation
        // sent with approval off is saved as an unapproved draft, so the total is only enforced on
        // approval.
        Assert.StartsWith("Allocations must total", await client.Post(invoiceUrl + "/review", Workspace.Review(oil, true, (stock, 100m))).Error());
        var draft = await client.Post(invoiceUrl + "/review", Workspace.Review(oil, false, (stock, 100m))).Json200();
        Assert.False(draft.GetProperty("approved").GetBoolean());

        using (var preview = await client.GetAsync(invoiceUrl + "/preview"))
        {
            // The preview reports through a response header whether the stamp overlaps the page.
            // Its PDF carries a PREVIEW marker.
            Assert.Equal("false", preview.Headers.GetValues("X-Stamp-Overlap").Single());
            using var pdf = PdfDocument.Open(await preview.Content.ReadAsByteArrayAsync());
            Assert.Contains("PREVIEW", pdf.GetPage(1).Text);
        }
        // The practice preview takes a full review body, here with a different account, and
        // returns a sample page.
        using (var practice = await client.Post(invoiceUrl + "/practice-preview", Workspace.Review(oil, false, (shop, 150m))))
        using (var pdf = PdfDocument.Open(await practice.Content.ReadAsByteArrayAsync()))
            Assert.Contains("SAMPLE PAGE", pdf.GetPage(1).Text);

        // The batch export is refused while the invoice lacks a valid approval, and the message
        // names the invoice.
        Assert.StartsWith("Invoice 19000001 needs a valid approval.", await client.Post($"/api/batches/{id}/export").Error());
        // Splitting 120 + 30 meets the net of 150, so the approval carries a non-empty
        // fingerprint.
        var approved = await client.Approve(id, oil, (stock, 120m), (shop, 30m));
        Assert.True(approved.GetProperty("approved").GetBoolean());
        Assert.NotEqual("", approved.GetProperty("approvalFingerprint").GetString());

        var export = await client.Post($"/api/batches/{id}/export").Json200();
        using (var pdf = PdfDocument.Open(await client.Bytes($"/api/exports/{export.Id()}")))
        {
            // The packet has two pages, and the allocated amount 120.00 appears on the second.
            Assert.Equal(2, pdf.NumberOfPages);
            Assert.Contains("120.00", pdf.GetPage(2).Text);
        }
        var renamed = await client.Post($"/api/exports/{export.Id()}/rename", new { name = "January week 1" }).Json200();
        Assert.Equal("January week 1", renamed.GetProperty("displayName").GetString());
        // The email draft comes back as message text with a To header and a PDF part.
        using (var email = await client.Post($"/api/exports/{export.Id()}/email-draft", new { recipient = "office@example.com", subject = "Packet", body = "Attached." }))
        {
            var message = await email.Content.ReadAsStringAsync();
            Assert.Contains("To: office@example.com", message);
            Assert.Contains("Content-Type: application/pdf", message);
        }
        // Deleting the export returns 204, and it disappears from the state.
        Assert.Equal(System.Net.HttpStatusCode.NoContent, (await client.DeleteAsync($"/api/exports/{export.Id()}")).StatusCode);
        Assert.Equal(0, (await client.State()).GetProperty("exports").GetArrayLength());
    }

    [Fact]
    public async Task ExportingApprovedInvoicesMovesThemAndTheirReviewsIntoAnArchive()
    {
        var stock = await client.Account("Parts stock", "210");
        var batch = await client.ImportWeek(Workspace.Oil, Workspace.Brakes);
        var id = batch.Id();
        // Only Oil is approved, using its whole net of 150, and Brakes stays unapproved.
        await client.Approve(id, batch.Invoice(), (stock, 150m));
        await client.Post($"/api/batches/{id}/invoices/{Workspace.Oil.Number}/gl-review", new { submittedDate = "", note = "checked", reviewed = true }).Json200();

        // Exporting the approved invoices moves Oil into a new archive batch, whose id is returned
        // as batchId. Brakes stays in the original batch, and the GL review recorded for Oil now
        // points at the archive.
        var export = await client.Post($"/api/batches/{id}/export-approved").Json200();
        var state = await client.State();
        var archive = state.GetProperty("batches").EnumerateArray().Single(item => item.GetProperty("isExportArchive").GetBoolean());
        Assert.Equal(export.GetProperty("batchId").GetString(), archive.Id());
        Assert.Equal(Workspace.Oil.Number, archive.Invoice().GetProperty("number").GetString());
        Assert.Equal(Workspace.Brakes.Number, state.GetProperty("batches").EnumerateArray().Single(item => item.Id() == id).Invoice().GetProperty("number").GetString());
        Assert.Equal(archive.Id(), state.GetProperty("glReviews")[0].GetProperty("batchId").GetString());
        // Nothing approved is left in the original batch, so a second export-approved is refused.
        Assert.Equal("Approve at least one invoice before exporting.", await client.Post($"/api/batches/{id}/export-approved").Error());
    }

    [Fact]
    public async Task PostedInvoicesLoseApprovalAndDeletingFrozenInvoicesIsRefused()
    {
        var stock = await client.Account("Parts stock", "210");
        var batch = await client.ImportWeek(Workspace.Oil, Workspace.Brakes);
        var id = batch.Id();
        await client.Approve(id, batch.Invoice(), (stock, 150m));
        // Marking the invoice as already posted clears its approval, and any later review of it is
        // refused.
        var posted = await client.Post($"/api/batches/{id}/invoices/{Workspace.Oil.Number}/posted", new { alreadyPostedToAccounting = true }).Json200();
        Assert.False(posted.GetProperty("approved").GetBoolean());
        Assert.StartsWith("This invoice is already posted", await client.Post($"/api/batches/{id}/invoices/{Workspace.Oil.Number}/review", Workspace.Review(batch.Invoice(), false)).Error());

        // Brakes is approved with 80 and the whole batch exported, which freezes its invoices.
        await client.Approve(id, batch.Invoice(1), (stock, 80m));
        await client.Post($"/api/batches/{id}/export").Json200();
        // After the export, deleting a single frozen invoice returns 409, while deleting the whole
        // batch returns 204 and leaves no batches.
        Assert.Equal(409, (int)(await client.DeleteAsync($"/api/batches/{id}/invoices/{Workspace.Brakes.Number}")).StatusCode);
        Assert.Equal(System.Net.HttpStatusCode.NoContent, (await client.DeleteAsync($"/api/batches/{id}")).StatusCode);
        Assert.Equal(0, (await client.State()).GetProperty("batches").GetArrayLength());
    }

    [Fact]
    public async Task PartsListsTakeAnInvoicesPartsAndSkipThoseMappedElsewhere()
    {
        var stock = await client.Account("Parts stock", "210");
        var batch = await client.ImportWeek(Workspace.Oil);
        // The Filters rule already holds 19300001, one of Oil's two parts. The Oil rule starts
        // with an unrelated number.
        var filters = await client.Post("/api/rules", Workspace.Rule("Filters", "19300001", stock)).Json200();
        var oil = await client.Post("/api/rules", Workspace.Rule("Oil", "99999999", stock)).Json200();
        var url = $"/api/batches/{batch.Id()}/invoices/{Workspace.Oil.Number}/parts-list/{oil.Id()}";

        // Without skipMapped, adding the invoice's parts fails on the first part already active in
        // another list.
        Assert.StartsWith("Part 19300001 is already in the active parts list Filters.", await client.Post(url).Error());
        // With skipMapped, only 19300002 is appended after the existing value, and the Filters
        // rule keeps its single part.
        var updated = await client.Post(url + "?skipMapped=true").Json200();
        Assert.Equal("99999999, 19300002", updated.GetProperty("matchValue").GetString());
        Assert.Equal("19300001", (await client.State()).GetProperty("rules").EnumerateArray().Single(rule => rule.Id() == filters.Id()).GetProperty("matchValue").GetString());
    }

    [Fact]
    public async Task VerifiedHistoryDrivesSuggestions()
    {
        var stock = await client.Account("Parts stock", "210");
        var shop = await client.Account("Shop supplies", "215");
        // The historical original is a copy of the Oil detail with a different number and a net of
        // 300.
        var upload = await client.Form("/api/upload", [("kind", "historical-original")], ("file", "original.pdf", Files.Detail(Workspace.Oil with { Number = "18000001", Net = 300m }))).Json200();
        var source = (await client.GetAsync($"/api/history-source/{upload.GetProperty("document").Id()}").Json200())[0];
        Assert.Equal(300m, source.GetProperty("net").GetDecimal());
        // The history entry splits 300 as 200 and 100, and its signature lists Oil's two part
        // numbers. It is created unverified and verified through the separate endpoint.
        var history = await client.Post("/api/history", new
        {
            id = "", invoiceNumber = "18000001", invoiceDate = "2026-01-05", type = "STOCK ORDER", signature = "STOCK ORDER|19300001,19300002",
            net = 300m, allocations = new[] { new { accountId = stock, amount = 200m, note = "" }, new { accountId = shop, amount = 100m, note = "" } },
            selectedVersion = "detail", documentId = upload.GetProperty("document").Id(), transcription = "210 200.00 / 215 100.00", verified = false,
            documentPage = 0, originalDocumentId = upload.GetProperty("document").Id()
        }).Json200();
        await client.PostAsync($"/api/history/{history.Id()}/verification?verified=true", null).Json200();

        var batch = await client.ImportWeek(Workspace.Oil);
        var suggestion = await client.GetAsync($"/api/batches/{batch.Id()}/invoices/{Workspace.Oil.Number}/suggest").Json200();
        // The suggestion for Oil's net of 150 keeps the history's 2:1 split: 150 × 200/300 = 100
        // and 150 × 100/300 = 50.
        Assert.Equal([(stock, 100m), (shop, 50m)], suggestion.GetProperty("allocations").EnumerateArray()
            .Select(row => (row.GetProperty("accountId").GetString()!, row.GetProperty("amount").GetDecimal())));
        Assert.Equal("detail", suggestion.GetProperty("selectedVersion").GetString());
    }
}
