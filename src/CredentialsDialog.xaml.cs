/*
 * Collects username, password, code and a recovery flag, then hands them to an injected async
 * callback. In confirmation mode the username is locked and the recovery option is hidden. While
 * the callback runs, every input is disabled and closing the window is refused. Success closes the
 * dialog with DialogResult true. Expected errors are shown after a one-second pause, and other
 * errors escape the async void handler.
 */
using System.Windows;
using SkolskaNaplata.Core;

namespace SkolskaNaplata;

public partial class CredentialsDialog : Window
{
    private readonly Func<string, string, string, bool, Task> _submit;
    private bool _busy;

    public CredentialsDialog(
        string title,
        string description,
        string username,
        bool confirmation,
        Func<string, string, string, bool, Task> submit
    )
    {
        InitializeComponent();
        Title = Heading.Text = title;
        Description.Text = description;
        UsernameInput.Text = username;
        UsernameInput.IsReadOnly = confirmation;
        RecoveryOption.Visibility = confirmation ? Visibility.Hidden : Visibility.Visible;
        SubmitButton.Content = confirmation ? "Potvrdi promenu" : "Prijavi se";
        _submit = submit;
        // Blocks closing, including through the title bar, while a submission is pending.
        Closing += (_, e) =>
        {
            if (_busy)
                e.Cancel = true;
        };
        Loaded += (_, _) =>
        {
            if (confirmation)
                PasswordInput.Focus();
            else
                UsernameInput.Focus();
        };
    }

    private async void Submit_Click(object sender, RoutedEventArgs e)
    {
        var password = PasswordInput.Password;
        var code = CodeInput.Text.Trim();
        var username = UsernameInput.Text.Trim();
        var recovery = RecoveryOption.IsChecked == true;
        // All three text fields are required. The request is not sent until each one is non-empty
        // after trimming.
        if (username.Length == 0 || password.Length == 0 || code.Length == 0)
        {
            ErrorText.Text = "Unesite korisničko ime, lozinku i kod.";
            return;
        }
        // The secret fields are cleared before the call, so every retry needs them typed again.
        PasswordInput.Clear();
        CodeInput.Clear();
        SetBusy(true);
        ErrorText.Text = "Provera podataka…";
        try
        {
            await _submit(username, password, code, recovery);
            // Setting DialogResult closes the window. Without first resetting _busy, the Closing
            // handler would cancel that close.
            _busy = false;
            DialogResult = true;
        }
        catch (Exception error) when (UserErrors.IsExpected(error))
        {
            // A failed attempt is answered only after a one-second wait.
            await Task.Delay(1000);
            ErrorText.Text = UserErrors.Describe(error);
        }
        finally
        {
            password = "";
            code = "";
            SetBusy(false);
            PasswordInput.Focus();
        }
    }

    private void SetBusy(bool busy)
    {
        _busy = busy;
        SubmitButton.IsEnabled = CancelButton.IsEnabled = UsernameInput.IsEnabled = PasswordInput.IsEnabled = CodeInput.IsEnabled = RecoveryOption.IsEnabled = !busy;
    }
}
