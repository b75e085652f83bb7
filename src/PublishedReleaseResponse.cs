/*
 * Immutable records nest one release's metadata: the release holds two download entries, each with
 * a filename, size, Sha256 string and URL.
 */
namespace RenvaLin;

public sealed record ReleaseDownloadResponse(string Filename, long Size, string Sha256, string Url);
/// <summary>
/// Each release carries exactly two downloads, an installer and a zip, rather than a list.
/// </summary>
public sealed record ReleaseDownloadsResponse(ReleaseDownloadResponse Installer, ReleaseDownloadResponse Zip);
public sealed record PublishedReleaseResponse(int SchemaVersion, string Product, string Version, string Channel, string Platform, DateTimeOffset PublishedAt, string ReleaseNotes, ReleaseDownloadsResponse Downloads);
