/*
 * Hosts a local web API, bound to the loopback address, that imports invoice PDFs into batches,
 * keeps coding and GL review data in a shared Store, and renders stamped accounting packets. Every
 * handler works on one shared AppState, reading it through store.Read or changing it through
 * store.Update. The Batch and Invoice helpers resolve route ids and throw ArgumentException when
 * nothing matches. Two middlewares run ahead of every endpoint: the first turns argument and data
 * errors into 400 JSON, and the second blocks licensed paths. An invoice usually moves through
 * import, then review or approval, then preview, then export, which saves a hashed PDF plus an
 * audit snapshot and can later be emailed as a draft.
 */
using PdfSharp.Fonts;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Net.Http.Headers;
using System.Net.Http;
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using RenvaLin;
using UglyToad.PdfPig;

var builder = WebApplication.CreateBuilder(args);
builder.WebHost.UseUrls("http://127.0.0.1:5080");
// 125 * 1024 * 1024 is 131,072,000 bytes. Kestrel's request body limit and the multipart form
// limit below are set to the same value, so neither one rejects an upload that the other would
// allow.
builder.WebHost.ConfigureKestrel(options => options.Limits.MaxRequestBodySize = 125L * 1024 * 1024);
builder.Services.Configure<Microsoft.AspNetCore.Http.Features.FormOptions>(o => o.MultipartBodyLengthLimit = 125L * 1024 * 1024);
// The HTTP JSON options reuse Store.Json's naming policy, so property names in API responses match
// the names used when the Store serializes state.
builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.PropertyNamingPolicy = Store.Json.PropertyNamingPolicy);
builder.Services.AddSingleton(provider =>
{
    // The data root is chosen in this order: the DataRoot configuration key, then the
    // GM_CODER_DATA environment variable, then a RenvaLin folder under local application data.
    var root = provider.GetRequiredService<IConfiguration>()["DataRoot"] ?? Environment.GetEnvironmentVariable("GM_CODER_DATA")
        ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RenvaLin");
    return new Store(root);
});
builder.Services.AddSingleton<PdfService>();
builder.Services.AddSingleton<IInvoiceCoverageService, InvoiceCoverageService>();
builder.Services.AddSingleton<IInvoiceDeletionService, InvoiceDeletionService>();
builder.Services.AddSingleton<IReceivingService, ReceivingService>();
builder.Services.AddSingleton<ECommService>();
// The parts directory comes from the ReynoldsPartsDirectory configuration key and falls back to
// the fixed literal path when that key is unset.
builder.Services.AddSingleton<IReynoldsPartsWriter>(provider => new ReynoldsPartsWriter(
    provider.GetRequiredService<Store>(), provider.GetRequiredService<TimeProvider>(), provider.GetRequiredService<ILogger<ReynoldsPartsWriter>>(),
    provider.GetRequiredService<IConfiguration>()["ReynoldsPartsDirectory"] ?? "C:\\DCS2DSP"));
builder.Services.AddSingleton<TotalVisOcr>();
builder.Services.AddSingleton<ReceiptImportService>();
builder.Services.AddSingleton<IGlAccountCorrectionService, GlAccountCorrectionService>();
builder.Services.AddSingleton<ShippingService>();
// Registering TimeProvider after the factories that request it works because singleton factories
// run only when a service is first resolved, not when it is registered.
builder.Services.AddSingleton(TimeProvider.System);
// This client sends no cookies, does not follow redirects and times out after 15 seconds. It is
// built once inside the singleton factory, so the update service keeps the same instance for the
// life of the process.
builder.Services.AddSingleton<IUpdateService>(provider => new UpdateService(
    new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false }) { Timeout = TimeSpan.FromSeconds(15) },
    provider.GetRequiredService<IConfiguration>(),
    provider.GetRequiredService<TimeProvider>()));
// Licensing state lives in its own folder under local application data, separate from the data
// root chosen above. The client times out after 20 seconds and caps buffered response content at
// 65,536 bytes.
builder.Services.AddSingleton<ILicenseService>(provider => new LicenseService(
    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RenvaLinLicensing"),
    new HttpClient(new HttpClientHandler { AllowAutoRedirect = false })
    {
        Timeout = TimeSpan.FromSeconds(20),
        MaxResponseContentBufferSize = 64 * 1024
    },
    provider.GetRequiredService<ILogger<LicenseService>>(),
    provider.GetRequiredService<TimeProvider>()));
builder.Services.AddHostedService<LicenseRenewalWorker>();
// The PdfSharp font resolver is a process-wide static setting. It is assigned before Build so it
// is in place before any request can render a PDF.
GlobalFontSettings.FontResolver = new LocalFontResolver();
var app = builder.Build();
// Inventory receiving needs both the Development environment and EnableInventoryReceiving set to
// true. The flag controls whether the receiving routes are mapped and whether /api/state fills in
// the receiving fields.
var inventoryReceivingEnabled = app.Environment.IsDevelopment() &&
                                app.Configuration.GetValue<bool>("EnableInventoryReceiving");
var store = app.Services.GetRequiredService<Store>();
var pdf = app.Services.GetRequiredService<PdfService>();
// The feedback file is chosen in this order: the FeedbackFile configuration key, then
// GM_CODER_FEEDBACK_FILE, then a Markdown file inside the Store's root.
var feedbackInbox = new FeedbackInbox(builder.Configuration["FeedbackFile"]
    ?? Environment.GetEnvironmentVariable("GM_CODER_FEEDBACK_FILE") ?? Path.Combine(store.Root, "FEATURES_AND_FIXES.md"));
// This middleware is registered first, so it wraps the license check and every endpoint. An
// ArgumentException or InvalidDataException becomes a 400 response with an {error} body holding
// the exception message. When the response has already started, the filter does not match and the
// exception propagates unchanged.
app.Use(async (context, next) =>
{
    try { await next(); }
    catch (Exception exception) when (exception is ArgumentException or InvalidDataException && !context.Response.HasStarted)
    {
        context.Response.StatusCode = StatusCodes.Status400BadRequest;
        await context.Response.WriteAsJsonAsync(new { error = exception.Message });
    }
});
// Only requests that LicenseEndpoints flags as needing a write or read license are checked. All
// other requests skip the status lookup entirely.
app.Use(async (context, next) =>
{
    if (LicenseEndpoints.RequiresLicense(context.Request.Method, context.Request.Path) ||
        LicenseEndpoints.RequiresReadLicense(context.Request.Method, context.Request.Path))
    {
        var status = await context.RequestServices.GetRequiredService<ILicenseService>().StatusAsync(context.RequestAborted);
        // Trailing slashes are trimmed so that a path like "/api/batches/x/export/" still matches
        // the suffix checks below.
        var path = context.Request.Path.Value?.TrimEnd('/');
        // A read preflight is a GET or HEAD on a read-licensed path. The single invoice preview
        // route is excluded, so previews need only write permission and not export permission.
        var readPreflight = context.Request.Method is "GET" or "HEAD" &&
                            LicenseEndpoints.RequiresReadLicense(context.Request.Method, context.Request.Path) &&
                            !Regex.IsMatch(context.Request.Path.Value ?? "", "^/api/batches/[^/]+/invoices/[^/]+/preview/?$",
                                RegexOptions.IgnoreCase);
        // Export-type requests are read preflights, paths ending in /export or /export-approved,
        // and /email-draft paths under /api/exports/ only. For example,
        // /api/batches/b/invoices/7/coding-error/email-draft ends in /email-draft but does not
        // start with /api/exports/, so it is not export-type.
        var rendersSavedAccountingPdf = readPreflight ||
                                        path?.EndsWith("/export", StringComparison.OrdinalIgnoreCase) == true ||
                                        (path?.EndsWith("/email-draft", StringComparison.OrdinalIgnoreCase) == true &&
                                         path.StartsWith("/api/exports/", StringComparison.OrdinalIgnoreCase)) ||
                                        path?.EndsWith("/export-approved", StringComparison.OrdinalIgnoreCase) == true;
        // A request is blocked when the license cannot write, or when it is export-type and the
        // license cannot export. For example, POST /api/batches/b/export with CanWrite true and
        // CanExport false gets 403 with the export-permission message. The message shown depends
        // only on CanWrite.
        if (!status.CanWrite || ((rendersSavedAccountingPdf) && !status.CanExport))
        {
            app.Logger.LogWarning("Unlicensed accounting change blocked at {Path}", context.Request.Path);
            context.Response.StatusCode = StatusCodes.Status403Forbidden;
            await context.Response.WriteAsJsonAsync(new
            {
                error = status.CanWrite
                    ? "This license does not include accounting export permission. Existing records and backups remain available."
                    : "A valid license is required for this action. Existing accounting data and backups remain available."
            });
            return;
        }
    }
    await next();
});
// UseDefaultFiles must come before UseStaticFiles so that a request for "/" is rewritten to the
// default page before static files are served.
app.UseDefaultFiles();
app.UseStaticFiles();
LicenseEndpoints.MapLicensing(app);
UpdateEndpoints.MapUpdates(app);
ShippingEndpoints.MapShipping(app);
ECommEndpoints.MapEComm(app);
InvoiceCoverageEndpoints.MapInvoiceCoverage(app);
InvoiceDeletionEndpoints.MapInvoiceDeletion(app);
// When the flag is false, the receiving and receipt-import routes are never mapped. Those paths
// then reach the index.html fallback instead of an API handler.
if (inventoryReceivingEnabled)
{
    ReceivingEndpoints.MapReceiving(app);
    ReceiptImportEndpoints.MapReceiptImports(app);
}

