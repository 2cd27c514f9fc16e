/*
 * Tests the licensing side: token activation and token-file reading, the e-mail check, trial
 * activation and update checks over HTTP, sign-in gated on an entitlement callback, and module
 * package installation. A class fixture starts a Python script with port 0 and a manifest path. It
 * reads the port the script prints and sets the update and trial URL environment variables from
 * it. All tests share that process and folder, and the update test rewrites the manifest between
 * calls. Activation and module installation are expected to fail with the missing-issuer-key
 * message.
 */
using System.Buffers.Text;
using System.Diagnostics;
using System.IO.Compression;
using System.Text;
using SkolskaNaplata.Domain;
using SkolskaNaplata.Licensing;
using SkolskaNaplata.Modules;
using SkolskaNaplata.Security;

namespace SkolskaNaplata.Tests;

/// <summary>
/// Runs stubs/servers.py and points both settings at it before anything reads the endpoints of
/// TrialActivationService or UpdateService (they are read once per process).
/// </summary>
public sealed class StandInServers : IDisposable
{
    public string Folder { get; } = Directory.CreateTempSubdirectory("skn-lic-").FullName;
    public string ManifestPath => Path.Combine(Folder, "latest.json");
    private readonly Process _process;

    public StandInServers()
    {
        // Climbs from the folder holding the test binaries, one parent at a time, until a
        // directory containing stubs is found. The script path is built from that directory.
        var root = AppContext.BaseDirectory;
        while (!Directory.Exists(Path.Combine(root, "stubs"))) root = Path.GetDirectoryName(root.TrimEnd(Path.DirectorySeparatorChar))!;
        // The manifest file exists, holding an empty JSON object, before the script is started
        // with its path.
        File.WriteAllText(ManifestPath, "{}");
        var start = new ProcessStartInfo("python3") { RedirectStandardOutput = true, UseShellExecute = false };
        foreach (var argument in new[] { Path.Combine(root, "stubs", "servers.py"), "--port", "0", "--manifest", ManifestPath }) start.ArgumentList.Add(argument);
        _process = Process.Start(start)!;
        // Blocks until the script prints its first line, which must be the port number or
        // int.Parse throws.
        var port = int.Parse(_process.StandardOutput.ReadLine()!);
        Environment.SetEnvironmentVariable("SKOLSKA_NAPLATA_UPDATE_URL", $"http://127.0.0.1:{port}/download/latest.json");
        Environment.SetEnvironmentVariable("SKOLSKA_NAPLATA_TRIAL_URL", $"http://127.0.0.1:{port}/api/trial");
    }

    public void Dispose()
    {
        _process.Kill();
        _process.WaitForExit();
        Directory.Delete(Folder, true);
    }
}

public class LicensingTests(StandInServers servers) : IClassFixture<StandInServers>
{
    [Fact]
    public void ActivateRefusesTokensWithoutIssuerKey()
    {
        var malformed = Assert.Throws<InvalidOperationException>(() => LicenseRuntime.Activate("nije.licenca.uopste"));
        Assert.Equal("Licenca nije ispravna.", malformed.Message);
        // The payload names this machine and an expiry far ahead, so the refusal below comes from
        // the missing issuer key and not from the claims.
        var payload = Encoding.UTF8.GetBytes($$"""{"school":"OŠ Test","email":"skola@test.rs","machine":"{{LicenseRuntime.MachineCode()}}","expires":"2099-01-01T00:00:00Z","trial":false}""");
        var unsigned = Assert.Throws<InvalidOperationException>(() => LicenseRuntime.Activate(Base64Url.EncodeToString(payload) + "." + Base64Url.EncodeToString(new byte[64])));
        Assert.Equal("Nedostaje javni ključ izdavača licence.", unsigned.Message);
        Assert.Null(LicenseRuntime.Current);

        var file = Path.Combine(servers.Folder, "licenca.key");
        File.WriteAllText(file, "  a.b \n");
        Assert.Equal("a.b", LicenseRuntime.ReadToken(file));
        // A file of 16 × 1024 + 1 = 16 385 characters is refused by ReadToken.
        File.WriteAllText(file, new string('A', 16 * 1024 + 1));
        Assert.Throws<InvalidOperationException>(() => LicenseRuntime.ReadToken(file));
    }

    [Fact]
    public void IsEmailAcceptsOnlyPlainAddress()
    {
        Assert.True(LicenseCodec.IsEmail("skola@test.rs"));
        Assert.False(LicenseCodec.IsEmail("Ime <a@b.rs>"));
        Assert.False(LicenseCodec.IsEmail("a@b.rs dodatak"));
    }

    [Fact]
    public async Task TrialActivationIsRefusedWithServerMessage()
    {
        var refusal = await Assert.ThrowsAsync<InvalidOperationException>(() => LicenseRuntime.ActivateTrialAsync("OŠ Test", "skola@test.rs"));
        Assert.Equal("Probni period trenutno nije moguće aktivirati. Obratite se prodavcu za licencu.", refusal.Message);
        Assert.Null(LicenseRuntime.Current);
    }

    [Fact]
    public void LoginAndEnrollmentRefusedWithoutEntitlement()
    {
        using var session = new TestSession();
        // The entitlement callback returns false. Even the correct password and code cannot sign
        // in, and enrolling another user is refused too.
        var auth = new AuthenticationService(session.Store, session.Clock, () => false);
        Assert.Throws<InvalidOperationException>(() => auth.Login("admin", TestSession.AdminPassword, session.Code(session.AdminSecret)));
        Assert.False(auth.IsAuthenticated);
        Assert.Throws<InvalidOperationException>(() => auth.BeginEnrollment("drugi", "Druga-lozinka-1", UserRole.Administrator));
    }

    [Fact]
    public async Task UpdateCheckReadsManifest()
    {
        // Rewrites the manifest between checks. The notes are padded with spaces so that the
        // trimming can be seen.
        void Manifest(string version, string url) => File.WriteAllText(servers.ManifestPath,
            $$"""{"version":"{{version}}","downloadUrl":"{{url}}","notes":" Novo. "}""");
        Manifest("99.1", "https://updates.example/download/setup.exe");
        var update = await UpdateService.CheckAsync();
        Assert.Equal(new Version(99, 1), update!.Version);
        Assert.Equal("Novo.", update.Notes);
        Manifest(UpdateService.CurrentVersion.ToString(), "https://updates.example/download/setup.exe");
        // A manifest naming the running version yields null, meaning no update.
        Assert.Null(await UpdateService.CheckAsync());
        Manifest("99.1", "https://drugi.example/download/setup.exe");
        // A newer version whose download URL is on another host makes the check throw.
        await Assert.ThrowsAsync<InvalidOperationException>(() => UpdateService.CheckAsync());
    }

    [Fact]
    public void ModuleInstallRefusedWithoutIssuerKey()
    {
        using var session = new TestSession();
        var package = Path.Combine(servers.Folder, "dodatak.k900module");
        // A minimal package with the three expected entry names. Install is expected to refuse it
        // for the missing issuer key.
        using (var archive = ZipFile.Open(package, ZipArchiveMode.Create))
            foreach (var (name, bytes) in new[] { ("manifest.json", "{}"u8.ToArray()), ("module.dll", new byte[] { 1 }), ("signature.bin", new byte[64]) })
                using (var entry = archive.CreateEntry(name).Open()) entry.Write(bytes);
        var refusal = Assert.Throws<InvalidOperationException>(() => new ModuleRuntime(session.Service).Install(package));
        Assert.Contains("javni ključ", refusal.Message);
    }
}
