/*
 * Runs AuthenticationService through a TestSession. It covers password-and-code sign-in,
 * single-use codes, recovery codes, lockout after failures, enrollment and role changes by an
 * administrator, authenticator reset under an approval, and the idle timeout. Every Code call
 * moves the shared clock thirty seconds, so each step a test takes also shifts time, and the
 * lockout and timeout arithmetic must count those moves. Refused asserts
 * InvalidOperationException, the exception every rejection here is expected to raise.
 */
using OtpNet;
using SkolskaNaplata.Security;
using SkolskaNaplata.Storage;

namespace SkolskaNaplata.Tests;

public class SecurityTests
{
    private const string UserPassword = "Blagajnik-lozinka-1";

    private static void Refused(Action action) => Assert.Throws<InvalidOperationException>(action);

    // The code of the clock's own step: the one after a code from s.Code, which lags a step.
    private static string CurrentCode(TestSession s, string secret) => new Totp(Base32Encoding.ToBytes(secret)).ComputeTotp(s.Clock.Now.UtcDateTime);

    [Fact]
    public void AdministratorSignsInAgainAfterLockAndReopenWithEachCodeOnce()
    {
        using var s = new TestSession();
        s.Auth.Lock();
        Assert.False(s.Auth.IsAuthenticated);
        Refused(() => s.Auth.Require(Access.Read));
        // Login runs after Code has moved the clock past this code's step, so a code one step old
        // is still accepted.
        var code = s.Code(s.AdminSecret);
        s.Auth.Login("admin", TestSession.AdminPassword, code);
        Assert.Equal(UserRole.Administrator, s.Auth.Require(Access.Users).Role);
        s.Auth.Lock();
        // The same code is refused once it has been used.
        Refused(() => s.Auth.Login("admin", TestSession.AdminPassword, code));

        s.Store.Dispose();
        using var store = EncryptedStore.OpenOrCreate(s.StorePath, TestSession.StorePassword, false);
        var auth = new AuthenticationService(store, s.Clock);
        // The used code stays refused after the store is closed and reopened, so that record is
        // kept in the store.
        Refused(() => auth.Login("admin", TestSession.AdminPassword, code));
        auth.Login("admin", TestSession.AdminPassword, CurrentCode(s, s.AdminSecret));
        Assert.Equal("admin", auth.Require(Access.Users).Username);
    }

    [Fact]
    public void RecoveryLoginIsLimitedUntilNewAuthenticatorIsEnrolled()
    {
        using var s = new TestSession();
        var codes = s.AdminRecoveryCodes;
        // A recovery code signs in, but no access is granted until a new authenticator is
        // enrolled.
        s.Auth.Login("admin", TestSession.AdminPassword, codes[0], true);
        Assert.True(s.Auth.NeedsRecoveryEnrollment);
        Refused(() => s.Auth.Require(Access.Read));
        s.Auth.Lock();
        Refused(() => s.Auth.Login("admin", TestSession.AdminPassword, codes[0], true));
        // After a recovery login the old authenticator's codes are no longer accepted.
        Refused(() => s.Auth.Login("admin", TestSession.AdminPassword, s.Code(s.AdminSecret)));

        s.Auth.Login("admin", TestSession.AdminPassword, codes[1], true);
        using var enrollment = s.Auth.BeginRecoveryEnrollment();
        // Completing the enrollment needs a code from the new secret, not the old one.
        Refused(() => s.Auth.CompleteRecoveryEnrollment(enrollment, s.Code(s.AdminSecret)));
        s.Auth.CompleteRecoveryEnrollment(enrollment, s.Code(enrollment.Secret));
        Assert.False(s.Auth.NeedsRecoveryEnrollment);
        s.Auth.Require(Access.Users);
        s.Auth.Lock();
        // Enrolling the new authenticator also makes the unused recovery code codes[2] fail.
        Refused(() => s.Auth.Login("admin", TestSession.AdminPassword, codes[2], true));
        s.Auth.Login("admin", TestSession.AdminPassword, s.Code(enrollment.Secret));
        Assert.True(s.Auth.IsAuthenticated);
    }

