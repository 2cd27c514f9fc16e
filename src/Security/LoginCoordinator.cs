using System.Windows;
using SkolskaNaplata.Security;

namespace SkolskaNaplata;

public static class LoginCoordinator
{
    /// <summary>
    /// Shows the login window; after a recovery-code login the new authenticator is enrolled at once.
    /// Returns whether a session is signed in afterwards.
    /// </summary>
    public static bool Show(AuthenticationService auth, Window? owner, string message)
    {
        var dialog = new CredentialsDialog("Prijava", message.Length > 0 ? message : "Unesite korisničko ime, lozinku i kod iz aplikacije autentifikatora.",
            auth.CurrentUser?.Username ?? "", false, (username, password, code, recovery) => Task.Run(() => auth.Login(username, password, code, recovery)))
        { Owner = owner, WindowStartupLocation = owner is null ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner };
        if (dialog.ShowDialog() != true) return auth.IsAuthenticated;
        if (auth.NeedsRecoveryEnrollment)
            new EnrollmentDialog(auth, false, true) { Owner = owner, WindowStartupLocation = owner is null ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner }.ShowDialog();
        return auth.IsAuthenticated;
    }
}
