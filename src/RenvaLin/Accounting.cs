using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace RenvaLin;

internal static class EmailDraft
{
    public static byte[] Create(
        string recipient, string subject, string body,
        byte[] attachment, string attachmentName)
    {
        var recipients = Accounting.NormalizeCodingErrorRecipients([recipient]);
        Accounting.Require(recipients.Count == 1, "Enter one recipient email address.");
        subject = subject?.Trim() ?? "";
        body = body?.Trim() ?? "";
        Accounting.Require(
            subject is { Length: > 0 and <= 200 } && !subject.Any(char.IsControl),
            "Email subject is required, must be at most 200 characters, and cannot contain control characters.");
        Accounting.Require(
            body is { Length: > 0 and <= 10_000 },
            "Email body is required and must be at most 10,000 characters.");
        Accounting.Require(attachment is not null && attachment.Length > 0, "The email attachment is empty.");
        Accounting.Require(
            !string.IsNullOrWhiteSpace(attachmentName) &&
            attachmentName.Length <= 100 &&
            !attachmentName.Any(character => char.IsControl(character) ||
                character is '"' or '\\' or '/' or '\n' or '\r'),
            "The email attachment name is invalid.");

        var boundary = "gm-email-" + Guid.NewGuid().ToString("N");
        var encodedSubject = string.Join("\r\n ", subject.EnumerateRunes()
            .Chunk(10)
            .Select(chunk => "=?utf-8?B?" +
                Convert.ToBase64String(Encoding.UTF8.GetBytes(string.Concat(chunk))) +
                "?="));
        // Normalise to CRLF regardless of what the browser submitted (it may use CR or LF
        // alone).
        body = body.Replace("\r\n", "\n").Replace('\r', '\n').Replace("\n", "\r\n");
        var message = new StringBuilder()
            .Append("To: ").Append(recipients[0]).Append("\r\n")
            .Append("Subject: ").Append(encodedSubject).Append("\r\n")
            .Append("Date: ").Append(DateTimeOffset.UtcNow.ToString("r")).Append("\r\n")
            // Most clients open X-Unsent messages as editable drafts instead of resending.
            .Append("X-Unsent: 1\r\n")
            .Append("MIME-Version: 1.0\r\n")
            .Append("Content-Type: multipart/mixed;\r\n boundary=\"").Append(boundary).Append("\"\r\n\r\n")
            .Append("--").Append(boundary).Append("\r\n")
            .Append("Content-Type: text/plain; charset=utf-8\r\n")
            .Append("Content-Transfer-Encoding: base64\r\n\r\n")
            .Append(Convert.ToBase64String(
                Encoding.UTF8.GetBytes(body),
                Base64FormattingOptions.InsertLineBreaks))
            .Append("\r\n")
            .Append("--").Append(boundary).Append("\r\n")
            .Append("Content-Type: application/pdf; name=\"").Append(attachmentName).Append("\"\r\n")
            .Append("Content-Disposition: attachment; filename=\"").Append(attachmentName).Append("\"\r\n")
            .Append("Content-Transfer-Encoding: base64\r\n\r\n")
            .Append(Convert.ToBase64String(attachment!, Base64FormattingOptions.InsertLineBreaks))
            .Append("\r\n")
            .Append("--").Append(boundary).Append("--\r\n");
        return Encoding.UTF8.GetBytes(message.ToString());
    }
}

public sealed class FeedbackInbox
{
    public const int MaximumAttachments = 3;
    public const int MaximumAttachmentBytes = 5 * 1024 * 1024;
    public const int MaximumMessageLength = 10_000;
    public const long MaximumTotalAttachmentBytes = 15L * 1024 * 1024;
    private readonly string markdownPath;
    private readonly string attachmentDirectory;
    private readonly object gate = new();
    private static readonly UTF8Encoding Utf8WithoutBom = new(false);

    public FeedbackInbox(string markdownPath)
    {
        this.markdownPath = Path.GetFullPath(markdownPath);
        var directory = Path.GetDirectoryName(this.markdownPath) ??
            throw new ArgumentException("Feedback file must have a parent directory.", nameof(markdownPath));
        attachmentDirectory = Path.Combine(
            directory,
            Path.GetFileNameWithoutExtension(this.markdownPath) + "_attachments");
    }

