using System.Security.Cryptography;
using System.Text;
using SkolskaNaplata.Modules;

namespace SkolskaNaplata.Licensing;

public static class LicenseRuntime
{
    /// <summary>Null until a licence is active.</summary>
    public static LicenseInfo? Current { get; private set; }

    /// <summary>The saved licence sits beside the Modules folder under LocalApplicationData.</summary>
    private static string TokenPath => Path.Combine(Path.GetDirectoryName(ModuleRuntime.DirectoryPath)!, "licenca.key");

    /// <summary>
    /// Stable for this computer and the same for every user on it: the machine name and the OS
    /// platform, hashed and shortened to 20 hex characters.
    /// </summary>
    public static string MachineCode()
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Environment.MachineName.ToUpperInvariant() + "|" + Environment.OSVersion.Platform)))[..20];

    public static string ReadToken(string path)
    {
        // A licence file holds one token; anything over 16 KB is refused unread.
        if (new FileInfo(path).Length > 16 * 1024) throw new InvalidOperationException("Datoteka licence je prevelika.");
        return File.ReadAllText(path).Trim();
    }

    public static void Activate(string token)
    {
        token = token.Trim();
        var license = LicenseCodec.Decode(token, MachineCode());
        // Expiry is exclusive: at exactly ExpiresAt the licence is already expired.
        if (license.ExpiresAt <= DateTimeOffset.UtcNow) throw new InvalidOperationException("Licenca je istekla.");
        Save(token);
        Current = license;
    }

    public static async Task ActivateTrialAsync(string school, string email)
    {
        var result = await TrialActivationService.ActivateAsync(school, email, MachineCode());
        var license = LicenseCodec.Decode(result.Token, MachineCode());
        // A trial's expiry is measured against the server's time, not this computer's clock.
        if (license.ExpiresAt <= result.ServerTime) throw new InvalidOperationException("Probni period je istekao.");
        Save(result.Token.Trim());
        Current = license;
    }

    /// <summary>
    /// Reads the saved licence at the start. A trial is re-checked with the trial server and its
    /// expiry measured against the server's time; an expired full licence is kept so the start can say
    /// it has expired. Any failure leaves Current null.
    /// </summary>
    public static void Load()
    {
        try
        {
            if (!File.Exists(TokenPath)) return;
            var token = ReadToken(TokenPath);
            var license = LicenseCodec.Decode(token, MachineCode());
            if (license.IsTrial)
            {
                // Load runs on the STA thread, so the request runs on the thread pool.
                var serverTime = Task.Run(() => TrialActivationService.ValidateAsync(token, MachineCode())).GetAwaiter().GetResult();
                if (license.ExpiresAt <= serverTime) return;
            }
            Current = license;
        }
        catch (Exception exc) when (exc is not OutOfMemoryException and not StackOverflowException and not AccessViolationException) { }
    }

    private static void Save(string token)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(TokenPath)!);
        File.WriteAllText(TokenPath, token);
    }
}
