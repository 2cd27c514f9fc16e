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
    private bool _busy;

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
        Loaded += (_, _) => PasswordInput.Focus();
        // Blocks closing, including via Cancel or Escape, while a submission is awaiting.
        Closing += PreventBusyClose;
    }

    private void PreventBusyClose(object? sender, CancelEventArgs e)
    {
        if (_busy) e.Cancel = true;
    }

    private async void Submit_Click(object sender, RoutedEventArgs e)
    {
        string password = PasswordInput.Password;
        // && binds tighter than ||, so a blank password is always rejected, and the 12-character
        // minimum applies only when creating a store.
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

        // The boxes are cleared and disabled before awaiting, so only the local copy holds the
        // password while _submit runs.
        _busy = true;
        SubmitButton.IsEnabled = CancelButton.IsEnabled = false;
        PasswordInput.IsEnabled = ConfirmInput.IsEnabled = false;
        PasswordInput.Clear();
        ConfirmInput.Clear();
        ErrorText.Text = "Otvaranje podataka…";
        try
        {
            await _submit(password);
            // Clear _busy before setting DialogResult, because setting it closes the window and
            // PreventBusyClose would otherwise cancel that close.
            _busy = false;
            DialogResult = true;
        }
        catch (Exception error) when (UserErrors.IsExpected(error))
        {
            // Each expected failure holds the dialog disabled for at least one second before
            // another attempt can be made.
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

    /// <summary>
    /// A null student means a new record that starts active and has no Id.
    /// </summary>
    public StudentEditor(StudentData? student = null)
    {
        Id = student?.Id;
        Number = student?.Number ?? "Dodeljuje se pri čuvanju";
        _firstName = student?.FirstName ?? "";
        _lastName = student?.LastName ?? "";
        _classroom = student?.Classroom ?? "";
        _active = student?.IsActive ?? true;
    }

    /// <summary>
    /// Dirty is marked only when SetField reports a real change, so assigning an equal value leaves
    /// IsDirty alone.
    /// </summary>
    public string FirstName { get => _firstName; set { if (SetField(ref _firstName, value)) Dirty(); } }
    public string LastName { get => _lastName; set { if (SetField(ref _lastName, value)) Dirty(); } }
    public string Classroom { get => _classroom; set { if (SetField(ref _classroom, value)) Dirty(); } }
    public string Reason { get => _reason; set { if (SetField(ref _reason, value)) Dirty(); } }
    public bool IsActive { get => _active; set { if (SetField(ref _active, value)) Dirty(); } }
    public bool AllowSimilar { get => _allowSimilar; set { if (SetField(ref _allowSimilar, value)) Dirty(); } }
    public bool IsDirty => _dirty;
    /// <summary>
    /// IsDirty only ever becomes true and is never reset by this class.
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
    /// <summary>
    /// An error message, when present, replaces the informational one.
    /// </summary>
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
        // No matching target, or no suggestion at all, leaves Target null, so an Update row starts
        // not ready.
        _target = targets.SingleOrDefault(s => s.Id == row.SuggestedTarget);
        // Error rows and possible duplicates start Undecided and need an explicit choice. An error
        // row can become ready only by Skip, and a numbered row can't be added, so this default
        // may still leave the row not ready.
        _action = row.Error.Length > 0 || row.PossibleDuplicate
            ? StudentImportAction.Undecided
            : row.SuggestedTarget is null
            ? StudentImportAction.Add
            : StudentImportAction.Update;
    }

    public StudentImportAction Action
    {
        get => _action;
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
            if (!SetField(ref _sourceText, value)) return;
            // Any text change discards rows and confirmation, so saving requires a new Prepare.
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
            // A non-null Result blocks any second save from the same session.
            if (Result is not null || _preview is null || !Reviewed ||
                string.IsNullOrWhiteSpace(Reason)) return false;
            if (!Rows.All(r => r.IsReady)) return false;
            // A session where every row is skipped has nothing to save and stays disabled.
            if (!Rows.Any(r => r.Action is StudentImportAction.Add or StudentImportAction.Update))
                return false;
            // Every feasible update target may appear at most once per save.
            var updates = Rows.Where(r => r.Action == StudentImportAction.Update).ToArray();
            // Target is non-null here because IsReady requires it for every Update row.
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
            _service.Authentication.Require(Access.Finance);
            string source = StudentExcelFile.Read(path);
            // Preview before assigning SourceText, so a file that fails preview leaves the current
            // text and rows untouched.
            _service.PreviewStudentImport(source);
            SourceText = source;
            // Called explicitly because the SourceText setter returns early when the text is
            // unchanged, which would leave no fresh preview.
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
        // Unsubscribe first so discarded rows can no longer reset Reviewed or trigger requeries.
        foreach (var row in Rows) row.PropertyChanged -= RowChanged;
        Rows.Clear();
        _preview = null;
        Requery();
    }

    private void RowChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Any change to a row's action, target or AllowSimilar withdraws the administrator's
        // confirmation of the review.
        Reviewed = false;
        Requery();
    }

    private void Requery()
    {
        Notify(nameof(Summary));
        Notify(nameof(CanCommit));
        // Lets command buttons re-evaluate CanCommit, which has no change source of its own.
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
            _preview = _service.PreviewStudentImport(SourceText);
            // One sorted array is shared by every row, ordered by last name, then first name, then
            // number.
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
            // On failure the preview is dropped so rows from an earlier source can't be committed.
            ClearPreview();
            SetStatus(UserErrors.Describe(error), true);
        }
    }

    private void Commit()
    {
        // Checked again because the command may run without its CanExecute having been
        // re-evaluated.
        if (!CanCommit)
        {
            SetStatus("Razrešite sve redove, potvrdite pregled.", true);
            return;
        }
        try
        {
            Result = _service.ImportStudents(
                _preview!, Rows.Select(r => r.ToDecision()).ToArray(), Reason);
            SetStatus(
                $"Sačuvano: {Result.Added} novih, {Result.Updated} izmenjenih; " +
                $"preskočeno {Result.Skipped}.");
            // Result is now set, so this disables commit.
            Requery();
            // Not reached when ImportStudents throws, so listeners see only completed saves.
            Completed?.Invoke();
        }
        catch (Exception error) when (UserErrors.IsExpected(error))
        {
            SetStatus(UserErrors.Describe(error), true);
        }
    }
}
// SKELETON: to be written (issue 5).
public sealed class BatchChargesViewModel : ObservableObject
{
    public BatchChargesViewModel(AdministrationService service) { }
    public IReadOnlyList<ChargeData>? Result { get; private set; }
}