// Returns one snapshot of the workspace for the client. Receipt imports are sent with CsvText set
// to "" and exports with AuditSnapshot set to "". The with expressions build new record instances,
// so the stored records keep their contents. Receiving fields are empty unless the feature is
// enabled. ExportInvoices flattens the pages of every saved export through
// PdfService.ExportInvoicePages.
app.MapGet("/api/state", () => store.Read(state => new { state.Settings, state.Accounts, state.Rules, state.Documents, state.Batches, state.History, state.GlReviews, state.MonthlyStatements, state.Shipments, ReceivingReviews = inventoryReceivingEnabled ? state.ReceivingReviews : Enumerable.Empty<ReceivingLineReview>(), ReceivingEntries = inventoryReceivingEnabled ? state.ReceivingEntries : [], ReceiptImports = inventoryReceivingEnabled ? state.ReceiptImports.Select(import => import with { CsvText = "" }) : [], ReceivingLines = inventoryReceivingEnabled ? ReceivingService.Lines(state) : [], ExportInvoices = state.Exports.SelectMany(PdfService.ExportInvoicePages), Exports = state.Exports.Select(e => e with { AuditSnapshot = "" }) }));
app.MapGet("/api/health", () => new { status = "ready", ok = true });
if (inventoryReceivingEnabled)
{
    // The caller's date string goes straight to InventoryPaperwork.Build together with the current
    // UTC time. Any date parsing or rejection happens there.
    app.MapGet("/api/inventory/parts-not-received", (string date, CancellationToken ct) =>
            store.Read(state => InventoryPaperwork.Build(state, date, DateTimeOffset.UtcNow, ct)))
        .WithSummary("Review signed outstanding detailed-invoice quantities and explicitly unknown lines as of a date.")
        .Produces<PartsNotReceivedReport>()
        .Produces(400);

    // The report is built exactly as in the JSON route above and then rendered to PDF. The raw
    // date query value is placed in the download file name.
    app.MapGet("/api/inventory/parts-not-received/pdf", (string date, CancellationToken ct) =>
            store.Read(state => TypedResults.File(
                InventoryPaperwork.Pdf(InventoryPaperwork.Build(state, date, DateTimeOffset.UtcNow, ct), ct),
                "application/pdf",
                $"parts-billed-not-received-{date}.pdf")))
        .WithSummary("Download the dated Parts Billed Not Received inventory report without changing accounting or receiving.")
        .Produces(StatusCodes.Status200OK, contentType: "application/pdf")
        .Produces(400);

    // The date query value is passed through to AnnotatedDetailPdfService.Build along with the
    // Store and the batch and invoice route values.
    app.MapGet("/api/inventory/{batchId}/invoices/{number}/annotated", (string batchId, string number, string date, CancellationToken ct) =>
            store.Read(state => TypedResults.File(
                AnnotatedDetailPdfService.Build(store, state, batchId, number, ct, date),
                "application/pdf")))
        .WithSummary("View a separate annotated invoice detail PDF; uncertain source rows are never crossed out.")
        .Produces(StatusCodes.Status200OK, contentType: "application/pdf")
        .Produces(400);
}
// The file name uses data.Month from the built report rather than the raw query string. The
// response is marked inline with no-store so browsers display the PDF and do not cache it.
app.MapGet("/api/gl-review/monthly-summary", (string month, HttpResponse response, CancellationToken cancellationToken) =>
    store.Read(state =>
    {
        // Cancellation is checked before any report work starts. The token is then passed on to
        // the PDF rendering step.
        cancellationToken.ThrowIfCancellationRequested();
        var data = MonthlyReport.Build(state, month, DateTimeOffset.UtcNow);
        var bytes = MonthlyReport.Pdf(data, state.Settings, cancellationToken);
        response.Headers.ContentDisposition = $"inline; filename=\"gm-monthly-summary-{data.Month}.pdf\"";
        response.Headers.CacheControl = "no-store";
        return TypedResults.File(bytes, "application/pdf");
    }))
    .WithSummary("Generate a one-page monochrome monthly invoice infographic using historical GL coding where available.")
    .Produces(StatusCodes.Status200OK, contentType: "application/pdf")
    .Produces(400);

