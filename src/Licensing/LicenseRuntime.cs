// SKELETON: to be written (issue 4).
namespace SkolskaNaplata.Licensing;

public sealed record TrialActivationResult(string Token, DateTimeOffset ServerTime);

public sealed record LicenseInfo(string SchoolName, string SchoolEmail, DateTimeOffset ExpiresAt, bool IsTrial, int? MaxStudents);

public static class LicenseCodec
{
    public static bool IsEmail(string value) => throw new NotImplementedException();
}

public static class LicenseRuntime
{
    public static LicenseInfo? Current { get; private set; }
    public static string MachineCode() => throw new NotImplementedException();
    public static string ReadToken(string path) => throw new NotImplementedException();
    public static void Activate(string token) => throw new NotImplementedException();
    public static Task ActivateTrialAsync(string school, string email) => throw new NotImplementedException();
    public static void Load() => throw new NotImplementedException();
}
