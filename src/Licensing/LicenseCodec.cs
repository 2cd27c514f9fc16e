using System.Buffers.Text;
using System.Net.Mail;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SkolskaNaplata.Licensing;

public sealed record TrialActivationResult(string Token, DateTimeOffset ServerTime);

public sealed record LicenseInfo(string SchoolName, string SchoolEmail, DateTimeOffset ExpiresAt, bool IsTrial, int? MaxStudents);

public static class LicenseCodec
{
    /// <summary>
    /// Only a plain address passes: a display name ("Ime &lt;a@b.rs&gt;") or any extra text makes the
    /// parsed address differ from the input.
    /// </summary>
    public static bool IsEmail(string value)
        => MailAddress.TryCreate(value, out var address) && address.Address == value.Trim();

    /// <summary>
    /// A token is Base64Url(payload JSON) + "." + Base64Url(signature). The signature is checked with the
    /// issuer key before the JSON is read, as ModuleRuntime.Verify does for modules.
    /// </summary>
    internal static LicenseInfo Decode(string token, string machine)
    {
        var parts = token.Trim().Split('.');
        byte[] payloadBytes, signature;
        try
        {
            if (parts.Length != 2) throw new FormatException();
            payloadBytes = Base64Url.DecodeFromChars(parts[0]);
            signature = Base64Url.DecodeFromChars(parts[1]);
        }
        catch (FormatException) { throw Invalid(); }
        // Fixed-field r||s format; 64 bytes fits a 256-bit curve key.
        if (payloadBytes.Length == 0 || signature.Length != 64) throw Invalid();
        using var resource = Assembly.GetExecutingAssembly().GetManifestResourceStream("SkolskaNaplata.Licensing.issuer-public.pem") ?? throw new InvalidOperationException("Nedostaje javni ključ izdavača licence.");
        using var reader = new StreamReader(resource);
        using var ecdsa = ECDsa.Create();
        ecdsa.ImportFromPem(reader.ReadToEnd().AsSpan());
        if (!ecdsa.VerifyData(payloadBytes, signature, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation)) throw new InvalidOperationException("Potpis licence nije ispravan.");
        Payload? payload;
        try { payload = JsonSerializer.Deserialize<Payload>(payloadBytes); }
        catch (JsonException) { throw Invalid(); }
        if (payload is null || string.IsNullOrWhiteSpace(payload.School) || payload.Email is null) throw Invalid();
        if (!string.Equals(payload.Machine, machine, StringComparison.Ordinal)) throw new InvalidOperationException("Licenca je izdata za drugi računar.");
        return new LicenseInfo(payload.School, payload.Email, payload.Expires, payload.Trial, payload.MaxStudents);
    }

    private static InvalidOperationException Invalid() => new("Licenca nije ispravna.");

    private sealed record Payload(
        [property: JsonPropertyName("school")] string School,
        [property: JsonPropertyName("email")] string Email,
        [property: JsonPropertyName("machine")] string Machine,
        [property: JsonPropertyName("expires")] DateTimeOffset Expires,
        [property: JsonPropertyName("trial")] bool Trial,
        [property: JsonPropertyName("maxStudents")] int? MaxStudents);
}
