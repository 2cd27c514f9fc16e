/*
 * Backs the main window of a school fee administration program: it holds the editable drafts,
 * bound lists and commands for school data, accounts, purposes, students, charges, payments,
 * slips, users, modules and session settings, and sends every read and write through
 * AdministrationService. Each change runs through Execute, which performs the service call, then
 * calls Refresh to reload the shared _snapshot and rebuild the bound collections, then sets the
 * status line. Refresh calls CheckSession first, which marks the view locked when nobody is signed
 * in and clears all drafts when a different user signs in. Dialogs and file choices stay in the
 * view: this class raises events or calls the ConfirmSensitive, ConfirmDiscard and
 * ConfirmInternalPrint delegates, and the view calls back into public methods such as ExportSlips,
 * RestoreBackup or ImportPaymentConfirmations.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using SkolskaNaplata.Core;
using SkolskaNaplata.Domain;
using SkolskaNaplata.Licensing;
using SkolskaNaplata.Modules;
using SkolskaNaplata.Security;

namespace SkolskaNaplata;

/// <summary>
/// Bound collections are ObservableCollection instances that are cleared and refilled in place, so
/// the view keeps the same collection objects. Selections are restored by id after each refill, and
/// every editor is replaced with a fresh instance rather than reset field by field.
/// </summary>
public sealed class MainWindowViewModel : ObservableObject
{
    private ChargeData? _selectedCharge;
    private ChargeData? _cancellationTarget;
    private bool _isChargeEditorOpen;
    private bool _includeCancelledCharges;
    private readonly AdministrationService _service;
    private readonly ModuleRuntime _moduleRuntime;
    private NavigationSection _selectedSection;
    private AccountData? _selectedAccount;
    private PurposeRow? _selectedPurpose;
    private bool _isError;
    private bool _isAccountEditorOpen;
    private bool _isPurposeEditorOpen;
    /// <summary>
    /// School values as last stored by the service. HasUnsavedChanges compares the editable
    /// SchoolName, SchoolAddress, SchoolEmail and NotificationSenderEmail against it, and
    /// CheckSession copies it back when drafts are discarded.
    /// </summary>
    private SchoolData _savedSchool;
    /// <summary>
    /// Data read from the service at the last Refresh. Labels, filters and previews read this copy,
    /// so they only reflect a service change after the next Refresh.
    /// </summary>
    private ApplicationData _snapshot;
    private UserEditor? _userEditor;
    private UserSummary? _selectedUser;
    private bool _isLocked;
    private StudentData? _selectedStudent;
    private bool _isStudentEditorOpen;
    /// <summary>
    /// Id of the user who owns the current drafts. It starts null, so the first unlocked
    /// CheckSession always resets the forms and claims them for the signed-in user.
    /// </summary>
    private Guid? _draftOwner;
    private PaymentData? _selectedPayment;
    /// <summary>
    /// Payment whose reversal form is open. It has no property of its own, so each assignment is
    /// followed by a manual Notify of IsPaymentReversalOpen.
    /// </summary>
    private PaymentData? _paymentReversalTarget;
    private PaymentTarget? _selectedPaymentTarget;
    private bool _isPaymentEditorOpen;
    private bool _includeReversedPayments;
    private SlipRow? _selectedSlip;
    private SlipDocument? _slipPreview;
    private ImageSource? _slipQrImage;
    private bool _internalPrintNames;
    private ChargeEditor _chargeEditor = new();
    private string _chargeSearch = "";
    private string _cancellationReason = "";
    private string _schoolName = string.Empty;
    private string _schoolAddress = string.Empty;
    private string _schoolEmail = "";
    private string _notificationSenderEmail = "";
    private AccountEditor _accountEditor = new(null);
    private PurposeEditor _purposeEditor = new(null);
    private string _statusMessage = "Sačuvani podaci su učitani.";
    private StudentEditor _studentEditor = new(null);
    private bool _onlyActiveStudents = true;
    private string _studentSearch = "";
    private string _updateStatus = "Provera nove verzije koristi samo zvanični LANLERO Software sajt i ne šalje podatke škole.";
    /// <summary>
    /// Timeout picked in the settings form; _savedSessionTimeoutMinutes is the value stored for the
    /// user. They differ only while the choice is unsaved, which HasUnsavedChanges reports.
    /// </summary>
    private int _selectedSessionTimeoutMinutes = 15;
    private int _savedSessionTimeoutMinutes = 15;
    private PaymentEditor _paymentEditor = new(null);
    private string _paymentSearch = "";
    private string _paymentReversalReason = "";
    private string _slipSearch = "";

    /// <summary>
    /// Order matters here: the fields are seeded directly without change notifications, the
    /// commands are built, and InitializeCharges, InitializeSlips and InitializePayments run before
    /// Refresh, because Refresh calls CheckSession, which may call ResetCharges, ResetSlips and
    /// ResetPayments, and those rely on the commands and editor subscriptions set up there.
    /// </summary>
    public MainWindowViewModel(AdministrationService service)
    {
        _service = service;
        _moduleRuntime = new ModuleRuntime(service);
        // Modules are loaded once here; later installs go through InstallModule, which refreshes
        // the module lists itself.
        _moduleRuntime.Load();
        _selectedSection = Sections[0];
        _schoolName = service.Data.School.Name;
        _schoolAddress = service.Data.School.Address;
        _schoolEmail = service.Data.School.Email;
        _notificationSenderEmail = service.Data.School.NotificationSenderEmail;
        _snapshot = service.Data;
        _savedSchool = _snapshot.School;
        SaveSchoolCommand = new(() => Execute(() =>
        {
            // Validation runs before any approval prompt, so invalid input fails with a message
            // and the user is never asked to approve something that cannot be saved.
            SchoolData school = AdministrationService.ValidateSchool(SchoolName, SchoolAddress, SchoolEmail, NotificationSenderEmail);
            SensitiveApproval? approval = null;
            // Approval is asked only when the validated values differ from the stored school and
            // the stored school is not equal to a SchoolData built with two empty strings, so that
            // state can be filled in without the sensitive confirmation.
            if (service.Data.School != school && service.Data.School != new SchoolData("", ""))
            {
                // A missing ConfirmSensitive handler or a declined prompt yields null, which
                // becomes OperationCanceledException; Execute turns that into the cancelled status
                // and skips Refresh, so the typed values stay in the form.
                approval = ConfirmSensitive?.Invoke("school", AdministrationService.SchoolApprovalPayload(SchoolName, SchoolAddress, SchoolEmail, NotificationSenderEmail))
                    ?? throw new OperationCanceledException();
            }
            service.SaveSchool(SchoolName, SchoolAddress, approval, SchoolEmail, NotificationSenderEmail);
            // The form is reloaded from what the service stored, and _savedSchool is updated last
            // so HasUnsavedChanges returns to false for these fields.
            SchoolName = service.Data.School.Name;
            SchoolAddress = service.Data.School.Address;
            SchoolEmail = service.Data.School.Email;
            NotificationSenderEmail = service.Data.School.NotificationSenderEmail;
            _savedSchool = service.Data.School;
        }, "Podaci škole su sačuvani."), () => CanConfigure);
        SaveAccountCommand = new(() => Execute(() =>
        {
            AccountData draft = AccountEditor.ToData();
            string reason = AccountEditor.Reason;
            // ValidateAccountChange throws before any prompt, so bad drafts or a missing reason
            // stop the save without asking for approval.
            service.ValidateAccountChange(draft, reason);
            AccountData? existing = service.Data.Accounts.SingleOrDefault(a => a.Id == draft.Id);
            SensitiveApproval? approval = null;
            // Approval is requested whenever the validated draft is not equal to the stored
            // account with the same Id; a new account has no stored match, so it is compared with
            // null.
            if (existing != DataRules.ValidateAccount(draft))
            {
                approval = ConfirmSensitive?.Invoke("account", AdministrationService.AccountApprovalPayload(draft, reason))
                    ?? throw new OperationCanceledException();
            }
            // After a successful save the editor is replaced with an empty one and closed; on any
            // failure these lines are skipped and the draft stays open.
            service.SaveAccount(draft, reason, approval);
            AccountEditor = new(null);
            IsAccountEditorOpen = false;
        }, "Račun je sačuvan."), () => IsAccountEditorOpen && CanConfigure);
        SavePurposeCommand = new(() => Execute(() =>
        {
            // Purposes are saved without the sensitive approval step; the service validates the
            // draft and reason.
            service.SavePurpose(PurposeEditor.ToData(), PurposeEditor.Reason);
            PurposeEditor = new(null);
            IsPurposeEditorOpen = false;
        }, "Namena naplate je sačuvana."), () => IsPurposeEditorOpen && CanConfigure);
        // New and Edit commands share one pattern: AllowDiscard protects a dirty editor, and if
        // the user declines, the current editor stays open and unchanged.
        NewAccountCommand = new(() => { if (AllowDiscard(AccountEditor.IsDirty)) { AccountEditor = new(null); IsAccountEditorOpen = true; } }, () => CanConfigure);
        EditAccountCommand = new(() => { if (SelectedAccount is not null && AllowDiscard(AccountEditor.IsDirty)) { AccountEditor = new(SelectedAccount); IsAccountEditorOpen = true; } }, () => SelectedAccount is not null && CanConfigure);
        NewPurposeCommand = new(() => { if (AllowDiscard(PurposeEditor.IsDirty)) { PurposeEditor = new(null); IsPurposeEditorOpen = true; } }, () => CanConfigure);
        EditPurposeCommand = new(() => { if (SelectedPurpose is not null && AllowDiscard(PurposeEditor.IsDirty)) { PurposeEditor = new(SelectedPurpose.Data); IsPurposeEditorOpen = true; } }, () => SelectedPurpose is not null && CanConfigure);
        // Cancel commands close the editor only after a discard check, so a dirty draft survives a
        // declined prompt.
        CancelAccountCommand = new(() => { if (AllowDiscard(AccountEditor.IsDirty)) { AccountEditor = new(null); IsAccountEditorOpen = false; } });
        CancelPurposeCommand = new(() => { if (AllowDiscard(PurposeEditor.IsDirty)) { PurposeEditor = new(null); IsPurposeEditorOpen = false; } });
        BackupCommand = new(() => BackupRequested?.Invoke(), () => CanConfigure);
        RestoreCommand = new(() => RestoreRequested?.Invoke(), () => CanConfigure);
        // Opening history needs read access; Require throws when it is missing, and expected
        // errors recheck the session before showing the message, since a lapsed session is one
        // cause.
        HistoryCommand = new(() => { try { Authentication.Require(Access.Read); HistoryRequested?.Invoke(); } catch (Exception ex) when (UserErrors.IsExpected(ex)) { CheckSession(); SetStatus(UserErrors.Describe(ex), true); } }, () => !IsLocked);
        NewUserCommand = new(() => EnrollmentRequested?.Invoke(), () => CanConfigure);
        // A closed user editor (null) counts as clean, so no discard prompt is shown before
        // opening the first one.
        EditUserCommand = new(() => { if (SelectedUser is not null && AllowDiscard(UserEditor?.IsDirty ?? false)) UserEditor = new(SelectedUser); }, () => CanConfigure && SelectedUser is not null);
        SaveUserCommand = new(() => Execute(() =>
        {
            if (UserEditor is null) return;
            // Role, active flag and reason go straight to the authentication service; the editor
            // closes only when ChangeUser does not throw.
            Authentication.ChangeUser(UserEditor.Id, UserEditor.Role, UserEditor.IsActive, UserEditor.Reason);
            UserEditor = null;
        }, "Korisnik je sačuvan."), () => CanConfigure && UserEditor is not null);
        CancelUserCommand = new(() => { if (AllowDiscard(UserEditor?.IsDirty ?? false)) UserEditor = null; });
        // Authenticator reset is offered only for an active selected user who is not the signed-in
        // user.
        ResetAuthenticatorCommand = new(() => ResetAuthenticatorRequested?.Invoke(), () => CanConfigure && SelectedUser is { IsActive: true } user && user.Id != Authentication.CurrentUser?.Id);
        // Locking does not clear drafts: CheckSession only resets forms when a different user
        // later signs in, so the same user gets the drafts back.
        LockCommand = new(() => { Authentication.Lock(); CheckSession(); });
        LoginCommand = new(() => LoginRequested?.Invoke());
        SaveSessionSettingsCommand = new(() => Execute(() =>
        {
            // The saved copy is updated only after SetSessionTimeout succeeds, so a failure keeps
            // the choice marked as unsaved.
            Authentication.SetSessionTimeout(SelectedSessionTimeoutMinutes);
            _savedSessionTimeoutMinutes = SelectedSessionTimeoutMinutes;
        }, "Trajanje sesije je sačuvano za vaš nalog."), () => IsUnlocked);
        LicenseCommand = new(() => LicenseRequested?.Invoke());
        HelpCommand = new(() => HelpRequested?.Invoke());
        CheckForUpdatesCommand = new(() => UpdateCheckRequested?.Invoke());
        InstallModuleCommand = new(() => ModuleInstallRequested?.Invoke(), () => CanConfigure);
        // Each key must match exactly one entry in Sections, because Select uses Single and throws
        // otherwise.
        GoToAccountsCommand = new(() => Select("accounts"));
        GoToPurposesCommand = new(() => Select("purposes"));
        GoToStudentsCommand = new(() => Select("students"));
        GoToChargesCommand = new(() => Select("charges"));
        GoToPaymentsCommand = new(() => Select("payments"));
        GoToSlipsCommand = new(() => Select("slips"));
        GoToSettingsCommand = new(() => Select("settings"));
        NewStudentCommand = new(() => { if (AllowDiscard(StudentEditor.IsDirty)) { StudentEditor = new(null); IsStudentEditorOpen = true; } }, () => CanManageStudents);
        EditStudentCommand = new(() => { if (SelectedStudent is not null && AllowDiscard(StudentEditor.IsDirty)) { StudentEditor = new(SelectedStudent); IsStudentEditorOpen = true; } }, () => CanManageStudents && SelectedStudent is not null);
        SaveStudentCommand = new(() => Execute(() =>
        {
            // AllowSimilar is passed through so the service can accept a student that it would
            // otherwise reject as similar to an existing one.
            service.SaveStudent(StudentEditor.ToDraft(), StudentEditor.Reason, StudentEditor.AllowSimilar);
            StudentEditor = new(null);
            IsStudentEditorOpen = false;
        }, "učenik je sačuvan."), () => CanManageStudents && IsStudentEditorOpen);
        CancelStudentCommand = new(() => { if (AllowDiscard(StudentEditor.IsDirty)) { StudentEditor = new(null); IsStudentEditorOpen = false; } });
        // Finance access is checked before the discard prompt, and the import event is raised only
        // after the student draft is discarded and the editor closed.
        ImportStudentsCommand = new(() =>
        {
            try
            {
                Authentication.Require(Access.Finance);
                if (AllowDiscard(StudentEditor.IsDirty))
                {
                    StudentEditor = new(null);
                    IsStudentEditorOpen = false;
                    StudentImportRequested?.Invoke();
                }
            }
            catch (Exception ex) when (UserErrors.IsExpected(ex)) { CheckSession(); SetStatus(UserErrors.Describe(ex), true); }
        }, () => CanManageStudents);
        ConfigureClassroomsCommand = new(() => ClassroomSetupRequested?.Invoke(), () => CanConfigure);
        // The can-execute test reads _snapshot, so promotion becomes available only after a
        // Refresh that loads at least one active student.
        PromoteStudentsCommand = new(() => StudentPromotionRequested?.Invoke(), () => CanManageStudents && _snapshot.Students.Any(s => s.IsActive));
        // These run after the commands above and before Refresh; see the constructor note for why
        // the order is required.
        InitializeCharges();
        InitializeSlips();
        InitializePayments();
        Refresh();
    }

    /// <summary>
    /// Counts every stored charge, cancelled ones included, not just the rows shown in Charges.
    /// </summary>
    public int ChargeCount => _snapshot.Charges.Count;
    /// <summary>
    /// Sums only the visible charges without a cancellation; with two visible active charges of
    /// 10000 and 5000 cents and one visible cancelled charge, the amount part shows the formatted
    /// value of 15000 cents.
    /// </summary>
    public string ChargeCountLabel => $"Prikazano: {Charges.Count} · Ukupno: {ChargeCount} · Iznos prikazanih aktivnih: {ChargeRules.FormatAmount(Charges.Where(c => c.Cancellation is null).Sum(c => c.AmountCents))} RSD";
    public bool CanManageCharges => CanManageStudents;
    public ChargeData? SelectedCharge
    {
        get => _selectedCharge;
        // The balance text depends on the selection, so it is re-notified together with
        // HasSelectedCharge.
        set { if (SetField(ref _selectedCharge, value)) { Notify(nameof(HasSelectedCharge)); Notify(nameof(SelectedChargeBalance)); } }
    }
    /// <summary>
    /// Paid is the amount already allocated to this charge, and outstanding is what PaymentRules
    /// computes as still owed, both read from _snapshot.
    /// </summary>
    public string SelectedChargeBalance => SelectedCharge is not { } charge
        ? ""
        : $"Raspoređene uplate: {ChargeRules.FormatAmount(PaymentRules.Paid(_snapshot, charge.Id))} RSD · Preostali dug: {ChargeRules.FormatAmount(PaymentRules.Outstanding(_snapshot, charge))} RSD";
    public bool HasSelectedCharge => SelectedCharge is not null;
    /// <summary>
    /// Every change to the search text or the cancelled filter rebuilds the charge list
    /// immediately.
    /// </summary>
    public string ChargeSearch { get => _chargeSearch; set { if (SetField(ref _chargeSearch, value)) RefreshChargeList(); } }
    public bool IncludeCancelledCharges { get => _includeCancelledCharges; set { if (SetField(ref _includeCancelledCharges, value)) RefreshChargeList(); } }
    public bool IsChargeEditorOpen { get => _isChargeEditorOpen; private set => SetField(ref _isChargeEditorOpen, value); }
    public ChargeEditor ChargeEditor => _chargeEditor;

    /// <summary>
    /// Resolved from ChargeStudents, which holds only active students, so a draft pointing at an
    /// inactive student shows no selection. A null from the view is ignored, so clearing the list
    /// does not wipe the draft's student.
    /// </summary>
    public StudentData? ChargeStudent { get => ChargeStudents.SingleOrDefault(s => s.Id == ChargeEditor.StudentId); set { if (value is not null) { ChargeEditor.StudentId = value.Id; Notify(nameof(ChargeStudent)); } } }
    public PurposeData? ChargePurpose
    {
        get => ChargePurposes.SingleOrDefault(p => p.Id == ChargeEditor.PurposeId);
        set
        {
            // Only a change to a different purpose copies its account, reference rule and
            // daily-pricing flag into the draft; picking the same purpose again keeps an account
            // the user chose by hand.
            if (value is not null && ChargeEditor.PurposeId != value.Id)
            {
                ChargeEditor.PurposeId = value.Id;
                ChargeEditor.AccountId = value.AccountId;
                // The purpose's rule is passed through ReferenceNumbers.ForNewCharge before use,
                // so the draft's rule can differ from the purpose's stored text.
                ChargeEditor.ReferenceRule = ReferenceNumbers.ForNewCharge(value.ReferenceRule);
                ChargeEditor.IsDailyPricing = value.ChargePerDay;
                Notify(nameof(ChargePurpose));
                Notify(nameof(ChargeAccount));
                Notify(nameof(ChargePreview));
            }
        }
    }
    public AccountData? ChargeAccount { get => ChargeAccounts.SingleOrDefault(a => a.Id == ChargeEditor.AccountId); set { if (value is not null) { ChargeEditor.AccountId = value.Id; Notify(nameof(ChargeAccount)); } } }
    /// <summary>
    /// Builds a read-only summary of the unsaved charge from the editor and the chosen purpose,
    /// account and student; it is re-read whenever the editor raises PropertyChanged.
    /// </summary>
    public string ChargePreview
    {
        get
        {
            // Without all three choices the preview shows guidance instead of trying to build a
            // draft.
            if (ChargePurpose is not { } purpose || ChargeAccount is not { } account || ChargeStudent is not { } student)
                return "Izaberite učenika i namenu. Račun namene se bira automatski i možete ga promeniti pre čuvanja.";
            // ToDraft, Required, PaymentPurpose, Resolve and ParseAmount report bad input with
            // InvalidOperationException; its message becomes the preview text instead of an error
            // status.
            try
            {
                var draft = ChargeEditor.ToDraft();
                string paymentPurpose = ChargeRules.PaymentPurpose(purpose.PaymentPurpose, DataRules.Required(draft.Period, "period", 60), draft.Installment.Trim());
                // The reference is worked out for the number after LastChargeNumber, so it is only
                // an expectation; the saved charge gets its reference when the service stores it.
                string reference = ReferenceNumbers.Resolve(ChargeEditor.ReferenceRule, draft.IssueDate.Year, student.Number, _snapshot.LastChargeNumber + 1, purpose.Model, draft.ManualReference);
                // The calculation line appears only when the draft has both a unit price and a day
                // count, for daily pricing; otherwise it is left out.
                string calculation = draft.UnitPriceCents is { } unitPrice && draft.QuantityDays is { } days
                    ? $"Obračun: {ChargeRules.FormatAmount(unitPrice)} RSD × {days} dana = {ChargeRules.FormatAmount(ChargeRules.ParseAmount(draft.Amount))} RSD\n"
                    : "";
                return $"Primalac: {account.Recipient}\nRačun: {account.Number}\nSvrha: {paymentPurpose}\n"
                    + calculation
                    + $"Šifra: {purpose.PaymentCode} · Model: {purpose.Model}\nOčekivani poziv: {reference}\n"
                    + (purpose.Model == "97" ? "Prve dve cifre poziva su kontrolne cifre modela 97.\n" : "")
                    + "Pregled nesačuvanog zaduženja. Sačuvajte zaduženje da biste dobili konačan poziv na broj i uplatnicu.";
            }
            catch (InvalidOperationException ex) { return ex.Message; }
        }
    }
    /// <summary>
    /// A non-null target means the cancellation form is open; IsChargeCancellationOpen is derived
    /// from it and notified with it.
    /// </summary>
    public ChargeData? CancellationTarget { get => _cancellationTarget; private set { if (SetField(ref _cancellationTarget, value)) Notify(nameof(IsChargeCancellationOpen)); } }
    public bool IsChargeCancellationOpen => CancellationTarget is not null;
    public string CancellationReason { get => _cancellationReason; set => SetField(ref _cancellationReason, value); }
    public RelayCommand NewChargeCommand { get; private set; } = null!;
    public RelayCommand BatchChargesCommand { get; private set; } = null!;
    public event Action? BatchChargesRequested;
    /// <summary>
    /// Each call creates a new view model for the batch dialog that works on the same service.
    /// </summary>
    public BatchChargesViewModel CreateBatchCharges() => new(_service);
    public RelayCommand SaveChargeCommand { get; private set; } = null!;
    public RelayCommand DiscardChargeCommand { get; private set; } = null!;
    public RelayCommand BeginChargeCancellationCommand { get; private set; } = null!;
    public RelayCommand ConfirmChargeCancellationCommand { get; private set; } = null!;
    public RelayCommand DiscardChargeCancellationCommand { get; private set; } = null!;
    /// <summary>
    /// Called once from the constructor. The charge editor is subscribed here so preview text
    /// follows every draft edit.
    /// </summary>
    void InitializeCharges()
    {
        _chargeEditor.PropertyChanged += ChargeDraftChanged;
        // Finance access is checked when the command runs, not only in can-execute, so a session
        // that lapsed since the button was enabled gets an error message instead of the dialog.
        BatchChargesCommand = new RelayCommand(() => { try { Authentication.Require(Access.Finance); BatchChargesRequested?.Invoke(); } catch (Exception ex) when (UserErrors.IsExpected(ex)) { CheckSession(); SetStatus(UserErrors.Describe(ex), true); } }, () => CanManageCharges);
        NewChargeCommand = new RelayCommand(() => { if (AllowDiscard(_chargeEditor.IsDirty)) { ResetChargeDraft(); IsChargeEditorOpen = true; } }, () => CanManageCharges);
        // The saved charge is selected before Execute calls Refresh; RefreshChargeList then keeps
        // that selection by id when the rebuilt list still contains it.
        SaveChargeCommand = new RelayCommand(() => Execute(() => { var saved = _service.SaveCharge(_chargeEditor.ToDraft()); ResetChargeDraft(); IsChargeEditorOpen = false; SelectedCharge = saved; }, "zaduženje je sačuvano."), () => CanManageCharges && IsChargeEditorOpen);
        DiscardChargeCommand = new RelayCommand(() => { if (AllowDiscard(_chargeEditor.IsDirty)) { ResetChargeDraft(); IsChargeEditorOpen = false; } });
        // Only a charge with no cancellation can be cancelled, and a reason already typed for
        // another charge is discarded only after confirmation.
        BeginChargeCancellationCommand = new RelayCommand(() => { if (SelectedCharge is { Cancellation: null } charge && AllowDiscard(CancellationReason.Length > 0)) { CancellationReason = ""; CancellationTarget = charge; } }, () => CanManageCharges && SelectedCharge is { Cancellation: null });
        // The target is read from CancellationTarget, not SelectedCharge, so changing the list
        // selection while the form is open does not change which charge is cancelled.
        ConfirmChargeCancellationCommand = new RelayCommand(() => Execute(() => { var charge = CancellationTarget ?? throw new InvalidOperationException("Izaberite zaduženje za storniranje."); _service.CancelCharge(charge.Id, CancellationReason); CancellationReason = ""; CancellationTarget = null; }, "Zaduženje je stornirano. Sačuvani podaci naloga i istorija su očuvani."), () => CanManageCharges && IsChargeCancellationOpen);
        DiscardChargeCancellationCommand = new RelayCommand(() => { if (AllowDiscard(CancellationReason.Length > 0)) { CancellationReason = ""; CancellationTarget = null; } });
    }
    /// <summary>
    /// Any change in the draft can change the preview, so each change re-notifies ChargePreview.
    /// </summary>
    void ChargeDraftChanged(object? sender, PropertyChangedEventArgs e) => Notify(nameof(ChargePreview));
    /// <summary>
    /// The handler moves from the old editor to the new one, so edits to a discarded editor no
    /// longer notify the preview; the notifications make the view rebind to the new editor and its
    /// lookups.
    /// </summary>
    void ResetChargeDraft() {
        _chargeEditor.PropertyChanged -= ChargeDraftChanged;
        _chargeEditor = new();
        _chargeEditor.PropertyChanged += ChargeDraftChanged;
        Notify(nameof(ChargeEditor));
        Notify(nameof(ChargeStudent));
        Notify(nameof(ChargePurpose));
        Notify(nameof(ChargeAccount));
        Notify(nameof(ChargePreview));
    }

    /// <summary>
    /// Setting ChargeSearch and IncludeCancelledCharges goes through their setters, so the list is
    /// rebuilt if either value actually changes.
    /// </summary>
    void ResetCharges() {
        ResetChargeDraft();
        IsChargeEditorOpen = false;
        CancellationReason = "";
        CancellationTarget = null;
        SelectedCharge = null;
        ChargeSearch = "";
        IncludeCancelledCharges = false;
    }
    /// <summary>
    /// Choice lists hold only active students, purposes and accounts, with students ordered by
    /// classroom then last name; after refilling, the lookup properties are re-notified so the
    /// comboboxes match the draft again.
    /// </summary>
    void RefreshCharges() {
        ChargeStudents.Clear();
        foreach (StudentData s in _snapshot.Students.Where(s => s.IsActive).OrderBy(s => s.Classroom).ThenBy(s => s.LastName))
            ChargeStudents.Add(s);
        ChargePurposes.Clear();
        foreach (PurposeData p in _snapshot.Purposes.Where(p => p.IsActive).OrderBy(p => p.Name))
            ChargePurposes.Add(p);
        ChargeAccounts.Clear();
        foreach (AccountData a in _snapshot.Accounts.Where(a => a.IsActive).OrderBy(a => a.Name))
            ChargeAccounts.Add(a);
        Notify(nameof(ChargeStudent));
        Notify(nameof(ChargePurpose));
        Notify(nameof(ChargeAccount));
        Notify(nameof(ChargePreview));
        RefreshChargeList();
    }

    /// <summary>
    /// Rebuilds the visible charges from _snapshot with the current filters, newest charge number
    /// first, and keeps the selection by id when that charge is still listed.
    /// </summary>
    void RefreshChargeList() {
        Guid? selectedId = SelectedCharge?.Id;
        Charges.Clear();
        string query = ChargeSearch.Trim();
        // Search matches against the number padded to six digits plus the student, classroom,
        // purpose, period, installment and reference text, ignoring case; charge 42 appears as
        // 000042, so searching 0042 finds it.
        foreach (ChargeData c in _snapshot.Charges.Where(c => (IncludeCancelledCharges || c.Cancellation is null) && (query.Length == 0 || $"{c.Number:D6} {c.StudentNumber} {c.StudentName} {c.Classroom} {c.PurposeName} {c.Period} {c.Installment} {c.Reference}".Contains(query, StringComparison.OrdinalIgnoreCase))).OrderByDescending(c => c.Number))
        {
            Charges.Add(c);
        }
        // If the previously selected charge is filtered out, SingleOrDefault gives null and the
        // selection is cleared.
        SelectedCharge = Charges.SingleOrDefault(c => c.Id == selectedId);
        Notify(nameof(ChargeCount));
        Notify(nameof(ChargeCountLabel));
        Notify(nameof(SelectedChargeBalance));
    }

    public ObservableCollection<ChargeData> Charges { get; } = [];
    public ObservableCollection<StudentData> ChargeStudents { get; } = [];
    public ObservableCollection<PurposeData> ChargePurposes { get; } = [];
    public ObservableCollection<AccountData> ChargeAccounts { get; } = [];

    /// <summary>
    /// Navigation entries in display order; the first one is the default section, and the GoTo
    /// commands find entries by key.
    /// </summary>
    public IReadOnlyList<NavigationSection> Sections { get; } = [
        new("home", "Početna", "Pregled podataka i dostupnih funkcija."),
        new("school", "Škola", "Podaci škole, rezervne kopije i istorija izmena."),
        new("accounts", "Računi", "Pregled, dodavanje i izmena računa škole."),
        new("purposes", "Namene naplate", "Usluge, svrhe uplate i podrazumevani računi."),
        new("students", "Učenici", "Evidencija učenika i pregled uvoza Excel datoteka."),
        new("charges", "Zaduženja", "Zaduženja po učeniku, nameni, periodu i rati; sačuvani podaci naloga i storniranje."),
        new("slips", "Uplatnice", "Pregled uplatnica, lokalni IPS QR, PDF izvoz i interna grupna štampa."),
        new("payments", "Uplate", "Evidencija sa izvoda, raspodela na zaduženja, preplate i storno sa istorijom."),
        new("users", "Korisnici", "Korisnički nalozi, uloge i oporavak autentifikatora."),
        new("settings", "Podešavanja", "Lična podešavanja sesije i podaci o aplikaciji.")
    ];

    public ObservableCollection<AccountData> Accounts { get; } = [];
    public ObservableCollection<PurposeRow> Purposes { get; } = [];
    public ObservableCollection<StudentData> Students { get; } = [];
    public ObservableCollection<ModuleInfo> Modules { get; } = [];
    public ObservableCollection<ModuleActionRow> ModuleActions { get; } = [];
    public ObservableCollection<string> Classrooms { get; } = [];
    public IReadOnlyList<string> Models { get; } = ["00", "97"];
    /// <summary>
    /// Every reference rule from DataRules except the one excluded by exact text.
    /// </summary>
    public IReadOnlyList<string> ReferenceRules { get; } = [.. DataRules.ReferenceRules.Where(r => r != "Godina–interni broj učenika–oznaka zaduženja")];
    public IReadOnlyList<string> ChargeReferenceRules { get; } = ["Godina–broj učenika", "Ručni unos"];
    public ObservableCollection<UserSummary> Users { get; } = [];
    /// <summary>
    /// One role choice per UserRole value, each labelled with AuthenticationService.RoleText.
    /// </summary>
    public IReadOnlyList<EnrollmentDialog.RoleChoice> Roles { get; } = [.. Enum.GetValues<UserRole>().Select(role => new EnrollmentDialog.RoleChoice(role, AuthenticationService.RoleText(role)))];
    public ObservableCollection<PaymentData> Payments { get; } = [];
    public ObservableCollection<string> PaymentAccountNumbers { get; } = [];
    public ObservableCollection<PaymentTarget> PaymentTargets { get; } = [];
    public ObservableCollection<SlipRow> Slips { get; } = [];

    public int StudentCount => _snapshot.Students.Count;
    public string StudentCountLabel => $"Prikazano: {Students.Count} · Ukupno: {StudentCount}";
    public StudentData? SelectedStudent { get => _selectedStudent; set => SetField(ref _selectedStudent, value); }
    public StudentEditor StudentEditor { get => _studentEditor; private set => SetField(ref _studentEditor, value); }
    public bool IsStudentEditorOpen { get => _isStudentEditorOpen; private set => SetField(ref _isStudentEditorOpen, value); }
    public string StudentSearch { get => _studentSearch; set { if (SetField(ref _studentSearch, value)) RefreshStudents(); } }
    public bool OnlyActiveStudents { get => _onlyActiveStudents; set { if (SetField(ref _onlyActiveStudents, value)) RefreshStudents(); } }
    /// <summary>
    /// Administrators and finance users can manage students; CanManageCharges, CanManagePayments
    /// and CanExportSlips all use this same test, while CanConfigure allows administrators only.
    /// </summary>
    public bool CanManageStudents => !IsLocked && Authentication.CurrentUser is { } user && user.Role is UserRole.Administrator or UserRole.Finance;
    public event Action? StudentImportRequested;
    public event Action? ClassroomSetupRequested;
    public event Action? StudentPromotionRequested;
    public RelayCommand NewStudentCommand { get; }
    public RelayCommand EditStudentCommand { get; }
    public RelayCommand SaveStudentCommand { get; }
    public RelayCommand CancelStudentCommand { get; }
    public RelayCommand ImportStudentsCommand { get; }
    public RelayCommand ConfigureClassroomsCommand { get; }
    public RelayCommand PromoteStudentsCommand { get; }
    public StudentImportViewModel CreateStudentImport() => new(_service);
    public void SaveClassrooms(IReadOnlyList<string> classrooms) => Execute(() => _service.SaveClassrooms(classrooms), "Odeljenja škole su sačuvana.");
    /// <summary>
    /// The success text counts the entries in the change map passed in, not what the service
    /// reports back.
    /// </summary>
    public void PromoteStudents(IReadOnlyDictionary<Guid, string> changes) => Execute(() => _service.PromoteStudents(changes), $"Sačuvan je prelazak za {changes.Count} učenika.");

    public string StoragePath => _service.StoragePath;
    /// <summary>
    /// GetDirectoryName returns null for a root path, which is shown as an empty folder.
    /// </summary>
    public string StorageFolder => Path.GetDirectoryName(StoragePath) ?? "";
    public int AccountCount => Accounts.Count;
    public int PurposeCount => Purposes.Count;
    public int HistoryCount => _snapshot.History.Count;
    /// <summary>
    /// A blank stored name is shown as a placeholder; the editable SchoolName is not used here.
    /// </summary>
    public string SavedSchoolName => string.IsNullOrWhiteSpace(_savedSchool.Name) ? "Škola još nije uneta" : _savedSchool.Name;
    /// <summary>
    /// Each read requires read access and throws when it is missing, then returns the history
    /// newest first as a new list.
    /// </summary>
    public IReadOnlyList<ChangeEntry> History
    {
        get
        {
            Authentication.Require(Access.Read);
            return [.. _snapshot.History.OrderByDescending(h => h.Time)];
        }
    }
    /// <summary>
    /// True while any form differs from its saved state: the timeout choice, the four school
    /// fields, any dirty editor, a typed cancellation or reversal reason, or typed payment
    /// allocations.
    /// </summary>
    public bool HasUnsavedChanges =>
        SelectedSessionTimeoutMinutes != _savedSessionTimeoutMinutes
        || SchoolName != _savedSchool.Name
        || SchoolAddress != _savedSchool.Address
        || SchoolEmail != _savedSchool.Email
        || NotificationSenderEmail != _savedSchool.NotificationSenderEmail
        || AccountEditor.IsDirty
        || PurposeEditor.IsDirty
        || StudentEditor.IsDirty
        || ChargeEditor.IsDirty
        || CancellationReason.Length > 0
        || PaymentDraftDirty
        || PaymentReversalReason.Length > 0
        || (UserEditor?.IsDirty ?? false);
    public AuthenticationService Authentication => _service.Authentication;
    /// <summary>
    /// Configuration actions need an unlocked session and the administrator role.
    /// </summary>
    public bool CanConfigure => !IsLocked && Authentication.CurrentUser?.Role == UserRole.Administrator;
    public bool IsLocked { get => _isLocked; private set => SetField(ref _isLocked, value); }
    public bool IsUnlocked => !IsLocked;
    public string SessionLabel => Authentication.CurrentUser is { } user ? user.Username + " · " + user.RoleName : "Sesija je zaključana";
    public UserSummary? SelectedUser { get => _selectedUser; set => SetField(ref _selectedUser, value); }
    public UserEditor? UserEditor { get => _userEditor; private set { if (SetField(ref _userEditor, value)) Notify(nameof(IsUserEditorOpen)); } }
    public bool IsUserEditorOpen => UserEditor is not null;
    /// <summary>
    /// Called with a kind key and a payload from AdministrationService; it returns the approval or
    /// null to cancel the save.
    /// </summary>
    public Func<string, string, SensitiveApproval?>? ConfirmSensitive { get; set; }
    /// <summary>
    /// Called with the discard question; returning false, or having no handler, keeps the draft.
    /// </summary>
    public Func<string, bool>? ConfirmDiscard { get; set; }
    public event Action? BackupRequested;
    public event Action? RestoreRequested;
    public event Action? HistoryRequested;
    public event Action? EnrollmentRequested;
    public event Action? ResetAuthenticatorRequested;
    public event Action? LoginRequested;
    public RelayCommand NewUserCommand { get; }
    public RelayCommand EditUserCommand { get; }
    public RelayCommand SaveUserCommand { get; }
    public RelayCommand CancelUserCommand { get; }
    public RelayCommand ResetAuthenticatorCommand { get; }
    public RelayCommand LockCommand { get; }
    public RelayCommand LoginCommand { get; }
    public RelayCommand SaveSessionSettingsCommand { get; }
    public RelayCommand LicenseCommand { get; }
    public RelayCommand HelpCommand { get; }
    public RelayCommand CheckForUpdatesCommand { get; }
    public RelayCommand InstallModuleCommand { get; }
    public event Action? ModuleInstallRequested;
    /// <summary>
    /// Module lists are refreshed inside the operation, and Execute then runs the full Refresh as
    /// well.
    /// </summary>
    public void InstallModule(string path) => Execute(() => { _moduleRuntime.Install(path); RefreshModules(); }, "Dodatni modul je instaliran i aktiviran.");
    public RelayCommand GoToAccountsCommand { get; }
    public RelayCommand GoToPurposesCommand { get; }
    public RelayCommand GoToStudentsCommand { get; }
    public RelayCommand GoToChargesCommand { get; }
    public RelayCommand GoToPaymentsCommand { get; }
    public RelayCommand GoToSlipsCommand { get; }
    public RelayCommand GoToSettingsCommand { get; }
    public event Action? HelpRequested;
    public event Action? UpdateCheckRequested;

    /// <summary>
    /// Null from the view is ignored, so the current section is kept when a list control briefly
    /// clears its selection.
    /// </summary>
    public NavigationSection SelectedSection { get => _selectedSection; set { if (value is not null) SetField(ref _selectedSection, value); } }
    private static readonly System.Reflection.Assembly _appAssembly = typeof(MainWindowViewModel).Assembly;
    /// <summary>
    /// Reads the assembly's informational version and keeps only the text before the first '+'.
    /// Single throws if the attribute is missing.
    /// </summary>
    public string ApplicationVersionLabel => "Verzija " + _appAssembly
        .GetCustomAttributes(typeof(System.Reflection.AssemblyInformationalVersionAttribute), false)
        .Cast<System.Reflection.AssemblyInformationalVersionAttribute>()
        .Single().InformationalVersion.Split('+')[0];
    public string UpdateStatus { get => _updateStatus; private set => SetField(ref _updateStatus, value); }
    public void SetUpdateStatus(string message) => UpdateStatus = message;
    public event Action? LicenseRequested;
    public string LicenseLabel
    {
        get
        {
            // With no current license a fixed message is shown; trial licenses also show the
            // student limit.
            if (LicenseRuntime.Current is not { } license)
                return "Licenca nije aktivirana.";
            return license.IsTrial
                ? $"Probni period: {license.SchoolName} · do {license.ExpiresAt.ToLocalTime():dd.MM.yyyy. HH:mm} · najviše {license.MaxStudents} učenika"
                : $"Licenca: {license.SchoolName} · važi do {license.ExpiresAt.ToLocalTime():dd.MM.yyyy. HH:mm}";
        }
    }
    /// <summary>
    /// True from 30 days before expiry onward, including after expiry, since a negative remaining
    /// time also passes the test.
    /// </summary>
    public bool HasLicenseExpiryWarning => LicenseRuntime.Current is { } license && license.ExpiresAt - DateTimeOffset.UtcNow <= TimeSpan.FromDays(30);
    public string LicenseExpiryNotice
    {
        get
        {
            if (LicenseRuntime.Current is not { } license)
                return "Licenca nije aktivirana.";
            // An expired license gets its own message, so the day count below is only computed for
            // future dates.
            if (license.ExpiresAt <= DateTimeOffset.UtcNow)
                return "Licenca je istekla. Unesite obnovljenu licencu u Podešavanjima.";
            // Days are rounded up: 2.1 days remaining shows as 3. Math.Max keeps the count from
            // going below zero.
            return $"Licenca ističe za {Math.Max(0, (int)Math.Ceiling((license.ExpiresAt - DateTimeOffset.UtcNow).TotalDays))} dana, {license.ExpiresAt.ToLocalTime():dd.MM.yyyy}. Na vreme zatražite obnovu.";
        }
    }
    /// <summary>
    /// Lists the setup steps that are still missing in a fixed order and numbers them; with no
    /// accounts and no students the text is "1." for the account step and "2." for the student
    /// step, one per line.
    /// </summary>
    public string DashboardNextSteps
    {
        get
        {
            List<string> steps = [];
            if (string.IsNullOrWhiteSpace(_savedSchool.Name)) steps.Add("Unesite podatke škole.");
            if (_snapshot.Accounts.Count == 0) steps.Add("Dodajte račun škole.");
            if (_snapshot.Purposes.Count == 0) steps.Add("Dodajte prvu namenu naplate.");
            if (_snapshot.Classrooms.Count == 0) steps.Add("Podesite odeljenja škole.");
            if (_snapshot.Students.Count == 0) steps.Add("Dodajte ili uvezite učenike.");
            return steps.Count == 0
                ? "Osnovna podešavanja su završena. Možete praviti zaduženja, uplatnice i evidentirati uplate."
                : string.Join(Environment.NewLine, steps.Select((s, i) => $"{i + 1}. {s}"));
        }
    }
    public IReadOnlyList<int> SessionTimeoutChoices => AuthenticationService.SessionTimeoutChoices;
    public int SelectedSessionTimeoutMinutes { get => _selectedSessionTimeoutMinutes; set => SetField(ref _selectedSessionTimeoutMinutes, value); }
    /// <summary>
    /// Uses the saved timeout, not the one picked but not yet saved.
    /// </summary>
    public string LockedSessionExplanation => $"Posle {_savedSessionTimeoutMinutes} minuta bez aktivnosti, zaključavanja računara ili prekida Windows sesije potrebna je nova prijava. Nesačuvani nacrti ostaju dostupni istom korisniku nakon prijave.";

    public RelayCommand SaveSchoolCommand { get; }
    public RelayCommand SaveAccountCommand { get; }
    public RelayCommand SavePurposeCommand { get; }
    public RelayCommand NewAccountCommand { get; }
    public RelayCommand EditAccountCommand { get; }
    public RelayCommand NewPurposeCommand { get; }
    public RelayCommand EditPurposeCommand { get; }
    public RelayCommand BackupCommand { get; }
    public RelayCommand RestoreCommand { get; }
    public RelayCommand HistoryCommand { get; }
    public RelayCommand CancelAccountCommand { get; }
    public RelayCommand CancelPurposeCommand { get; }

    public bool IsAccountEditorOpen { get => _isAccountEditorOpen; private set => SetField(ref _isAccountEditorOpen, value); }
    public bool IsPurposeEditorOpen { get => _isPurposeEditorOpen; private set => SetField(ref _isPurposeEditorOpen, value); }
    public AccountEditor AccountEditor { get => _accountEditor; private set => SetField(ref _accountEditor, value); }
    public PurposeEditor PurposeEditor { get => _purposeEditor; private set { if (SetField(ref _purposeEditor, value)) Notify(nameof(PurposeAccount)); } }
    /// <summary>
    /// Looked up in Accounts, which holds every account, so a purpose tied to an inactive account
    /// still shows it. A null from the view is ignored.
    /// </summary>
    public AccountData? PurposeAccount { get => Accounts.SingleOrDefault(a => a.Id == PurposeEditor.AccountId); set { if (value is not null) PurposeEditor.AccountId = value.Id; } }
    public AccountData? SelectedAccount { get => _selectedAccount; set => SetField(ref _selectedAccount, value); }
    public PurposeRow? SelectedPurpose { get => _selectedPurpose; set => SetField(ref _selectedPurpose, value); }
    public string StatusMessage { get => _statusMessage; private set => SetField(ref _statusMessage, value); }
    public bool IsError { get => _isError; private set => SetField(ref _isError, value); }

    /// <summary>
    /// Clean drafts are always allowed to go; dirty ones need a yes from ConfirmDiscard, and a
    /// missing handler means no.
    /// </summary>
    bool AllowDiscard(bool dirty) => !dirty || (ConfirmDiscard?.Invoke("Nacrt nije sačuvan. Želite li da odbacite izmene obrasca?") ?? false);

    /// <summary>
    /// Reloads all bound data from the service. While the session is locked it returns right after
    /// CheckSession, so the lists keep their previous content.
    /// </summary>
    public void Refresh()
    {
        CheckSession();
        if (IsLocked) return;
        _snapshot = _service.Data;
        Classrooms.Clear();
        // Classrooms combines the configured classrooms with those used by students, removes
        // duplicates ignoring case, and sorts them.
        foreach (string classroom in _snapshot.Classrooms
            .Concat(_snapshot.Students.Select(s => s.Classroom))
            .Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(c => c)) Classrooms.Add(classroom);
        RefreshStudents();
        RefreshCharges();
        RefreshSlips();
        RefreshPayments();
        Accounts.Clear();
        foreach (AccountData account in _service.Data.Accounts.OrderBy(a => a.Name)) Accounts.Add(account);
        Notify(nameof(PurposeAccount));
        Purposes.Clear();
        foreach (var purpose in _service.Data.Purposes.OrderBy(p => p.Name))
            Purposes.Add(new(purpose, _service.Data.Accounts.Single(a => a.Id == purpose.AccountId).Name));
        Notify(nameof(AccountCount));
        Notify(nameof(PurposeCount));
        Notify(nameof(HistoryCount));
        Notify(nameof(SavedSchoolName));
        Notify(nameof(DashboardNextSteps));
        Notify(nameof(HasLicenseExpiryWarning));
        Notify(nameof(LicenseExpiryNotice));
        RefreshModules();
        Users.Clear();
        // The user list is filled only for administrators; for everyone else it stays empty after
        // the Clear.
        if (CanConfigure) foreach (var user in Authentication.ListUsers()) Users.Add(user);
    }

    /// <summary>
    /// Rebuilds the student list from _snapshot with the active filter and search, ordered by
    /// classroom, last name, first name and number.
    /// </summary>
    void RefreshStudents()
    {
        Students.Clear();
        string query = StudentSearch.Trim();
        // The name is matched both as first-last and last-first, so a search typed surname first
        // also matches.
        var filtered = _snapshot.Students.Where(s => (!OnlyActiveStudents || s.IsActive) && (query.Length == 0 ||
            s.Number.Contains(query, StringComparison.OrdinalIgnoreCase) ||
            $"{s.FirstName} {s.LastName}".Contains(query, StringComparison.OrdinalIgnoreCase) ||
            $"{s.LastName} {s.FirstName}".Contains(query, StringComparison.OrdinalIgnoreCase) ||
            s.Classroom.Contains(query, StringComparison.OrdinalIgnoreCase)));
        foreach (var s in filtered.OrderBy(s => s.Classroom).ThenBy(s => s.LastName).ThenBy(s => s.FirstName).ThenBy(s => s.Number))
            Students.Add(s);
        Notify(nameof(StudentCount));
        Notify(nameof(StudentCountLabel));
    }

    /// <summary>
    /// Brings the lock state and all permission-dependent properties up to date; it is called after
    /// login, lock, every Refresh and every expected error.
    /// </summary>
    public void CheckSession()
    {
        var user = Authentication.CurrentUser;
        IsLocked = !Authentication.IsAuthenticated;
        // Drafts are reset only when the session is unlocked and the signed-in user is not the
        // draft owner, so another user never sees unsaved input, while the same user returning
        // after a lock keeps it.
        if (!IsLocked && _draftOwner != user?.Id)
        {
            SchoolName = _savedSchool.Name;
            SchoolAddress = _savedSchool.Address;
            SchoolEmail = _savedSchool.Email;
            NotificationSenderEmail = _savedSchool.NotificationSenderEmail;
            AccountEditor = new(null);
            PurposeEditor = new(null);
            StudentEditor = new(null);
            UserEditor = null;
            IsPurposeEditorOpen = IsStudentEditorOpen = IsAccountEditorOpen = false;
            ResetCharges();
            ResetSlips();
            ResetPayments();
            StudentSearch = "";
            OnlyActiveStudents = true;
            _draftOwner = user?.Id;
            // Both the picked and saved timeouts are loaded from the new user's stored setting.
            SelectedSessionTimeoutMinutes = _savedSessionTimeoutMinutes = Authentication.SessionTimeoutMinutes;
        }
        Notify(nameof(LockedSessionExplanation));
        Notify(nameof(LicenseLabel));
        Notify(nameof(HasLicenseExpiryWarning));
        Notify(nameof(LicenseExpiryNotice));
        Notify(nameof(CanConfigure));
        Notify(nameof(CanManageStudents));
        Notify(nameof(CanManageCharges));
        Notify(nameof(SessionLabel));
        Notify(nameof(IsUnlocked));
        Notify(nameof(CanExportSlips));
        Notify(nameof(CanManagePayments));
        // Permissions may have changed, so WPF is asked to re-evaluate every command's can-execute
        // state.
        CommandManager.InvalidateRequerySuggested();
    }

    /// <summary>
    /// Runs an operation, then Refresh, then the success message. Cancellation shows the draft-kept
    /// message without a Refresh; expected errors recheck the session and show the error; other
    /// exceptions are not caught here.
    /// </summary>
    void Execute(Action operation, string success)
    {
        try { operation(); Refresh(); SetStatus(success); }
        catch (OperationCanceledException) { SetStatus("Čuvanje je otkazano. Nacrt je zadržan."); }
        catch (Exception ex) when (UserErrors.IsExpected(ex)) { CheckSession(); SetStatus(UserErrors.Describe(ex), true); }
    }
    public void SetStatus(string message, bool error = false) { IsError = error; StatusMessage = message; }

    public void ExportBackup(string path) => Execute(() => _service.ExportBackup(path), "Šifrovana rezervna kopija je napravljena. Čuvajte je na odvojenom mediju.");
    /// <summary>
    /// Only reads and decrypts the file with the password; nothing changes until RestoreBackup is
    /// called with the result.
    /// </summary>
    public ApplicationData ReadBackup(string path, string password) => _service.ReadBackup(path, password);
    /// <summary>
    /// Restores through Execute with an approval prompt when the service requires one, then reloads
    /// the school form and discards every draft, since drafts made against the old data no longer
    /// apply.
    /// </summary>
    public void RestoreBackup(ApplicationData data)
    {
        Execute(() =>
        {
            SensitiveApproval? approval = null;
            // The service decides whether the backup needs approval; declining or a missing
            // handler cancels the restore with the draft-kept status.
            if (_service.RestoreRequiresApproval(data))
            {
                approval = ConfirmSensitive?.Invoke("restore-accounts", AdministrationService.RestoreApprovalPayload(data))
                    ?? throw new OperationCanceledException();
            }
            _service.RestoreBackup(data, approval);
            SchoolName = _service.Data.School.Name;
            SchoolAddress = _service.Data.School.Address;
            SchoolEmail = _service.Data.School.Email;
            NotificationSenderEmail = _service.Data.School.NotificationSenderEmail;
            _savedSchool = _service.Data.School;
            AccountEditor = new(null);
            PurposeEditor = new(null);
            StudentEditor = new(null);
            UserEditor = null;
            IsPurposeEditorOpen = IsStudentEditorOpen = IsAccountEditorOpen = false;
            ResetCharges();
            ResetSlips();
            ResetPayments();
        }, "Rezervna kopija je vraćena. Podaci su sačuvani pod lozinkom trenutnog skladišta.");
    }
    /// <summary>
    /// Throws if no section has the key.
    /// </summary>
    void Select(string key) => SelectedSection = Sections.Single(s => s.Key == key);

    /// <summary>
    /// Rebuilds the module list and wraps each module action in a new RelayCommand for the view.
    /// </summary>
    void RefreshModules()
    {
        Modules.Clear();
        foreach (var module in _moduleRuntime.Modules) Modules.Add(module);
        ModuleActions.Clear();
        foreach (var action in _moduleRuntime.Actions) ModuleActions.Add(new(action.Label, new RelayCommand(action.Execute)));
        Notify(nameof(ModuleSummary));
    }

    /// <summary>
    /// Shows how many modules are installed and how many of them are active.
    /// </summary>
    public string ModuleSummary => Modules.Count == 0
        ? "Nema instaliranih dodatnih modula."
        : $"Instalirano: {Modules.Count} · Aktivno: {Modules.Count(m => m.Active)}";

    public string SchoolName { get => _schoolName; set => SetField(ref _schoolName, value); }
    public string SchoolAddress { get => _schoolAddress; set => SetField(ref _schoolAddress, value); }
    public string SchoolEmail { get => _schoolEmail; set => SetField(ref _schoolEmail, value); }
    public string NotificationSenderEmail { get => _notificationSenderEmail; set => SetField(ref _notificationSenderEmail, value); }
    public int PaymentCount => _snapshot.Payments.Count;
    public bool CanManagePayments => CanManageStudents;
    public PaymentEditor PaymentEditor => _paymentEditor;
    public bool IsPaymentEditorOpen { get => _isPaymentEditorOpen; private set => SetField(ref _isPaymentEditorOpen, value); }
    public PaymentData? SelectedPayment { get => _selectedPayment; set { if (SetField(ref _selectedPayment, value)) Notify(nameof(SelectedPaymentDetails)); } }
    /// <summary>
    /// Changing the target re-evaluates commands because MarkSelectedTargetPaidCommand depends on
    /// it.
    /// </summary>
    public PaymentTarget? SelectedPaymentTarget { get => _selectedPaymentTarget; set { if (SetField(ref _selectedPaymentTarget, value)) CommandManager.InvalidateRequerySuggested(); } }
    /// <summary>
    /// Lists the payment's stored details and one line per allocation; each allocation must match
    /// exactly one charge in _snapshot, as Single throws otherwise.
    /// </summary>
    public string SelectedPaymentDetails => SelectedPayment is { } payment
        ? payment.Details + "\n\n" + string.Join("\n", payment.Allocations.Select(a =>
        {
            ChargeData charge = _snapshot.Charges.Single(c => c.Id == a.ChargeId);
            return $"{charge.Number:D6} · {charge.StudentNumber} · {charge.StudentName} · {charge.Period}: {ChargeRules.FormatAmount(a.AmountCents)} RSD";
        }))
        : "Izaberite uplatu za pregled sačuvanih podataka i raspodele.";
    public string PaymentSearch { get => _paymentSearch; set { if (SetField(ref _paymentSearch, value)) RefreshPaymentList(); } }
    public bool IncludeReversedPayments { get => _includeReversedPayments; set { if (SetField(ref _includeReversedPayments, value)) RefreshPaymentList(); } }
    /// <summary>
    /// Unlike the charge label, both sums cover all non-reversed payments in storage, not only the
    /// visible rows.
    /// </summary>
    public string PaymentCountLabel => $"Prikazano: {Payments.Count} · Ukupno: {PaymentCount} · Aktivne uplate: {ChargeRules.FormatAmount(_snapshot.Payments.Where(p => p.Reversal is null).Sum(p => p.AmountCents))} RSD · Neraspoređeno: {ChargeRules.FormatAmount(_snapshot.Payments.Where(p => p.Reversal is null).Sum(p => p.UnallocatedCents))} RSD";
    public string PaymentAllocationLabel
    {
        get
        {
            try
            {
                // When allocating the rest of an existing payment, the amount to distribute is its
                // unallocated part; for a new payment it is the typed amount. With 10000 cents
                // available and 6000 typed across targets, the remainder shows 4000 cents
                // formatted.
                long amount = PaymentEditor.Existing?.UnallocatedCents ?? ChargeRules.ParseAmount(PaymentEditor.Amount);
                long allocated = ReadPaymentAllocations().Sum(a => a.AmountCents);
                return $"Za raspodelu: {ChargeRules.FormatAmount(amount)} RSD · Uneta raspodela: {ChargeRules.FormatAmount(allocated)} RSD · Ostatak: {ChargeRules.FormatAmount(amount - allocated)} RSD";
            }
            catch (InvalidOperationException ex) { return ex.Message; }
        }
    }
    /// <summary>
    /// Open while a payment is chosen for reversal; see _paymentReversalTarget.
    /// </summary>
    public bool IsPaymentReversalOpen => _paymentReversalTarget is not null;
    public string PaymentReversalReason { get => _paymentReversalReason; set => SetField(ref _paymentReversalReason, value); }
    public RelayCommand NewPaymentCommand { get; private set; } = null!;
    public RelayCommand AllocateRemainingPaymentCommand { get; private set; } = null!;
    public RelayCommand MatchPaymentCommand { get; private set; } = null!;
    public RelayCommand SavePaymentCommand { get; private set; } = null!;
    public RelayCommand DiscardPaymentCommand { get; private set; } = null!;
    public RelayCommand BeginPaymentReversalCommand { get; private set; } = null!;
    public RelayCommand ConfirmPaymentReversalCommand { get; private set; } = null!;
    public RelayCommand DiscardPaymentReversalCommand { get; private set; } = null!;
    public RelayCommand MarkSelectedTargetPaidCommand { get; private set; } = null!;
    public RelayCommand ImportPaidDebtsCommand { get; private set; } = null!;
    public event Action? PaidDebtsImportRequested;

    /// <summary>
    /// A payment draft counts as dirty when the editor is dirty or any target has a typed amount,
    /// because targets hold allocation input outside the editor.
    /// </summary>
    bool PaymentDraftDirty => PaymentEditor.IsDirty || PaymentTargets.Any(t => t.Amount.Length > 0);

    /// <summary>
    /// Called once from the constructor; subscribes the first editor so account changes rebuild
    /// targets and edits update the allocation label.
    /// </summary>
    void InitializePayments()
    {
        _paymentEditor.PropertyChanged += PaymentDraftChanged;
        NewPaymentCommand = new(() => { if (AllowDiscard(PaymentDraftDirty)) { SetPaymentEditor(new(null)); IsPaymentEditorOpen = true; } }, () => CanManagePayments);
        ImportPaidDebtsCommand = new(() => PaidDebtsImportRequested?.Invoke(), () => CanManagePayments);
        AllocateRemainingPaymentCommand = new(() =>
        {
            // Only an active payment with unallocated cents can be reopened for allocation; it
            // opens an editor built from that payment.
            if (SelectedPayment is { Reversal: null, UnallocatedCents: > 0 } payment && AllowDiscard(PaymentDraftDirty))
            { SetPaymentEditor(new(payment)); IsPaymentEditorOpen = true; }
        }, () => CanManagePayments && SelectedPayment is { Reversal: null, UnallocatedCents: > 0 });
        MatchPaymentCommand = new(() => Execute(() =>
        {
            // Account number and reference are normalized first, so comparisons use the stored
            // charge format; invalid input throws and is reported by Execute.
            string account = DataRules.AccountNumber(PaymentEditor.AccountNumber);
            string reference = PaymentRules.Reference(PaymentEditor.Reference, PaymentEditor.Model);
            // Duplicates are counted across all active charges, paid ones included, so an
            // ambiguous reference is rejected even if only one match is still open.
            int matches = _snapshot.Charges.Count(c => c.Cancellation is null && c.AccountNumber == account && c.Model == PaymentEditor.Model && c.Reference == reference);
            if (matches > 1) throw new InvalidOperationException("Više zaduženja ima ovaj poziv. Prema svrsi i periodu sa izvoda izaberite raspodelu u tabeli i unesite razlog. Postojeći unos raspodele je očuvan.");
            // The match must be an open target, so a charge that is fully paid gives the not-found
            // message.
            var target = PaymentTargets.SingleOrDefault(t => t.Charge.AccountNumber == account && t.Charge.Model == PaymentEditor.Model && t.Charge.Reference == reference)
                ?? throw new InvalidOperationException("Nema otvorenog zaduženja sa ovim računom, modelom i pozivom. Proverite izvod ili ručno izaberite zaduženja uz razlog.");
            long amount = PaymentEditor.Existing?.UnallocatedCents ?? ChargeRules.ParseAmount(PaymentEditor.Amount);
            // Amounts already typed are cleared only after a discard confirmation; declining
            // cancels the match and keeps them.
            if (PaymentTargets.Any(t => t.Amount.Length > 0) && !AllowDiscard(true)) throw new OperationCanceledException();
            foreach (var t in PaymentTargets) t.Amount = "";
            // Allocates the smaller of the available amount and the charge's outstanding balance,
            // written with two decimals and a dot: 15000 cents against 12000 outstanding gives
            // 120.00. Execute's Refresh keeps this text because RefreshPaymentTargets carries
            // amounts over by charge id.
            target.Amount = Decimal.Divide(Math.Min(amount, target.OutstandingCents), 100).ToString("0.00", CultureInfo.InvariantCulture);
        }, "Zaduženje je pronađeno prema računu, modelu i pozivu. Proverite raspodelu pre čuvanja."), () => CanManagePayments && IsPaymentEditorOpen);
        // Saves the allocations typed into the targets; an existing payment only gets new
        // allocations with the review reason, while a new payment is saved in full from the
        // editor.
        SavePaymentCommand = new(() => Execute(() =>
        {
            var allocations = ReadPaymentAllocations();
            var saved = PaymentEditor.Existing is { } existing
                ? _service.AllocatePayment(existing.Id, allocations, PaymentEditor.ReviewReason)
                : _service.SavePayment(PaymentEditor.ToDraft(allocations));
            // The saved payment is selected before Execute's Refresh, which keeps it selected by
            // id if it is still listed.
            SetPaymentEditor(new(null)); IsPaymentEditorOpen = false; SelectedPayment = saved;
        }, "Uplata i raspodela su sačuvane."), () => CanManagePayments && IsPaymentEditorOpen);
        DiscardPaymentCommand = new(() => { if (AllowDiscard(PaymentDraftDirty)) { SetPaymentEditor(new(null)); IsPaymentEditorOpen = false; } });
        // Starts a new payment prefilled from the chosen charge and its full outstanding amount;
        // the charge counts as paid only once the payment is saved.
        MarkSelectedTargetPaidCommand = new(() =>
        {
            if (SelectedPaymentTarget is not { } target || !AllowDiscard(PaymentDraftDirty)) return;
            // The id is kept because SetPaymentEditor clears the targets and the selection; the
            // target is then found again in the rebuilt list, and Single requires it to be there.
            Guid id = target.Charge.Id;
            SetPaymentEditor(new(target.Charge, target.OutstandingCents));
            IsPaymentEditorOpen = true;
            SelectedPaymentTarget = PaymentTargets.Single(t => t.Charge.Id == id);
            SelectedPaymentTarget.Amount = ChargeRules.FormatInputAmount(SelectedPaymentTarget.OutstandingCents);
            SetStatus("Unesite oznaku izvoda i jedinstvenu transakciju/stavku, zatim sačuvajte uplatu. Tek čuvanjem se dug označava kao plaćen.");
        }, () => CanManagePayments && IsPaymentEditorOpen && PaymentEditor.IsNew && SelectedPaymentTarget is not null);
        // Only an active payment can be reversed, and a reason already typed is discarded only
        // after confirmation.
        BeginPaymentReversalCommand = new(() => { if (SelectedPayment is { Reversal: null } payment && AllowDiscard(PaymentReversalReason.Length > 0)) { _paymentReversalTarget = payment; PaymentReversalReason = ""; Notify(nameof(IsPaymentReversalOpen)); } }, () => CanManagePayments && SelectedPayment is { Reversal: null });
        // The target comes from the reversal field, not the current selection, so changing the
        // selection while the form is open does not change which payment is reversed.
        ConfirmPaymentReversalCommand = new(() => Execute(() => { var payment = _paymentReversalTarget ?? throw new InvalidOperationException("Izaberite uplatu za storniranje."); _service.ReversePayment(payment.Id, PaymentReversalReason); ClosePaymentReversal(); }, "Uplata je stornirana; raspodela je poništena, a zapis i istorija su očuvani."), () => CanManagePayments && IsPaymentReversalOpen);
        DiscardPaymentReversalCommand = new(() => { if (AllowDiscard(PaymentReversalReason.Length > 0)) ClosePaymentReversal(); });
    }

    void ClosePaymentReversal() { _paymentReversalTarget = null; PaymentReversalReason = ""; Notify(nameof(IsPaymentReversalOpen)); }
    /// <summary>
    /// Each target with a non-blank amount becomes one allocation; ParseAmount throws
    /// InvalidOperationException on bad input, which the callers show as a message.
    /// </summary>
    List<PaymentAllocation> ReadPaymentAllocations()
    {
        return [.. PaymentTargets.Where(t => !string.IsNullOrWhiteSpace(t.Amount)).Select(t => new PaymentAllocation(t.Charge.Id, ChargeRules.ParseAmount(t.Amount)))];
    }
    void PaymentDraftChanged(object? sender, PropertyChangedEventArgs e)
    {
        // A new account number changes which charges can receive the payment, so targets are
        // rebuilt; every editor change also updates the allocation label.
        if (e.PropertyName == nameof(PaymentEditor.AccountNumber)) RefreshPaymentTargets();
        Notify(nameof(PaymentAllocationLabel));
    }
    void TargetAmountChanged(object? sender, PropertyChangedEventArgs e) => Notify(nameof(PaymentAllocationLabel));
    /// <summary>
    /// Replaces the payment editor: old targets are detached and cleared first so the new editor
    /// starts with no carried-over amounts, the editor handler moves to the new instance, and
    /// targets are rebuilt for its account.
    /// </summary>
    void SetPaymentEditor(PaymentEditor editor)
    {
        foreach (var target in PaymentTargets) target.PropertyChanged -= TargetAmountChanged;
        PaymentTargets.Clear(); SelectedPaymentTarget = null;
        _paymentEditor.PropertyChanged -= PaymentDraftChanged;
        _paymentEditor = editor;
        _paymentEditor.PropertyChanged += PaymentDraftChanged;
        Notify(nameof(PaymentEditor));
        RefreshPaymentTargets();
        Notify(nameof(PaymentAllocationLabel));
    }
    /// <summary>
    /// Rebuilds the allocation targets for the editor's account, keeping typed amounts and the
    /// selected target by charge id.
    /// </summary>
    void RefreshPaymentTargets()
    {
        Guid? selectedId = SelectedPaymentTarget?.Charge.Id;
        var amounts = PaymentTargets.ToDictionary(t => t.Charge.Id, t => t.Amount);
        foreach (var target in PaymentTargets) target.PropertyChanged -= TargetAmountChanged;
        PaymentTargets.Clear();
        string account;
        // An account number that fails validation leaves the target list empty instead of raising
        // an error while the user is still typing.
        try { account = DataRules.AccountNumber(PaymentEditor.AccountNumber); }
        catch (InvalidOperationException) { return; }
        var paid = PaymentRules.PaidAmounts(_snapshot);
        // Targets are active charges on that account that still owe money, in charge number order;
        // a charge of 5000 cents with 2000 already paid gets a target with 3000 outstanding.
        foreach (var charge in _snapshot.Charges.Where(c => c.Cancellation is null && c.AccountNumber == account && c.AmountCents > paid.GetValueOrDefault(c.Id)).OrderBy(c => c.Number))
        {
            var target = new PaymentTarget(charge, charge.AmountCents - paid.GetValueOrDefault(charge.Id)) { Amount = amounts.GetValueOrDefault(charge.Id, "") };
            target.PropertyChanged += TargetAmountChanged;
            PaymentTargets.Add(target);
        }
        // Selection is restored by id, or cleared when that charge is no longer open on this
        // account.
        SelectedPaymentTarget = PaymentTargets.SingleOrDefault(t => t.Charge.Id == selectedId);
    }
    /// <summary>
    /// Clears all payment forms, filters and selection; setting PaymentSearch and
    /// IncludeReversedPayments rebuilds the list if either value changes.
    /// </summary>
    void ResetPayments() { foreach (var target in PaymentTargets) target.PropertyChanged -= TargetAmountChanged; PaymentTargets.Clear(); SetPaymentEditor(new(null)); IsPaymentEditorOpen = false; ClosePaymentReversal(); SelectedPayment = null; PaymentSearch = ""; IncludeReversedPayments = false; }
    void RefreshPayments()
    {
        // Account choices are the normalized numbers of all accounts plus the numbers used on
        // charges, without duplicates and sorted.
        string[] numbers = [.. _snapshot.Accounts.Select(a => DataRules.AccountNumber(a.Number)).Concat(_snapshot.Charges.Select(c => c.AccountNumber)).Distinct().Order()];
        // The bound list is updated in place: numbers that disappeared are removed and new ones
        // appended after the remaining entries, instead of clearing the whole list.
        foreach (var removed in PaymentAccountNumbers.Where(n => !numbers.Contains(n)).ToArray()) PaymentAccountNumbers.Remove(removed);
        foreach (var added in numbers.Where(n => !PaymentAccountNumbers.Contains(n))) PaymentAccountNumbers.Add(added);
        RefreshPaymentTargets();
        RefreshPaymentList();
        Notify(nameof(PaymentAllocationLabel));
    }
    /// <summary>
    /// Rebuilds the visible payments with the reversed filter and search, newest date first and
    /// then newest creation time, and keeps the selection by id.
    /// </summary>
    void RefreshPaymentList()
    {
        Guid? selectedId = SelectedPayment?.Id;
        Payments.Clear();
        string query = PaymentSearch.Trim();
        foreach (var payment in _snapshot.Payments.Where(p =>
            (IncludeReversedPayments || p.Reversal is null) &&
            (query.Length == 0 || $"{p.AccountNumber} {p.Reference} {p.Statement} {p.Transaction} {p.Note}".Contains(query, StringComparison.OrdinalIgnoreCase)))
            .OrderByDescending(p => p.Date).ThenByDescending(p => p.CreatedAt)) Payments.Add(payment);
        SelectedPayment = Payments.SingleOrDefault(p => p.Id == selectedId);
        Notify(nameof(PaymentCount));
        Notify(nameof(PaymentCountLabel));
        Notify(nameof(SelectedPaymentDetails));
    }
    /// <summary>
    /// Finance access is checked before the Excel file is read; the batch is returned for review
    /// and nothing is stored yet.
    /// </summary>
    public PaymentConfirmationBatch ReadPaymentConfirmations(string path) { Authentication.Require(Access.Finance); return PaymentConfirmationExcelFile.Read(path); }
    public void ImportPaymentConfirmations(PaymentConfirmationBatch batch)
    {
        Execute(() =>
        {
            var imported = _service.ImportPaymentConfirmations(batch);
            // The last imported payment becomes the selection, or none when the import returns
            // nothing.
            SelectedPayment = imported.LastOrDefault();
        }, $"Uvezeno je {batch.ConfirmedRows.Count} potvrđenih uplata. Odgovarajuća dugovanja su zatvorena.");
    }

    /// <summary>
    /// Each selection change builds a new preview and QR image for the chosen slip.
    /// </summary>
    public SlipRow? SelectedSlip { get => _selectedSlip; set { if (SetField(ref _selectedSlip, value)) RefreshSlipPreview(); } }
    public SlipDocument? SlipPreview { get => _slipPreview; private set => SetField(ref _slipPreview, value); }
    public ImageSource? SlipQrImage { get => _slipQrImage; private set => SetField(ref _slipQrImage, value); }
    public bool HasSlipPreview => SlipPreview is not null;
    public bool HasSlipQr => SlipPreview?.HasQr ?? false;
    /// <summary>
    /// Three states: no slip chosen, a QR built, or the problem reported by the preview.
    /// </summary>
    public string SlipQrStatus => SlipPreview is null ? "Izaberite zaduženje za pregled uplatnice." : SlipPreview.HasQr ? "NBS IPS QR sadrži podatke izabranog naloga. Skenirajte ga u bankarskoj aplikaciji i proverite podatke pre potvrde plaćanja." : "QR nije generisan: " + SlipPreview.QrProblem;
    public string SlipPayload => SlipPreview?.QrPayload ?? "";
    public string SlipSearch { get => _slipSearch; set { if (SetField(ref _slipSearch, value)) RefreshSlips(); } }
    public bool InternalPrintNames { get => _internalPrintNames; set => SetField(ref _internalPrintNames, value); }
    public int SlipBatchCount => Slips.Count(s => s.Included);
    public string SlipBatchLabel => $"Za grupni PDF / štampu izabrano: {SlipBatchCount} (najviše 100).";
    /// <summary>
    /// Slip export uses the same role test as charges.
    /// </summary>
    public bool CanExportSlips => CanManageCharges;
    public RelayCommand ExportSingleSlipCommand { get; private set; } = null!;
    public RelayCommand ExportBatchSlipsCommand { get; private set; } = null!;
    public RelayCommand PrintBatchSlipsCommand { get; private set; } = null!;
    public RelayCommand SelectVisibleSlipsCommand { get; private set; } = null!;
    public RelayCommand ClearSlipSelectionCommand { get; private set; } = null!;
    public RelayCommand ExportIssuedDebtsCommand { get; private set; } = null!;
    public event Action? SingleSlipExportRequested;
    public event Action? BatchSlipsExportRequested;
    public event Action? BatchSlipsPrintRequested;
    public event Action? IssuedDebtsExportRequested;
    public Func<string, bool>? ConfirmInternalPrint { get; set; }

    /// <summary>
    /// Called once from the constructor. Batch export and printing are only enabled for between 1
    /// and Printing.SlipPdf.MaximumBatch included slips.
    /// </summary>
    void InitializeSlips()
    {
        ExportSingleSlipCommand = new(() => SingleSlipExportRequested?.Invoke(), () => CanExportSlips && SelectedSlip is not null);
        ExportBatchSlipsCommand = new(() => BatchSlipsExportRequested?.Invoke(), () => CanExportSlips && SlipBatchCount is >= 1 and <= Printing.SlipPdf.MaximumBatch);
        PrintBatchSlipsCommand = new(() => BatchSlipsPrintRequested?.Invoke(), () => CanExportSlips && SlipBatchCount is >= 1 and <= Printing.SlipPdf.MaximumBatch);
        // Exporting issued debts needs at least one recorded slip issue in _snapshot.
        ExportIssuedDebtsCommand = new(() => IssuedDebtsExportRequested?.Invoke(), () => CanExportSlips && _snapshot.SlipIssues.Count > 0);
        // Selecting visible slips first clears every flag and then includes only the first
        // MaximumBatch rows, so the batch never exceeds the limit.
        SelectVisibleSlipsCommand = new(() => { foreach (var slip in Slips) slip.Included = false; foreach (var slip in Slips.Take(Printing.SlipPdf.MaximumBatch)) slip.Included = true; }, () => IsUnlocked);
        ClearSlipSelectionCommand = new(() => { foreach (var slip in Slips) slip.Included = false; });
    }

    /// <summary>
    /// The search field is set directly and notified by hand, skipping the setter, which would
    /// rebuild the slip list before it is cleared.
    /// </summary>
    void ResetSlips()
    {
        _slipSearch = "";
        Notify(nameof(SlipSearch));
        InternalPrintNames = false;
        Slips.Clear();
        SelectedSlip = null;
        RefreshSlipPreview();
        SlipSelectionChanged();
    }

    /// <summary>
    /// Rebuilds slip rows from active charges matching the search, newest first, keeping the
    /// selected slip and the included flags by charge id.
    /// </summary>
    void RefreshSlips()
    {
        Guid? selectedId = SelectedSlip?.Data.Id;
        var includedIds = Slips.Where(s => s.Included).Select(s => s.Data.Id).ToHashSet();
        Slips.Clear();
        // A row is marked as issued when its charge has any recorded slip issue.
        var issuedChargeIds = _snapshot.SlipIssues.Select(issue => issue.ChargeId).ToHashSet();
        // With a blank search every active charge is listed, because every string contains the
        // empty string.
        foreach (var charge in _snapshot.Charges
            .Where(c => c.Cancellation is null
                        && $"{c.Number:D6} {c.StudentName} {c.StudentNumber} {c.Classroom} {c.PurposeName} {c.Period} {c.Reference}".Contains(SlipSearch.Trim(), StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(c => c.Number))
            Slips.Add(new(charge, issuedChargeIds.Contains(charge.Id), SlipSelectionChanged) { Included = includedIds.Contains(charge.Id) });
        SelectedSlip = Slips.SingleOrDefault(s => s.Data.Id == selectedId);
        SlipSelectionChanged();
    }

    /// <summary>
    /// Updates the batch count and label and re-evaluates the batch commands.
    /// </summary>
    void SlipSelectionChanged() { Notify(nameof(SlipBatchCount)); Notify(nameof(SlipBatchLabel)); CommandManager.InvalidateRequerySuggested(); }

    /// <summary>
    /// Clears the old preview and image first, so a failed preview leaves nothing stale on screen,
    /// then asks the service for the selected slip's preview.
    /// </summary>
    void RefreshSlipPreview()
    {
        SlipPreview = null;
        SlipQrImage = null;
        if (SelectedSlip is { } slip)
        {
            // PreviewSlip can fail for permission or data reasons; expected errors recheck the
            // session and show the message with no preview.
            try
            {
                SlipPreview = _service.PreviewSlip(slip.Data.Id);
                if (SlipPreview.QrPayload is { } payload)
                {
                    // The QR PNG bytes are decoded with OnLoad caching so the image is fully read
                    // before the stream is disposed, and Freeze makes the bitmap immutable.
                    using var stream = new MemoryStream(IpsQr.Png(payload));
                    BitmapImage image = new();
                    image.BeginInit();
                    image.CacheOption = BitmapCacheOption.OnLoad;
                    image.StreamSource = stream;
                    image.EndInit();
                    image.Freeze();
                    SlipQrImage = image;
                }
            }
            catch (Exception ex) when (UserErrors.IsExpected(ex)) { CheckSession(); SetStatus(UserErrors.Describe(ex), true); }
        }
        Notify(nameof(HasSlipPreview));
        Notify(nameof(HasSlipQr));
        Notify(nameof(SlipQrStatus));
        Notify(nameof(SlipPayload));
    }

    /// <summary>
    /// Single mode needs a selected slip and throws without one; batch mode returns the included
    /// rows, which can be an empty list.
    /// </summary>
    IReadOnlyList<Guid> SlipIds(bool batch)
    {
        if (!batch)
        {
            if (SelectedSlip is not { } single)
                throw new InvalidOperationException("Izaberite zaduženje.");
            return [single.Data.Id];
        }
        return [.. Slips.Where(s => s.Included).Select(s => s.Data.Id)];
    }

    /// <summary>
    /// Confirmation is needed only for a batch that prints student names; otherwise approval is
    /// automatic. A missing handler counts as refusal.
    /// </summary>
    bool ApproveInternalPrint(bool batch) => !(batch && InternalPrintNames) || (ConfirmInternalPrint?.Invoke("PDF / štampa sadržaće imena učenika. Dokument je samo za internu upotrebu i ne deli se roditeljima. Potvrđujete internu štampu?") ?? false);

    /// <summary>
    /// Export checks finance access, asks about names for a batch, and passes the names flag only
    /// for a batch; a refusal becomes the cancelled status.
    /// </summary>
    public void ExportSlips(string path, bool batch) => Execute(() => { Authentication.Require(Access.Finance); if (!ApproveInternalPrint(batch)) throw new OperationCanceledException(); _service.ExportSlipPdf(path, SlipIds(batch), batch && InternalPrintNames); }, "PDF je sačuvan.");
    /// <summary>
    /// Returns null when the user declines name printing; permission errors from Require propagate
    /// to the caller.
    /// </summary>
    public System.Windows.Documents.FixedDocument? PrepareSlipPrint()
    {
        Authentication.Require(Access.Finance);
        if (!ApproveInternalPrint(true)) return null;
        return _service.CreateSlipPrint(SlipIds(true), InternalPrintNames);
    }

    /// <summary>
    /// Checks finance access and builds a preview for each included slip, so any preview error
    /// comes out before printing starts.
    /// </summary>
    public void RequireSlipPrintPermission()
    {
        Authentication.Require(Access.Finance);
        foreach (Guid id in SlipIds(true)) _service.PreviewSlip(id);
    }
    /// <summary>
    /// Records the included slips as printed; call it only after the print job has been sent.
    /// </summary>
    public void RecordPrintedSlips() => Execute(() => _service.RecordPrintedSlips(SlipIds(true)), "Štampane uplatnice su evidentirane kao izrađene.");
    /// <summary>
    /// The count is captured from the write; after Execute succeeds, the generic success message is
    /// replaced with one showing how many open debts were written. On error or cancellation the
    /// status from Execute stays.
    /// </summary>
    public void ExportIssuedDebts(string path) { int? count = null; Execute(() => { Authentication.Require(Access.Finance); count = PaymentConfirmationExcelFile.WriteNew(path, _service.Data); }, "Excel spisak dugovanja za finansije je sačuvan."); if (count is not null && !IsError) SetStatus($"Excel spisak je sačuvan. Sadrži {count} otvorenih dugovanja za izrađene uplatnice.", false); }
}
