namespace RenvaLin;

/// <summary>Request body for logging an auditor correction on an invoice's GL coding.</summary>
public sealed record GlCodingErrorRequest(string Subject, string Description, string Correction);

/// <summary>
/// Request body for emailing a GL coding error: <c>Recipient</c>, <c>Subject</c>, and the
/// <c>Description</c> and <c>Correction</c> the email carries.
/// </summary>
public sealed record CodingErrorEmailRequest(string Recipient, string Subject, string Description, string Correction);

/// <summary>Request body for sending a packet email.</summary>
public sealed record PacketEmailRequest(string Recipient, string Subject, string Body);

/// <summary>
/// Request body for marking a month's GL correction as verified.
/// </summary>
public sealed record VerifyGlCorrectionRequest(bool Verified);

/// <summary>
/// One monthly statement's upload and review record: <c>Month</c> — the period; <c>DocumentId</c> — the
/// document id; <c>UploadedAt</c> — when it landed; <c>ReviewedAt</c> — when the review completed, null
/// while it is still open.
/// </summary>
public sealed record MonthlyStatementRecord(string Month, string DocumentId, DateTimeOffset UploadedAt)
{
    /// <summary>
    /// Not a constructor parameter, so it is set through an initializer or a with expression; null
    /// means the review is still open.
    /// </summary>
    public DateTimeOffset? ReviewedAt { get; init; }
}

/// <summary>
/// One weekly statement's upload record, keyed by the week-ending period. It carries no review
/// time.
/// </summary>
public sealed record WeeklyStatementRecord(string WeekEnding, string DocumentId, DateTimeOffset UploadedAt);
