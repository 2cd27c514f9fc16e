using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using SkolskaNaplata.Core;
using SkolskaNaplata.Domain;
using SkolskaNaplata.Security;

namespace SkolskaNaplata;

public partial class SecretDialog : Window
{
    private readonly Func<string, Task> _submit;
    private readonly bool _create;
    /// <summary>
    /// Set while submit is running; PreventBusyClose reads it to refuse closing the window during
    /// that time.
    /// </summary>
    private bool _busy;

    /// <summary>
    /// create switches between setting up a new store (confirmation field shown, 12-character
    /// minimum) and opening an existing one; submit receives the typed password and does the real
    /// work, and the dialog treats it as successful unless it throws.
    /// </summary>
    public SecretDialog(string title, string description, bool create, Func<string, Task> submit)
    {
        InitializeComponent();
        Title = title;
        Heading.Text = title;
        Description.Text = description;
        _create = create;
        _submit = submit;
        ConfirmationPanel.Visibility = create ? Visibility.Visible : Visibility.Collapsed;
        SubmitButton.Content = create ? "Napravi skladište" : "Otvori";
        // Focus is deferred to Loaded because the password box cannot take keyboard focus before
        // the window is shown.
        Loaded += (_, _) => PasswordInput.Focus();
        Closing += PreventBusyClose;
    }

    private void PreventBusyClose(object? sender, CancelEventArgs e)
    {
        if (_busy) e.Cancel = true;
    }

    private async void Submit_Click(object sender, RoutedEventArgs e)
    {
        string password = PasswordInput.Password;
        // && binds tighter than ||, so a blank entry is always rejected and the 12-character
        // minimum applies only when creating; for example, "abc" gets past this check when opening
        // but not when creating.
        if (string.IsNullOrWhiteSpace(password) || _create && password.Length < 12)
        {
            ErrorText.Text = _create
                ? "Unesite najmanje 12 znakova."
                : "Unesite lozinku skladišta.";
            return;
        }
        if (_create && password != ConfirmInput.Password)
        {
            ErrorText.Text = "Lozinke se ne podudaraju.";
            return;
        }

        // From here until finally, the window can't be closed and no input or button can be used,
        // so a second submit cannot start while the first is awaited.
        _busy = true;
        SubmitButton.IsEnabled = CancelButton.IsEnabled = false;
        PasswordInput.IsEnabled = ConfirmInput.IsEnabled = false;
        // Both boxes are emptied before the await; the password now exists only in the local
        // variable passed to submit, and after a failure the user must type it again.
        PasswordInput.Clear();
        ConfirmInput.Clear();
        ErrorText.Text = "Otvaranje podataka…";
        try
        {
            await _submit(password);
            // _busy has to be cleared before DialogResult is set, because setting DialogResult
            // closes the window and PreventBusyClose would otherwise cancel that close.
            _busy = false;
            DialogResult = true;
        }
        catch (Exception error) when (UserErrors.IsExpected(error))
        {
            // Only errors that UserErrors.IsExpected accepts are handled here. The one-second
            // pause comes before the message is shown, so each failed try takes at least that
            // long.
            await Task.Delay(1000);
            ErrorText.Text = UserErrors.Describe(error);
        }
        finally
        {
            password = string.Empty;
            _busy = false;
            SubmitButton.IsEnabled = CancelButton.IsEnabled = true;
            PasswordInput.IsEnabled = ConfirmInput.IsEnabled = true;
            PasswordInput.Focus();
        }
    }
}

/// <summary>
/// Edit buffer for one student: it starts from an existing StudentData, or from defaults for a new
/// student (empty names, active), and any setter that really changes a value marks it dirty;
/// ToDraft passes only the identity, names, classroom and active flag on.
/// </summary>
public sealed class StudentEditor : ObservableObject
{
    private string _firstName;
    private string _lastName;
    private string _classroom;
    private string _reason = "";
    private bool _active;
    private bool _allowSimilar;
    private bool _dirty;
    public Guid? Id { get; }
    public string Number { get; }
    public string Heading => Id.HasValue ? "Izmena učenika" : "Novi učenik";

