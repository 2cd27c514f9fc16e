/*
 * Connects the view model's request events and callback delegates to WPF dialogs, file pickers,
 * message boxes and printing, so each operation opens its UI here and then hands the results back
 * to the model. Keyboard, text and mouse input resets the authentication idle clock, and a
 * one-second timer calls CheckSession. When the model reports a lock, the timer closes every owned
 * window unless the login or license dialog is open. Property changes from the model scroll the
 * page to the top or to a newly opened editor. Most finance and security handlers follow the same
 * order: require access, show a dialog, call the model, and turn expected errors into a
 * CheckSession call plus an error status.
 */
using System.Linq;
using System.ComponentModel;
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;
using SkolskaNaplata.Domain;
using SkolskaNaplata.Security;

namespace SkolskaNaplata;

public partial class MainWindow : Window
{
    /// <summary>
    /// The same instance is the DataContext, and every handler below routes its work through it.
    /// </summary>
    private readonly MainWindowViewModel _model;
    /// <summary>
    /// Ticks once per second. It is started on Loaded and stopped on Closed, so no session checks
    /// run before the window is shown or after it is gone.
    /// </summary>
    private readonly DispatcherTimer _idleTimer = new() { Interval = TimeSpan.FromSeconds(1) };
    /// <summary>
    /// While this flag or _licenseOpen is true, the idle tick closes no owned windows at all, so a
    /// lock cannot close the dialog being used to unlock.
    /// </summary>
    private bool _loginOpen;
    private bool _licenseOpen;
    /// <summary>
    /// Prevents overlapping update checks. CheckForUpdatesAsync resets it in its finally block, so
    /// a failed check does not block later ones.
    /// </summary>
    private bool _updateCheckRunning;

