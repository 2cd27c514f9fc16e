/*
 * Handles sign-in by password plus authenticator code for users kept in an encrypted store, and
 * holds one in-memory session. Each operation takes the store's SyncRoot lock, reads Data and
 * saves a whole new copy through Save, so user changes, throttle counters and history entries are
 * written together. Enrollment and SensitiveApproval objects are returned to the caller between a
 * begin step and a completing step. Before use they are checked against this instance, an expiry
 * time and the lock epoch. Lock raises the epoch, which ends the current session and voids every
 * pending enrollment. Require grants access by role.
 */
using System.Linq;
using System.Security.Cryptography;
using SkolskaNaplata.Domain;
using SkolskaNaplata.Storage;

namespace SkolskaNaplata.Security;

public sealed class AuthenticationService
{
    private readonly EncryptedStore _store;
    /// <summary>
    /// When set and returning false, logging in and starting or completing a normal enrollment
    /// throw, and an existing session is dropped at its next check.
    /// </summary>
    private readonly Func<bool>? _entitlement;
    private readonly TimeProvider _clock;
    private AuthSession? _session;
    /// <summary>
    /// Raised by Lock. Sessions and enrollments record the value they were created under and become
    /// invalid once it differs. Access goes through Interlocked because Lock raises it before
    /// taking the store lock.
    /// </summary>
    private long _lockEpoch;
    /// <summary>
    /// A hash of a random password, created lazily. It is verified against when the username is
    /// unknown, so a wrong username still costs a full password check.
    /// </summary>
    private PasswordCredential? _dummyCredential;
    public AuthenticationService(EncryptedStore store, TimeProvider? timeProvider = null, Func<bool>? entitlement = null) { _store = store; _entitlement = entitlement; _clock = timeProvider ?? TimeProvider.System; }
    public static TimeSpan IdleTimeout { get; } = TimeSpan.FromMinutes(15);
    public static IReadOnlyList<int> SessionTimeoutChoices { get; } = Array.AsReadOnly([15, 30, 60]);
    /// <summary>
    /// Reads the value stored on the user, not on the session. It needs a full session, not a
    /// recovery-only one.
    /// </summary>
    public int SessionTimeoutMinutes { get { lock(_store.SyncRoot) { var user = Require(Access.Read); return _store.Data.Users.Single(u=>u.Id==user.Id).SessionTimeoutMinutes; } } }
    private DateTimeOffset Now => _clock.GetUtcNow();
    internal bool IsFor(EncryptedStore target) => ReferenceEquals(_store, target);
    /// <summary>
    /// Takes no lock. It is true only while the store holds no users, and only then can a first
    /// account be created without a session.
    /// </summary>
    public bool NeedsBootstrap => _store.Data.Users.Count == 0;
    /// <summary>
    /// SessionUser may clear a stale session before the RecoveryOnly flag is read.
    /// </summary>
    public bool NeedsRecoveryEnrollment { get { lock(_store.SyncRoot) return SessionUser(true) is not null && _session!.RecoveryOnly; } }
    public UserSummary? CurrentUser { get { lock (_store.SyncRoot) { var user = SessionUser(true); return user is null ? null : Summary(user); } } }
    public bool IsAuthenticated { get { lock (_store.SyncRoot) return SessionUser(false) is not null; } }

    public static string Username(string value)
    {
        var trimmed = value.Trim();
        // Example: "  ana.b  " trims to "ana.b" and passes, while "an" or a name containing č
        // throws.
        return System.Text.RegularExpressions.Regex.IsMatch(trimmed, "^[A-Za-z0-9_.-]{3,40}$")
            ? trimmed
            : throw new InvalidOperationException("Korisničko ime treba da ima 3–40 slova bez dijakritike, cifara ili znakova . _ -.");
    }