// Checks run in this order: the body must be a multipart form, then the attachment count, then
// each file's size, then the combined size. Only after all checks pass is any file copied into
// memory.
app.MapPost("/api/feedback", async (HttpRequest request, CancellationToken cancellationToken) =>
{
    Accounting.Require(request.HasFormContentType, "Submit feedback as a multipart form.");
    var form = await request.ReadFormAsync(cancellationToken);
    var screenshots = form.Files.ToList();
    Accounting.Require(screenshots.Count <= FeedbackInbox.MaximumAttachments, "Attach no more than 3 screenshots.");
    // A zero-length file fails this check just as an oversized one does.
    Accounting.Require(screenshots.All(file => file.Length > 0 && file.Length <= FeedbackInbox.MaximumAttachmentBytes),
        "Each screenshot must be at most 5 MB.");
    Accounting.Require(screenshots.Sum(file => file.Length) <= FeedbackInbox.MaximumTotalAttachmentBytes,
        "Screenshots must total no more than 15 MB.");
    var attachments = new List<byte[]>();
    foreach (var file in screenshots)
    {
        await using var content = new MemoryStream();
        await file.CopyToAsync(content, cancellationToken);
        attachments.Add(content.ToArray());
    }
    // Missing category or message fields arrive as empty strings from StringValues.ToString. Any
    // rules about their content are applied inside FeedbackInbox.Add.
    feedbackInbox.Add(form["category"].ToString(), form["message"].ToString(), attachments);
    return TypedResults.Ok(new { ok = true });
}).WithSummary("Append a local feature or fix request and optional screenshots to the Markdown inbox.");
// Creates or updates the single GL review record for a batch id and invoice number pair. The Batch
// and Invoice calls only confirm that both exist; a missing one throws and becomes a 400.
app.MapPost("/api/batches/{id}/invoices/{number}/gl-review", (string id, string number, UpdateGlReviewRequest request) => store.Update(state =>
{
    var batch = Batch(state, id);
    _ = Invoice(batch, number);
    // A null date is rejected, but "" is accepted, which clears the submission date.
    if (request.SubmittedDate is null)
        throw new ArgumentException("Submission date must be blank or a valid YYYY-MM-DD date.");
    var date = request.SubmittedDate;
    Accounting.Require(date == "" || DateOnly.TryParseExact(date, "yyyy-MM-dd", out _),
        "Submission date must be blank or a valid YYYY-MM-DD date.");
    if (request.Note is null)
        throw new ArgumentException("GL review notes must be at most 500 characters.");
    var note = request.Note;
    // The 500-character limit is checked on the untrimmed note, and the note is stored trimmed.
    Accounting.Require(note.Length <= 500, "GL review notes must be at most 500 characters.");
    var review = state.GlReviews.FirstOrDefault(r => r.BatchId == id && r.InvoiceNumber == number);
    if (review is null)
    {
        review = new GlReviewRecord { BatchId = id, InvoiceNumber = number };
        state.GlReviews.Add(review);
    }
    review.SubmittedDate = date;
    review.Reviewed = request.Reviewed;
    review.Note = note.Trim();
    return review;
})).WithSummary("Save the manual GL submission date, verification checkoff, and note for one imported invoice.");
// Creates or updates the flagged coding error on the invoice's GL review record and leaves the
// invoice's own coding unchanged. Each text field is trimmed before its length check, so a value
// made only of spaces fails the "> 0" check.
app.MapPost("/api/batches/{id}/invoices/{number}/coding-error", (string id, string number, GlCodingErrorRequest request) => store.Update(state =>
{
    var batch = Batch(state, id);
    _ = Invoice(batch, number);
    if (request.Subject is not { } rawSubject)
        throw new ArgumentException("Coding-error subject is required and must be at most 200 characters.");
    var subject = rawSubject.Trim();
    if (request.Description is not { } rawDescription)
        throw new ArgumentException("Coding-error description is required and must be at most 2,000 characters.");
    var description = rawDescription.Trim();
    if (request.Correction is not { } rawCorrection)
        throw new ArgumentException("Requested correction is required and must be at most 2,000 characters.");
    var correction = rawCorrection.Trim();
    Accounting.Require(subject.Length is > 0 and <= 200, "Coding-error subject is required and must be at most 200 characters.");
    Accounting.Require(description.Length is > 0 and <= 2000, "Coding-error description is required and must be at most 2,000 characters.");
    Accounting.Require(correction.Length is > 0 and <= 2000, "Requested correction is required and must be at most 2,000 characters.");

    var review = state.GlReviews.FirstOrDefault(r => r.BatchId == id && r.InvoiceNumber == number);
    if (review is null)
    {
        review = new GlReviewRecord { BatchId = id, InvoiceNumber = number };
        state.GlReviews.Add(review);
    }
    var existing = review.CodingError;
    // The change check compares the trimmed new text with what is stored. Resubmitting identical
    // text keeps the verification flag and CorrectedAt. Editing any field keeps the original
    // FlaggedAt but resets CorrectionVerified to false and CorrectedAt to null, which reopens the
    // follow-up.
    var changed = existing is not null
                  && (existing.Subject != subject || existing.Description != description || existing.Correction != correction);
    review.CodingError = new GlCodingError(
        subject,
        description,
        correction,
        existing?.FlaggedAt ?? DateTimeOffset.UtcNow,
        existing is not null && !changed && existing.CorrectionVerified,
        existing is null || changed ? null : existing.CorrectedAt);
    return review;
})).WithSummary("Flag or update a coding error without changing the invoice coding or GL checkoff.");
app.MapPost("/api/batches/{id}/invoices/{number}/account-corrections",
        (string id, string number, RecordGlAccountCorrectionRequest request, IGlAccountCorrectionService service, CancellationToken ct) =>
            TypedResults.Ok(service.Record(id, number, request, ct)))
    .WithName("RecordGlAccountCorrection")
    .WithSummary("Record accounting-side account corrections, preserving original invoice/export coding and manual GL checkoffs.")
    .Produces(400);
// Runs under store.Read, so it changes nothing in the workspace. The saved coded invoice is passed
// as a delegate, not as bytes, so it is rendered only inside CodingErrorEmail.Create.
app.MapPost("/api/batches/{id}/invoices/{number}/coding-error/email-draft", (string id, string number, CodingErrorEmailRequest request) =>
    store.Read(state =>
    {
        var batch = Batch(state, id);
        var invoice = Invoice(batch, number);
        var bytes = CodingErrorEmail.Create(request, number,
            () => pdf.SavedCodedInvoice(state, batch, invoice));
        return TypedResults.File(bytes, "message/rfc822", "coding-error.eml");
    }))
    .WithSummary("Download an unsent coding-error email draft with only the matching saved stamped invoice attached; does not save or send the error.")
    .Produces(400);

// Fails with 400 unless both a review record and a flagged coding error already exist. Verifying
// stamps CorrectedAt with the current UTC time; un-verifying clears it.
app.MapPost("/api/batches/{id}/invoices/{number}/coding-error/verification", (string id, string number, VerifyGlCorrectionRequest request) => store.Update(state =>
{
    var batch = Batch(state, id);
    _ = Invoice(batch, number);
    var review = state.GlReviews.FirstOrDefault(r => r.BatchId == id && r.InvoiceNumber == number)
                 ?? throw new ArgumentException("No GL review record exists for this invoice.");
    var error = review.CodingError ?? throw new ArgumentException("No coding error is flagged for this invoice.");
    review.CodingError = error with
    {
        CorrectionVerified = request.Verified,
        CorrectedAt = request.Verified ? DateTimeOffset.UtcNow : null
    };
    return review;
})).WithSummary("Mark a coding correction verified or reopen its follow-up; this does not set the invoice checkoff.");
// Exactly one file is required. The month must be YYYY-MM with a month from 01 to 12, so a month
// of 13 or 00 is rejected. Only the file extension is checked here; the PDF content goes to
// pdf.Upload.
app.MapPost("/api/gl-statements", async (HttpRequest request, CancellationToken cancellationToken) =>
{
    var form = await request.ReadFormAsync(cancellationToken);
    Accounting.Require(form.Files.Count == 1, "Upload one monthly statement PDF.");
    var month = form["month"].ToString();
    Accounting.Require(Regex.IsMatch(month, @"^\d{4}-(0[1-9]|1[0-2])$"), "Choose a valid statement month.");
    var file = form.Files[0];
    Accounting.Require(Path.GetExtension(file.FileName).Equals(".pdf", StringComparison.OrdinalIgnoreCase),
        "Monthly statement must be a PDF.");
    await using var memory = new MemoryStream();
    await file.CopyToAsync(memory, cancellationToken);
    var document = pdf.Upload(memory.ToArray(), file.FileName) with { Kind = "monthly-statement" };
    return store.Update(state =>
    {
        // The document is inserted or replaced by Id, and any earlier statement for the same month
        // is removed. Each month therefore has at most one statement record.
        var existing = state.Documents.FindIndex(d => d.Id == document.Id);
        if (existing < 0) state.Documents.Add(document); else state.Documents[existing] = document;
        var record = new MonthlyStatementRecord(month, document.Id, DateTimeOffset.UtcNow);
        state.MonthlyStatements.RemoveAll(s => s.Month == month);
        state.MonthlyStatements.Add(record);
        return record;
    });
})
    .WithSummary("Store one monthly GM statement PDF for archival reference only; it is not matched to invoices.");

