namespace SkolskaNaplata.Tests;

public class SmokeTests
{
    [Fact]
    public void FirstAdministratorIsSignedIn()
    {
        using var session = new TestSession();
        Assert.True(session.Auth.IsAuthenticated);
        Assert.Equal("", session.Service.Data.School.Name);
    }
}
