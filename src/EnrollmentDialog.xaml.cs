/*
 * Registers a user and their authenticator in two steps. Prepare_Click passes the username,
 * password and role to the authentication service on a worker thread and gets back an Enrollment.
 * ShowSecret then swaps the user panel for one showing the enrollment's secret as a QR image and
 * text, along with its recovery codes. Finish_Click submits the typed authenticator code to
 * complete the enrollment. In recovery mode the constructor starts the enrollment itself and the
 * user step is skipped. The shared _enrollment field is disposed when the window closes, and
 * SetBusy stops closing and repeated clicks while background work runs.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using SkolskaNaplata.Core;
using SkolskaNaplata.Security;

namespace SkolskaNaplata
{
    public partial class EnrollmentDialog : Window
    {
        private readonly AuthenticationService _auth;
        private readonly bool _recovery;
        private Enrollment? _enrollment;
        private bool _busy;

        public EnrollmentDialog(AuthenticationService auth, bool firstAdministrator = false, bool recovery = false)
        {
            InitializeComponent();
            _auth = auth;
            _recovery = recovery;
            // Recovery takes precedence, so if both flags are true the recovery title is shown.
            Title = Heading.Text = recovery ? "Ponovna registracija autentifikatora"
                : firstAdministrator ? "Registracija prvog administratora"
                : "Novi korisnički nalog";
            RoleInput.ItemsSource = Enum.GetValues<UserRole>()
                .Select(role => new RoleChoice(role, AuthenticationService.RoleText(role))).ToList();
            // The first administrator is always given the Administrator role and cannot change it;
            // any other new account starts on Finance.
            RoleInput.SelectedValue = firstAdministrator ? UserRole.Administrator : UserRole.Finance;
            RoleInput.IsEnabled = !firstAdministrator;
            // While a background call is running, the window cannot be closed, because the call
            // may still be using _enrollment.
            Closing += (_, e) => { if (_busy) e.Cancel = true; };
            // On close, the enrollment is disposed and every control that held the secret,
            // recovery codes, passwords or code is emptied.
            Closed += (_, _) =>
            {
                _enrollment?.Dispose(); _enrollment = null;
                AuthenticatorQrImage.Source = null;
                SecretText.Clear(); RecoveryText.Clear(); CodeInput.Clear();
                PasswordInput.Clear(); ConfirmInput.Clear();
            };
            if (recovery)
            {
                _enrollment = auth.BeginRecoveryEnrollment();
                ShowSecret();
            }
        }

        private async void Prepare_Click(object sender, RoutedEventArgs e)
        {
            // A mismatch returns early and leaves both password boxes filled so the user can
            // correct them.
            if (PasswordInput.Password != ConfirmInput.Password)
            {
                ErrorText.Text = "Lozinke se ne podudaraju.";
                return;
            }
            // The values are read on the UI thread because the worker thread must not touch WPF
            // controls; the password boxes are then cleared before the call starts.
            var username = UsernameInput.Text;
            var password = PasswordInput.Password;
            var role = (UserRole)RoleInput.SelectedValue!;
            PasswordInput.Clear();
            ConfirmInput.Clear();
            SetBusy(true);
            try
            {
                // If the call fails with an expected error, _enrollment keeps its earlier value
                // and the user panel stays visible.
                _enrollment = await Task.Run(() => _auth.BeginEnrollment(username, password, role));
                ShowSecret();
                ErrorText.Text = "";
            }
            catch (Exception ex) when (UserErrors.IsExpected(ex)) { ErrorText.Text = UserErrors.Describe(ex); }
            finally { password = ""; SetBusy(false); }
        }

        private void ShowSecret()
        {
            // This must be called only after _enrollment is set, either by the constructor in
            // recovery mode or by a successful BeginEnrollment.
            AuthenticatorQrImage.Source = AuthenticatorQr.Create(_enrollment!.Username, _enrollment.Secret);
            UserPanel.Visibility = Visibility.Collapsed;
            TotpPanel.Visibility = Visibility.Visible;
            UserLabel.Text = "Korisnik: " + _enrollment.Username;
            SecretText.Text = _enrollment.Secret;
            RecoveryText.Text = string.Join(Environment.NewLine, _enrollment.RecoveryCodes);
            CodeInput.Focus();
        }

        private async void Finish_Click(object sender, RoutedEventArgs e)
        {
            // IsChecked is nullable, so an indeterminate state counts as not confirmed.
            if (CodesSaved.IsChecked != true)
            {
                ErrorText.Text = "Najpre sačuvajte kodove za oporavak i označite potvrdu.";
                return;
            }
            var code = CodeInput.Text.Trim();
            // The input is cleared before the call, so a rejected code has to be typed again.
            CodeInput.Clear();
            SetBusy(true);
            try
            {
                await Task.Run(() =>
                {
                    if (_recovery) _auth.CompleteRecoveryEnrollment(_enrollment!, code);
                    else _auth.CompleteEnrollment(_enrollment!, code);
                });
                // _busy is reset before DialogResult is set, because setting DialogResult closes
                // the window and the Closing handler would otherwise cancel that.
                _busy = false;
                DialogResult = true;
            }
            catch (Exception ex) when (UserErrors.IsExpected(ex)) { ErrorText.Text = UserErrors.Describe(ex); }
            finally { SetBusy(false); }
        }

        private void SaveCodes_Click(object sender, RoutedEventArgs e)
        {
            if (_enrollment == null) return;
            var dialog = new Microsoft.Win32.SaveFileDialog
            {
                Title = "Sačuvajte kodove za oporavak na sigurnom mestu",
                Filter = "Tekstualna datoteka (*.txt)|*.txt",
                DefaultExt = ".txt",
                AddExtension = true,
                FileName = "Skolska-naplata-kodovi-" + _enrollment.Username + ".txt"
            };
            // If the save dialog is cancelled, nothing is written and the confirmation checkbox is
            // left unchanged.
            if (dialog.ShowDialog(this) != true) return;
            var contents =
                $"ŠKOLSKA NAPLATA — KODOVI ZA OPORAVAK{Environment.NewLine}" +
                $"Korisnik: {_enrollment.Username}{Environment.NewLine}" +
                $"Sačuvano: {DateTime.Now:dd.MM.yyyy. HH:mm}{Environment.NewLine}{Environment.NewLine}" +
                string.Join(Environment.NewLine, _enrollment.RecoveryCodes) + Environment.NewLine + Environment.NewLine +
                "Svaki kod može da se upotrebi samo jednom. Čuvajte datoteku odvojeno od računara sa aplikacijom.";
            try
            {
                // The file is written as UTF-8 without a byte order mark.
                System.IO.File.WriteAllText(dialog.FileName, contents, new System.Text.UTF8Encoding(false));
                // A successful save ticks the confirmation, which lets Finish proceed.
                CodesSaved.IsChecked = true;
                ErrorText.Text = "Kodovi su sačuvani. Premestite datoteku na zaštićen, odvojen medij.";
            }
            catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException)
            { ErrorText.Text = "Kodovi nisu sačuvani. Izaberite folder u koji imate dozvolu upisa i pokušajte ponovo."; }
        }

        private void SetBusy(bool busy)
        {
            _busy = busy;
            // Cancel is disabled along with the action buttons, which matches the blocked closing
            // while busy.
            PrepareButton.IsEnabled = FinishButton.IsEnabled = SaveCodesButton.IsEnabled = CancelButton.IsEnabled = !busy;
            UserPanel.IsEnabled = TotpPanel.IsEnabled = !busy;
        }

        public sealed record RoleChoice(UserRole Role, string Label);
    }
}