// Validates and saves the workspace settings. The dealership guard allows a save in three cases:
// the store number and trimmed name are unchanged, nothing was saved before (both blank), or
// confirmDealershipChange is true. Because && binds tighter than ||, each of those three
// conditions stands on its own.
app.MapPost("/api/settings", (WorkspaceSettings settings, bool? confirmDealershipChange) => store.Update(state =>
{
    // The pattern allows 1 to 999 with no leading zero, so "07" fails while "7" and "700" pass.
    Accounting.Require(settings.StoreNumber == "" || (settings.StoreNumber is not null && Regex.IsMatch(settings.StoreNumber, @"^[1-9]\d{0,2}$")),
        "Store number must be blank or 1 to 999. It does not constrain account codes.");
    Accounting.Require(settings.DealershipName.Length <= 100, "Dealership name must be at most 100 characters.");
    Accounting.Require(settings.ServicePdc is not null && (settings.ServicePdc == "" || Regex.IsMatch(settings.ServicePdc, @"^\d{1,8}$")),
        "Service PDC must be blank or 1 to 8 digits; leading zeros are preserved.");
    Accounting.Require(settings.CustomMessages is { Count: 4 } &&
        settings.CustomMessages.All(message => message is not null && message.Length <= 100),
        "Provide four custom messages, each at most 100 characters including line breaks. Leave unused messages blank.");
    Accounting.Require(settings.CustomMessageLabels is { Count: 4 } &&
        settings.CustomMessageLabels.All(label => label is not null && label.Trim().Length is > 0 and <= 12),
        "Provide four nonblank button labels, each at most 12 characters.");
    Accounting.Require(settings.CustomMessageModes is { Count: 4 } &&
        settings.CustomMessageModes.All(mode => mode is "replace" or "append"),
        "Choose Replace or Append for each custom message button.");
    // Blank stamp slots are ignored when checking for duplicates. For example,
    // ["4000","","4000",""] has 1 distinct nonblank code but 2 nonblank codes, so it is rejected.
    Accounting.Require(settings.StampAccounts is { Count: 4 } &&
                       settings.StampAccounts.All(code => code == "" || Accounting.IsValidAccountCode(code)) &&
                       settings.StampAccounts.Where(code => code != "").Distinct().Count() ==
                       settings.StampAccounts.Count(code => code != ""),
        "Provide four stamp-code slots. Leave unused slots blank; entered codes must be distinct and 1 to 60 characters without whitespace or control characters.");
    Accounting.Require(settings.StoreNumber == state.Settings.StoreNumber &&
                       settings.DealershipName.Trim() == state.Settings.DealershipName ||
                       state.Settings.StoreNumber == "" && state.Settings.DealershipName == "" ||
                       confirmDealershipChange == true,
        "Unlock dealership editing and acknowledge the warning before changing saved dealership information. Existing accounts and invoice coding will not be converted.");
    // When the stamp codes change, Accounting.Invalidate is called and every invoice's placement
    // confirmation is cleared. The stamp then has to be placed again before approval.
    if (!settings.StampAccounts.SequenceEqual(state.Settings.StampAccounts))
    {
        Accounting.Invalidate(state);
        foreach (var invoice in state.Batches.SelectMany(batch => batch.Invoices)) invoice.PlacementConfirmed = false;
    }
    // Values are saved in normalized form: the name and messages trimmed, the labels trimmed and
    // upper-cased with the invariant culture, and the recipient and template lists passed through
    // Accounting's normalizers.
    state.Settings = settings with
    {
        DealershipName = settings.DealershipName.Trim(),
        CustomMessages = settings.CustomMessages.Select(message => message.Trim()).ToList(),
        CustomMessageLabels = settings.CustomMessageLabels.Select(label => label.Trim().ToUpperInvariant()).ToList(),
        CodingErrorRecipients = Accounting.NormalizeCodingErrorRecipients(settings.CodingErrorRecipients),
        PacketEmailTemplates = Accounting.NormalizePacketEmailTemplates(settings.PacketEmailTemplates)
    };
    return state.Settings;
}));
// Creates or updates an account. A null Code or Department is rejected, while "" is kept as blank.
// A blank Id gets a new 32-character hex GUID, which fits the 64-character limit.
app.MapPost("/api/accounts", (Account account) => store.Update(state =>
{
    if (account.Code is not { } rawCode)
        throw new ArgumentException("Account code must be provided; leave unverified codes blank.");
    if (account.Department is not { } rawDepartment)
        throw new ArgumentException("Department must be provided; leave unverified departments blank.");
    var item = account with { Id = account.Id == "" ? Guid.NewGuid().ToString("N") : account.Id, Code = rawCode.Trim(), Department = rawDepartment.Trim() };
    Accounting.Require(item.Id.Length <= 64, "Invalid account ID.");
    Accounting.ValidateAccount(item, state);
    // The fingerprint is taken before the replacement so UpdateAccountApprovals can compare the
    // old workspace with the new one, using the previous version of this account if there was one.
    var beforeFingerprint = Accounting.Fingerprint(state);
    var existingForInvalidation = state.Accounts.FirstOrDefault(a => a.Id == item.Id);
    state.Accounts.RemoveAll(a => a.Id == item.Id);
    state.Accounts.Add(item);
    // After the new account is inserted, every account and every active rule is validated again
    // against the updated state. This catches references that the change has broken.
    foreach (var existingAccount in state.Accounts) Accounting.ValidateAccount(existingAccount, state);
    foreach (var rule in state.Rules.Where(r => r.Active)) Accounting.ValidateRule(rule, state);
    Accounting.UpdateAccountApprovals(state, beforeFingerprint, existingForInvalidation, item);
    return item;
}));
// An account that is referenced anywhere returns 409, and a missing account returns 404.
app.MapDelete("/api/accounts/{id}", (string id) => store.Update(state =>
{
    var account = state.Accounts.FirstOrDefault(a => a.Id == id);
    if (account is null) return Results.NotFound(new { error = "Account not found." });

    // References are searched in invoice allocations, rule shares, other accounts' split shares
    // and historical allocations. A split share that points to the account itself does not count
    // as a reference.
    var referenced = state.Batches.SelectMany(b => b.Invoices).Any(i => i.Allocations.Any(a => a.AccountId == id)) ||
                     state.Rules.Any(r => r.Shares.Any(s => s.AccountId == id)) ||
                     state.Accounts.Any(a => a.Id != id && a.SplitShares.Any(s => s.AccountId == id)) ||
                     state.History.Any(h => h.Allocations.Any(a => a.AccountId == id));
    if (referenced)
    {
        app.Logger.LogWarning("Blocked deletion of referenced account {AccountId}", id);
        return Results.Conflict(new { error = "This entry is used by an invoice, rule, saved split, or historical record and cannot be deleted. Keep it to preserve saved coding, or remove its references first." });
    }

    // Approved invoices whose fingerprint matched the workspace before the deletion are moved to
    // the new fingerprint, so removing an unused account does not make them look stale. Invoices
    // approved under any other fingerprint are left alone.
    var beforeFingerprint = Accounting.Fingerprint(state);
    state.Accounts.Remove(account);
    var afterFingerprint = Accounting.Fingerprint(state);
    foreach (var invoice in state.Batches.SelectMany(batch => batch.Invoices)
                 .Where(invoice => invoice.Approved && invoice.ApprovalFingerprint == beforeFingerprint))
        invoice.ApprovalFingerprint = afterFingerprint;
    return Results.NoContent();
}))
    .WithSummary("Delete an unused charge/account entry without changing invoice approvals.")
    .Produces(204)
    .Produces(404)
    .Produces(409);
// Only the batch and its GL review records are removed. Saved exports and their PDFs remain in
// state.Exports.
app.MapDelete("/api/batches/{id}", (string id) => store.Update(state =>
{
    var batch = state.Batches.FirstOrDefault(b => b.Id == id);
    if (batch is null) return Results.NotFound(new { error = "Batch not found." });
    state.Batches.Remove(batch);
    state.GlReviews.RemoveAll(review => review.BatchId == id);
    return Results.NoContent();
}))
    .WithSummary("Delete an imported invoice batch and its GL review records. Saved accounting packets are retained.")
    .Produces(204)
    .Produces(404);
// Inserts or replaces a rule by Id. The version is always the stored version plus one, so a new
// rule starts at 1 and a rule stored at version 3 is saved as 4, whatever version the client sent.
app.MapPost("/api/rules", (CodingRule rule) => store.Update(state =>
{
    var existing = state.Rules.FirstOrDefault(r => r.Id == rule.Id);
    var item = rule with
    {
        Id = rule.Id == "" ? Guid.NewGuid().ToString("N") : rule.Id,
        Version = (existing?.Version ?? 0) + 1
    };
    Accounting.ValidateRule(item, state);
    state.Rules.RemoveAll(r => r.Id == item.Id);
    state.Rules.Add(item);
    return item;
}));

app.MapPost("/api/rules/{id}/parts", (string id, AddRulePartRequest request) =>
    store.Update(state =>
        Accounting.AddRulePart(id, request.PartNumber, state, request.MoveFromOtherLists)))
    .WithSummary("Append one shipped part to a saved parts list, optionally moving it from other active lists without changing invoice approvals.");

// Each AddRulePart call works on the same state and sees the parts added before it. The value
// returned is the rule after the last addition.
app.MapPost("/api/batches/{id}/invoices/{number}/parts-list/{ruleId}", (string id, string number, string ruleId, bool skipMapped = false) =>
    store.Update(state =>
    {
        // Avoid adding the same part more than once in one invoice request.
        var parts = Invoice(Batch(state, id), number)
            .Lines.Select(line => line.PartNumber)
            .Where(part => !string.IsNullOrWhiteSpace(part))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        Accounting.Require(parts.Count > 0, "No shipped part numbers were extracted from this invoice.");
        // With skipMapped, a part is dropped when another active "part" rule already lists it.
        // Part tokens are compared trimmed and without regard to case.
        if (skipMapped)
        {
            parts = parts.Where(part => !state.Rules.Any(r =>
                    r.Id != ruleId && r.Active && r.MatchKind == "part" &&
                    Accounting.PartTokens(r.MatchValue).Contains(part.Trim(), StringComparer.OrdinalIgnoreCase)))
                .ToList();
            Accounting.Require(parts.Count > 0, "Every extracted part is already coded in another active parts list; nothing was added.");
        }
        var updated = Accounting.AddRulePart(ruleId, parts[0], state, false);
        foreach (var part in parts.Skip(1)) updated = Accounting.AddRulePart(ruleId, part, state, false);
        return updated;
    })).WithSummary("Append all extracted shipped parts from one invoice to a saved parts list atomically; skipMapped=true skips parts already coded in another active list instead of failing.");
