/*
 * Covers licensing: two exception types, a background worker that keeps renewing the subscription,
 * the /api/license endpoints, and two checks that decide from a method and path whether a request
 * needs a license. The worker calls RenewAsync in a loop and uses the returned RenewAfter to
 * schedule the next call. A listed failure leaves the cached validity as it is and retries sooner.
 * Every endpoint in the group hands its work to ILicenseService and returns its result without
 * caching.
 */
using System.Net;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Hosting;

namespace RenvaLin;

public sealed class LicenseValidationException(string message) : ArgumentException(message);

/// <summary>
/// Carries an optional HTTP status code alongside the message.
/// </summary>
public sealed class LicenseServiceUnavailableException(string message, HttpStatusCode? statusCode = null)
    : Exception(message)
{
    public HttpStatusCode? StatusCode { get; } = statusCode;
}

/// <summary>
/// Keeps subscription validity moving without weakening the signed local safety window. A
/// transport failure is logged and retried soon, but it never extends the cached certificate.
/// </summary>
public sealed class LicenseRenewalWorker(
    ILicenseService license, ILogger<LicenseRenewalWorker> logger, TimeProvider clock)
    : BackgroundService
{
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            // Six hours is the wait when the renewal gives no RenewAfter.
            var delay = TimeSpan.FromHours(6);
            try
            {
                var state = await license.RenewAsync(stoppingToken);
                if (state.RenewAfter is { } renewAt)
                {
                    var untilRenewal = renewAt - clock.GetUtcNow();
                    // The wait is held between 60 seconds and 6 hours. A RenewAfter 10 seconds
                    // away, or already past, waits 60 seconds. One two days away waits 21,600
                    // seconds.
                    delay = TimeSpan.FromSeconds(Math.Clamp(untilRenewal.TotalSeconds, 60, 21_600));
                }
            }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
            {
                // Cancellation caused by shutdown ends the loop quietly. Exception types not
                // listed in the next filter leave ExecuteAsync and end the worker.
                return;
            }
            catch (Exception ex) when (
                ex is HttpRequestException or LicenseServiceUnavailableException or
                    TaskCanceledException or LicenseValidationException or InvalidDataException or
                    System.Text.Json.JsonException or System.Security.Cryptography.CryptographicException or
                    IOException or PlatformNotSupportedException)
            {
                // Never log a certificate or activation code.
                logger.LogWarning(
                    "License refresh failed ({ErrorType}). Cached signed validity is not extended.",
                    ex.GetType().Name);
                // After a listed failure, the next attempt comes in 15 minutes instead of the
                // scheduled delay.
                delay = TimeSpan.FromMinutes(15);
            }

            // The delay uses stoppingToken, so shutdown cuts the wait short by throwing
            // cancellation out of the loop.
            await Task.Delay(delay, stoppingToken);
        }
    }
}

public static class LicenseEndpoints
{
    public static void MapLicensing(this WebApplication app)
    {
        var group = app.MapGroup("/api/license");
        // Sets Cache-Control: no-store before running each handler in the group, so license
        // responses are not cached.
        group.AddEndpointFilter(async (context, next) =>
        {
            context.HttpContext.Response.Headers.CacheControl = "no-store";
            return await next(context);
        });

        group.MapGet("", async (ILicenseService service, CancellationToken ct) =>
                TypedResults.Ok(await service.StatusAsync(ct)))
            .WithSummary("Read this installation's license status without exposing credentials.");
        group.MapPost("/checkout", async (
                StartSubscriptionRequest request, ILicenseService service, CancellationToken ct) =>
            {
                var checkout = await service.CheckoutAsync(request.Interval, ct);
                // Answers 201 with /api/license as the location, where the status can be read
                // back.
                return TypedResults.Created("/api/license", checkout);
            })
            .WithSummary("Start or resume installation-bound hosted subscription checkout.");
        group.MapPost("/activate", async (ILicenseService service, CancellationToken ct) =>
                TypedResults.Ok(await service.ActivateAsync(ct)))
            .WithSummary("Claim a license only after the service verifies payment.");
        group.MapPost("/activate-code", async (
                ActivateInstallationRequest request, ILicenseService service, CancellationToken ct) =>
                TypedResults.Ok(await service.ActivateCodeAsync(request.ActivationCode, ct)))
            .WithSummary("Activate a second installation using the private purchase code.");
        group.MapPost("/certificate", async (
                ImportCertificateRequest request, ILicenseService service, CancellationToken ct) =>
                TypedResults.Ok(await service.ImportAsync(request.Certificate, ct)))
            .WithSummary("Validate and import an installation-bound perpetual certificate.");
        group.MapPost("/refresh", async (ILicenseService service, CancellationToken ct) =>
                TypedResults.Ok(await service.RenewAsync(ct)))
            .WithSummary("Refresh a signed subscription license without extending cached deadlines on failure.");
        group.MapPost("/pairing-code", async (ILicenseService service, CancellationToken ct) =>
                TypedResults.Ok(await service.PairingCodeAsync(ct)))
            .WithSummary("Explicitly reveal the private code for the second licensed installation.");
    }

