/*
 * Keeps the whole application state as one JSON row in a SQLite file under Root, next to PDFs in a
 * documents folder and named packet PDFs in an exports folder. One lock serializes all access in
 * this process. Update loads the row inside a transaction, lets a callback change it, and writes
 * it back before committing. Export rename and delete change files inside that callback and undo
 * the file change if an exception escapes before the commit returns. Backup zips the state and
 * both folders, and Restore checks such a zip's state and files before it writes them into an
 * unused workspace.
 */
using System.Data.Common;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;
namespace RenvaLin;
public sealed class Store
{
    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive matching, and the same
    /// options are used to store the state, load it, back it up and restore it.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    public string Root { get; }
    /// <summary>
    /// The lock guards every state read and write. Monitor locks are re-entrant, so RenameExport
    /// and DeleteExport can hold it and still call Update, which takes it again.
    /// </summary>
    private readonly object gate = new();
    public Store(string root)
    {
        Root = root;
        // Both subfolders must exist before any export or document path built from Root is used.
        Directory.CreateDirectory(Root);
        Directory.CreateDirectory(Path.Combine(Root, "documents"));
        Directory.CreateDirectory(Path.Combine(Root, "exports"));
        using var connection = Open();
        using var command = connection.CreateCommand();
        // The CHECK on id=1 allows only one row, so the table holds a single state document and
        // never a history of them.
        command.CommandText = "CREATE TABLE IF NOT EXISTS app_state(id INTEGER PRIMARY KEY CHECK(id=1), json TEXT NOT NULL);";
        command.ExecuteNonQuery();
        command.CommandText = "SELECT COUNT(*) FROM app_state";
        // A first run finds no row and seeds it with the starter accounts. Later runs keep the row
        // that is already there.
        if (Convert.ToInt32(command.ExecuteScalar()) == 0)
        {
            var state = new AppState { Accounts = DraftAccounts() };
            command.CommandText = "INSERT INTO app_state VALUES(1,$json)";
            command.Parameters.AddWithValue("$json", JsonSerializer.Serialize(state, Json));
            command.ExecuteNonQuery();
        }
        // This no-op update loads and checks the stored schema version at startup. It also runs
        // GlCoding.Initialize on the state and writes the result back, so the stored JSON matches
        // what later updates will see.
        Update(_ => true);
    }
    private SqliteConnection Open()
    {
        // Each call opens a new connection to coding.db under Root, and the caller owns and
        // disposes it.
        var connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = Path.Combine(Root, "coding.db") }.ToString());
        connection.Open();
        return connection;
    }
    public T Read<T>(Func<AppState, T> read)
    {
        lock (gate)
        {
            // Reads get a freshly deserialized copy, so changes the callback makes to it are never
            // saved.
            return read(Load());
        }
    }
    /// <summary>
    /// The callback's changes are saved only if it returns normally. An exception skips Commit, and
    /// disposing the uncommitted transaction rolls it back, so the stored row stays as it was.
    /// </summary>
    public T Update<T>(Func<AppState, T> update)
    {
        lock (gate)
        {
            using var connection = Open();
            using var transaction = connection.BeginTransaction();
            var state = Load(connection, transaction);
            // GlCoding.Initialize runs before and after the callback, so the callback sees the
            // state in that form and the saved JSON is in that form too.
            GlCoding.Initialize(state);
            var result = update(state);
            GlCoding.Initialize(state);
            using var command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = "UPDATE app_state SET json=$json WHERE id=1";
            command.Parameters.AddWithValue("$json", JsonSerializer.Serialize(state, Json));
            command.ExecuteNonQuery();
            transaction.Commit();
            return result;
        }
    }
    /// <summary>
    /// When a connection is passed in, the read joins that connection and transaction. Otherwise a
    /// temporary connection is opened and disposed here.
    /// </summary>
    private AppState Load(SqliteConnection? existing = null, SqliteTransaction? transaction = null)
    {
        using var connection = existing is null ? Open() : null;
        using var command = (existing ?? connection!).CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "SELECT json FROM app_state WHERE id=1";
        var state = JsonSerializer.Deserialize<AppState>((string)command.ExecuteScalar()!, Json);
        if (state is null) throw new InvalidDataException("Stored state is empty.");
        // Only schema version 1 is accepted, and any other version stops loading instead of
        // misreading the data.
        if (state.SchemaVersion != 1) throw new InvalidDataException("Unsupported database schema.");
        return state;
    }
    public string DocumentPath(string id)
    {
        // Document ids must be 64 hex characters, the length of a SHA-256 hex digest, which
        // Restore checks against the file's bytes. This keeps ids from adding path separators or
        // dots to the path.
        if (id.Length != 64 || !id.All(Uri.IsHexDigit)) throw new ArgumentException("Invalid document identifier.");
        return Path.Combine(Root, "documents", id + ".pdf");
    }
    private static void ValidateExportFileName(string fileName)
    {
        // The 84-character limit is the 80-character packet name from RenameExport plus ".pdf".
        // Requiring Length > 4 rejects a bare ".pdf". Comparing with Trim rejects leading or
        // trailing spaces.
        Accounting.Require(!string.IsNullOrWhiteSpace(fileName)
            && fileName.Length <= 84 && fileName.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase)
            && fileName.Length > 4 && !fileName.Any(c => char.IsControl(c) || "\\/:*?\"<>|".Contains(c))
            && fileName == fileName.Trim(),
            "Enter a valid PDF filename without path separators or Windows filename characters.");
        // The device-name test uses the text before the first period with trailing spaces removed.
        // For example, "COM1.pdf" yields "COM1" and "aux .notes.pdf" yields "aux", and both are
        // rejected.
        Accounting.Require(!Regex.IsMatch((fileName.Split('.')[0].TrimEnd(' ')), @"^(CON|PRN|AUX|NUL|CLOCK\$|CONIN\$|CONOUT\$|COM[1-9¹²³]|LPT[1-9¹²³])$", RegexOptions.IgnoreCase),
            "Choose a filename that is not a reserved Windows device name.");
    }
    public ExportRecord RenameExport(string id, string requestedName)
    {
        // A null name becomes empty and fails the length check below. Example: "Q3 packet" becomes
        // "Q3 packet.pdf", while "Q3.PDF" keeps its own extension.
        var name = requestedName?.Trim() ?? "";
        Accounting.Require(name.Length is > 0 and <= 80, "Enter a packet name of 1 to 80 characters.");
        Accounting.Require(!name.EndsWith('.'), "Packet names cannot end with a period.");
        var fileName = name.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase) ? name : name + ".pdf";
        // The new name is checked before the lock is taken, so bad input fails without opening the
        // database.
        ValidateExportFileName(fileName);
        lock (gate)
        {
            string? oldPath = null, newPath = null;
            var moved = false;
            try
            {
                return Update(state =>
                {
                    var index = state.Exports.FindIndex(export => export.Id == id);
                    Accounting.Require(index >= 0, "Export not found.");
                    var existing = state.Exports[index];
                    // The stored name is checked again before it is joined to the exports path, so
                    // a bad record cannot point the move outside that folder.
                    ValidateExportFileName(existing.FileName);
                    // Filenames must stay unique among exports without regard to case, which
                    // matches Windows file-system behaviour.
                    Accounting.Require(!state.Exports.Any(other => other.Id != id && string.Equals(other.FileName, fileName, StringComparison.OrdinalIgnoreCase)),
                        "Another saved packet already uses that filename. Choose a different name.");
                    oldPath = Path.Combine(Root, "exports", existing.FileName);
                    newPath = Path.Combine(Root, "exports", fileName);
                    Accounting.Require(File.Exists(oldPath), "The saved packet PDF is missing from the exports directory.");
                    // An identical name skips the move and only updates DisplayName.
                    if (!string.Equals(existing.FileName, fileName, StringComparison.Ordinal))
                    {
                        // A rename that changes only the case, such as "report.pdf" to
                        // "Report.pdf", skips the existence test because on a case-insensitive
                        // disk the target is the source file itself.
                        Accounting.Require(string.Equals(existing.FileName, fileName, StringComparison.OrdinalIgnoreCase) || (!File.Exists(newPath) && !Directory.Exists(newPath)),
                            "A file or directory already uses that filename. Choose a different name.");
                        // The move runs inside the Update callback, before the state row is
                        // written and committed, and overwrite is false so it never replaces
                        // another file.
                        File.Move(oldPath, newPath, overwrite: false);
                        moved = true;
                    }
                    var updated = existing with { FileName = fileName, DisplayName = name };
                    state.Exports[index] = updated;
                    // Only the returned copy has its AuditSnapshot cleared. The stored record
                    // keeps its snapshot.
                    return updated with { AuditSnapshot = "" };
                });
            }
            catch
            {
                // SQLite commits only after File.Move succeeds. If the move succeeds and the
                // state write fails, preserve the exact PDF bytes by restoring their old path.
                if (moved)
                    File.Move(newPath!, oldPath!, overwrite: false);
                throw;
            }
        }
    }
    /// <summary>
    /// Returns false and touches nothing when the id is unknown. Returns true once both the PDF and
    /// its record are gone.
    /// </summary>
    public bool DeleteExport(string id)
    {
        lock (gate)
        {
            string? path = null;
            byte[]? contents = null;
            var deleted = false;
            try
            {
                return Update(state =>
                {
                    var export = state.Exports.FirstOrDefault(a => a.Id == id);
                    if (export is null) return false;
                    ValidateExportFileName(export.FileName);
                    // If another record points at the same file, deleting it would leave that
                    // record without its PDF, so the delete is refused.
                    Accounting.Require(!state.Exports.Any(other => other.Id != id && string.Equals(other.FileName, export.FileName, StringComparison.OrdinalIgnoreCase)),
                        "Another saved packet references this PDF. Deletion was cancelled to preserve it.");
                    path = Path.Combine(Root, "exports", export.FileName);
                    Accounting.Require(File.Exists(path), "The saved packet PDF is missing. No packet record was deleted.");
                    // The bytes are read into memory before deleting, so the catch block below can
                    // rewrite them if the state write fails.
                    contents = File.ReadAllBytes(path);
                    File.Delete(path);
                    deleted = true;
                    state.Exports.Remove(export);
                    return true;
                });
            }
            catch
            {
                // File.Delete happens before the SQLite commit. Restore the exact PDF if the
                // transaction fails, using a no-overwrite create to avoid replacing an
                // independently published file at the same deterministic path.
                if (deleted)
                {
                    // If a file has appeared at this path in the meantime, CreateNew throws
                    // instead of replacing it.
                    using var stream = new FileStream(path!, FileMode.CreateNew, FileAccess.Write, FileShare.None);
                    stream.Write(contents);
                    // flushToDisk asks the operating system to write the restored PDF to disk
                    // before the original exception is rethrown.
                    stream.Flush(flushToDisk: true);
                }
                throw;
            }
        }
    }
    public byte[] Backup()
    {
        lock (gate)
        {
            using var output = new MemoryStream();
            using (var zip = new ZipArchive(output, ZipArchiveMode.Create, leaveOpen: true))
            {
                using (var stream = zip.CreateEntry("state.json").Open()) JsonSerializer.Serialize(stream, Load(), Json);
                foreach (var directory in new[] { "documents", "exports" })
                    foreach (var file in Directory.EnumerateFiles(Path.Combine(Root, directory)))
                        zip.CreateEntryFromFile(file, directory + "/" + Path.GetFileName(file));
            }
            // The archive is disposed before ToArray, because the zip's central directory is
            // written only on dispose, and leaveOpen keeps the stream readable after that.
            return output.ToArray();
        }
    }
    /// <summary>
    /// All checks and file reads run before Update. Files are written and the state is replaced
    /// only inside that single transaction.
    /// </summary>
    public void Restore(byte[] bytes)
    {
        using var input = new MemoryStream(bytes);
        using var zip = new ZipArchive(input, ZipArchiveMode.Read);
        // The 500 MB limit adds up the uncompressed entry lengths from the zip directory, so it is
        // checked before any entry is extracted.
        Accounting.Require(zip.Entries.Sum(e => e.Length) <= 500L * 1024 * 1024, "Backup exceeds the 500 MB expanded limit.");
        Accounting.Require(zip.Entries.Select(e => e.FullName).Distinct().Count() == zip.Entries.Count, "Backup contains duplicate filenames.");
        AppState restored;
        using (var stream = (zip.GetEntry("state.json") ?? throw new ArgumentException("Backup state.json is missing.")).Open())
            restored = JsonSerializer.Deserialize<AppState>(stream, Json) ?? throw new ArgumentException("Backup state is empty.");
        Accounting.Require(restored.SchemaVersion == 1, "Unsupported backup version.");
        // Recipient and email-template settings are normalized before account and rule validation,
        // so those checks see the normalized form.
        restored.Settings = restored.Settings with { CodingErrorRecipients = Accounting.NormalizeCodingErrorRecipients(restored.Settings.CodingErrorRecipients), PacketEmailTemplates = Accounting.NormalizePacketEmailTemplates(restored.Settings.PacketEmailTemplates) };
        Accounting.Require(restored.Accounts.Select(a => a.Id).Distinct().Count() == restored.Accounts.Count, "Duplicate backup accounts.");
        foreach (var account in restored.Accounts) Accounting.ValidateAccount(account, restored);
        foreach (var rule in restored.Rules) Accounting.ValidateRule(rule, restored);
        // This collects every document id referenced anywhere in the restored state, with empty
        // ids left out and duplicates removed. Receipt imports count only when their source kind
        // is "pdf".
        var referenced = restored.Documents.Select(d => d.Id)
            .Concat(restored.Batches.SelectMany(b => new[] { b.Statement.Id, b.Summary.Id, b.Detail.Id }))
            .Concat(restored.ReceivingReviews.Select(r => r.SourceDocumentId))
            .Concat(restored.ReceiptImports.Where(import => import.SourceKind == "pdf").Select(import => import.SourceDocumentId))
            .Concat(restored.History.Select(h => h.DocumentId))
            .Concat(restored.History.Where(h => h.OriginalDocumentId != "").Select(h => h.OriginalDocumentId))
            .Concat(restored.MonthlyStatements.Select(s => s.DocumentId))
            .Where(id => id != "").Distinct().ToList();
        var validated = new List<(string Path, byte[] Bytes)>();
        foreach (var id in referenced)
        {
            var path = DocumentPath(id);
            var entry = zip.GetEntry("documents/" + id + ".pdf") ?? throw new ArgumentException("Backup is missing a referenced document.");
            // The 40 MB limit applies to each referenced document. Export entries are not checked
            // against it.
            Accounting.Require(entry.Length <= 40L * 1024 * 1024, "A backup document exceeds 40 MB.");
            using var memory = new MemoryStream();
            using (var stream = entry.Open()) stream.CopyTo(memory);
            var data = memory.ToArray();
            // The id must equal the SHA-256 hex digest of the bytes, ignoring case, so a renamed
            // or altered PDF is rejected.
            Accounting.Require(Convert.ToHexString(SHA256.HashData(data)).Equals(id, StringComparison.OrdinalIgnoreCase), "Backup document hash mismatch.");
            validated.Add((path, data));
        }
        // Duplicate export filenames are compared without regard to case, the same rule
        // RenameExport enforces.
        Accounting.Require(restored.Exports.Select(export => export.FileName).Distinct(StringComparer.OrdinalIgnoreCase).Count()
            == restored.Exports.Count, "Backup contains duplicate export filenames.");
        foreach (var export in restored.Exports)
        {
            ValidateExportFileName(export.FileName);
            var entry = zip.GetEntry("exports/" + export.FileName)
                ?? throw new ArgumentException("Backup is missing a referenced export.");
            using var memory = new MemoryStream();
            using (var stream = entry.Open()) stream.CopyTo(memory);
            var data = memory.ToArray();
            // Exports are checked against their stored Fingerprint, not their name.
            Accounting.Require(Convert.ToHexString(SHA256.HashData(data)).Equals(export.Fingerprint, StringComparison.OrdinalIgnoreCase),
                "Backup export hash mismatch.");
            validated.Add((Path.Combine(Root, "exports", export.FileName), data));
        }
        // Allocations are validated only for history entries marked Verified.
        foreach (var history in restored.History.Where(h => h.Verified))
            Accounting.ValidateAllocations(history.Allocations, history.Net, restored);
        // Months must look like four digits, a hyphen and a month number from 01 to 12, and no
        // month may appear twice.
        Accounting.Require(restored.MonthlyStatements.Select(s => s.Month).Distinct().Count()
            == restored.MonthlyStatements.Count
            && restored.MonthlyStatements.All(s => Regex.IsMatch(s.Month, @"^\d{4}-(0[1-9]|1[0-2])$")),
            "Backup contains invalid or duplicate monthly statement records.");
        Accounting.Require(restored.MonthlyStatements.All(statement => restored.Documents.Any(document => document.Id == statement.DocumentId && document.Kind == "monthly-statement")),
            "Backup contains a monthly statement without its document reference.");
        Accounting.Require(restored.WeeklyStatements.Select(s => s.WeekEnding).Distinct().Count()
            == restored.WeeklyStatements.Count, "Backup contains duplicate weekly statement attachments.");
        foreach (var statement in restored.WeeklyStatements)
        {
            WeeklyStatements.ReadWeekEnding(statement.WeekEnding);
            Accounting.Require(restored.Documents.Any(document => document.Id == statement.DocumentId),
                "Backup contains a weekly statement without its document reference.");
            // The Documents check above puts this id in the referenced list, and each path in
            // validated is distinct, so Single finds the bytes already read from the zip.
            var statementBytes = validated.Single(file => file.Path == DocumentPath(statement.DocumentId)).Bytes;
            // The week-ending date parsed from the PDF text must match the date the statement is
            // filed under.
            Accounting.Require(WeeklyStatements.Parse(PdfService.ExtractText(statementBytes)).Date == statement.WeekEnding,
                "Backup weekly statement date differs from its attached week.");
        }
        Accounting.Require(restored.GlReviews.Select(r => (r.BatchId, r.InvoiceNumber)).Distinct().Count()
            == restored.GlReviews.Count, "Backup contains duplicate GL review records.");
        foreach (var review in restored.GlReviews)
        {
            // A review must point at an existing batch invoice. SubmittedDate must be empty or in
            // yyyy-MM-dd form, and Note must be present and at most 500 characters.
            Accounting.Require(restored.Batches.Any(b => b.Id == review.BatchId
                && b.Invoices.Any(i => i.Number == review.InvoiceNumber)) && review.SubmittedDate != null
                && (review.SubmittedDate == "" || DateOnly.TryParseExact(review.SubmittedDate, "yyyy-MM-dd", out _))
                && review.Note != null && review.Note.Length <= 500, "Backup contains an invalid GL review record.");
            GlAccountCorrections.Validate(review, restored.Batches.Single(batch => batch.Id == review.BatchId)
                .Invoices.Single(invoice => invoice.Number == review.InvoiceNumber));
            var codingError = review.CodingError;
            if (codingError is not null)
                Accounting.Require(codingError.Subject.Length is > 0 and <= 200
                    && codingError.Description.Length is > 0 and <= 2000
                    && codingError.Correction.Length is > 0 and <= 2000,
                    "Backup contains an invalid coding-error record.");
        }
        // A restore is the final trust gate for an opaque JSON document. Recompute
        // any stored GL template and reject tampered code/name pairs rather than
        // carrying forward a snapshot that can no longer be verified.
        foreach (var invoice in restored.Batches.SelectMany(batch => batch.Invoices))
            if (invoice.GlCodingSnapshot is { } glSnapshot)
                GlCoding.Validate(glSnapshot, invoice);
        var shippingSources = new Dictionary<string, List<ParsedShippingShipment>>();
        // Shipping PDFs are parsed on demand and cached by id, so a document referenced by several
        // shipments is parsed only once.
        ShippingService.ValidateState(restored, id => shippingSources.TryGetValue(id, out var rows) ? rows : shippingSources[id] = ShippingPdf.Parse(validated.Single(file => file.Path == DocumentPath(id)).Bytes));
        ReceivingService.ValidateState(restored);
        ReceiptImportService.ValidateState(restored);
        ECommService.ValidateState(restored);
        // Restore writes state.json last. Earlier PDF/attachment recomputation and
        // every semantic validation intentionally occur before this transaction.
        GlCoding.Initialize(restored);
        // These run on the restored copy outside the transaction. Update later runs
        // GlCoding.Initialize on the live state as well.
        Accounting.Invalidate(restored);
        Update(current =>
        {
            // The target must hold no batches, history, exports, rules, shipments, statements,
            // receiving, receipt or e-commerce records, and no active accounts. A freshly seeded
            // store passes this check because of its starter accounts.
            Accounting.Require(current.Batches.Count == 0 && current.History.Count == 0 && current.Exports.Count == 0
                && current.Rules.Count == 0 && current.Shipments.Count == 0 && current.WeeklyStatements.Count == 0 && current.MonthlyStatements.Count == 0 && current.ReceivingReviews.Count == 0 && current.ReceivingEntries.Count == 0 && current.ReceiptImports.Count == 0 && current.ECommOrders.Count == 0 && current.ECommImportHistory.Count == 0 && current.ECommGlReviews.Count == 0
                && !current.Accounts.Any(a => a.Active),
                "Restore is only allowed into an unused workspace. Set GM_CODER_DATA to a new local folder and restart.");
            foreach (var file in validated)
            {
                // An existing file with identical bytes counts as already restored, which can
                // happen for documents named by their hash. Any difference stops the whole
                // restore.
                if (File.Exists(file.Path))
                {
                    Accounting.Require(File.ReadAllBytes(file.Path).SequenceEqual(file.Bytes), "Restore would overwrite a different existing file.");
                    continue;
                }
                // The bytes go to a temporary file first and are then moved into place without
                // overwrite. The finally block removes the temporary file if the move did not
                // happen.
                var temp = file.Path + ".restore.tmp";
                try
                {
                    File.WriteAllBytes(temp, file.Bytes);
                    File.Move(temp, file.Path, overwrite: false);
                }
                finally
                {
                    if (File.Exists(temp)) File.Delete(temp);
                }
            }
            // Each collection is replaced wholesale. AppState members not assigned here, such as
            // SchemaVersion, keep the current workspace's values.
            current.Settings = restored.Settings;
            current.Accounts = restored.Accounts;
            current.Rules = restored.Rules;
            current.Documents = restored.Documents;
            current.Batches = restored.Batches;
            current.History = restored.History;
            current.Exports = restored.Exports;
            current.GlReviews = restored.GlReviews;
            current.MonthlyStatements = restored.MonthlyStatements;
            current.WeeklyStatements = restored.WeeklyStatements;
            current.Shipments = restored.Shipments;
            current.ReceivingReviews = restored.ReceivingReviews;
            current.ReceivingEntries = restored.ReceivingEntries;
            current.ReceiptImports = restored.ReceiptImports;
            current.ECommOrders = restored.ECommOrders;
            current.ECommImportHistory = restored.ECommImportHistory;
            current.ECommGlReviews = restored.ECommGlReviews;
            return true;
        });
    }
    /// <summary>
    /// Seeds five starter accounts, each with a fresh 32-character hex Guid id, two empty strings
    /// and false, and a note asking for the code and department to be entered before activation.
    /// </summary>
    private static List<Account> DraftAccounts() => new[] { "PARTS INVENTORY", "TIRE INVENTORY", "CORE INVENTORY", "GOG/CHEMICAL INVENTORY", "FREIGHT" }
        .Select(label => new Account(Guid.NewGuid().ToString("N"), label, "", "", false, "Starter entry: enter and verify your account code and department before activation.")).ToList();
}
