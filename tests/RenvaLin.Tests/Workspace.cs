/*
 * Provides shared test steps that drive the program only through its HTTP endpoints: creating
 * accounts, uploading generated PDF sets, building review and rule payloads, approving invoices
 * and reading state. Import results come back as JsonElement, and the small Invoice and Id helpers
 * pull values out of them for later calls such as Approve.
 */
using System.Text.Json;

namespace RenvaLin.Tests;

/// <summary>Common steps of the jobs, through the program's own endpoints.</summary>
public static class Workspace
{
    /// <summary>
    /// The invoice total matches its lines: 100 + 50 = 150.00.
    /// </summary>
    public static readonly TestInvoice Oil = new("19000001", "2026-01-05", 150.00m, "STOCK ORDER",
        new TestLine("19300001", 100m, 2), new TestLine("19300002", 50m));
    /// <summary>
    /// A single line of 80 matches the 80.00 total.
    /// </summary>
    public static readonly TestInvoice Brakes = new("19000002", "2026-01-06", 80.00m, "STOCK ORDER", new TestLine("19300003", 80m));

    /// <summary>
    /// Posts with an empty id so a new account is created, and returns the id the server assigns;
    /// department is left empty only when code is empty.
    /// </summary>
    public static async Task<string> Account(this HttpClient client, string label, string code, bool active = true, params object[] splitShares) =>
        (await client.Post("/api/accounts", new { id = "", label, code, department = code == "" ? "" : "Parts", active, source = "manual", splitShares })
            .Json200()).GetProperty("id").GetString()!;

    /// <summary>
    /// A full week import uploads the statement, summary and detail PDFs, all generated from the
    /// same invoices.
    /// </summary>
    public static Task<JsonElement> ImportWeek(this HttpClient client, params TestInvoice[] invoices) =>
        client.Upload("/api/import", ("statement", "statement.pdf", Files.Statement("2026-01-08", invoices)),
            ("summary", "summary.pdf", Files.Summary(invoices)), ("detail", "detail.pdf", Files.Detail(invoices))).Json200();

    /// <summary>
    /// The small import sends only the summary and detail PDFs, with no statement.
    /// </summary>
    public static Task<JsonElement> ImportSmall(this HttpClient client, params TestInvoice[] invoices) =>
        client.Upload("/api/import-small", ("summary", "summary.pdf", Files.Summary(invoices)), ("detail", "detail.pdf", Files.Detail(invoices))).Json200();

    /// <summary>
    /// The stamp goes on the page the server reported for the invoice, at a fixed position;
    /// approved sets placementConfirmed too, so an approved review always confirms placement.
    /// </summary>
    public static object Review(JsonElement invoice, bool approved, params (string AccountId, decimal Amount)[] allocations) => new
    {
        allocations = allocations.Select(row => new { accountId = row.AccountId, amount = row.Amount, note = "" }),
        selectedVersion = "summary", stampPage = invoice.GetProperty("stampPage").GetInt32(), stampX = 185, stampY = 480, stampWidth = 250,
        stampStyle = "parts", placementConfirmed = approved, approved, reviewNote = ""
    };

    /// <summary>
    /// The review URL is keyed by batch id and invoice number.
    /// </summary>
    public static Task<JsonElement> Approve(this HttpClient client, string batchId, JsonElement invoice, params (string AccountId, decimal Amount)[] allocations) =>
        client.Post($"/api/batches/{batchId}/invoices/{invoice.GetProperty("number").GetString()}/review", Review(invoice, true, allocations)).Json200();

    /// <summary>
    /// Builds a part-matching rule that sends 100 percent to one account, with an empty id, version
    /// 0 and no effective dates.
    /// </summary>
    public static object Rule(string name, string parts, string accountId) => new
    {
        id = "", name, matchKind = "part", matchValue = parts, sign = "", shares = new[] { new { accountId, percent = 100m } },
        active = true, effectiveFrom = "", effectiveTo = "", version = 0
    };

    public static async Task<JsonElement> State(this HttpClient client) => await client.GetAsync("/api/state").Json200();

    /// <summary>
    /// Picks one invoice from a batch's invoices array, the first by default.
    /// </summary>
    public static JsonElement Invoice(this JsonElement batch, int index = 0) => batch.GetProperty("invoices")[index];
    public static string Id(this JsonElement item) => item.GetProperty("id").GetString()!;
}
