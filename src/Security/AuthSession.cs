/*
 * Holds one login session: the user, the stamp and lock epoch captured at creation, a
 * recovery-only flag, a fresh Id, and a last-activity time that starts at the given now and is the
 * only value that can change.
 */
namespace SkolskaNaplata.Security;
internal sealed class AuthSession
{
    public AuthSession(Guid userId, Guid stamp, DateTimeOffset now, bool recoveryOnly, long lockEpoch)
    {
        Id = Guid.NewGuid(); UserId = userId; Stamp = stamp; RecoveryOnly = recoveryOnly; LockEpoch = lockEpoch; LastActivity = now;
    }
    public Guid Id { get; }
    public Guid UserId { get; }
    public Guid Stamp { get; }
    public bool RecoveryOnly { get; }
    public long LockEpoch { get; }
    public DateTimeOffset LastActivity { get; set; }
}
