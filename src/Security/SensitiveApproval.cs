/*
 * Records one approval for a sensitive operation, tied to a user, a session, an operation name and
 * a payload hash, with an expiry. Only Consumed can change after construction.
 */
namespace SkolskaNaplata.Security;
public sealed class SensitiveApproval
{
    internal AuthenticationService Owner { get; }
    internal Guid UserId { get; }
    internal Guid SessionId { get; }
    internal string Operation { get; }
    internal byte[] PayloadHash { get; }
    internal DateTimeOffset Expires { get; }
    internal bool Consumed { get; set; }
    internal SensitiveApproval(AuthenticationService owner, Guid userId, Guid sessionId, string operation, byte[] payloadHash, DateTimeOffset expires)
    { Owner = owner; UserId = userId; SessionId = sessionId; Operation = operation; PayloadHash = payloadHash; Expires = expires; }
}