    public Enrollment BeginEnrollment(string username, string password, UserRole role)
    {
        lock (_store.SyncRoot)
        {
            RequireLicense();
            Guid? initiator = null;
            // After bootstrap, only an administrator session may enroll others, and its id is
            // recorded so only that administrator can complete the enrollment. During bootstrap
            // the initiator stays null.
            if (!NeedsBootstrap) initiator = Require(Access.Users).Id;
            else if (role != UserRole.Administrator) throw new InvalidOperationException("Prvi nalog mora biti Administrator.");
            username = Username(username);
            if (!Enum.IsDefined(role)) throw new InvalidOperationException("Uloga nije podržana.");
            // Checked again at completion, because another enrollment with the same name may
            // finish first.
            if (_store.Data.Users.Any(u => string.Equals(u.Username, username, StringComparison.OrdinalIgnoreCase))) throw new InvalidOperationException("Korisničko ime već postoji.");
            // Eight plaintext recovery codes are returned to the caller once. The user record
            // keeps only their salted hashes.
            var codes = Enumerable.Range(0, 8).Select(_ => CredentialCrypto.NewRecoveryCode()).ToList();
            var salt = Convert.ToBase64String(RandomNumberGenerator.GetBytes(16));
            var secret = CredentialCrypto.NewTotpSecret();
            // The user is not saved here. It exists only inside the Enrollment until
            // CompleteEnrollment verifies a code from the new authenticator.
            var user = new UserData(Guid.NewGuid(), username, role, true, CredentialCrypto.HashPassword(password), secret, salt,
                [.. codes.Select(c => CredentialCrypto.RecoveryHash(salt, c))], -1, 0, null, false, Guid.NewGuid());
            // The enrollment is valid for 15 minutes and captures the current lock epoch.
            return new Enrollment(this, user, codes, initiator, Now.AddMinutes(15), Interlocked.Read(ref _lockEpoch));
        }
    }

    public void CompleteEnrollment(Enrollment enrollment, string code)
    {
        lock (_store.SyncRoot)
        {
            RequireLicense();
            ValidateEnrollment(enrollment);
            if (enrollment.Initiator is { } initiator && Require(Access.Users).Id != initiator)
                throw new InvalidOperationException("Registraciju je započeo drugi korisnik.");
            // A null initiator marks a bootstrap enrollment. Once any user exists such an
            // enrollment is refused, so of two parallel first-account attempts only one completes.
            if (enrollment.Initiator is null && !NeedsBootstrap) throw new InvalidOperationException("Početni nalog je već registrovan.");
            if (_store.Data.Users.Any(u => string.Equals(u.Username, enrollment.Username, StringComparison.OrdinalIgnoreCase))) throw new InvalidOperationException("Korisničko ime već postoji.");
            // The matched time step is stored so the same code cannot be replayed at the first
            // login.
            if (CredentialCrypto.MatchTotp(enrollment.Secret, code, Now) is not { } step)
                throw new InvalidOperationException("Kod autentifikatora nije ispravan. Proverite vreme na telefonu i računaru.");
            var user = enrollment.User with { LastTotpStep = step };
            // The history actor is the new user for bootstrap and the enrolling administrator
            // otherwise.
            PersistUsers([.. _store.Data.Users, user], "Registracija korisnika", user.Username, enrollment.Initiator is null ? user.Username : Require(Access.Users).Username);
            enrollment.Consumed = true;
            // Bootstrap signs the new administrator in at once. A user created by an administrator
            // gets no session, and the administrator's session is kept.
            if (enrollment.Initiator is null) _session = new AuthSession(user.Id, user.SecurityStamp, Now, false, enrollment.LockEpoch);
        }
    }

    /// <summary>
    /// Rejects an enrollment from another instance, one already used, one past its expiry, or one
    /// started before a Lock.
    /// </summary>
    private void ValidateEnrollment(Enrollment enrollment)
    { if (!ReferenceEquals(enrollment.Owner, this) || enrollment.Consumed || enrollment.Expires < Now || enrollment.LockEpoch != Interlocked.Read(ref _lockEpoch))
            throw new InvalidOperationException("Registracija je istekla ili je već iskorišćena. Pokrenite je ponovo."); }

