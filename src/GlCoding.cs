/*
 * Freezes an invoice's ledger coding, with its account details, into a GlCodingSnapshot,
 * fingerprints that content and checks snapshots loaded from a backup. Capture builds every
 * snapshot. Initialize uses it to fill in invoices in AppState that lack one, taking the invoice
 * and account state stored in each export's audit JSON through ReadExportAudit.
 */
using Tesseract;
using UglyToad.PdfPig;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;
using System.Web;
using UglyToad.PdfPig.Content;
using static System.Reflection.BindingFlags;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json.Serialization;

namespace RenvaLin;

public static class GlCoding
{
    /// <summary>
    /// The invoice's lists are copied, so adding or removing rows on the invoice later leaves the
    /// snapshot's lists unchanged.
    /// </summary>
    public static GlCodingSnapshot Capture(Invoice invoice, List<Account> accounts, DateTimeOffset capturedAt, string source) => new(
        capturedAt,
        source,
        invoice.Number,
        invoice.Date,
        invoice.Type,
        invoice.Customer,
        invoice.Net,
        invoice.Allocations.Select(row =>
        {
            // An allocation whose account id is not in the supplied list keeps its id and amount.
            // It gets an empty code and department and a placeholder label, so a missing account
            // never stops capture.
            var account = accounts.FirstOrDefault(account => account.Id == row.AccountId);
            return new GlAllocationSnapshot(row.AccountId,
                account?.Code ?? "",
                account?.Label ?? "Historical account details unavailable",
                account?.Department ?? "",
                row.Amount,
                row.Note);
        }).ToList(),
        invoice.IsRalvevan,
        invoice.ReviewNote,
        invoice.RalvevanInvoiceReferences
            .Select(row => new RalvevanInvoiceReference(row.PartNumber, row.InvoiceNumbers.ToList()))
            .ToList(),
        invoice.SelectedVersion,
        invoice.SummaryPages.ToList(),
        invoice.DetailPages.ToList());

    /// <summary>
    /// Only the coding fields are hashed; CapturedAt and Source are left out. The same coding
    /// therefore gives the same 64-character uppercase SHA-256 hex, whether it was captured at
    /// approval or at export. The property order here and the Store.Json options both feed the
    /// hash, so changing either changes every fingerprint.
    /// </summary>
    public static string Fingerprint(GlCodingSnapshot snapshot) => Convert.ToHexString(
        SHA256.HashData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new
        {
            snapshot.Number,
            snapshot.Date,
            snapshot.Type,
            snapshot.Customer,
            snapshot.Net,
            snapshot.Allocations,
            snapshot.IsRalvevan,
            snapshot.ReviewNote,
            snapshot.RalvevanInvoiceReferences,
            snapshot.SelectedVersion,
            snapshot.SummaryPages,
            snapshot.DetailPages
        }, Store.Json))));

    public static (Batch Batch, List<Account> Accounts) ReadExportAudit(ExportRecord export)
    {
        // The batch property is required and must deserialize to a non-null Batch. An audit with
        // no accounts property yields an empty list, which makes Capture use placeholder account
        // details.
        using var document = JsonDocument.Parse(export.AuditSnapshot);
        var batch = JsonSerializer.Deserialize<Batch>(document.RootElement.GetProperty("batch"), Store.Json)
            ?? throw new InvalidDataException("Saved packet audit is missing its batch.");
        var accounts = document.RootElement.TryGetProperty("accounts", out var value)
            ? JsonSerializer.Deserialize<List<Account>>(value, Store.Json)
              ?? throw new InvalidDataException("Saved packet audit has invalid accounts.")
            : [];
        return (batch, accounts);
    }

    public static void Initialize(AppState state)
    {
        // The key is (batch id, invoice number). ToDictionary throws if one batch has two
        // snapshot-less invoices with the same number.
        var missing = state.Batches
            .SelectMany(batch => batch.Invoices
                .Where(invoice => invoice.GlCodingSnapshot is null)
                .Select(invoice => (BatchId: batch.Id, invoice)))
            .ToDictionary(row => (row.BatchId, row.invoice.Number), row => row.invoice);
        if (missing.Count == 0)
        {
            return;
        }
        // Exports are visited oldest first, and each match is removed from missing. An invoice
        // therefore takes its snapshot from the earliest export that holds it. Later exports of a
        // batch with nothing left missing are skipped without being parsed.
        foreach (var export in state.Exports.OrderBy(export => export.Created))
        {
            if (!missing.Keys.Any(key => key.BatchId == export.BatchId))
            {
                continue;
            }
            var (batch, accounts) = ReadExportAudit(export);
            // The snapshot comes from the audit's copy of the invoice, dated at the export's
            // creation. Invoices already posted to accounting are not filled in, and invoices
            // never exported keep no snapshot.
            foreach (var invoice in batch.Invoices.Where(invoice => !invoice.AlreadyPostedToAccounting))
            {
                if (missing.Remove((export.BatchId, invoice.Number), out var target))
                {
                    target.GlCodingSnapshot = Capture(invoice, accounts, export.Created, "export");
                }
            }
        }
    }

    /// <summary>
    /// An amount of 10.005 fails, because rounding to two places gives 10.00, while 10.50 passes.
    /// </summary>
    public static void Validate(GlCodingSnapshot snapshot, Invoice invoice) => Accounting.Require(
        snapshot.Number == invoice.Number
        && snapshot.Source is "approval" or "export" or "legacy-current"
        && snapshot.Date is not null
        && snapshot.Type is not null
        && snapshot.Customer is not null
        && snapshot.Allocations is { Count: <= 20 }
        && snapshot.Allocations.All(row => row is not null
            && !string.IsNullOrWhiteSpace(row.AccountId)
            && row.Code is not null
            && row.Label is not null
            && row.Department is not null
            && row.Note is { Length: <= 120 }
            && decimal.Round(row.Amount, 2) == row.Amount)
        && snapshot.RalvevanInvoiceReferences is not null
        && snapshot.RalvevanInvoiceReferences.All(row => row is not null
            && !string.IsNullOrWhiteSpace(row.PartNumber)
            && row.InvoiceNumbers is { Count: <= 100 }
            && row.InvoiceNumbers.All(number => !string.IsNullOrWhiteSpace(number) && number.Length <= 60))
        && snapshot.SummaryPages is not null
        && snapshot.DetailPages is not null
        && snapshot.SelectedVersion is "summary" or "detail"
        && snapshot.ReviewNote is { Length: <= 4000 },
        "Backup contains an invalid frozen GL coding snapshot.");
}