    public StudentEditor(StudentData? student = null)
    {
        Id = student?.Id;
        // A new student has no number yet, so this placeholder text is shown in its place.
        Number = student?.Number ?? "Dodeljuje se pri čuvanju";
        _firstName = student?.FirstName ?? "";
        _lastName = student?.LastName ?? "";
        _classroom = student?.Classroom ?? "";
        _active = student?.IsActive ?? true;
    }

    public string FirstName { get => _firstName; set { if (SetField(ref _firstName, value)) Dirty(); } }
    public string LastName { get => _lastName; set { if (SetField(ref _lastName, value)) Dirty(); } }
    /// <summary>
    /// A null classroom is ignored, so the field never becomes null and the earlier value stays.
    /// </summary>
    public string Classroom { get => _classroom; set { if (value is not null && SetField(ref _classroom, value)) Dirty(); } }
    public string Reason { get => _reason; set { if (SetField(ref _reason, value)) Dirty(); } }
    public bool IsActive { get => _active; set { if (SetField(ref _active, value)) Dirty(); } }
    public bool AllowSimilar { get => _allowSimilar; set { if (SetField(ref _allowSimilar, value)) Dirty(); } }
    public bool IsDirty => _dirty;
    /// <summary>
    /// In the code shown the dirty flag is only ever set and is never cleared.
    /// </summary>
    private void Dirty() { _dirty = true; Notify(nameof(IsDirty)); }
    public StudentDraft ToDraft() => new(Id, FirstName, LastName, Classroom, IsActive);
}

/// <summary>Activities presented when reviewing one spreadsheet row.</summary>
public sealed record StudentImportActionChoice(
    StudentImportAction Action,
    string Label);

/// <summary>
/// Binds one spreadsheet review row to the administrator's chosen outcome.
/// The user must select an existing student explicitly; nothing is inferred by name.
/// </summary>
public sealed class StudentImportRowViewModel : ObservableObject
{
    private StudentImportAction _action;
    private StudentData? _target;
    private bool _allowSimilar;

    public StudentImportRow Source { get; }
    public int Row => Source.Row;
    public string Number => Source.Number.Length > 0 ? Source.Number : "novi";
    public string FirstName => Source.FirstName;
    public string LastName => Source.LastName;
    public string Classroom => Source.Classroom;
    public string ActiveLabel => Source.IsActive ? "Da" : "Ne";
    public string Message => Source.Error.Length > 0 ? Source.Error : Source.Message;
    public IReadOnlyList<StudentData> Targets { get; }
    public IReadOnlyList<StudentImportActionChoice> Actions
        => StudentImportViewModel.ActionChoices;

    public StudentImportRowViewModel(
        StudentImportRow row,
        IReadOnlyList<StudentData> targets)
    {
        Source = row;
        Targets = targets;
        // Pre-selects the student whose Id matches the service's suggestion; if nothing matches,
        // or there is no suggestion, the target stays null.
        _target = targets.SingleOrDefault(s => s.Id == row.SuggestedTarget);
        // Rows with an error or a possible duplicate start as Undecided so the user has to choose;
        // otherwise a row with no suggested target starts as Add, and one with a target starts as
        // Update.
        _action = row.Error.Length > 0 || row.PossibleDuplicate
            ? StudentImportAction.Undecided
            : row.SuggestedTarget is null
            ? StudentImportAction.Add
            : StudentImportAction.Update;
    }

    public StudentImportAction Action
    {
        get => _action;
        // IsUpdate is computed from Action, so it is announced too; the Action change itself also
        // reaches the parent's RowChanged handler.
        set { if (SetField(ref _action, value)) Notify(nameof(IsUpdate)); }
    }
    public StudentData? Target { get => _target; set => SetField(ref _target, value); }
    public bool AllowSimilar { get => _allowSimilar; set => SetField(ref _allowSimilar, value); }
    public bool IsUpdate => Action == StudentImportAction.Update;

    /// <summary>True when this row has no unresolved choice blocking commit.</summary>
    public bool IsReady => Action == StudentImportAction.Skip || Source.Error.Length == 0 && (
        Action == StudentImportAction.Add &&
        Source.Number.Length == 0 &&
        (!Source.PossibleDuplicate || AllowSimilar) ||
        Action == StudentImportAction.Update &&
        Target is not null &&
        (Source.Number.Length == 0 || Source.Number == Target.Number));

