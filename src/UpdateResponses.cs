/*
 * Response shapes for the update routes: the installed product and version, and the comparison
 * with the published release.
 */
namespace RenvaLin;

public sealed record ApplicationVersionResponse(string Product, string Version);
public sealed record UpdateCheckResponse(
    string CurrentVersion,
    string PublishedVersion,
    bool UpdateAvailable,
    DateTimeOffset PublishedAt,
    string ReleaseNotes,
    ReleaseDownloadsResponse Downloads,
    DateTimeOffset CheckedAt);
