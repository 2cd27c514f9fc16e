namespace SkolskaNaplata.Security;
public sealed record UserSummary(
    Guid Id,
    string Username,
    UserRole Role,
    bool IsActive,
    bool NeedsTotpReset)
{
    /// <summary>
    /// Administrator and Finance get their own labels; every other role shows "Pregled".
    /// </summary>
    public string RoleName => Role == UserRole.Administrator ? "Administrator" : Role == UserRole.Finance ? "Finansije" : "Pregled";
}