    public StudentImportDecision ToDecision()
        => new(Row, Action, Target?.Id, AllowSimilar);
}

/// <summary>
/// A two-step, Excel-only review/import session. Preview never writes;
/// changing the text or any row invalidates the last inspected result.
/// </summary>
public sealed class StudentImportViewModel : ObservableObject
{
    private readonly AdministrationService _service;
    private StudentImportPreview? _preview;
    private string _sourceText = "";
    private string _reason = "Uvoz učenika iz Excela";
    private string _status =
        "Preuzmite šablon, popunite list Učenici i učitajte .xlsx datoteku. " +
        "Možete i nalepiti kopirane ćelije.";
    private bool _reviewed;
    private bool _isError;

    /// <summary>
    /// Rebuilt by Prepare and emptied by ClearPreview; each row's PropertyChanged is wired to
    /// RowChanged while it is in the list.
    /// </summary>
    public ObservableCollection<StudentImportRowViewModel> Rows { get; } = [];
    public static IReadOnlyList<StudentImportActionChoice> ActionChoices { get; } =
    [
        new(StudentImportAction.Undecided, "Izaberi radnju"),
        new(StudentImportAction.Add, "Novi učenik"),
        new(StudentImportAction.Update, "Poveži / izmeni"),
        new(StudentImportAction.Skip, "Preskoči")
    ];

    public StudentImportViewModel(AdministrationService service)
    {
        _service = service;
        PrepareCommand = new RelayCommand(Prepare);
        CommitCommand = new RelayCommand(Commit, () => CanCommit);
    }

    public string SourceText
    {
        get => _sourceText;
        set
        {
            // Editing the text discards the preview and the review confirmation, so a save can
            // never use rows built from older text.
            if (!SetField(ref _sourceText, value)) return;
            ClearPreview();
            Reviewed = false;
            SetStatus("Izvor je promenjen. Pripremite novi pregled pre čuvanja.");
        }
    }
    public string Reason { get => _reason; set { if (SetField(ref _reason, value)) Requery(); } }
    public bool Reviewed { get => _reviewed; set { if (SetField(ref _reviewed, value)) Requery(); } }
    public string StatusMessage { get => _status; private set => SetField(ref _status, value); }
    public bool IsError { get => _isError; private set => SetField(ref _isError, value); }
    public string Summary =>
        $"Redovi: {Rows.Count} · Novi: {Rows.Count(r => r.Action == StudentImportAction.Add)} " +
        $"· Poveži/izmeni: {Rows.Count(r => r.Action == StudentImportAction.Update)} " +
        $"· Preskoči: {Rows.Count(r => r.Action == StudentImportAction.Skip)} " +
        $"· Bez izbora/provere: {Rows.Count(r => !r.IsReady)}";

    public bool CanCommit
    {
        get
        {
            // Result stays set after a successful save, so a session can commit only once; a
            // preview, the review confirmation and a non-blank reason are all required.
            if (Result is not null || _preview is null || !Reviewed ||
                string.IsNullOrWhiteSpace(Reason)) return false;
            // A batch of only skipped rows would change nothing, so at least one Add or Update is
            // required.
            if (!Rows.All(r => r.IsReady)) return false;
            if (!Rows.Any(r => r.Action is StudentImportAction.Add or StudentImportAction.Update))
                return false;
            // Every feasible update target may appear at most once per save.
            var updates = Rows.Where(r => r.Action == StudentImportAction.Update).ToArray();
            // Target is non-null here because every Update row already passed IsReady. Two rows
            // that both update the same student give 2 updates but 1 distinct Id, which blocks the
            // commit.
            return updates.Select(r => r.Target!.Id).Distinct().Count() == updates.Length;
        }
    }
    public bool SessionIsActive => _service.Authentication.IsAuthenticated;
    public StudentImportResult? Result { get; private set; }
    public RelayCommand PrepareCommand { get; }
    public RelayCommand CommitCommand { get; }
    /// <summary>Raised only after a confirmed database save.</summary>
    public event Action? Completed;

