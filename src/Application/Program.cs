using System.Windows;
using SkolskaNaplata.Domain;
using SkolskaNaplata.Licensing;
using SkolskaNaplata.Security;
using SkolskaNaplata.Storage;

namespace SkolskaNaplata.Application;

public static class Program
{
    [STAThread]
    public static void Main()
    {
        // Dialogs are shown before app.Run, so explicit shutdown keeps the closing of the first
        // dialog from ending the application before the main window opens.
        var app = new System.Windows.Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
        LicenseRuntime.Load();
        // Repeats until a license exists and has not expired. Cancelling the activation window
        // ends the program.
        while (LicenseRuntime.Current is not { } license || license.ExpiresAt <= DateTimeOffset.UtcNow)
        {
            var message = LicenseRuntime.Current is null ? "Unesite licencu ili aktivirajte probni period." : "Licenca je istekla. Unesite obnovljenu licencu.";
            if (new ActivationWindow(message).ShowDialog() != true) return;
        }

        var path = EncryptedStore.DefaultPath;
        var create = !File.Exists(path);
        EncryptedStore? store = null;
        var secretDialog = new SecretDialog(create ? "Novo skladište podataka" : "Otvaranje podataka",
            create ? "Izaberite lozinku skladišta (najmanje 12 znakova). Bez nje podaci ne mogu da se otvore." : "Unesite lozinku skladišta podataka.",
            create, async password => store = await Task.Run(() => EncryptedStore.OpenOrCreate(path, password, create)));
        // A dialog that closes with true but without an opened store still ends the program.
        if (secretDialog.ShowDialog() != true || store is null) return;

        using (store)
        {
            // This is a delegate, so expiry is checked again on each use and not only once at
            // startup.
            var auth = new AuthenticationService(store, null, () => LicenseRuntime.Current is { } l && l.ExpiresAt > DateTimeOffset.UtcNow);
            var service = new AdministrationService(store, auth, () => LicenseRuntime.Current?.MaxStudents);
            if (auth.NeedsBootstrap) new EnrollmentDialog(auth, firstAdministrator: true).ShowDialog();
            else LoginCoordinator.Show(auth, null, "");
            if (!auth.IsAuthenticated) return;
            if (string.IsNullOrWhiteSpace(service.Data.School.Name)) new SchoolSetupWindow(service).ShowDialog();
            // The session may no longer be signed in after the setup window closes, so the user
            // must log in again before the main window opens.
            if (!auth.IsAuthenticated && !LoginCoordinator.Show(auth, null, "")) return;

            var window = new MainWindow(new MainWindowViewModel(service));
            // The guard may call back off the UI thread, so locking and notifying the window go
            // through the dispatcher.
            using var guard = new WindowsSessionGuard(() => window.Dispatcher.BeginInvoke(() => { auth.Lock(); window.OnWindowsSessionEnded(); }));
            // This is switched only now, so that closing the main window ends the application.
            app.ShutdownMode = ShutdownMode.OnMainWindowClose;
            app.Run(window);
        }
    }
}
