/*
 * Builds an email draft that reports a coding error on one invoice and attaches the stamped coded
 * invoice PDF. Recipient, subject, description and correction are checked first, and the
 * attachment delegate is invoked only after those checks. The body has a fixed layout.
 */
namespace RenvaLin;

public static class CodingErrorEmail
{
    public static byte[] Create(
        CodingErrorEmailRequest request,
        string invoiceNumber,
        Func<byte[]> attachment)
    {
        // The single recipient is wrapped in a list so the shared normalizer can be reused, and it
        // must still count as exactly one address after normalizing.
        List<string> recipients = [request.Recipient];
        Accounting.Require(
            Accounting.NormalizeCodingErrorRecipients(recipients).Count == 1,
            "Enter one recipient email address.");
        // A null field becomes an empty string, so a missing field fails the length checks the
        // same way a blank one does.
        string subject = request.Subject?.Trim() ?? "";
        string description = request.Description?.Trim() ?? "";
        string correction = request.Correction?.Trim() ?? "";
        // Control characters such as a newline are excluded from the subject. Trimming happens
        // before the 1 to 200 length check.
        Accounting.Require(
            subject.Length is > 0 and <= 200
            && subject.All(character => !char.IsControl(character)),
            "Coding-error subject is required, must be at most 200 characters, and cannot contain control characters.");
        Accounting.Require(
            description.Length is > 0 and <= 2_000,
            "Coding-error description is required and must be at most 2,000 characters.");
        Accounting.Require(
            correction.Length is > 0 and <= 2_000,
            "Requested correction is required and must be at most 2,000 characters.");
        // The PDF is produced here, after validation, rather than being passed in ready-made.
        byte[] pdf = attachment();
        // For example, invoice 123 gives "Invoice: 123", a blank line, then the labelled
        // description and correction blocks separated by blank lines.
        string body = $"Invoice: {invoiceNumber}\n\nCoding error:\n{description}\n\nRequested correction:\n{correction}";
        return EmailDraft.Create(
            request.Recipient,
            subject,
            body,
            pdf,
            "stamped-coded-invoice.pdf");
    }
}