    public MainWindow(MainWindowViewModel model)
    {
        InitializeComponent();
        DataContext = _model = model;
        // Returns true only for Yes. ConfirmClose also calls this delegate, so closing the window
        // uses the same prompt.
        model.ConfirmDiscard = message => MessageBox.Show(this, message, "Nesačuvane izmene", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;
        model.BackupRequested += ExportBackup;
        model.RestoreRequested += RestoreBackup;
        model.HelpRequested += () =>
        {
            var guide = System.IO.Path.Combine(AppContext.BaseDirectory, "Uputstvo", "UPUTSTVO_ZA_KORISCENJE.html");
            try
            {
                // A missing guide is thrown as FileNotFoundException, which is an IOException, so
                // it reaches the same catch and status message as a failed shell launch.
                if (!System.IO.File.Exists(guide))
                    throw new System.IO.FileNotFoundException();
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(guide) { UseShellExecute = true });
            }
            catch (Exception exception) when (exception is System.IO.IOException or System.ComponentModel.Win32Exception or InvalidOperationException)
            {
                model.SetStatus("Uputstvo nije moguće otvoriti. Proverite instalaciju aplikacije i podrazumevani pregledač HTML datoteka.", true);
            }
        };
        // A user-requested check also shows a message box when no update exists. The returned task
        // is not awaited.
        model.UpdateCheckRequested += () => CheckForUpdatesAsync(true);
        model.ModuleInstallRequested += () =>
        {
            var open = new OpenFileDialog { Title = "Izaberite LANLERO dodatni modul", Filter = "LANLERO modul (*.k900module)|*.k900module" };
            if (open.ShowDialog(this) == true)
                model.InstallModule(open.FileName);
        };
        model.HistoryRequested += () => new HistoryWindow(model.History) { Owner = this }.ShowDialog();
        model.ConfirmSensitive = ConfirmSensitive;
        model.ConfirmInternalPrint = message => MessageBox.Show(this, message, "Interna štampa", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes;
        model.SingleSlipExportRequested += () => ExportSlip(false);
        model.BatchSlipsExportRequested += () => ExportSlip(true);
        model.BatchSlipsPrintRequested += PrintSlips;
        model.IssuedDebtsExportRequested += ExportIssuedDebts;
        model.PaidDebtsImportRequested += ImportPaidDebts;
        model.EnrollmentRequested += () =>
        {
            // The model is refreshed after the dialog closes whatever its outcome, so enrollment
            // changes appear at once.
            new EnrollmentDialog(model.Authentication, false, false) { Owner = this, WindowStartupLocation = WindowStartupLocation.CenterOwner }.ShowDialog();
            model.Refresh();
        };
        model.ResetAuthenticatorRequested += ResetAuthenticator;
        model.BatchChargesRequested += () =>
        {
            var dialogModel = model.CreateBatchCharges();
            new BatchChargesWindow(dialogModel) { Owner = this }.ShowDialog();
            model.Refresh();
            // Result is non-null only when the dialog saved charges, so a cancelled dialog only
            // refreshes and sets no status.
            if (dialogModel.Result is { } charges)
                model.SetStatus($"Sačuvano {charges.Count} zaduženja. Uplatnice su dostupne u sekciji Uplatnice.", false);
        };
        model.LicenseRequested += () =>
        {
            // Set before the dialog and cleared in finally even if it throws. CheckSession then
            // runs so any licensing change applies at once.
            _licenseOpen = true;
            try { new SkolskaNaplata.Licensing.ActivationWindow("") { Owner = this }.ShowDialog(); }
            finally { _licenseOpen = false; model.CheckSession(); }
        };
        model.StudentImportRequested += () =>
        {
            var dialogModel = model.CreateStudentImport();
            new StudentImportWindow(dialogModel) { Owner = this }.ShowDialog();
            model.Refresh();
            // Result is null on cancel, so only a saved import reports counts and scrolls the page
            // back to its top.
            if (dialogModel.Result is { } result)
            {
                model.SetStatus($"Uvoz sačuvan: {result.Added} novih, {result.Updated} izmenjenih; preskočeno {result.Skipped}.", false);
                PageScrollViewer.ScrollToTop();
            }
        };
        model.LoginRequested += () =>
        {
            // Same guard as the license dialog: while the login is shown, the idle tick leaves
            // owned windows open. Refresh runs afterwards even if the login fails.
            _loginOpen = true;
            try { LoginCoordinator.Show(model.Authentication, this, ""); }
            finally { _loginOpen = false; model.Refresh(); }
        };
        // The input hook is process-wide and static, so it is removed on Closed. Otherwise it
        // would keep this window referenced and keep touching the session after close.
        InputManager.Current.PreProcessInput += OnInput;
        _idleTimer.Tick += (_, _) =>
        {
            model.CheckSession();
            // ToArray copies the owned windows first, because closing each one removes it from
            // OwnedWindows during the loop.
            if (model.IsLocked && !_loginOpen && !_licenseOpen && OwnedWindows.Count > 0)
                foreach (var window in OwnedWindows.Cast<Window>().ToArray())
                    window.Close();
        };
        Loaded += (_, _) =>
        {
            _idleTimer.Start();
            // The startup check is silent apart from the update status line, because
            // requestedByUser is false.
            CheckForUpdatesAsync(false);
        };
        model.ClassroomSetupRequested += () =>
        {
            var dialog = new ClassroomSetupDialog(model.Classrooms) { Owner = this };
            // The dialog is expected to set Result whenever it returns true, so it is passed
            // without a null check.
            if (dialog.ShowDialog() == true)
                model.SaveClassrooms(dialog.Result!);
        };
        model.StudentPromotionRequested += () =>
        {
            var dialog = new StudentPromotionDialog(model.Students, model.Classrooms) { Owner = this };
            // A null dialog result is treated the same as cancel.
            if (!dialog.ShowDialog().GetValueOrDefault())
                return;
            if (MessageBox.Show(this, $"Sačuvati novo odeljenje za {dialog.Result!.Count} učenika?", "Potvrda prelaska", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                model.PromoteStudents(dialog.Result!);
        };
        Closed += (_, _) =>
        {
            _idleTimer.Stop();
            InputManager.Current.PreProcessInput -= OnInput;
        };
        model.PropertyChanged += (_, e) =>
        {
            // The scroll is deferred to Loaded priority so it runs after the new section has been
            // laid out.
            if (e.PropertyName == nameof(MainWindowViewModel.SelectedSection))
                Dispatcher.InvokeAsync(() => PageScrollViewer.ScrollToTop(), DispatcherPriority.Loaded);
            // The when guards map a property only when its editor has just opened. Closing yields
            // null, which the condition at the end of this handler deals with instead.
            var editorTag = e.PropertyName switch
            {
                nameof(MainWindowViewModel.IsAccountEditorOpen) when model.IsAccountEditorOpen => "account-editor",
                nameof(MainWindowViewModel.IsPurposeEditorOpen) when model.IsPurposeEditorOpen => "purpose-editor",
                nameof(MainWindowViewModel.IsUserEditorOpen) when model.IsUserEditorOpen => "user-editor",
                nameof(MainWindowViewModel.IsStudentEditorOpen) when model.IsStudentEditorOpen => "student-editor",
                nameof(MainWindowViewModel.IsChargeEditorOpen) when model.IsChargeEditorOpen => "charge-editor",
                nameof(MainWindowViewModel.IsChargeCancellationOpen) when model.IsChargeCancellationOpen => "charge-cancellation",
                nameof(MainWindowViewModel.IsPaymentEditorOpen) when model.IsPaymentEditorOpen => "payment-editor",
                nameof(MainWindowViewModel.IsPaymentReversalOpen) when model.IsPaymentReversalOpen => "payment-reversal",
                _ => null
            };
            if (editorTag is not null)
                Dispatcher.InvokeAsync(() =>
                {
                    // Forces layout so that a just-shown editor has a real position before it is
                    // measured.
                    PageScrollViewer.UpdateLayout();
                    if (FindEditor(PageScrollViewer, editorTag) is { Visibility: Visibility.Visible } editor)
                    {
                        // The editor's offset from the viewer's visible top is added to the
                        // current offset. For example, an offset of 200 with the editor 350 below
                        // gives 550, which brings the editor's top to the top of the view.
                        var position = editor.TranslatePoint(new System.Windows.Point(), PageScrollViewer);
                        PageScrollViewer.ScrollToVerticalOffset(PageScrollViewer.VerticalOffset + position.Y);
                    }
                }, DispatcherPriority.Loaded);
            // When an editor closes while its own section is selected, the page returns to the
            // top. Charges and payments each have two editors, so each of those keys appears
            // twice.
            if (e.PropertyName is nameof(MainWindowViewModel.IsAccountEditorOpen) && !model.IsAccountEditorOpen && model.SelectedSection.Key == "accounts"
                || e.PropertyName is nameof(MainWindowViewModel.IsPurposeEditorOpen) && !model.IsPurposeEditorOpen && model.SelectedSection.Key == "purposes"
                || e.PropertyName is nameof(MainWindowViewModel.IsUserEditorOpen) && !model.IsUserEditorOpen && model.SelectedSection.Key == "users"
                || e.PropertyName is nameof(MainWindowViewModel.IsStudentEditorOpen) && !model.IsStudentEditorOpen && model.SelectedSection.Key == "students"
                || e.PropertyName is nameof(MainWindowViewModel.IsChargeEditorOpen) && !model.IsChargeEditorOpen && model.SelectedSection.Key == "charges"
                || e.PropertyName is nameof(MainWindowViewModel.IsChargeCancellationOpen) && !model.IsChargeCancellationOpen && model.SelectedSection.Key == "charges"
                || e.PropertyName is nameof(MainWindowViewModel.IsPaymentEditorOpen) && !model.IsPaymentEditorOpen && model.SelectedSection.Key == "payments"
                || e.PropertyName is nameof(MainWindowViewModel.IsPaymentReversalOpen) && !model.IsPaymentReversalOpen && model.SelectedSection.Key == "payments")
                Dispatcher.InvokeAsync(() => PageScrollViewer.ScrollToTop(), DispatcherPriority.Loaded);
        };
        // ConfirmClose can cancel the close when unsaved changes exist.
        Closing += ConfirmClose;
    }

    private async System.Threading.Tasks.Task CheckForUpdatesAsync(bool requestedByUser)
    {
        if (_updateCheckRunning)
            return;

        _updateCheckRunning = true;
        _model.SetUpdateStatus("Proveravamo da li postoji nova verzija…");
        try
        {
            // ConfigureAwait(true) resumes on the UI thread, which the message boxes and model
            // calls after this line need.
            var update = await UpdateService.CheckAsync().ConfigureAwait(true);
            if (update is null)
            {
                _model.SetUpdateStatus("Koristite najnoviju dostupnu verziju aplikacije.");
                if (requestedByUser)
                    MessageBox.Show(this, "Koristite najnoviju dostupnu verziju aplikacije.", "Ažuriranje aplikacije", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var version = update.Version.Revision > 0 ? update.Version.ToString(4) : update.Version.Build > 0 ? update.Version.ToString(3) : update.Version.ToString(2);
            _model.SetUpdateStatus($"Dostupna je nova verzija {version}. Preuzmite je sa zvaničnog sajta.");
            // The notes get a blank line in front only when they contain text.
            var notes = string.IsNullOrWhiteSpace(update.Notes) ? string.Empty : "\n\n" + update.Notes;
            if (MessageBox.Show(this, $"Dostupna je nova verzija {version}.{notes}\n\nŽelite li da otvorite preuzimanje? Sačuvajte rad, zatvorite aplikaciju i pokrenite preuzeti instalacioni fajl.", "Nova verzija Školske naplate", MessageBoxButton.YesNo, MessageBoxImage.Information) == MessageBoxResult.Yes)
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(update.DownloadUri.AbsoluteUri) { UseShellExecute = true });
        }
        catch (Exception exception) when (exception is System.Net.Http.HttpRequestException or TaskCanceledException or InvalidOperationException)
        {
            // Network failures, cancellations and InvalidOperationException only update the
            // status. The message box appears only when the user asked for the check, and any
            // other exception is not caught here.
            _model.SetUpdateStatus("Provera nove verzije trenutno nije dostupna. Aplikacija može normalno da radi bez interneta.");
            if (requestedByUser)
                MessageBox.Show(this, "Provera trenutno nije dostupna. Proverite internet vezu ili preuzmite aplikaciju sa skolskanaplata.example.", "Ažuriranje aplikacije", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            _updateCheckRunning = false;
        }
    }

    /// <summary>
    /// Depth-first, pre-order search of the visual tree for the first element whose Tag equals the
    /// given string. The parent's own Tag is not checked, and the method returns null if nothing
    /// matches.
    /// </summary>
    private static FrameworkElement? FindEditor(System.Windows.DependencyObject parent, string tag)
    {
        for (var index = 0; index < System.Windows.Media.VisualTreeHelper.GetChildrenCount(parent); index++)
        {
            var child = System.Windows.Media.VisualTreeHelper.GetChild(parent, index);
            // The static Equals compares by value, so a string Tag matches on content and any
            // other Tag type never matches.
            if (child is FrameworkElement element && Equals(element.Tag, tag))
                return element;
            var nested = FindEditor(child, tag);
            if (nested is not null)
                return nested;
        }

        return null;
    }

    private void OnInput(object sender, PreProcessInputEventArgs e)
    {
        // Counts key presses, text input, mouse buttons, the wheel and mouse moves as activity.
        // Other mouse events, such as enter and leave, do not touch the session.
        var input = e.StagingItem.Input;
        if (input is KeyEventArgs or TextCompositionEventArgs or MouseButtonEventArgs or MouseWheelEventArgs
            || input is MouseEventArgs { RoutedEvent: var eventType } && eventType == System.Windows.Input.Mouse.MouseMoveEvent)
            _model.Authentication.Touch();
    }

    private void Exit_Click(object sender, System.Windows.RoutedEventArgs e) => Close();

    public void OnWindowsSessionEnded()
    {
        // The session is checked first, then every owned window is closed regardless of the login
        // and license flags. The status then asks the user to sign in again.
        _model.CheckSession();
        foreach (var window in OwnedWindows.Cast<Window>().ToArray())
            window.Close();
        _model.SetStatus("Windows sesija je prekinuta. Za nastavak rada prijavite se ponovo.", false);
    }

    private SensitiveApproval? ConfirmSensitive(string operation, string payload)
    {
        // The submit callback runs on the thread pool and assigns approval. The value is returned
        // only when the dialog closes with true, and cancel returns null.
        SensitiveApproval? approval = null;
        // Throws before any dialog is shown if the current user lacks Configure access. Callers
        // such as ResetAuthenticator catch it when it is an expected error.
        var actor = _model.Authentication.Require(Access.Configure);
        var dialog = new CredentialsDialog(
            "Potvrda osetljive izmene",
            "Unesite svoju lozinku i novi kod autentifikatora. Kod koji ste već koristili za prijavu ne može ponovo da se upotrebi.",
            actor.Username,
            confirmation: true,
            submit: (_, password, code, _) => Task.Run(() => approval = _model.Authentication.ConfirmSensitive(operation, payload, password, code)))
        { Owner = this, WindowStartupLocation = WindowStartupLocation.CenterOwner };
        return dialog.ShowDialog() == true ? approval : null;
    }

    private void ResetAuthenticator()
    {
        var selected = _model.SelectedUser;
        if (selected is null)
            return;
        // Nothing happens if no user is selected or the reason dialog is cancelled.
        var reasonDialog = new ReasonDialog("Ponovna registracija: " + selected.Username) { Owner = this };
        if (reasonDialog.ShowDialog() != true)
            return;
        try
        {
            // The reason is normalized and limited to 300 characters before the payload is built,
            // so the approval and the reset both use the same text.
            var normalizedReason = DataRules.Required(reasonDialog.Reason, "razlog ponovne registracije", 300);
            var approval = ConfirmSensitive("reset-totp", AuthenticationService.ResetPayload(selected.Id, normalizedReason));
            if (approval is null)
                return;
            // The recovery code returned here is shown in the dialog below; this handler does not
            // keep it anywhere else.
            var recoveryCode = _model.Authentication.ResetAuthenticator(selected.Id, normalizedReason, approval);
            new RecoveryCodeDialog(selected.Username, recoveryCode) { Owner = this }.ShowDialog();
            _model.Refresh();
            _model.SetStatus("Ponovna registracija je odobrena. Korisnik se prijavljuje svojom lozinkom i izdatim kodom za oporavak.", false);
        }
        catch (Exception exception) when (Core.UserErrors.IsExpected(exception))
        {
            // CheckSession runs first so a session that has just expired is applied before the
            // error status appears.
            _model.CheckSession();
            _model.SetStatus(Core.UserErrors.Describe(exception), true);
        }
    }

    private void ConfirmClose(object? sender, CancelEventArgs e)
    {
        // A close goes ahead without a prompt when nothing is unsaved. With unsaved changes,
        // anything but Yes cancels it.
        if (_model.HasUnsavedChanges && !_model.ConfirmDiscard("Postoje nesačuvane izmene. Želite li da zatvorite aplikaciju i odbacite ih?"))
            e.Cancel = true;
    }

    private void ExportBackup()
    {
        var save = new SaveFileDialog
        {
            Title = "Sačuvajte šifrovanu rezervnu kopiju",
            Filter = "Šifrovana kopija (*.skbackup)|*.skbackup",
            FileName = $"skolska-naplata-{DateTime.Now:yyyyMMdd-HHmmss}.skbackup"
        };
        if (save.ShowDialog(this) == true)
            _model.ExportBackup(save.FileName);
    }

    private void ExportSlip(bool batch)
    {
        try
        {
            // Checked before the save dialog opens, so a user without Finance access never reaches
            // a file picker.
            _model.Authentication.Require(Access.Finance);
            var save = new SaveFileDialog
            {
                Title = "Sačuvajte novi PDF",
                Filter = "PDF (*.pdf)|*.pdf",
                AddExtension = true,
                DefaultExt = ".pdf",
                FileName = batch ? $"uplatnice-{DateTime.Now:yyyyMMdd-HHmmss}.pdf" : $"uplatnica-{_model.SelectedSlip?.Data.Number:D6}.pdf"
            };
            if (save.ShowDialog(this) == true)
                _model.ExportSlips(save.FileName, batch);
        }
        catch (Exception exception) when (Core.UserErrors.IsExpected(exception))
        {
            _model.CheckSession();
            _model.SetStatus(Core.UserErrors.Describe(exception), true);
        }
    }

    private void PrintSlips()
    {
        try
        {
            // A null document means the model cancelled the print, which is reported as a normal
            // status and not as an error.
            var document = _model.PrepareSlipPrint();
            if (document is null)
            {
                _model.SetStatus("Interna štampa je otkazana.", false);
                return;
            }
            var dialog = new System.Windows.Controls.PrintDialog();
            // The ticket is preset to A4, portrait and 100% scaling so the dialog opens with those
            // choices.
            dialog.PrintTicket.PageMediaSize = new System.Printing.PageMediaSize(System.Printing.PageMediaSizeName.ISOA4);
            dialog.PrintTicket.PageOrientation = System.Printing.PageOrientation.Portrait;
            dialog.PrintTicket.PageScalingFactor = 100;
            if (dialog.ShowDialog() != true)
                return;
            // Permission is checked again after the dialog closes, since the dialog can stay open
            // for any length of time.
            _model.RequireSlipPrintPermission();
            var expectedSize = document.DocumentPaginator.PageSize;
            var selectedPaper = dialog.PrintTicket.PageMediaSize;
            var printCapabilities = dialog.PrintQueue?.GetPrintCapabilities(dialog.PrintTicket);
            var imageableArea = printCapabilities?.PageImageableArea;
            // Printing is refused unless both paper dimensions are known and each lies within 4
            // units of the document page size, the orientation is not landscape, and the printable
            // area meets the fixed minimums. When the queue reports capabilities, the imageable
            // origin must not exceed the fixed maximum and the imageable extent must reach the
            // fixed minimums. If capabilities are null, the imageable checks are skipped.
            if (selectedPaper?.Width is not { } selectedWidth || selectedPaper.Height is not { } selectedHeight || Math.Abs(selectedWidth - expectedSize.Width) > 4 || Math.Abs(selectedHeight - expectedSize.Height) > 4 || dialog.PrintTicket.PageOrientation == System.Printing.PageOrientation.Landscape || dialog.PrintableAreaWidth < 733.228346456693 || dialog.PrintableAreaHeight < 1062.0472440944882 || imageableArea is not null && (imageableArea.OriginWidth > 30.236220472440948 || imageableArea.OriginHeight > 30.236220472440948 || imageableArea.OriginWidth + imageableArea.ExtentWidth < 763.4645669291339 || imageableArea.OriginHeight + imageableArea.ExtentHeight < 1092.2834645669293))
                throw new InvalidOperationException("Za uplatnicu izaberite A4 papir, uspravno, sa marginama do 8 mm. Obrazac se štampa u stvarnoj veličini, bez automatskog smanjivanja.");
            // Scaling is set back to 100 in case it was changed in the dialog.
            dialog.PrintTicket.PageScalingFactor = 100;
            dialog.PrintDocument(document.DocumentPaginator, "Uplatnice - interna štampa");
            // Printed slips are recorded only after PrintDocument returns without throwing.
            _model.RecordPrintedSlips();
            _model.SetStatus("Štampa je poslata štampaču u stvarnoj veličini. To nije potvrda plaćanja.", false);
        }
        catch (Exception exception) when (Core.UserErrors.IsExpected(exception) || exception is System.Printing.PrintSystemException)
        {
            _model.CheckSession();
            // Print system failures get a generic printer message. Expected errors get the model's
            // own description.
            _model.SetStatus(exception is System.Printing.PrintSystemException ? "Štampa nije uspela. Proverite štampač i papir." : Core.UserErrors.Describe(exception), true);
        }
    }

    private void ExportIssuedDebts()
    {
        try
        {
            _model.Authentication.Require(Access.Finance);
            var save = new SaveFileDialog
            {
                Title = "Sačuvajte Excel spisak dugovanja za izrađene uplatnice",
                Filter = "Excel radna sveska (*.xlsx)|*.xlsx",
                AddExtension = true,
                DefaultExt = ".xlsx",
                OverwritePrompt = false,
                FileName = $"dugovanja-za-finansije-{DateTime.Now:yyyyMMdd-HHmmss}.xlsx"
            };
            if (save.ShowDialog(this) == true)
                _model.ExportIssuedDebts(save.FileName);
        }
        catch (Exception exception) when (Core.UserErrors.IsExpected(exception))
        {
            _model.CheckSession();
            _model.SetStatus(Core.UserErrors.Describe(exception), true);
        }
    }

    private void ImportPaidDebts()
    {
        try
        {
            _model.Authentication.Require(Access.Finance);
            var open = new OpenFileDialog
            {
                Title = "Izaberite popunjen LANLERO Excel spisak",
                Filter = "Excel radna sveska (*.xlsx)|*.xlsx",
                CheckFileExists = true
            };
            if (open.ShowDialog(this) != true)
                return;
            // Reading the file books nothing. The model imports only after the Yes answer below.
            var confirmations = _model.ReadPaymentConfirmations(open.FileName);
            // The total is the sum of ExpectedOutstandingCents over the confirmed rows. For
            // example, rows of 1500 and 2500 cents give 4000 cents, formatted for display.
            var authorizedAmount = ChargeRules.FormatAmount(confirmations.ConfirmedRows.Sum(row => row.ExpectedOutstandingCents));
            var summary = $"Excel spisak ima {confirmations.ExportedRows} redova, a {confirmations.ConfirmedRows.Count} je označeno kao plaćeno.\n\nUkupan iznos za zatvaranje: {authorizedAmount} RSD.\n\nAplikacija će proveriti svako zaduženje, iznos, izvod i transakciju. Uvoz se čuva odjednom; ako jedan red nije ispravan, ništa neće biti knjiženo. Nastaviti?";
            if (MessageBox.Show(this, summary, "Potvrda uvoza uplata", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                _model.ImportPaymentConfirmations(confirmations);
        }
        catch (Exception exception) when (Core.UserErrors.IsExpected(exception))
        {
            _model.CheckSession();
            _model.SetStatus(Core.UserErrors.Describe(exception), true);
        }
    }

    private void RestoreBackup()
    {
        var open = new OpenFileDialog
        {
            Title = "Izaberite šifrovanu rezervnu kopiju",
            Filter = "Šifrovani podaci (*.skbackup;*.skn)|*.skbackup;*.skn|Sve datoteke (*.*)|*.*"
        };
        if (open.ShowDialog(this) != true)
            return;

        // Assigned by the dialog's background task. A cancelled dialog, or a read that produced
        // nothing, leaves the current data unchanged.
        ApplicationData? restored = null;
        var dialog = new SecretDialog("Otvaranje rezervne kopije", "Unesite lozinku koja je važila kada je kopija napravljena. Trenutni podaci se ovim korakom ne menjaju.", false,
            password => Task.Run(() => restored = _model.ReadBackup(open.FileName, password))) { Owner = this, WindowStartupLocation = WindowStartupLocation.CenterOwner };
        if (dialog.ShowDialog() != true || restored is null)
            return;

        // The counts shown come from the backup, so the user sees exactly what will replace the
        // current business data before confirming.
        var summary = $"Kopija sadrži školu: {restored.School.Name}\nRačuni: {restored.Accounts.Count}\nNamene: {restored.Purposes.Count}\nUčenici: {restored.Students.Count}\nZaduženja: {restored.Charges.Count}\nUplate: {restored.Payments.Count}\n\nPoslovni podaci, uključujući učenike, zaduženja i uplate, biće zamenjeni sadržajem kopije. Starija kopija bez njih isprazniće njihove evidencije i obračun duga vratiće se na stanje iz kopije. Najveći korišćeni broj zaduženja ostaje očuvan. Korisnički nalozi, ovlašćenja i potrošeni kodovi ostaju iz trenutnog skladišta. Nesačuvani nacrti biće odbačeni. Istorija izmena biće očuvana.\n\nŽelite li da vratite ovu kopiju?";
        if (MessageBox.Show(this, summary, "Potvrda vraćanja", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
            _model.RestoreBackup(restored);
    }
}
