/*
 * Checks a packet email request's recipient, subject and body, and builds a draft message that
 * carries an attachment; Create runs these checks before building the draft.
 */
namespace RenvaLin;

public static class PacketEmail
{
    public static void Validate(PacketEmailRequest request)
    {
        // Passes only when normalizing a one-item list still yields exactly one address.
        Accounting.Require(Accounting.NormalizeCodingErrorRecipients(new List<string> { request.Recipient }).Count == 1, "Enter one recipient email address.");
        var subject = request.Subject?.Trim() ?? "";
        var body = request.Body?.Trim() ?? "";
        Accounting.Require(subject is { Length: > 0 and <= 200 } && !subject.Any(char.IsControl), "Email subject is required, must be at most 200 characters, and cannot contain control characters.");
        Accounting.Require(body is { Length: > 0 and <= 10000 }, "Email body is required and must be at most 10,000 characters.");
    }

    public static byte[] Create(PacketEmailRequest request, byte[] attachment, string attachmentName)
    {
        Validate(request);
        // Subject and body go on untrimmed; the trimming in Validate applies only to the checks.
        return EmailDraft.Create(request.Recipient, request.Subject, request.Body, attachment, attachmentName);
    }
}
