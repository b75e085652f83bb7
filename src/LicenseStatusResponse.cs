/*
 * Data records for license status and subscription requests. When omitted, the status record's
 * optional dates default to null and CheckoutPending to false.
 */
namespace RenvaLin;

public sealed record LicenseStatusResponse(
    string ComputerCode,
    string Status,
    bool CanWrite,
    bool CanExport,
    string Message,
    DateTimeOffset? ExpiresAt = null,
    DateTimeOffset? GraceUntil = null,
    DateTimeOffset? PaidUntil = null,
    bool CheckoutPending = false,
    DateTimeOffset? RenewAfter = null);

public sealed record StartSubscriptionRequest(string Interval);
public sealed record SubscriptionCheckoutResponse(string CheckoutUrl);
public sealed record ImportCertificateRequest(string Certificate);