    [Fact]
    public void FiveFailuresLockLoginsForFiveMinutes()
    {
        using var s = new TestSession();
        s.Auth.Lock();
        for (var i = 0; i < 5; i++) Refused(() => s.Auth.Login("admin", "pogresna-lozinka", "123456"));
        var error = Assert.Throws<InvalidOperationException>(() => s.Auth.Login("admin", TestSession.AdminPassword, s.Code(s.AdminSecret)));
        Assert.Contains("pet minuta", error.Message);
        Assert.False(s.Auth.IsAuthenticated);
        // The Code call above added 30 s after the fifth failure, and 5 min are added here. The
        // Code call below adds 30 s more before Login runs, so the lock is over by six minutes
        // after the fifth failure.
        s.Clock.Advance(TimeSpan.FromMinutes(5));
        s.Auth.Login("admin", TestSession.AdminPassword, s.Code(s.AdminSecret));
        Assert.True(s.Auth.IsAuthenticated);
    }

    [Fact]
    public void AdministratorEnrollsChangesAndResetsAnotherUser()
    {
        using var s = new TestSession();
        using var enrollment = s.Auth.BeginEnrollment("blagajnik", UserPassword, UserRole.Finance);
        var secret = enrollment.Secret;
        s.Auth.CompleteEnrollment(enrollment, s.Code(secret));
        Assert.Equal("admin", s.Auth.CurrentUser!.Username);
        var id = s.Auth.ListUsers().Single(u => u.Username == "blagajnik").Id;
        s.Auth.Lock();
        s.Auth.Login("blagajnik", UserPassword, s.Code(secret));
        s.Auth.Require(Access.Finance);
        Refused(() => s.Auth.Require(Access.Users));

        s.Auth.Login("admin", TestSession.AdminPassword, s.Code(s.AdminSecret));
        s.Auth.ChangeUser(id, UserRole.ReadOnly, true, "Premeštaj u pregled");
        s.Auth.Login("blagajnik", UserPassword, s.Code(secret));
        s.Auth.Require(Access.Read);
        Refused(() => s.Auth.Require(Access.Finance));

        s.Auth.Login("admin", TestSession.AdminPassword, s.Code(s.AdminSecret));
        const string reason = "Izgubljen telefon";
        Refused(() => s.Auth.ResetAuthenticator(id, reason, null!));
        // The approval must cover the same user id and reason; an approval for another reason is
        // refused.
        Refused(() => s.Auth.ResetAuthenticator(id, reason, s.Approve("reset-totp", AuthenticationService.ResetPayload(id, "Drugi razlog"))));
        var oneTime = s.Auth.ResetAuthenticator(id, reason, s.Approve("reset-totp", AuthenticationService.ResetPayload(id, reason)));
        Refused(() => s.Auth.Login("blagajnik", UserPassword, s.Code(secret)));
        // The one-time code from the reset works only as a recovery login, which again requires a
        // new enrollment before any access.
        s.Auth.Login("blagajnik", UserPassword, oneTime, true);
        Assert.True(s.Auth.NeedsRecoveryEnrollment);
        Refused(() => s.Auth.Require(Access.Read));
    }

    [Fact]
    public void SessionEndsAfterChosenIdleMinutes()
    {
        using var s = new TestSession();
        // A timeout of 20 minutes is refused, while 30 is accepted.
        Refused(() => s.Auth.SetSessionTimeout(20));
        s.Auth.SetSessionTimeout(30);
        // Still signed in after 29 minutes; once the full 30 minutes have passed, the session
        // ends.
        s.Clock.Advance(TimeSpan.FromMinutes(29));
        Assert.True(s.Auth.IsAuthenticated);
        s.Clock.Advance(TimeSpan.FromMinutes(1));
        Assert.False(s.Auth.IsAuthenticated);
    }
}