    public void Login(string username, string password, string code, bool recoveryCode = false)
    {
        // Read before taking the lock, so a Lock that arrives while credentials are being checked
        // makes this login fail after validation.
        var epoch = Interlocked.Read(ref _lockEpoch);
        lock (_store.SyncRoot)
        {
            // Any previous session ends here, even if this login then fails.
            _session = null;
            RequireLicense();
            // An unknown name yields null. ValidateCredentials still runs a password check against
            // the dummy credential.
            var user = _store.Data.Users.SingleOrDefault(u => string.Equals(u.Username, username.Trim(), StringComparison.OrdinalIgnoreCase));
            var updated = ValidateCredentials(user, password, code.Trim(), recoveryCode);
            if (epoch != Interlocked.Read(ref _lockEpoch)) throw new InvalidOperationException("Računar ili sesija su zaključani tokom prijave. Prijavite se ponovo novim kodom.");
            // A recovery-code login gives a RecoveryOnly session, which Require refuses. It serves
            // only for recovery enrollment.
            _session = new AuthSession(updated.Id, updated.SecurityStamp, Now, recoveryCode, epoch);
        }
    }

    private UserData ValidateCredentials(UserData? user, string password, string code, bool recovery)
    {
        // A global throttle or a per-user lock rejects the attempt before any check, and no
        // failure is counted.
        if (_store.Data.LoginThrottle.LockedUntil is { } throttled && throttled > Now || user?.LockedUntil is { } locked && locked > Now)
            throw new InvalidOperationException("Previše neuspelih pokušaja. Sačekajte pet minuta pa pokušajte ponovo.");
        _dummyCredential ??= CredentialCrypto.HashPassword(Convert.ToHexString(RandomNumberGenerator.GetBytes(24)));
        var passwordOk = CredentialCrypto.VerifyPassword(password, user?.Password ?? _dummyCredential);
        // The TOTP step is computed only for a normal login. A recovery login hashes the code with
        // the user's salt and compares it in fixed time against each stored hash.
        var step = user is not null && !recovery ? CredentialCrypto.MatchTotp(user.TotpSecret, code, Now) : null;
        var recoveryHash = user is not null && recovery ? CredentialCrypto.RecoveryHash(user.RecoverySalt, code) : null;
        var recoveryMatched = user is not null && recoveryHash is not null
            && user.RecoveryHashes.Any(h => CryptographicOperations.FixedTimeEquals(Convert.FromHexString(h), Convert.FromHexString(recoveryHash)));
        // The attempt fails if there is no user, the user is inactive, or the password is wrong.
        // For a TOTP login it also fails if a reset is pending, the code does not match, or its
        // step is not newer than the last accepted one, which blocks replay. For a recovery login
        // it fails if no hash matches.
        if (user is null || !user.IsActive || !passwordOk || (!recovery && (user.NeedsTotpReset || step is null || step <= user.LastTotpStep))
            || (recovery && !recoveryMatched))
        {
            // The global counter restarts at 1 once an earlier lock has expired, and otherwise
            // increments. Example: Failures 4 with no lock gives attempts 5, so every login is
            // blocked for five minutes.
            var attempts = _store.Data.LoginThrottle.LockedUntil is { } expired && expired <= Now ? 1 : _store.Data.LoginThrottle.Failures + 1;
            var throttle = new LoginThrottle(attempts, attempts >= 5 ? Now.AddMinutes(5) : null);
            var users = _store.Data.Users.ToList();
            if (user is not null)
            {
                // The per-user counter follows the same rule, so five straight failures lock only
                // this account for five minutes.
                var failures = user.LockedUntil is { } lockedUntil && lockedUntil <= Now ? 1 : user.Failures + 1;
                var index = users.FindIndex(u => u.Id == user.Id);
                users[index] = user with { Failures = failures, LockedUntil = failures >= 5 ? Now.AddMinutes(5) : null };
            }
            // Failure state is saved before the exception, so the counts persist. Version is
            // raised to at least 2.
            _store.Save(_store.Data with { Version = Math.Max(2, _store.Data.Version), Users = users, LoginThrottle = throttle });
            throw new InvalidOperationException("Prijava ili potvrda nije uspela. Proverite korisničke podatke i koristite novi kod autentifikatora.");
        }
        // A TOTP success advances LastTotpStep. A recovery success removes the used hash, so each
        // code works once, and sets NeedsTotpReset. Both clear the user's counters, and the global
        // throttle is reset too.
        var updated = user with { LastTotpStep = recovery ? user.LastTotpStep : step!.Value, RecoveryHashes = recovery ? [.. user.RecoveryHashes.Where(h => h != recoveryHash)] : user.RecoveryHashes,
            NeedsTotpReset = recovery || user.NeedsTotpReset, Failures = 0, LockedUntil = null };
        _store.Save(_store.Data with { Version = Math.Max(2, _store.Data.Version), Users = [.. _store.Data.Users.Select(u => u.Id == user.Id ? updated : u)], LoginThrottle = new LoginThrottle(0, null) });
        return updated;
    }

