/*
 * Fetches a small JSON manifest and reports an update only if it describes a newer version. The
 * response must be exactly 200, at most 8192 in declared length and in characters, valid JSON,
 * have a major version of at least 1, a download URL on a fixed HTTPS host under /download/, and
 * notes of at most 500 characters. Every rejected response becomes an InvalidOperationException
 * with a user message. Network failures, timeouts and cancellation from HttpClient are not caught
 * here.
 */
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SkolskaNaplata;

public sealed record ApplicationUpdate(Version Version, Uri DownloadUri, string Notes);

public static class UpdateService
{
    /// <summary>
    /// Read once when the type initializes; a malformed override makes that initialization throw.
    /// </summary>
    private static readonly Uri Endpoint = new(Environment.GetEnvironmentVariable("SKOLSKA_NAPLATA_UPDATE_URL") ?? "https://updates.example/download/latest.json");
    /// <summary>
    /// With redirects off, a 3xx reply is not followed and fails the 200 check below.
    /// </summary>
    private static readonly HttpClient Client = new(new HttpClientHandler
    {
        AllowAutoRedirect = false,
        UseDefaultCredentials = false
    })
    {
        Timeout = TimeSpan.FromSeconds(10)
    };

    /// <summary>
    /// A missing assembly version counts as 1.0.
    /// </summary>
    public static Version CurrentVersion
        => typeof(UpdateService).Assembly.GetName().Version ?? new Version(1, 0);

    public static async Task<ApplicationUpdate?> CheckAsync(CancellationToken cancellationToken = default)
    {
        // The server response contains only a version number, a direct HTTPS download URL and release notes.
        // No application, student, payment or authentication data is ever uploaded.
        using var response = await Client.GetAsync(Endpoint, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        if (response.StatusCode != HttpStatusCode.OK)
        {
            throw new InvalidOperationException("Provera ažuriranja trenutno nije dostupna.");
        }
        // Only a declared length is checked here; a response without the header is limited after
        // reading.
        if (response.Content.Headers.ContentLength is > 8192)
        {
            throw new InvalidOperationException("Odgovor servera za ažuriranje nije ispravan.");
        }
        var json = await response.Content.ReadAsStringAsync(cancellationToken);
        if (json.Length is > 8192 or 0)
        {
            throw new InvalidOperationException("Odgovor servera za ažuriranje nije ispravan.");
        }
        UpdateManifest? manifest;
        try
        {
            manifest = JsonSerializer.Deserialize<UpdateManifest>(json);
        }
        catch (JsonException)
        {
            throw new InvalidOperationException("Odgovor servera za ažuriranje nije ispravan.");
        }
        // The conditions short-circuit in order, so latest and downloadUri are used only after
        // they parse.
        if (manifest is null || !Version.TryParse(manifest.Version, out var latest)
            || latest.Major < 1
            || !Uri.TryCreate(manifest.DownloadUrl, UriKind.Absolute, out var downloadUri)
            || downloadUri.Scheme != Uri.UriSchemeHttps
            || !string.Equals(downloadUri.Host, "updates.example", StringComparison.OrdinalIgnoreCase)
            || !downloadUri.AbsolutePath.StartsWith("/download/", StringComparison.Ordinal)
            || manifest.Notes is null || manifest.Notes.Length > 500)
        {
            throw new InvalidOperationException("Odgovor servera za ažuriranje nije ispravan.");
        }
        return Normalize(latest) > Normalize(CurrentVersion)
            ? new ApplicationUpdate(latest, downloadUri, manifest.Notes.Trim())
            : null;
    }

    private static Version Normalize(Version value)
        => new(value.Major, Math.Max(0, value.Minor), Math.Max(0, value.Build), Math.Max(0, value.Revision));

    private sealed record UpdateManifest(
        [property: JsonPropertyName("version")] string Version,
        [property: JsonPropertyName("downloadUrl")] string DownloadUrl,
        [property: JsonPropertyName("notes")] string Notes);
}
