namespace SkolskaNaplata.Security;

public sealed record UserData(
    Guid Id,
    string Username,
    UserRole Role,
    bool IsActive,
    PasswordCredential Password,
    string TotpSecret,
    string RecoverySalt,
    List<string> RecoveryHashes,
    long LastTotpStep,
    int Failures,
    DateTimeOffset? LockedUntil,
    bool NeedsTotpReset,
    Guid SecurityStamp)
{
    /// <summary>
    /// This sits outside the positional parameters, so a user created without it gets 15.
    /// </summary>
    public int SessionTimeoutMinutes { get; init; } = 15;
}

public sealed record LoginThrottle(int Failures, DateTimeOffset? LockedUntil);

/// <summary>
/// The iteration count is stored with each hash, so a hash is checked with the count it was made
/// with.
/// </summary>
public sealed record PasswordCredential(int Iterations, string Salt, string Hash);