    public void Add(string category, string message, IReadOnlyList<byte[]> attachments)
    {
        Accounting.Require(category is "Feature" or "Fix", "Choose Feature or Fix.");
        message = message?.Trim() ?? "";
        Accounting.Require(
            message is { Length: > 0 and <= MaximumMessageLength },
            $"Message is required and must be at most {MaximumMessageLength} characters.");
        Accounting.Require(
            attachments.Count <= MaximumAttachments,
            $"Attach no more than {MaximumAttachments} screenshots.");
        Accounting.Require(
            attachments.All(image => image.Length is > 0 and <= MaximumAttachmentBytes),
            "Each screenshot must be at most 5 MB.");
        Accounting.Require(
            attachments.Sum(image => (long)image.Length) <= MaximumTotalAttachmentBytes,
            "Screenshots must total no more than 15 MB.");

        var imageExtensions = attachments
            .Select(ImageExtension)
            .ToList();
        var storedFiles = new List<string>();
        lock (gate)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(markdownPath)!);
            for (var index = 0; index < attachments.Count; index++)
            {
                var fileName =
                    $"{DateTimeOffset.UtcNow:yyyyMMdd-HHmmssfff}-" +
                    $"{Guid.NewGuid():N}{imageExtensions[index]}";
                Directory.CreateDirectory(attachmentDirectory);
                var filePath = Path.Combine(attachmentDirectory, fileName);
                File.WriteAllBytes(filePath, attachments[index]);
                storedFiles.Add(fileName);
            }

            var builder = new StringBuilder();
            if (!File.Exists(markdownPath))
            {
                builder.AppendLine("# Features and Fixes Inbox");
                builder.AppendLine();
                builder.AppendLine("Submissions are collected here for the coding agent to review with the user. Email delivery is not enabled.");
                builder.AppendLine();
            }
            else if (new FileInfo(markdownPath).Length > 0)
            {
                builder.AppendLine();
                builder.AppendLine();
            }

            builder
                .Append("## ")
                .Append(category)
                .Append(" · ")
                .AppendLine(DateTimeOffset.UtcNow.ToString("yyyy-MM-dd HH:mm 'UTC'"));
            builder.AppendLine();
            builder.AppendLine("**Status:** New");
            builder.AppendLine();
            builder.AppendLine("**Request:**");
            builder.AppendLine();
            var fence = CodeFence(message);
            builder.Append(fence).AppendLine("text");
            builder.AppendLine(message);
            builder.AppendLine(fence);

            if (storedFiles.Count > 0)
            {
                builder.AppendLine();
                builder.AppendLine("**Screenshots:**");
                foreach (var file in storedFiles)
                    builder
                        .Append("![Screenshot](")
                        .Append(Path.GetFileName(attachmentDirectory))
                        .Append('/')
                        .Append(file)
                        .AppendLine(")");
            }

            File.AppendAllText(markdownPath, builder.ToString(), Utf8WithoutBom);
        }
    }

    private static string ImageExtension(byte[] bytes)
    {
        if (bytes.Length >= 24 &&
            bytes.AsSpan(0, 8).SequenceEqual(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }) &&
            Encoding.ASCII.GetString(bytes, 12, 4) == "IHDR")
            return ".png";
        if (bytes.Length >= 3 && bytes[0] == 255 && bytes[1] == 216 && bytes[2] == 255)
            return ".jpg";
        if (bytes.Length >= 12 &&
            Encoding.ASCII.GetString(bytes, 0, 4) == "RIFF" &&
            Encoding.ASCII.GetString(bytes, 8, 4) == "WEBP")
            return ".webp";
        throw new ArgumentException("Screenshots must be PNG, JPEG, or WebP images.");
    }

    private static string CodeFence(string text)
    {
        var backticks = LongestRun(text, '`');
        var tildes = LongestRun(text, '~');
        var character = backticks <= tildes ? '`' : '~';
        return new string(character, Math.Max(3, Math.Min(backticks, tildes) + 1));
    }

    private static int LongestRun(string text, char character)
    {
        var longest = 0;
        var current = 0;
        foreach (var next in text)
        {
            current = next == character ? current + 1 : 0;
            longest = Math.Max(longest, current);
        }
        return longest;
    }
}

public sealed record GlAccountCorrectionsResponse(IReadOnlyList<GlAccountCorrection> AccountCorrections);

public sealed class GlAccountCorrectionService(Store store, TimeProvider time) : IGlAccountCorrectionService
{
    public GlAccountCorrectionsResponse Record(
        string batchId, string number, RecordGlAccountCorrectionRequest request,
        CancellationToken ct)
        => store.Update(state =>
        {
            ct.ThrowIfCancellationRequested();
            return new GlAccountCorrectionsResponse(GlAccountCorrections.Record(
                state, batchId, number, request, time.GetUtcNow()).AccountCorrections);
        });
}

