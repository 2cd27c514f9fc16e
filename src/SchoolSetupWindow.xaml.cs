/*
 * Collects the school's name, address and email addresses, then saves them through the
 * administration service. The inputs are prefilled from the current license when one is loaded.
 * Save validates the input, requires both email addresses, stores the school and closes with a
 * true result. Expected errors stay in the window as text.
 */
using System;
using System.Windows;

namespace SkolskaNaplata;
public partial class SchoolSetupWindow : Window
{
    private readonly Domain.AdministrationService _service;
    public SchoolSetupWindow(Domain.AdministrationService service)
    {
        InitializeComponent();
        _service = service;
        SchoolNameInput.Text = Licensing.LicenseRuntime.Current?.SchoolName ?? "";
        // The license email fills both the school and sender fields. With no current license, both
        // start empty.
        SenderEmailInput.Text = SchoolEmailInput.Text = Licensing.LicenseRuntime.Current?.SchoolEmail ?? "";
    }
    private void Save_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var school = Domain.AdministrationService.ValidateSchool(SchoolNameInput.Text, AddressInput.Text, SchoolEmailInput.Text, SenderEmailInput.Text);
            // A valid result can still carry empty email addresses, so both are checked here
            // before saving.
            if (school.Email.Length == 0 || school.NotificationSenderEmail.Length == 0) throw new InvalidOperationException("Unesite školsku email adresu i adresu pošiljaoca obaveštenja.");
            _service.SaveSchool(school.Name, school.Address, null, school.Email, school.NotificationSenderEmail);
            DialogResult = true;
        }
        catch (Exception error) when (Core.UserErrors.IsExpected(error)) { ErrorText.Text = Core.UserErrors.Describe(error); }
    }
}