// The PDF is uploaded outside store.Update; only registering the document happens inside it. A
// blank kind is stored as "evidence".
app.MapPost("/api/upload", async (HttpRequest request) =>
{
    var form = await request.ReadFormAsync();
    Accounting.Require(form.Files.Count == 1, "Upload one evidence PDF.");
    var file = form.Files[0];
    await using var memory = new MemoryStream();
    await file.CopyToAsync(memory);
    var kind = form["kind"].ToString();
    Accounting.Require(kind is "" or "evidence" or "historical-original", "Invalid upload kind.");
    var document = pdf.Upload(memory.ToArray(), file.FileName) with { Kind = kind == "" ? "evidence" : kind };
    store.Update(state =>
    {
        var existing = state.Documents.FindIndex(d => d.Id == document.Id);
        // A document already stored under the same Id is replaced only when the new upload's kind
        // is evidence. Re-uploading it as a historical original leaves the stored entry as it is.
        if (existing < 0)
        {
            state.Documents.Add(document);
        }
        else if (document.Kind == "evidence")
        {
            state.Documents[existing] = document;
        }
        return true;
    });
    return new { document, text = pdf.ExtractText(document.Id) };
});
// All three named parts are required, and their hashes must be distinct. For example, choosing the
// same file twice gives fewer than 3 distinct hashes and is rejected before pdf.Import runs.
app.MapPost("/api/import", async (HttpRequest request) =>
{
    var form = await request.ReadFormAsync();
    var documents = new List<DocumentRef>();
    foreach (var name in new[] { "statement", "summary", "detail" })
    {
        var file = form.Files.GetFile(name);
        Accounting.Require(file is not null, $"Missing {name} PDF.");
        await using var memory = new MemoryStream();
        await file.CopyToAsync(memory);
        documents.Add(pdf.Upload(memory.ToArray(), file.FileName));
    }
    Accounting.Require(documents.Select(d => d.Hash).Distinct().Count() == 3, "Choose three distinct GM source documents.");
    var batch = pdf.Import(documents[0], documents[1], documents[2]);
    return RegisterImportedBatch(batch, documents);
});
// The form must contain exactly two files, and they must be named summary and detail. The response
// is 201 Created, with a Location header pointing to the new batch's audit route.
app.MapPost("/api/import-small", async (HttpRequest request, CancellationToken cancellationToken) =>
{
    var form = await request.ReadFormAsync(cancellationToken);
    Accounting.Require(form.Files.Count == 2, "Upload one summary PDF and one detailed PDF.");
    var documents = new List<DocumentRef>();
    foreach (var name in new[] { "summary", "detail" })
    {
        var file = form.Files.GetFile(name);
        Accounting.Require(file is not null, $"Missing {name} PDF.");
        await using var memory = new MemoryStream();
        await file.CopyToAsync(memory, cancellationToken);
        documents.Add(pdf.Upload(memory.ToArray(), file.FileName));
    }
    Accounting.Require(documents[0].Hash != documents[1].Hash,
        "Choose distinct summary and detailed source documents.");
    var batch = pdf.ImportInvoices(documents[0], documents[1]);
    var response = RegisterImportedBatch(batch, documents);
    return TypedResults.Created($"/api/batches/{response.Id}/audit", response);
}).WithSummary("Import summary and detailed invoices without a weekly statement.");
// Adds an imported batch to state, or returns the batch already stored when it is not an export
// archive, has the same small-batch flag and has identical statement, summary and detail hashes.
// Importing the same files again therefore creates nothing. New invoices inherit coding from
// earlier copies of the same invoice.
Batch RegisterImportedBatch(Batch batch, List<DocumentRef> documents) => store.Update(state =>
{
    var existingBatch = state.Batches.FirstOrDefault(b => !b.IsExportArchive &&
                                                         b.IsSmallBatch == batch.IsSmallBatch &&
                                                         b.Statement.Hash == batch.Statement.Hash &&
                                                         b.Summary.Hash == batch.Summary.Hash &&
                                                         b.Detail.Hash == batch.Detail.Hash);
    if (existingBatch is not null) return existingBatch;

    foreach (var invoice in batch.Invoices)
    {
        // Matches come from every batch, export archives included, and share number, date and
        // customer. Batches are ordered newest first, so index 0 is the most recent copy.
        var matches = state.Batches.OrderByDescending(b => b.Created)
            .SelectMany(b => b.Invoices.Select(i => (Batch: b, Invoice: i)))
            .Where(row => row.Invoice.Number == invoice.Number && row.Invoice.Date == invoice.Date &&
                          row.Invoice.Customer == invoice.Customer)
            .ToList();
        if (matches.Count == 0) continue;
        // Any earlier copy with a different net or type stops the whole import before the batch is
        // added.
        Accounting.Require(matches.All(row => row.Invoice.Net == invoice.Net && row.Invoice.Type == invoice.Type),
            $"Invoice {invoice.Number} has a different net or type in another batch. Correct the source documents before importing.");
        // Only inherit saved coding when every coded matching record agrees.
        var postedMatches = matches.Where(row => row.Invoice.AlreadyPostedToAccounting).ToList();
        var codedMatches = matches
            .Where(row => row.Invoice.Allocations.Count > 0 || row.Invoice.IsRalvevan)
            .ToList();
        var inheritedPostedMatches = codedMatches.Where(row => row.Invoice.AlreadyPostedToAccounting).ToList();
        // When some coded copies are already posted, only those posted copies are used as the
        // source and checked for agreement. Unposted coded copies that disagree with them then do
        // not block the import.
        if (inheritedPostedMatches.Count > 0) codedMatches = inheritedPostedMatches;
        // The source is picked in this order: the newest coded copy, then the newest posted copy,
        // then the newest match of any kind.
        var source = codedMatches.Count > 0 ? codedMatches[0] : postedMatches.Count > 0 ? postedMatches[0] : matches[0];
        var sourceInvoice = source.Invoice;
        var sourceCoding = Signature(sourceInvoice);
        Accounting.Require(codedMatches.All(row => Signature(row.Invoice) == sourceCoding),
            $"Invoice {invoice.Number} has conflicting saved coding in earlier batches. Resolve that coding before importing.");
        invoice.AlreadyPostedToAccounting = postedMatches.Count > 0;
        invoice.Allocations = sourceInvoice.Allocations.ToList();
        invoice.IsRalvevan = sourceInvoice.IsRalvevan;
        invoice.RalvevanInvoiceReferences = sourceInvoice.RalvevanInvoiceReferences.Select(row => new RalvevanInvoiceReference(row.PartNumber, row.InvoiceNumbers.ToList())).ToList();
        invoice.ReviewNote = sourceInvoice.ReviewNote;
        invoice.MessageFontSize = sourceInvoice.MessageFontSize;
        invoice.FetCodedSeparate = sourceInvoice.FetCodedSeparate;
        invoice.ShowCodingDescriptions = sourceInvoice.ShowCodingDescriptions;
        // The stamp page is mapped by its position within the source's selected version. For
        // example, source detail pages [12,13] with stamp page 13 give offset 1. New detail pages
        // [40,41] then give 41, while new pages [40] fall back to 40. When the new invoice lacks
        // that version entirely, its version and stamp page stay as imported.
        var sourcePages = sourceInvoice.SelectedVersion == "summary"
            ? sourceInvoice.SummaryPages
            : sourceInvoice.DetailPages;
        var currentPages = sourceInvoice.SelectedVersion == "summary"
            ? invoice.SummaryPages
            : invoice.DetailPages;
        if (currentPages.Count > 0)
        {
            invoice.SelectedVersion = sourceInvoice.SelectedVersion;
            var offset = sourcePages.IndexOf(sourceInvoice.StampPage);
            invoice.StampPage = currentPages[offset >= 0 && offset < currentPages.Count ? offset : 0];
        }
        invoice.StampX = sourceInvoice.StampX;
        invoice.StampY = sourceInvoice.StampY;
        invoice.StampWidth = sourceInvoice.StampWidth;
        invoice.StampStyle = sourceInvoice.StampStyle;
        // Approval and placement confirmation are not copied. The note records where the prior
        // data came from and whether this invoice is excluded from exports.
        var priorCoding = invoice.AlreadyPostedToAccounting ? "Already in accounting" :
            sourceInvoice.Approved ? "Previously approved, not marked posted" :
            codedMatches.Count > 0 ? "Previously coded, not marked posted" : "Previously imported, not marked posted";
        var sourceBatch = source.Batch;
        var sourceDocumentName = sourceBatch.IsSmallBatch ? sourceBatch.Summary.OriginalName : sourceBatch.Statement.OriginalName;
        invoice.ReimportNote = priorCoding + ". Prior information from batch \"" + sourceDocumentName + "\". " +
            (codedMatches.Count > 0 ? "Saved coding and stamp settings copied. " : "No saved allocation coding or RALVEVAN instruction was available. ") +
            (invoice.AlreadyPostedToAccounting ? "Excluded from accounting exports." : "Review coding and preview placement before approving or exporting again.");
    }
    // Only documents whose Id is not already stored are added, so a shared PDF is registered once.
    foreach (var document in documents)
        if (!state.Documents.Any(d => d.Id == document.Id)) state.Documents.Add(document);
    state.Batches.Add(batch);
    return batch;
});
app.MapGet("/api/batches/{id}/audit", (string id) => store.Read(state => Accounting.Audit(Batch(state, id), state)));
app.MapGet("/api/batches/{id}/invoices/{number}/summary", (string id, string number) => store.Read(state =>
{
    var batch = Batch(state, id);
    return pdf.Summary(batch, Invoice(batch, number));
}));
// A summary is computed only when the invoice has summary pages. A null fetCodedSeparate is passed
// through unchanged to Accounting.Suggest.
app.MapGet("/api/batches/{id}/invoices/{number}/suggest", (string id, string number, bool? fetCodedSeparate) => store.Read(state =>
{
    var batch = Batch(state, id);
    var invoice = Invoice(batch, number);
    var summary = invoice.SummaryPages.Count > 0 ? pdf.Summary(batch, invoice) : null;
    return Accounting.Suggest(invoice, state, fetCodedSeparate, summary);
}));
// Saves draft coding and stamp placement, and approves the invoice when requested. Posted invoices
// are refused. When no references are sent, the stored RALVEVAN references are validated instead.
app.MapPost("/api/batches/{id}/invoices/{number}/review", (string id, string number, ReviewRequest review) => store.Update(state =>
{
    var batch = Batch(state, id);
    var invoice = Invoice(batch, number);
    Accounting.Require(!invoice.AlreadyPostedToAccounting,
        "This invoice is already posted to accounting. Remove that status before changing or approving its coding.");
    Accounting.Require(review.Allocations.Count <= 20 && review.Allocations.All(a => a.Note.Length <= 120),
        "Provide at most 20 allocation rows with notes of at most 120 characters.");
    var ralvevanReferences = Accounting.ValidateRalvevanInvoiceReferences(invoice, review.RalvevanInvoiceReferences ?? invoice.RalvevanInvoiceReferences);
    // RALVEVAN invoices allow a 4000-character instruction and default to a 16-point font; other
    // invoices allow 100 characters and default to 10 points.
    var messageLimit = review.IsRalvevan ? 4000 : 100;
    Accounting.Require(review.ReviewNote.Length <= messageLimit,
        $"Printed instruction must be at most {messageLimit} characters including line breaks.");
    // For a RALVEVAN invoice, coding is validated against the allocations as sent, before any
    // splits are expanded, even when the request is only a draft.
    if (review.IsRalvevan)
        Accounting.ValidateInvoiceCoding(review.Allocations, invoice.Net, true, review.ReviewNote, state);
    var fontSize = review.MessageFontSize ?? (review.IsRalvevan ? 16m : 10m);
    // Account splits are expanded before any limit or approval check. The checks below and the
    // stored allocations therefore see the expanded rows.
    var expanded = Accounting.ExpandAccountSplits(review.Allocations, state);
    Accounting.Require(review.SelectedVersion is "summary" or "detail", "Choose summary or detail.");
    Accounting.Require(review.StampStyle is "parts" or "custom", "Choose a valid stamp style.");
    var selectedPages = review.SelectedVersion == "summary" ? invoice.SummaryPages : invoice.DetailPages;
    Accounting.Require(selectedPages.Contains(review.StampPage), "Selected stamp page does not belong to this invoice version.");
    Accounting.Require(review.StampX >= 0 && review.StampY >= 0 && review.StampWidth >= 250, "Invalid stamp position/width.");
    Accounting.Require(fontSize is >= 8 and <= 24, "Message font size must be between 8 and 24 points.");
    // Approval requires no open reconciliation issues on the invoice or the batch, valid expanded
    // coding and confirmed placement. A draft only requires every expanded row to reference an
    // existing account and no more than 20 rows after expansion.
    if (review.Approved)
    {
        Accounting.Require(invoice.Issues.Count == 0 && batch.Issues.Count == 0, "Resolve document reconciliation issues by correcting the source files before approval.");
        Accounting.ValidateInvoiceCoding(expanded, invoice.Net, review.IsRalvevan, review.ReviewNote, state);
        Accounting.Require(review.PlacementConfirmed, "Confirm PDF preview and stamp placement.");
    }
    else
    {
        Accounting.Require(expanded.All(a => state.Accounts.Any(account => account.Id == a.AccountId)) && expanded.Count <= 20,
            "Invalid draft allocations.");
    }
    invoice.Allocations = expanded;
    invoice.SelectedVersion = review.SelectedVersion;
    invoice.StampPage = review.StampPage;
    invoice.StampX = review.StampX;
    invoice.StampY = review.StampY;
    invoice.StampWidth = review.StampWidth;
    invoice.StampStyle = review.StampStyle;
    invoice.PlacementConfirmed = review.PlacementConfirmed;
    invoice.ReviewNote = review.ReviewNote;
    invoice.MessageFontSize = fontSize;
    invoice.FetCodedSeparate = review.FetCodedSeparate;
    invoice.ShowCodingDescriptions = review.ShowCodingDescriptions;
    invoice.RalvevanInvoiceReferences = ralvevanReferences;
    invoice.IsRalvevan = review.IsRalvevan;
    // Approval is cleared first, so any saved edit leaves the invoice unapproved unless this same
    // request approves it again.
    invoice.Approved = false;
    invoice.ApprovedAt = null;
    if (review.Approved)
    {
        // Validate that the stamped packet can be generated before
        // marking the invoice approved in the workspace.
        pdf.Packet(batch, state, true, invoice.Number);
        invoice.Approved = true;
        invoice.ApprovedAt = DateTimeOffset.UtcNow;
        // LearnParts runs before the fingerprint below is computed, so the stored fingerprint
        // reflects the workspace as this approval leaves it.
        Accounting.LearnParts(invoice, state);
    }
    invoice.ApprovalFingerprint = invoice.Approved ? Accounting.Fingerprint(state) : "";
    return invoice;
}));
app.MapPost("/api/batches/{id}/invoices/{number}/posted", (string id, string number, UpdateInvoicePostedRequest request) => store.Update(state =>
{
    var invoice = Invoice(Batch(state, id), number);
    // Nothing changes when the posted flag is already at the requested value. A real change clears
    // approval, the approval fingerprint and placement confirmation.
    if (invoice.AlreadyPostedToAccounting != request.AlreadyPostedToAccounting)
    {
        invoice.AlreadyPostedToAccounting = request.AlreadyPostedToAccounting;
        invoice.Approved = false;
        invoice.ApprovedAt = null;
        invoice.ApprovalFingerprint = "";
        invoice.PlacementConfirmed = false;
    }
    return invoice;
})).WithSummary("Save whether an invoice is already posted to accounting; status changes clear its approval.");
// The overlap header defaults to "false". The callback overwrites it and adds the maximum stamp
// coordinates, formatted with the invariant culture so the client can parse them.
app.MapGet("/api/batches/{id}/invoices/{number}/preview", (string id, string number, HttpResponse response) => store.Read(state =>
{
    response.Headers["X-Stamp-Overlap"] = "false";
    return Results.File(pdf.Packet(Batch(state, id), state, true, number, true,
        (overlap, maxX, maxY) =>
        {
            response.Headers["X-Stamp-Overlap"] = overlap ? "true" : "false";
            response.Headers["X-Stamp-Max-X"] = maxX.ToString(CultureInfo.InvariantCulture);
            response.Headers["X-Stamp-Max-Y"] = maxY.ToString(CultureInfo.InvariantCulture);
        }), "application/pdf");
})).WithSummary("Preview the stamp with red overlap warnings; approval and export still reject overlapping placement.");
// Runs the same draft checks as the review route but never allows approval or placement
// confirmation. Packet receives the batch rather than this request, so the draft values are set on
// the invoice object before rendering. The final true argument selects the sample-page rendering
// described in the summary.
app.MapPost("/api/batches/{id}/invoices/{number}/practice-preview", (string id, string number, ReviewRequest review, HttpResponse response) =>
    store.Read(state =>
    {
        var batch = Batch(state, id);
        var invoice = Invoice(batch, number);
        Accounting.Require(!review.Approved && !review.PlacementConfirmed,
            "Practice previews cannot approve or confirm placement.");
        Accounting.Require(review.Allocations is not null && review.Allocations.Count <= 20 &&
            review.Allocations.All(a => a is not null && a.Note is not null && a.Note.Length <= 120),
            "Provide at most 20 allocation rows with notes of at most 120 characters.");
        Accounting.Require(review.SelectedVersion is "summary" or "detail", "Choose summary or detail.");
        Accounting.Require(review.StampStyle is "parts" or "custom", "Choose a valid stamp style.");
        var selectedPages = review.SelectedVersion == "summary" ? invoice.SummaryPages : invoice.DetailPages;
        Accounting.Require(selectedPages.Contains(review.StampPage), "Selected stamp page does not belong to this invoice version.");
        Accounting.Require(review.StampX >= 0 && review.StampY >= 0 && review.StampWidth >= 250, "Invalid stamp position/width.");
        Accounting.Require(review.ReviewNote is not null && review.ReviewNote.Length <= (review.IsRalvevan ? 4000 : 100),
            "Printed instruction is too long.");
        var fontSize = review.MessageFontSize ?? (review.IsRalvevan ? 16m : 10m);
        Accounting.Require(fontSize is >= 8 and <= 24, "Message font size must be between 8 and 24 points.");
        invoice.Allocations = Accounting.ExpandAccountSplits(review.Allocations, state);
        Accounting.Require(invoice.Allocations.Count <= 20 &&
            invoice.Allocations.All(a => state.Accounts.Any(account => account.Id == a.AccountId)),
            "Invalid draft allocations.");
        invoice.SelectedVersion = review.SelectedVersion;
        invoice.StampPage = review.StampPage;
        invoice.StampX = review.StampX;
        invoice.StampY = review.StampY;
        invoice.StampWidth = review.StampWidth;
        invoice.StampStyle = review.StampStyle;
        invoice.IsRalvevan = review.IsRalvevan;
        invoice.ReviewNote = review.ReviewNote;
        invoice.MessageFontSize = fontSize;
        invoice.ShowCodingDescriptions = review.ShowCodingDescriptions;
        response.Headers["X-Stamp-Overlap"] = "false";
        response.Headers.CacheControl = "no-store";
        return Results.File(pdf.Packet(batch, state, true, number, true,
            (overlap, maxX, maxY) =>
            {
                response.Headers["X-Stamp-Overlap"] = overlap ? "true" : "false";
                response.Headers["X-Stamp-Max-X"] = maxX.ToString(CultureInfo.InvariantCulture);
                response.Headers["X-Stamp-Max-Y"] = maxY.ToString(CultureInfo.InvariantCulture);
            }, true), "application/pdf");
    })).WithSummary("Preview temporary coding on a synthetic sample page without saving or exposing a stamped source invoice.")
    .Produces(StatusCodes.Status200OK, contentType: "application/pdf")
    .Produces(400);