    /// <summary>
    /// Configure and Users need Administrator, and Finance is refused to ReadOnly. Any other access
    /// needs only a full session. Recovery-only sessions and users with a pending reset get the
    /// locked message.
    /// </summary>
    public UserSummary Require(Access access)
    {
        lock (_store.SyncRoot)
        {
            var user = SessionUser(false) ?? throw new InvalidOperationException("Sesija je zaključana. Prijavite se lozinkom i novim kodom autentifikatora.");
            if ((access is Access.Configure or Access.Users) && user.Role != UserRole.Administrator || access == Access.Finance && user.Role == UserRole.ReadOnly)
                throw new InvalidOperationException("Vaš nalog nema ovlašćenje za ovu radnju.");
            return Summary(user);
        }
    }

    /// <summary>
    /// Clears the session if the epoch changed, the entitlement was lost, the user is gone or
    /// inactive, the stamp changed, the idle time passed, or the clock moved backward. Example:
    /// timeout 15 with last activity 10:00 and now 10:15 gives a gap of 15 ≥ 15, so the session
    /// expires.
    /// </summary>
    private UserData? SessionUser(bool allowRecovery)
    {
        if (_session is null) return null;
        if (_session.LockEpoch != Interlocked.Read(ref _lockEpoch)) { _session = null; return null; }
        if (_entitlement is not null && !_entitlement()) { _session = null; return null; }
        var user = _store.Data.Users.SingleOrDefault(u => u.Id == _session.UserId);
        if (user is null || !user.IsActive || user.SecurityStamp != _session.Stamp || Now - _session.LastActivity >= TimeSpan.FromMinutes(user.SessionTimeoutMinutes) || Now < _session.LastActivity)
        { _session = null; return null; }
        // Returns null without clearing the session, so BeginRecoveryEnrollment can still use it.
        if (!allowRecovery && (_session.RecoveryOnly || user.NeedsTotpReset)) return null;
        return user;
    }
    /// <summary>
    /// Only this method and SetSessionTimeout move LastActivity, so callers must call it on user
    /// activity or the session times out.
    /// </summary>
    public void Touch() { lock (_store.SyncRoot) if (SessionUser(true) is not null) _session!.LastActivity = Now; }
    private void RequireLicense()
    {
        if (_entitlement is not null && !_entitlement()) { _session = null; throw new InvalidOperationException("Licenca nije aktivna. Unesite važeću licencu pre prijave."); }
    }
    /// <summary>
    /// The epoch is raised before taking the lock, so it takes effect even while another thread
    /// holds the lock, for example a Login that is still running.
    /// </summary>
    public void Lock() { Interlocked.Increment(ref _lockEpoch); lock (_store.SyncRoot) _session = null; }
    public void SetSessionTimeout(int minutes)
    {
        lock (_store.SyncRoot)
        {
            var current = Require(Access.Read);
            if (!SessionTimeoutChoices.Contains(minutes)) throw new InvalidOperationException("Izaberite trajanje sesije od 15, 30 ili 60 minuta.");
            var user = _store.Data.Users.Single(u => u.Id == current.Id);
            if (user.SessionTimeoutMinutes == minutes) return;
            PersistUsers([.. _store.Data.Users.Select(u => u.Id == user.Id ? u with { SessionTimeoutMinutes = minutes } : u)],
                "Podešavanje sesije", $"{user.Username}: {user.SessionTimeoutMinutes} → {minutes} minuta bez aktivnosti", user.Username);
            // Restarts the idle timer so a shorter new timeout does not end the session at once.
            // The stamp is unchanged, so the session stays valid.
            _session!.LastActivity = Now;
        }
    }

    public IReadOnlyList<UserSummary> ListUsers()
    { lock (_store.SyncRoot) { Require(Access.Users); return _store.Data.Users.Select(Summary).OrderBy(u => u.Username).ToList(); } }

