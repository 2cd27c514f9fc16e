/*
 * Holds a pending TOTP enrollment: the user record, its recovery codes, an optional initiating
 * user, an expiry and the lock epoch at creation.
 */
namespace SkolskaNaplata.Security;
public sealed class Enrollment : IDisposable
{
    internal Guid Id { get; } = Guid.NewGuid();
    internal UserData User { get; }
    internal AuthenticationService Owner { get; }
    internal Guid? Initiator { get; }
    internal DateTimeOffset Expires { get; }
    internal bool Consumed { get; set; }
    internal long LockEpoch { get; }
    /// <summary>
    /// Secret and Username are read from User on each access instead of being copied.
    /// </summary>
    public string Secret => User.TotpSecret; public string Username => User.Username; public IReadOnlyList<string> RecoveryCodes { get; }
    internal Enrollment(AuthenticationService owner, UserData user, IReadOnlyList<string> recoveryCodes, Guid? initiator, DateTimeOffset expires, long lockEpoch)
    { Owner = owner; User = user; RecoveryCodes = recoveryCodes; Initiator = initiator; Expires = expires; LockEpoch = lockEpoch; }
    /// <summary>
    /// Dispose only marks the enrollment consumed; it releases nothing.
    /// </summary>
    public void Dispose() => Consumed = true;
}