// The id is turned into a file path by store.DocumentPath and the file is served as a PDF.
app.MapGet("/api/documents/{id}", (string id) => Results.File(store.DocumentPath(id), "application/pdf"));
app.MapGet("/api/documents/{id}/text", (string id) => new { text = pdf.ExtractText(id) });
app.MapGet("/api/history-source/{id}", (string id) => pdf.HistoricalSource(id));
// Adds or edits a historical coding example. The stated page is checked against the evidence PDF's
// page count using PdfPig, and the document is disposed right after the check. Allocations are
// validated only when the example is marked verified.
app.MapPost("/api/history", (HistoryRequest request) => store.Update(state =>
{
    Accounting.Require(request.InvoiceNumber.Length > 0 && DateOnly.TryParseExact(request.InvoiceDate, "yyyy-MM-dd", out _),
        "Historical invoice number and YYYY-MM-DD date are required.");
    Accounting.Require(request.SelectedVersion is "summary" or "detail", "Choose a historical page version.");
    Accounting.Require(File.Exists(store.DocumentPath(request.DocumentId)), "Upload the historical evidence PDF first.");
    using (var source = PdfDocument.Open(store.DocumentPath(request.DocumentId)))
        Accounting.Require(request.DocumentPage >= 0 && request.DocumentPage < source.NumberOfPages,
            "Choose a valid coded evidence page.");
    Accounting.Require(request.Transcription.Trim().Length > 0 && request.Type.Trim().Length > 0 &&
                       request.Signature.Trim().Length > 0,
        "Transcription, invoice type and matching signature are required.");
    if (request.Verified) Accounting.ValidateAllocations(request.Allocations, request.Net, state);
    // When a paired original is given, its invoice with the same number must match the request's
    // net, date and signature.
    if (request.OriginalDocumentId != "")
    {
        var original = pdf.HistoricalSource(request.OriginalDocumentId)
            .FirstOrDefault(i => i.Number == request.InvoiceNumber);
        Accounting.Require(original is not null && original.Net == request.Net && original.Date == request.InvoiceDate &&
                           Accounting.Signature(original) == request.Signature,
            "Transcription identity/amount/signature differs from the paired historical GM original.");
    }
    Accounting.Require(request.Id == "" || state.History.Any(h => h.Id == request.Id), "Historical example to edit was not found.");
    // A document id and invoice number pair may be recorded only once. When editing, the record's
    // own entry is excluded from this check.
    Accounting.Require(!state.History.Any(h => h.Id != request.Id && h.DocumentId == request.DocumentId &&
                                               h.InvoiceNumber == request.InvoiceNumber),
        "This historical evidence is already recorded.");
    var item = new HistoryExample(request.Id == "" ? Guid.NewGuid().ToString("N") : request.Id,
        request.InvoiceNumber, request.InvoiceDate, request.Type, request.Signature, request.Net,
        request.Allocations, request.SelectedVersion, request.DocumentId, request.Transcription,
        request.Verified, DateTimeOffset.UtcNow, request.DocumentPage, request.OriginalDocumentId);
    state.History.RemoveAll(h => h.Id == item.Id);
    state.History.Add(item);
    return item;
}));
// Allocations are validated only when an example is being marked verified. Un-verifying always
// succeeds once the example is found.
app.MapPost("/api/history/{id}/verification", (string id, bool verified) => store.Update(state =>
{
    var index = state.History.FindIndex(h => h.Id == id);
    Accounting.Require(index >= 0, "Historical example not found.");
    var item = state.History[index];
    if (verified) Accounting.ValidateAllocations(item.Allocations, item.Net, state);
    state.History[index] = item with { Verified = verified };
    return state.History[index];
}));
ExportRecord SaveExport(Batch batch, AppState state)
{
    // Render the accounting packet once so the saved bytes and their hash match.
    var bytes = pdf.Packet(batch, state, false);
    // The fingerprint is the lowercase hex SHA-256 of the exact bytes written to disk. Later
    // integrity checks compare against it without regard to case.
    var fingerprint = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
    var saveId = Guid.NewGuid().ToString("N");
    var fileName = $"accounting-{saveId}.pdf";
    var exportPath = Path.Combine(store.Root, "exports", fileName);
    var temporaryPath = exportPath + ".tmp";
    // The bytes go to a .tmp file and are then moved to a new GUID-based name without overwriting.
    // The finally block removes the temporary file if the move did not happen.
    try
    {
        File.WriteAllBytes(temporaryPath, bytes);
        File.Move(temporaryPath, exportPath, overwrite: false);
    }
    finally
    {
        if (File.Exists(temporaryPath)) File.Delete(temporaryPath);
    }
    var exportedAt = DateTimeOffset.UtcNow;
    // Snapshots are captured only for unposted invoices and only when none exists yet (??=), so an
    // earlier export's snapshot is kept. The audit JSON is serialized after this step, so it
    // includes these snapshots.
    foreach (var invoice in batch.Invoices.Where(invoice => !invoice.AlreadyPostedToAccounting))
        invoice.GlCodingSnapshot ??= GlCoding.Capture(invoice, state.Accounts, exportedAt, "export");
    var audit = JsonSerializer.Serialize(new
    {
        batch,
        accounts = state.Accounts,
        rules = state.Rules,
        historicalExamples = state.History.Where(h => h.Verified),
        workspaceFingerprint = Accounting.Fingerprint(state)
    }, Store.Json);
    var record = new ExportRecord(saveId, batch.Id, exportedAt, fingerprint, fileName, audit, "");
    state.Exports.Add(record);
    return record;
}
app.MapPost("/api/batches/{id}/export", (string id) => store.Update(state => SaveExport(Batch(state, id), state)));
// Moves the approved, unposted invoices into a new export-archive batch and saves a packet for it.
// Archives themselves cannot be exported this way. SaveExport runs first, so if rendering throws,
// the source batch and its reviews are left unchanged.
app.MapPost("/api/batches/{id}/export-approved", (string id, CancellationToken ct) => store.Update(state =>
{
    ct.ThrowIfCancellationRequested();
    var batch = Batch(state, id);
    Accounting.Require(!batch.IsExportArchive, "Select an active batch to export approved invoices.");
    var approvedInvoices = batch.Invoices
        .Where(invoice => invoice.Approved && !invoice.AlreadyPostedToAccounting).ToList();
    Accounting.Require(approvedInvoices.Count > 0, "Approve at least one invoice before exporting.");
    var archive = new Batch
    {
        IsSmallBatch = batch.IsSmallBatch,
        IsExportArchive = true,
        SourceBatchId = batch.Id,
        Statement = batch.Statement,
        Summary = batch.Summary,
        Detail = batch.Detail,
        Issues = batch.Issues.ToList(),
        Invoices = approvedInvoices
    };
    var saved = SaveExport(archive, state);
    var numbers = approvedInvoices.Select(invoice => invoice.Number).ToHashSet();
    // The moved invoices are removed from the source batch by number. Their GL and receiving
    // reviews are then pointed at the archive's Id so their history follows them.
    batch.Invoices.RemoveAll(invoice => numbers.Contains(invoice.Number));
    foreach (var review in state.GlReviews.Where(review => review.BatchId == batch.Id && numbers.Contains(review.InvoiceNumber)))
        review.BatchId = archive.Id;
    for (var index = 0; index < state.ReceivingReviews.Count; index++)
    {
        var review = state.ReceivingReviews[index];
        if (review.BatchId == batch.Id && numbers.Contains(review.InvoiceNumber))
            state.ReceivingReviews[index] = review with { BatchId = archive.Id };
    }
    state.Batches.Add(archive);
    return saved;
})).WithSummary("Export only currently approved invoices into a separate saved batch, preserving GL and receiving history.")
    .Produces<ExportRecord>()
    .Produces(400);