    /// <summary>
    /// Checks the password and a fresh TOTP code again, which advances LastTotpStep and counts
    /// failures toward throttling. It returns an approval bound to the user, the session, the
    /// operation name and a payload hash, valid for 90 seconds.
    /// </summary>
    public SensitiveApproval ConfirmSensitive(string operation, string payload, string password, string totp)
    {
        lock (_store.SyncRoot)
        {
            var current = Require(Access.Configure);
            var user = _store.Data.Users.Single(u => u.Id == current.Id);
            ValidateCredentials(user, password, totp.Trim(), false);
            return new SensitiveApproval(this, user.Id, _session!.Id, operation, CredentialCrypto.PayloadHash(payload), Now.AddSeconds(90));
        }
    }
    /// <summary>
    /// Takes no lock of its own. Require takes it, and ResetAuthenticator calls this while already
    /// holding it. A successful check marks the approval as used, so it works once.
    /// </summary>
    internal void ConsumeApproval(SensitiveApproval approval, string operation, string payload)
    {
        var current = Require(Access.Configure);
        if (approval is null || !ReferenceEquals(approval.Owner, this) || approval.Consumed || approval.UserId != current.Id || approval.SessionId != _session!.Id
            || approval.Operation != operation || approval.Expires < Now || !CryptographicOperations.FixedTimeEquals(approval.PayloadHash, CredentialCrypto.PayloadHash(payload)))
            throw new InvalidOperationException("Ova promena zahteva novu potvrdu lozinkom i autentifikatorom.");
        approval.Consumed = true;
    }
    public void ChangeUser(Guid id, UserRole role, bool active, string reason)
    {
        lock (_store.SyncRoot)
        {
            var current = Require(Access.Users);
            reason = DataRules.Required(reason, "razlog izmene korisnika", 300);
            if (!Enum.IsDefined(role)) throw new InvalidOperationException("Uloga nije podržana.");
            var user = _store.Data.Users.SingleOrDefault(u => u.Id == id) ?? throw new InvalidOperationException("Korisnik nije pronađen.");
            // An administrator may not deactivate or demote their own account.
            if (user.Id == current.Id && (!active || role != UserRole.Administrator)) throw new InvalidOperationException("Ne možete deaktivirati ili promeniti ulogu svog administratorskog naloga.");
            // Protects the last active administrator. Example: with two active administrators,
            // deactivating one passes, since the count is 2.
            if (user.Role == UserRole.Administrator && user.IsActive && (!active || role != UserRole.Administrator)
                && _store.Data.Users.Count(u => u.IsActive && u.Role == UserRole.Administrator) <= 1)
                throw new InvalidOperationException("Mora ostati bar jedan aktivan administrator.");
            // Returns without a history entry when nothing changes.
            if (user.Role == role && user.IsActive == active) return;
            // A new stamp ends any session the changed user holds.
            var updated = user with { Role = role, IsActive = active, SecurityStamp = Guid.NewGuid() };
            PersistUsers([.. _store.Data.Users.Select(u => u.Id == id ? updated : u)], "Izmena korisnika", $"{user.Username}: {RoleText(user.Role)}, {(user.IsActive?"aktivan":"neaktivan")} → {RoleText(role)}, {(active?"aktivan":"neaktivan")}. Razlog: {reason}", current.Username);
        }
    }
    /// <summary>
    /// The approval must be for "reset-totp" with a payload built by ResetPayload from the same id
    /// and validated reason. The method returns one new recovery code, which replaces all earlier
    /// codes. The user logs in with it and then enrolls a new authenticator.
    /// </summary>
    public string ResetAuthenticator(Guid id, string reason, SensitiveApproval approval)
    {
        lock (_store.SyncRoot)
        {
            var current = Require(Access.Users);
            reason = DataRules.Required(reason, "razlog ponovne registracije", 300);
            var user = _store.Data.Users.SingleOrDefault(u => u.Id == id && u.IsActive) ?? throw new InvalidOperationException("Aktivan korisnik nije pronađen.");
            if (user.Id == current.Id) throw new InvalidOperationException("Za sopstveni nalog koristite kod za oporavak pri prijavi.");
            ConsumeApproval(approval, "reset-totp", ResetPayload(id, reason));
            var code = CredentialCrypto.NewRecoveryCode();
            var salt = Convert.ToBase64String(RandomNumberGenerator.GetBytes(16));
            var updated = user with { NeedsTotpReset = true, RecoverySalt = salt, RecoveryHashes = [CredentialCrypto.RecoveryHash(salt, code)], SecurityStamp = Guid.NewGuid(), Failures = 0, LockedUntil = null };
            PersistUsers([.. _store.Data.Users.Select(u => u.Id == id ? updated : u)], "Ponovna registracija autentifikatora", "Korisnik: " + user.Username + ". Razlog: " + reason, current.Username);
            return code;
        }
    }