    /// <summary>Reads an Excel file off-review, exposing its cells as editable text.</summary>
    public void LoadExcel(string? path)
    {
        try
        {
            // The access check runs before the file is read, so without Finance access nothing is
            // loaded.
            _service.Authentication.Require(Access.Finance);
            string source = StudentExcelFile.Read(path);
            // The text goes through a preview once before being assigned, so a file that fails
            // there leaves SourceText as it was and the error lands in the status line.
            _service.PreviewStudentImport(source);
            // Assigning the text clears the earlier preview; Prepare then builds the rows shown to
            // the user. If the text is unchanged the setter does nothing, but Prepare clears the
            // old rows anyway.
            SourceText = source;
            Prepare();
        }
        catch (Exception error) when (UserErrors.IsExpected(error))
        {
            SetStatus(UserErrors.Describe(error), true);
        }
    }

    /// <summary>Saves the protected spreadsheet template needed for Excel upload.</summary>
    public void SaveExcelTemplate(string? path)
    {
        try
        {
            _service.Authentication.Require(Access.Finance);
            StudentExcelFile.SaveTemplate(path);
            SetStatus("Šablon je sačuvan. Popunite list Učenici, sačuvajte .xlsx i učitajte datoteku za pregled.");
        }
        catch (Exception error) when (UserErrors.IsExpected(error))
        {
            SetStatus(UserErrors.Describe(error), true);
        }
    }

    private void ClearPreview()
    {
        // Handlers are removed before clearing, so old row objects no longer reset Reviewed or
        // requery.
        foreach (var row in Rows) row.PropertyChanged -= RowChanged;
        Rows.Clear();
        _preview = null;
        Requery();
    }

    private void RowChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Any change to a row, such as its action, target or AllowSimilar, cancels the
        // confirmation, and the user has to review again.
        Reviewed = false;
        Requery();
    }

    private void Requery()
    {
        Notify(nameof(Summary));
        Notify(nameof(CanCommit));
        // Asks WPF to raise RequerySuggested so that command availability, such as Commit's
        // CanCommit check, is evaluated again.
        CommandManager.InvalidateRequerySuggested();
    }

    public void SetStatus(string value, bool error = false)
    {
        IsError = error;
        StatusMessage = value;
    }

    private void Prepare()
    {
        try
        {
            ClearPreview();
            Reviewed = false;
            // The preview is taken from the service; the rows built below depend on it, and Commit
            // later sends this same preview object back.
            _preview = _service.PreviewStudentImport(SourceText);
            // One sorted list (last name, first name, number) is shared by every row as the choice
            // of existing students.
            var targets = _preview.ExistingStudents
                .OrderBy(s => s.LastName)
                .ThenBy(s => s.FirstName)
                .ThenBy(s => s.Number)
                .ToArray();
            foreach (var rowSource in _preview.Rows)
            {
                var row = new StudentImportRowViewModel(rowSource, targets);
                row.PropertyChanged += RowChanged;
                Rows.Add(row);
            }
            Requery();
            SetStatus(
                "Pregled je pripremljen. Proverite redove, izaberite radnje i potvrdite pregled. " +
                "Imena se ne povezuju automatski.");
        }
        catch (Exception error) when (UserErrors.IsExpected(error))
        {
            // After a failed preview no rows are left and _preview is null, so CanCommit is false.
            ClearPreview();
            SetStatus(UserErrors.Describe(error), true);
        }
    }

    private void Commit()
    {
        // CanCommit is checked again here because the method can be reached without the command's
        // CanExecute guard.
        if (!CanCommit)
        {
            SetStatus("Razrešite sve redove, potvrdite pregled.", true);
            return;
        }
        try
        {
            // Sends the exact previewed object together with one decision per row, in the order
            // the rows are shown.
            Result = _service.ImportStudents(
                _preview!, Rows.Select(r => r.ToDecision()).ToArray(), Reason);
            SetStatus(
                $"Sačuvano: {Result.Added} novih, {Result.Updated} izmenjenih; " +
                $"preskočeno {Result.Skipped}.");
            // The new Result makes CanCommit false, so the commit button turns off after a save.
            Requery();
            Completed?.Invoke();
        }
        catch (Exception error) when (UserErrors.IsExpected(error))
        {
            SetStatus(UserErrors.Describe(error), true);
        }
    }
}