app.MapGet("/api/exports/{id}", (string id, bool? inline) => store.Read(state =>
{
    var export = state.Exports.FirstOrDefault(e => e.Id == id) ?? throw new ArgumentException("Export not found.");
    // An empty display name falls back to the stored file name, and ".pdf" is added when missing.
    // For example, "March" downloads as "March.pdf". With inline=true, no download name is passed,
    // so the PDF is served without an attachment name.
    var displayName = string.IsNullOrWhiteSpace(export.DisplayName)
        ? export.FileName
        : export.DisplayName.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase)
            ? export.DisplayName
            : export.DisplayName + ".pdf";
    return Results.File(Path.Combine(store.Root, "exports", export.FileName), "application/pdf",
        inline == true ? null : displayName);
}));
app.MapPost("/api/exports/{id}/rename", (string id, RenameExportRequest request) => store.RenameExport(id, request.Name))
    .WithSummary("Rename a saved accounting packet's PDF on disk and its display/download name; preserve its contents and audit snapshot.");
// The request is validated before the export is looked up. The file on disk must exist and its
// SHA-256 must equal the saved fingerprint before an email draft is built.
app.MapPost("/api/exports/{id}/email-draft", (string id, PacketEmailRequest request) => store.Read(state =>
{
    PacketEmail.Validate(request);
    var export = state.Exports.FirstOrDefault(item => item.Id == id)
                 ?? throw new ArgumentException("Saved accounting packet not found.");
    var path = Path.Combine(store.Root, "exports", export.FileName);
    if (!File.Exists(path))
        throw new ArgumentException("The saved accounting packet PDF is missing. Restore it from a backup before composing an email.");
    var bytes = File.ReadAllBytes(path);
    if (!Convert.ToHexString(SHA256.HashData(bytes)).Equals(export.Fingerprint, StringComparison.OrdinalIgnoreCase))
        throw new ArgumentException("The saved accounting packet failed its integrity check. Restore it from a backup before composing an email.");
    var message = PacketEmail.Create(request, bytes, export.FileName);
    return TypedResults.File(message, "message/rfc822", "accounting-packet-email.eml");
}))
    .WithSummary("Download an unsent email draft with the complete selected saved accounting packet attached; does not send email.")
    .Produces(400);
