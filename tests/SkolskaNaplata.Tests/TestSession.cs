using OtpNet;
using SkolskaNaplata.Domain;
using SkolskaNaplata.Security;
using SkolskaNaplata.Storage;

namespace SkolskaNaplata.Tests;

/// <summary>A clock the test moves by hand.</summary>
public sealed class TestClock : TimeProvider
{
    public DateTimeOffset Now { get; set; } = new(2026, 9, 1, 8, 0, 0, TimeSpan.Zero);
    public override DateTimeOffset GetUtcNow() => Now;
    public void Advance(TimeSpan by) => Now += by;
}

/// <summary>
/// The program's own chain as the start joins it: EncryptedStore → AuthenticationService (no
/// entitlement, so the licence check is not passed but left out) → AdministrationService, with a
/// signed-in first administrator.
/// </summary>
public sealed class TestSession : IDisposable
{
    public const string StorePassword = "lozinka-skladista-123";
    public const string AdminPassword = "Admin-lozinka-1";
    public string Folder { get; } = Directory.CreateTempSubdirectory("skn-").FullName;
    public string StorePath => Path.Combine(Folder, "skolska-naplata.skn");
    public TestClock Clock { get; } = new();
    public EncryptedStore Store { get; private set; }
    public AuthenticationService Auth { get; private set; }
    public AdministrationService Service { get; private set; }
    public string AdminSecret { get; private set; } = "";
    public IReadOnlyList<string> AdminRecoveryCodes { get; private set; } = [];

    public TestSession(bool signIn = true)
    {
        Store = EncryptedStore.OpenOrCreate(StorePath, StorePassword, true);
        Auth = new AuthenticationService(Store, Clock);
        Service = new AdministrationService(Store, Auth);
        if (!signIn) return;
        using var enrollment = Auth.BeginEnrollment("admin", AdminPassword, UserRole.Administrator);
        AdminSecret = enrollment.Secret;
        AdminRecoveryCodes = enrollment.RecoveryCodes;
        Auth.CompleteEnrollment(enrollment, Code(AdminSecret));
    }

    /// <summary>The authenticator code for the clock's time; the clock then moves one step on so the next code is new.</summary>
    public string Code(string secret)
    {
        var code = new Totp(Base32Encoding.ToBytes(secret)).ComputeTotp(Clock.Now.UtcDateTime);
        Clock.Advance(TimeSpan.FromSeconds(30));
        return code;
    }

    public SensitiveApproval Approve(string operation, string payload) =>
        Auth.ConfirmSensitive(operation, payload, AdminPassword, Code(AdminSecret));

    public void Dispose()
    {
        Store.Dispose();
        try { Directory.Delete(Folder, true); } catch (IOException) { }
    }
}
