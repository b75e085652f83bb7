/*
 * Declares the service contracts the rest of the program calls through. Licensing and update
 * checks are asynchronous and take cancellation tokens. Receiving, GL account corrections, invoice
 * deletion and invoice coverage are synchronous calls keyed by batch and number strings,
 * week-ending strings or month strings.
 */
namespace RenvaLin;

/// <summary>
/// Every licensing operation except checkout and pairing returns a LicenseStatusResponse, so a
/// caller can refresh its license view from any of them.
/// </summary>
public interface ILicenseService
{
    Task<LicenseStatusResponse> StatusAsync(CancellationToken cancellationToken);
    Task<SubscriptionCheckoutResponse> CheckoutAsync(string interval, CancellationToken cancellationToken);
    Task<LicenseStatusResponse> ActivateAsync(CancellationToken cancellationToken);
    Task<LicenseStatusResponse> ActivateCodeAsync(string code, CancellationToken cancellationToken);
    Task<LicenseStatusResponse> ImportAsync(string certificate, CancellationToken cancellationToken);
    Task<LicenseStatusResponse> RenewAsync(CancellationToken cancellationToken);
    Task<InstallationPairingResponse> PairingCodeAsync(CancellationToken cancellationToken);
}

public interface IReceivingService
{
    ReceivingLineReview Review(string batchId, string number, ReviewReceivingLineRequest request, CancellationToken ct);
    ReceivingEntry Record(string batchId, string number, RecordReceivingRequest request, CancellationToken ct);
}

public interface IGlAccountCorrectionService
{
    GlAccountCorrectionsResponse Record(string batchId, string number, RecordGlAccountCorrectionRequest request, CancellationToken ct);
}

public interface IUpdateService
{
    ApplicationVersionResponse Version { get; }
    Task<UpdateCheckResponse> CheckAsync(CancellationToken cancellationToken);
}

public interface IInvoiceDeletionService
{
    InvoiceDeletionResult Delete(string batchId, string invoiceNumber, CancellationToken ct);
}

/// <summary>
/// Outcomes reported by IInvoiceDeletionService.Delete, so callers branch on this value rather than
/// on a returned record.
/// </summary>
public enum InvoiceDeletionResult
{
    Deleted,
    BatchNotFound,
    InvoiceNotFound,
    Frozen
}

public interface IInvoiceCoverageService
{
    InvoiceCoverageResponse Get(string month, CancellationToken cancellationToken);
    /// <summary>
    /// The statement arrives as raw bytes plus its file name. WeeklyStatements.ReadWeekEnding
    /// accepts a week ending only as a yyyy-MM-dd Thursday.
    /// </summary>
    WeeklyStatementRecord Attach(string weekEnding, byte[] bytes, string fileName, bool replace, CancellationToken cancellationToken);
    MonthlyStatementRecord ReviewMonth(string month, bool reviewed, CancellationToken cancellationToken);
    CoverageSubmissionResponse SetSubmittedDates(UpdateCoverageSubmissionsRequest request, CancellationToken cancellationToken);
}