/// <summary>
/// One active student in the batch list. The changed callback fires only when the mark or the day
/// count really changes.
/// </summary>
public sealed class BatchStudentRow(StudentData student, Action changed) : ObservableObject
{
    private bool _selected;
    private string _days = "";
    public StudentData Student { get; } = student;
    public string Number => Student.Number;
    public string Name => $"{Student.FirstName} {Student.LastName}";
    public string Classroom => Student.Classroom;
    /// <summary>
    /// The callback is passed in by the owner; in BatchChargesViewModel it is DropPlan, so marking
    /// a student or changing their days discards the prepared plan.
    /// </summary>
    public bool IsSelected { get => _selected; set { if (SetField(ref _selected, value)) changed(); } }
    public string Days { get => _days; set { if (SetField(ref _days, value)) changed(); } }

    /// <summary>The total is the per-day price times this student's days, in input format.</summary>
    public BatchChargeEntryDraft ToEntry(long dailyPrice)
    {
        try
        {
            int days = ChargeRules.ParseDays(Days);
            return new(Student.Id, ChargeRules.FormatInputAmount(ChargeRules.DailyAmount(dailyPrice, days)), dailyPrice, days);
        }
        catch (InvalidOperationException error)
        {
            // Day-parsing and amount errors are raised again with the student's name added so the
            // user can see which row failed; the new exception does not keep the original as its
            // inner exception.
            throw new InvalidOperationException($"{Student.DisplayName}: {error.Message}");
        }
    }
}

/// <summary>
/// One charge for many active students: Prepare builds a plan that is only shown; Save stores that
/// exact plan. Any change to the common fields or the marked students drops the plan.
/// </summary>
public sealed class BatchChargesViewModel : ObservableObject
{
    public const string AllClassrooms = "Sva odeljenja";
    private readonly AdministrationService _service;
    private readonly IReadOnlyList<BatchStudentRow> _students;
    private BatchChargePlan? _plan;
    private string _classroom = AllClassrooms;
    private string _status = "Izaberite namenu, unesite zajednička polja, označite učenike i pripremite pregled.";

    public BatchChargesViewModel(AdministrationService service)
    {
        _service = service;
        var data = service.Data;
        // Only active purposes, accounts and students can be chosen. Each list is captured once
        // here and is not refreshed while the view model lives.
        Purposes = [.. data.Purposes.Where(p => p.IsActive).OrderBy(p => p.Name)];
        Accounts = [.. data.Accounts.Where(a => a.IsActive).OrderBy(a => a.Name)];
        _students = [.. data.Students.Where(s => s.IsActive).OrderBy(s => s.Classroom).ThenBy(s => s.LastName)
            .ThenBy(s => s.FirstName).Select(s => new BatchStudentRow(s, DropPlan))];
        // The "all classrooms" entry always comes first, followed by each distinct classroom of
        // the active students in sorted order.
        Classrooms = [AllClassrooms, .. _students.Select(r => r.Classroom).Distinct().OrderBy(c => c)];
        foreach (var row in _students) ShownStudents.Add(row);
        // Any editor change drops the plan, including the changes made by the Purpose and Account
        // setters.
        Editor.PropertyChanged += (_, _) => DropPlan();
        // Only students visible under the current classroom filter are marked; each newly marked
        // row drops the plan through its callback.
        MarkAllShownCommand = new RelayCommand(() => { foreach (var row in ShownStudents) row.IsSelected = true; });
        PrepareCommand = new RelayCommand(Prepare, () => Result is null);
        // Save needs a prepared plan, and once a result exists both Prepare and Save stay
        // disabled.
        SaveCommand = new RelayCommand(Save, () => _plan is not null && Result is null);
    }

    public ChargeEditor Editor { get; } = new();
    public IReadOnlyList<PurposeData> Purposes { get; }
    public IReadOnlyList<AccountData> Accounts { get; }
    public IReadOnlyList<string> ReferenceRules { get; } = ["Godina–broj učenika", "Ručni unos"];
    public IReadOnlyList<string> Classrooms { get; }
    public ObservableCollection<BatchStudentRow> ShownStudents { get; } = [];
    public ObservableCollection<ChargeData> PlannedCharges { get; } = [];