    public static bool RequiresLicense(string method, PathString path)
    {
        // Trailing slashes are removed before the exact comparisons, so "/api/settings/" matches
        // "/api/settings".
        var value = (path.Value ?? string.Empty).TrimEnd('/');
        // StartsWithSegments matches whole segments, so "/apix" is not under "/api". The whole
        // /api/license subtree stays free so an installation can always recover its license.
        if (!path.StartsWithSegments("/api") ||
            path.StartsWithSegments("/api/license") ||
            value.Equals("/api/feedback", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }
        if (method is "GET" or "HEAD" or "OPTIONS")
        {
            // Visibility into local data remains available even if a renewal lapses.
            return false;
        }

        // Setup, feedback and license recovery stay outside the paywall. Every other write
        // requires access.
        if (method == "POST" && new string[] {"/api/settings", "/api/accounts", "/api/import",
                "/api/import-small", "/api/restore", "/api/coverage/weekly-statements",
                "/api/ecomm/import-preview", "/api/ecomm/import"}
            .Contains(value, StringComparer.OrdinalIgnoreCase))
        {
            return false;
        }
        // Account deletion stays outside the paywall.
        if (method == "DELETE" && Regex.IsMatch(value, "^/api/accounts/[^/]+$", RegexOptions.IgnoreCase))
        {
            return false;
        }
        // A local coding preview stays outside the paywall.
        if (method == "POST" && Regex.IsMatch(
            value,
            "^/api/batches/[^/]+/invoices/[^/]+/practice-preview$",
            RegexOptions.IgnoreCase))
        {
            return false;
        }
        // For example, a POST to "/api/batches/7/invoices/3/code" reaches here and needs a
        // license.
        return true;
    }

    /// <summary>
    /// Distinct, view only downloads after a subscription lapses: stored PDFs, finished receiving
    /// packets and reports.
    /// </summary>
    public static bool RequiresReadLicense(string method, PathString path)
    {
        // Only GET and HEAD can need a read license. Other methods are left to RequiresLicense.
        if (method is not ("GET" or "HEAD"))
        {
            return false;
        }
        var value = (path.Value ?? string.Empty).TrimEnd('/');
        // Exports match by prefix and need a further segment: a GET to "/api/exports/" trims to
        // "/api/exports", which does not match, while "/api/exports/12" does.
        return value.StartsWith("/api/exports/", StringComparison.OrdinalIgnoreCase) ||
            value.Equals("/api/gl-review/monthly-summary", StringComparison.OrdinalIgnoreCase) ||
            value.Equals("/api/inventory/parts-not-received/pdf", StringComparison.OrdinalIgnoreCase) ||
            value.Equals("/api/inventory/receipt-template", StringComparison.OrdinalIgnoreCase) ||
            Regex.IsMatch(
                value,
                "^/api/inventory/[^/]+/invoices/[^/]+/annotated$",
                RegexOptions.IgnoreCase) ||
            Regex.IsMatch(
                value,
                "^/api/batches/[^/]+/invoices/[^/]+/preview$",
                RegexOptions.IgnoreCase);
    }
}