    /// <summary>
    /// The newline separates id from reason in the payload the approval hashes.
    /// </summary>
    public static string ResetPayload(Guid id, string reason) => $"{id:D}\n{reason}";

    /// <summary>
    /// The new secret and eight codes live only in the Enrollment until completion. The user is its
    /// own initiator.
    /// </summary>
    public Enrollment BeginRecoveryEnrollment()
    {
        lock (_store.SyncRoot)
        {
            var user = SessionUser(true);
            if (user is null || _session!.RecoveryOnly == false) throw new InvalidOperationException("Najpre se prijavite lozinkom i jednokratnim kodom za oporavak.");
            var codes = Enumerable.Range(0, 8).Select(_ => CredentialCrypto.NewRecoveryCode()).ToList();
            var salt = Convert.ToBase64String(RandomNumberGenerator.GetBytes(16));
            var updated = user with { TotpSecret = CredentialCrypto.NewTotpSecret(), RecoverySalt = salt,
                RecoveryHashes = [.. codes.Select(c => CredentialCrypto.RecoveryHash(salt, c))] };
            return new Enrollment(this, updated, codes, user.Id, Now.AddMinutes(15), Interlocked.Read(ref _lockEpoch));
        }
    }

    public void CompleteRecoveryEnrollment(Enrollment enrollment, string code)
    {
        lock (_store.SyncRoot)
        {
            // There is no license check here, but SessionUser still drops the session when the
            // entitlement is false.
            ValidateEnrollment(enrollment);
            var current = SessionUser(true);
            if (current is null || !_session!.RecoveryOnly || current.Id != enrollment.User.Id || enrollment.Initiator != current.Id)
                throw new InvalidOperationException("Sesija za oporavak nije važeća.");
            if (CredentialCrypto.MatchTotp(enrollment.Secret, code, Now) is not { } step)
                throw new InvalidOperationException("Kod novog autentifikatora nije ispravan.");
            // The new stamp voids the recovery session. It is then replaced with a full session
            // bound to that stamp.
            var updated = current with { TotpSecret = enrollment.Secret, RecoverySalt = enrollment.User.RecoverySalt,
                RecoveryHashes = enrollment.User.RecoveryHashes, LastTotpStep = step, NeedsTotpReset = false, SecurityStamp = Guid.NewGuid() };
            PersistUsers([.. _store.Data.Users.Select(u => u.Id == current.Id ? updated : u)], "Oporavak autentifikatora", current.Username, current.Username);
            enrollment.Consumed = true;
            _session = new AuthSession(updated.Id, updated.SecurityStamp, Now, false, enrollment.LockEpoch);
        }
    }
    /// <summary>
    /// Users and the history entry are written in one save, with detail stored in two fields of the
    /// entry.
    /// </summary>
    private void PersistUsers(List<UserData> users, string action, string detail, string actor)
    {
        var change = new ChangeEntry(Guid.NewGuid(), Now, actor, action, "korisnici", detail, "", detail);
        _store.Save(_store.Data with { Version = Math.Max(2, _store.Data.Version), Users = users, History = [.. _store.Data.History, change] });
    }
    /// <summary>
    /// Throws when there is no full session.
    /// </summary>
    internal string AuditActor => Require(Access.Read).Username;
    /// <summary>
    /// Any role other than the two named ones shows as "Pregled".
    /// </summary>
    public static string RoleText(UserRole role) => role switch { UserRole.Administrator => "Administrator", UserRole.Finance => "Finansije", _ => "Pregled" };
    private static UserSummary Summary(UserData user) => new(user.Id, user.Username, user.Role, user.IsActive, user.NeedsTotpReset);
}