    /// <summary>
    /// A newly chosen purpose copies its account, reference rule and per-day pricing into the
    /// editor, as the single charge form does.
    /// </summary>
    public PurposeData? Purpose
    {
        get => Purposes.SingleOrDefault(p => p.Id == Editor.PurposeId);
        set
        {
            // Choosing null or the same purpose again does nothing, so the account, reference rule
            // or pricing mode the user set by hand is not overwritten.
            if (value is not null && Editor.PurposeId != value.Id)
            {
                Editor.PurposeId = value.Id;
                Editor.AccountId = value.AccountId;
                Editor.ReferenceRule = ReferenceNumbers.ForNewCharge(value.ReferenceRule);
                Editor.IsDailyPricing = value.ChargePerDay;
                Notify(nameof(Purpose));
                Notify(nameof(Account));
            }
        }
    }
    /// <summary>
    /// A null account is ignored; otherwise the editor's account changes and, through the editor's
    /// change notice, the plan is dropped.
    /// </summary>
    public AccountData? Account { get => Accounts.SingleOrDefault(a => a.Id == Editor.AccountId); set { if (value is not null) { Editor.AccountId = value.Id; Notify(nameof(Account)); } } }

    public string Classroom
    {
        get => _classroom;
        set
        {
            // The filter only changes which rows are visible: marked students in hidden classrooms
            // stay marked and are still included by Prepare, which reads every row.
            if (!SetField(ref _classroom, value)) return;
            ShownStudents.Clear();
            foreach (var row in _students.Where(r => value == AllClassrooms || r.Classroom == value)) ShownStudents.Add(row);
        }
    }

    public string TotalText => _plan is null ? "" : $"Ukupno: {PlannedCharges.Count} zaduženja · {ChargeRules.FormatAmount(_plan.TotalCents)} RSD";
    public string StatusMessage { get => _status; private set => SetField(ref _status, value); }
    public IReadOnlyList<ChargeData>? Result { get; private set; }
    public RelayCommand MarkAllShownCommand { get; }
    public RelayCommand PrepareCommand { get; }
    public RelayCommand SaveCommand { get; }
    /// <summary>Raised only after the batch is saved.</summary>
    public event Action? Completed;

    private void DropPlan()
    {
        // Returning early when there is no plan keeps the status line from being overwritten by
        // every keystroke.
        if (_plan is null) return;
        _plan = null;
        PlannedCharges.Clear();
        Notify(nameof(TotalText));
        StatusMessage = "Podaci su promenjeni. Pripremite pregled ponovo pre čuvanja.";
    }

    private void Prepare()
    {
        try
        {
            // The old plan is dropped first, so if preparing fails no older plan is left for Save
            // to store.
            DropPlan();
            var marked = _students.Where(r => r.IsSelected).ToList();
            var common = Editor.ToBatchCommonDraft();
            // In daily mode the editor's amount is the per-day price; each student's total is that
            // price times the student's own days.
            BatchChargePlan plan;
            if (Editor.IsDailyPricing)
            {
                long price = ChargeRules.ParseAmount(Editor.Amount);
                // In daily mode each marked student turns into an entry that carries their own
                // days; an invalid day count in any row stops the whole preparation.
                plan = _service.PrepareBatchCharges(marked.Select(r => r.ToEntry(price)).ToList(), common);
            }
            else plan = _service.PrepareBatchCharges(marked.Select(r => r.Student.Id), common);
            _plan = plan;
            foreach (var charge in plan.Charges) PlannedCharges.Add(charge);
            Notify(nameof(TotalText));
            StatusMessage = "Pregled je pripremljen. Proverite zaduženja i sačuvajte.";
        }
        catch (Exception error) when (UserErrors.IsExpected(error))
        {
            StatusMessage = UserErrors.Describe(error);
        }
    }

    private void Save()
    {
        try
        {
            // _plan is non-null because SaveCommand can run only when a plan exists; what gets
            // stored is the plan shown, not a newly computed one.
            Result = _service.SaveBatchCharges(_plan!);
            StatusMessage = $"Sačuvano {Result.Count} zaduženja.";
            Completed?.Invoke();
        }
        catch (Exception error) when (UserErrors.IsExpected(error))
        {
            StatusMessage = UserErrors.Describe(error);
        }
    }
}