app.MapDelete("/api/exports/{id}", (string id) => store.DeleteExport(id)
        ? Results.NoContent()
        : Results.NotFound(new { error = "Saved accounting packet not found." }))
    .WithSummary("Permanently delete a saved accounting packet, its PDF, and its export audit snapshot; preserve source invoices and GL reviews.")
    .Produces(204)
    .Produces(404);
app.MapGet("/api/backup", () => Results.File(store.Backup(), "application/zip", "gm-coder-backup.zip"));
// The confirmation field must be exactly "RESTORE" and there must be exactly one uploaded file.
// The ZIP is buffered in memory and passed to store.Restore, and the response tells the client a
// restart is required.
app.MapPost("/api/restore", async (HttpRequest request) =>
{
    var form = await request.ReadFormAsync();
    Accounting.Require(form["confirmation"] == "RESTORE", "Type RESTORE to confirm backup restoration into an unused workspace.");
    Accounting.Require(form.Files.Count == 1, "Upload one backup ZIP.");
    await using var memory = new MemoryStream();
    await form.Files[0].CopyToAsync(memory);
    store.Restore(memory.ToArray());
    return new { ok = true, restartRequired = true };
});
// Any path not matched by an endpoint or a static file falls back to index.html.
app.MapFallbackToFile("index.html");
app.Run();

// Serializes allocations, the RALVEVAN flag and its references, and the review note with
// Store.Json, producing a string used to compare saved coding between copies of an invoice. Stamp
// placement is not included. Allocation order matters, because rows are serialized in sequence.
static string Signature(Invoice invoice)
{
    return JsonSerializer.Serialize(new { invoice.Allocations, invoice.IsRalvevan, invoice.RalvevanInvoiceReferences, invoice.ReviewNote }, Store.Json);
}

// Looks up a batch by exact Id. A missing batch throws ArgumentException, which the first
// middleware turns into a 400 response.
static Batch Batch(AppState state, string id)
{
    return state.Batches.FirstOrDefault(b => b.Id == id) ?? throw new ArgumentException("Batch not found.");
}

// Looks up an invoice by exact, case-sensitive number within one batch. A missing invoice throws
// ArgumentException, which becomes a 400 response.
static Invoice Invoice(Batch batch, string number)
{
    return batch.Invoices.FirstOrDefault(i => i.Number == number) ?? throw new ArgumentException("Invoice not found.");
}
