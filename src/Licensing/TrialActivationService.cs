/*
 * Sends trial-license requests as JSON POSTs to a remote service and turns the replies into a
 * token and a server timestamp. ActivateAsync checks the school name and email, then issues a new
 * trial. ValidateAsync re-checks an existing token for a machine. Both go through SendAsync, which
 * limits body size, decodes the reply and picks an error message, and ParseServerTime, which
 * accepts only UTC times. One static HttpClient serves every call.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SkolskaNaplata.Licensing;

public static class TrialActivationService
{
    public const string TermsVersion = "1.0";
    private static readonly Uri IssueEndpoint = new(Environment.GetEnvironmentVariable("SKOLSKA_NAPLATA_TRIAL_URL") ?? "https://trial-service.example/api/trial");
    /// <summary>
    /// The validation URL is the issue URL with "/validate" appended as text, so an issue URL
    /// ending in "/" yields a double slash.
    /// </summary>
    private static readonly Uri ValidateEndpoint = new(IssueEndpoint.OriginalString + "/validate");
    /// <summary>
    /// Redirects are not followed, so a 3xx reply fails the success check in SendAsync and is
    /// reported as an error.
    /// </summary>
    private static readonly HttpClient Client = new(new HttpClientHandler
    {
        AllowAutoRedirect = false,
        UseDefaultCredentials = false
    })
    {
        Timeout = TimeSpan.FromSeconds(12)
    };

    public static async Task<TrialActivationResult> ActivateAsync(
        string school,
        string email,
        string machine,
        CancellationToken cancellationToken = default)
    {
        school = school.Trim();
        email = email.Trim();
        // After trimming, the name must be 2 to 200 characters with no control characters.
        if (school.Length is < 2 or > 200 || school.Any(char.IsControl))
            throw new InvalidOperationException("Unesite naziv škole.");
        if (!LicenseCodec.IsEmail(email))
            throw new InvalidOperationException("Unesite ispravnu email adresu škole.");

        var response = await SendAsync(IssueEndpoint, new TrialRequest(machine, school, email, TermsVersion), cancellationToken);
        // Token is non-nullable in the record, but a reply without "token" still deserializes,
        // leaving it null.
        if (string.IsNullOrWhiteSpace(response.Token))
            throw InvalidResponse();
        return new(response.Token, ParseServerTime(response.ServerTime));
    }

    public static async Task<DateTimeOffset> ValidateAsync(
        string token,
        string machine,
        CancellationToken cancellationToken = default)
    {
        var response = await SendAsync(ValidateEndpoint, new TrialValidationRequest(machine, token), cancellationToken);
        // Only the returned server time is used here; any token in the reply is ignored.
        return ParseServerTime(response.ServerTime);
    }

    private static async Task<TrialResponse> SendAsync<T>(Uri endpoint, T payload, CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, endpoint)
        {
            Content = new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json")
        };
        request.Headers.UserAgent.ParseAdd("SkolskaNaplata/TrialActivation");
        // Reading only the headers first lets the declared length be checked before the body is
        // downloaded.
        using var response = await Client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        if (response.Content.Headers.ContentLength > 16 * 1024)
            throw InvalidResponse();
        var body = await response.Content.ReadAsStringAsync(cancellationToken);
        // A missing Content-Length makes the check above false, so the length is checked again
        // here, counted in characters.
        if (body.Length is > 16 * 1024 or 0)
            throw InvalidResponse();
        TrialResponse? decoded;
        // The body is decoded before the status check so a failed request can show the server's
        // message. An error reply that is not valid JSON gets the generic invalid-response error
        // instead.
        try { decoded = JsonSerializer.Deserialize<TrialResponse>(body); }
        catch (JsonException) { throw InvalidResponse(); }
        if (!response.IsSuccessStatusCode)
        {
            // The server message is shown only if it is 1 to 300 characters after trimming;
            // otherwise a fixed text is used.
            var message = decoded?.Message?.Trim();
            throw new InvalidOperationException(
                message is { Length: > 0 and <= 300 }
                    ? message
                    : "Aktivacija probnog perioda trenutno nije dostupna.");
        }
        return decoded ?? throw InvalidResponse();
    }

    private static DateTimeOffset ParseServerTime(string value)
    {
        // AssumeUniversal treats a time with no offset as UTC. A time with an explicit non-zero
        // offset, such as +02:00, is rejected, and so is a null value.
        if (!DateTimeOffset.TryParse(value, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AssumeUniversal, out var time) || time.Offset != TimeSpan.Zero)
            throw InvalidResponse();
        return time;
    }

    private static InvalidOperationException InvalidResponse() => new("Odgovor servera za probnu licencu nije ispravan.");

    private sealed record TrialRequest(
        [property: JsonPropertyName("machine")] string Machine,
        [property: JsonPropertyName("school")] string School,
        [property: JsonPropertyName("email")] string Email,
        [property: JsonPropertyName("terms_version")] string TermsVersion
    );
    private sealed record TrialValidationRequest(
        [property: JsonPropertyName("machine")] string Machine,
        [property: JsonPropertyName("token")] string Token
    );
    private sealed record TrialResponse(
        [property: JsonPropertyName("token")] string Token,
        [property: JsonPropertyName("server_time")] string ServerTime,
        [property: JsonPropertyName("message")] string? Message
    );
}