public static class GlAccountCorrections
{
    public static GlReviewRecord Record(
        AppState state, string batchId, string number,
        RecordGlAccountCorrectionRequest request, DateTimeOffset recordedAt)
    {
        var invoice = (state.Batches.SingleOrDefault(batch => batch.Id == batchId) ??
                throw new ArgumentException("Batch not found."))
            .Invoices.SingleOrDefault(invoice => invoice.Number == number) ??
            throw new ArgumentException("Invoice not found.");
        var snapshot = invoice.GlCodingSnapshot ??
            GlCoding.Capture(invoice, state.Accounts, recordedAt, "draft");
        var existingReview = state.GlReviews.SingleOrDefault(review =>
            review.BatchId == batchId && review.InvoiceNumber == number);
        Accounting.Require(
            !snapshot.IsRalvevan || existingReview?.AccountCorrections.Count > 0,
            "RALVEVAN message-only invoices do not have ordinary account allocations to correct.");
        Accounting.Require(
            request.ExpectedRevision == (existingReview?.AccountCorrections.Count ?? 0),
            "Accounting corrections changed since this editor opened. Refresh and review the current coding before saving.");
        var note = request.Note?.Trim() ?? "";
        Accounting.Require(note is { Length: > 0 and <= 1000 },
            "Describe the accounting correction in 1 to 1,000 characters.");
        Accounting.Require(request.Allocations is { Count: > 0 and <= 20 } rows &&
            rows.All(row => row is not null && row.Note is not null),
            "Provide 1 to 20 signed account allocation rows with valid notes.");
        var allocations = request.Allocations!;
        Accounting.ValidateAllocations(allocations, snapshot.Net, state);
        Accounting.Require(allocations.All(row => state.Accounts.Any(account =>
                account.Id == row.AccountId && account.SplitShares.Count == 0)),
            "Choose actual destination accounts, not saved split groups, for the accounting correction.");
        // Capture the destination account's current details in the snapshot, so a later
        // edit of the account's code or department never rewrites history: a correction
        // must always show what the accounting data looked like when it was recorded.
        var newAllocations = allocations.Select(row =>
        {
            var account = state.Accounts.Single(account => account.Id == row.AccountId);
            Accounting.ValidateAccount(account, state);
            return new GlAllocationSnapshot(
                account.Id, account.Code, account.Label, account.Department,
                row.Amount, row.Note);
        }).ToList();

        existingReview ??= new GlReviewRecord { BatchId = batchId, InvoiceNumber = number };
        if (!state.GlReviews.Contains(existingReview))
            state.GlReviews.Add(existingReview);
        var originalAllocations = existingReview.AccountCorrections.FirstOrDefault()
            ?.OriginalAllocations ?? snapshot.Allocations;
        existingReview.AccountCorrections.Add(new GlAccountCorrection(
            originalAllocations.ToList(), newAllocations, snapshot.Net, note, recordedAt));
        return existingReview;
    }

    public static void Validate(GlReviewRecord review, Invoice invoice)
    {
        Accounting.Require(review.AccountCorrections is not null,
            "Backup contains invalid accounting correction history.");
        var net = invoice.GlCodingSnapshot?.Net ?? invoice.Net;
        List<GlAllocationSnapshot>? originalAllocations = null;
        foreach (var correction in review.AccountCorrections)
        {
            Accounting.Require(
                correction is not null && correction.Net == net &&
                correction.Note is { Length: > 0 and <= 1000 } &&
                !string.IsNullOrWhiteSpace(correction.Note) &&
                correction.RecordedAt != default &&
                correction.OriginalAllocations is { Count: <= 20 } &&
                correction.Allocations is { Count: > 0 and <= 20 },
                "Backup contains an invalid accounting correction.");
            Accounting.Require(
                correction.OriginalAllocations.All(row => ValidSnapshot(row, false)) &&
                correction.Allocations.All(row => ValidSnapshot(row, true)) &&
                correction.Allocations.Sum(row => row.Amount) == correction.Net,
                "Backup accounting correction allocations are invalid or do not total the signed invoice net.");
            originalAllocations ??= correction.OriginalAllocations;
            Accounting.Require(
                originalAllocations.SequenceEqual(correction.OriginalAllocations),
                "Backup accounting correction history contains inconsistent original coding.");
        }
    }

    internal static bool ValidSnapshot(GlAllocationSnapshot row, bool corrected)
        => row is not null &&
            !string.IsNullOrWhiteSpace(row.AccountId) &&
            row.Code is not null && row.Label is not null && row.Department is not null &&
            row.Note is { Length: <= 120 } && decimal.Round(row.Amount, 2) == row.Amount &&
            // Current corrections are signed amounts, so negative rows (a credit clawback)
            // are valid on either side. Only the destination row is checked against the
            // live department and account-code rules.
            (!corrected ||
                Accounting.IsValidAccountCode(row.Code) && !string.IsNullOrWhiteSpace(row.Label) &&
                new[] { "Parts", "Service", "New Cars", "Used Cars", "Other" }
                    .Contains(row.Department));
}
