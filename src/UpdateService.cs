/*
 * Fetches the configured release document, checks its product, schema and version, and compares it
 * with the version stamped into this assembly. Version is worked out once per instance, and
 * CheckAsync uses it both as the reported current version and in the comparison. The check time
 * comes from the injected clock.
 */
using System.Net.Http.Json;
using System.Reflection;

namespace RenvaLin;

/// <summary>
/// Reads the maker's published release document and compares it with this installation. It never
/// downloads or installs anything.
/// </summary>
public sealed class UpdateService(HttpClient http, IConfiguration configuration, TimeProvider clock) : IUpdateService
{
    const int SchemaVersion = 1;

    /// <summary>
    /// Build metadata after '+' is dropped, so an informational version of 1.4.2+abc12 is reported
    /// as 1.4.2. Without the attribute the version is 0.0.0.
    /// </summary>
    public ApplicationVersionResponse Version { get; } = new(LicenseService.ProductId,
        typeof(UpdateService).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion.Split('+')[0] ?? "0.0.0");

    public async Task<UpdateCheckResponse> CheckAsync(CancellationToken cancellationToken)
    {
        var url = configuration["UpdateFeedUrl"];
        Accounting.Require(!string.IsNullOrWhiteSpace(url), "Update checks are not configured. Set UpdateFeedUrl to the published release document.");
        using var response = await http.GetAsync(url, cancellationToken);
        // A 3xx answer would also fail the success check below; testing for it first gives it its
        // own message.
        if ((int)response.StatusCode is >= 300 and < 400) throw new InvalidDataException("The release feed redirected; redirects are refused.");
        if (!response.IsSuccessStatusCode) throw new InvalidDataException($"The release feed answered {(int)response.StatusCode}.");
        var release = await response.Content.ReadFromJsonAsync<PublishedReleaseResponse>(Store.Json, cancellationToken)
            ?? throw new InvalidDataException("The release feed is empty.");
        if (release.Product != LicenseService.ProductId) throw new InvalidDataException("The release feed is for a different product.");
        if (release.SchemaVersion != SchemaVersion) throw new InvalidDataException("The release feed uses an unknown schema version.");
        if (!System.Version.TryParse(release.Version, out var published)) throw new InvalidDataException("The release feed has an invalid version.");
        // The current version's suffix after '-' is cut before parsing. For example, a current
        // 1.4.0-beta against a published 1.4.1 compares 1.4.1 > 1.4.0 and reports an update.
        return new(Version.Version, release.Version, published > System.Version.Parse(Version.Version.Split('-')[0]), release.PublishedAt,
            release.ReleaseNotes, release.Downloads, clock.GetUtcNow());
    }
}
