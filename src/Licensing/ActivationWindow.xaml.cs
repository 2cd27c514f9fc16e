/*
 * Runs the activation dialog. It shows this computer's machine code and an incoming message, and
 * lets the user load a license token from a file or type one in. The token is then activated, or a
 * trial is requested online, through LicenseRuntime. On success DialogResult becomes true, which
 * closes the dialog; expected failures stay in the window as text in ErrorText.
 */
using System.IO;
using System.Net.Http;
using System.Windows;
using Microsoft.Win32;

namespace SkolskaNaplata.Licensing;

public partial class ActivationWindow : Window
{
    public ActivationWindow(string message)
    {
        InitializeComponent();
        // The machine code is shown so a license can be issued for this computer.
        MachineInput.Text = LicenseRuntime.MachineCode();
        ErrorText.Text = message;
    }
    private void Load_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog { Title = "Izaberite licencu", Filter = "Licenca (*.key;*.txt)|*.key;*.txt|Sve datoteke (*.*)|*.*" };
        // ShowDialog returns bool?, so both cancel (false) and null leave the input untouched.
        if (dialog.ShowDialog(this) != true) return;
        try { LicenseInput.Text = LicenseRuntime.ReadToken(dialog.FileName); ErrorText.Text = ""; }
        catch (Exception exc) when (exc is IOException or UnauthorizedAccessException or InvalidOperationException) { ErrorText.Text = exc.Message; }
    }
    private void Activate_Click(object sender, RoutedEventArgs e)
    {
        // DialogResult is set only after Activate returns, so a rejected token keeps the dialog
        // open and shows the exception message.
        try { LicenseRuntime.Activate(LicenseInput.Text); DialogResult = true; }
        catch (Exception exc) when (exc is IOException or UnauthorizedAccessException or InvalidOperationException) { ErrorText.Text = exc.Message; }
    }
    private async void TrialActivate_Click(object sender, RoutedEventArgs e)
    {
        if (TrialTermsAccepted.IsChecked != true)
        {
            ErrorText.Text = "Potvrdite da prihvatate uslove probnog korišćenja.";
            TrialTermsAccepted.Focus();
            return;
        }
        // The button stays disabled across the await so a second click cannot start a parallel
        // request; finally turns it back on whatever the outcome.
        TrialActivateButton.IsEnabled = false;
        ErrorText.Text = "Aktivacija probnog perioda je u toku...";
        try
        {
            // Network failures and timeouts (TaskCanceledException) get a fixed connectivity
            // message instead of the raw exception text.
            await LicenseRuntime.ActivateTrialAsync(TrialSchoolInput.Text, TrialEmailInput.Text);
            DialogResult = true;
        }
        catch (Exception exc) when (exc is IOException or UnauthorizedAccessException or InvalidOperationException or HttpRequestException or TaskCanceledException)
        { ErrorText.Text = exc is HttpRequestException or TaskCanceledException ? "Server za probnu licencu trenutno nije dostupan. Proverite internet vezu i pokušajte ponovo." : exc.Message; }
        finally { TrialActivateButton.IsEnabled = true; }
    }
}
