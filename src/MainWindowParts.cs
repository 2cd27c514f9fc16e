/*
 * Holds the small view-model and dialog types the main window binds to. Each editor class copies a
 * domain record into private fields in its constructor and sends property changes through
 * SetField. It marks itself dirty only when SetField reports a change, so IsDirty tells the window
 * whether there is unsaved input. ToData or ToDraft then builds a new domain record from the
 * current fields. The row types wrap domain data for list display, and the two windows build their
 * layout in code: one collects a required reason, the other shows a code read-only.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace SkolskaNaplata;
public sealed record NavigationSection(string Key, string Title, string Description);
public sealed record ModuleActionRow(string Label, Core.RelayCommand Command);
/// <summary>
/// The changed callback lets the owner react each time a slip is ticked or unticked.
/// </summary>
public sealed class SlipRow(Domain.ChargeData data, bool issued, Action changed) : Core.ObservableObject
{
    public Domain.ChargeData Data { get; } = data; public bool Issued { get; } = issued;
    public string IssuedLabel => Issued ? "Da" : "Ne";
    /// <summary>
    /// The callback runs only when SetField reports an actual change, so assigning the same value
    /// again does not trigger it.
    /// </summary>
    public bool Included { get => _included; set { if (SetField(ref _included, value)) changed(); } }
    private bool _included;
}
public sealed class PaymentEditor : Core.ObservableObject
{
    public Domain.PaymentData? Existing { get; }
    public bool IsNew => Existing is null;
    public string Heading => IsNew ? "Nova uplata sa izvoda" : "Raspodela neraspoređenog iznosa";
    /// <summary>
    /// With no existing payment, every text field starts empty except Model, which starts at "00",
    /// and the date is today. With one, AmountCents is shown as invariant text with two decimals,
    /// for example 12345 cents becomes "123.45". The stored date is converted to a DateTime at
    /// midnight. Fields are set directly, so a fresh editor is not dirty.
    /// </summary>
    public PaymentEditor(Domain.PaymentData? existing = null) { Existing = existing; _accountNumber = existing?.AccountNumber ?? ""; _model = existing?.Model ?? "00"; _reference = existing?.Reference ?? ""; _amount = existing is null ? "" : (existing.AmountCents / 100m).ToString("0.00", System.Globalization.CultureInfo.InvariantCulture); _statement = existing?.Statement ?? ""; _transaction = existing?.Transaction ?? ""; _note = existing?.Note ?? ""; _reason = ""; _date = existing?.Date.ToDateTime(TimeOnly.MinValue) ?? DateTime.Today; }
    /// <summary>
    /// This chains to the parameterless constructor first, so Statement, Transaction and
    /// ReviewReason keep its empty defaults. The charge fields then overwrite the rest, and the
    /// note pads the charge number to six digits, so 42 becomes 000042. _dirty is forced true, so
    /// this prefilled editor counts as changed before the user edits anything.
    /// </summary>
    public PaymentEditor(Domain.ChargeData charge, long outstandingCents) : this() { _accountNumber = charge.AccountNumber; _model = charge.Model; _reference = charge.Reference; _amount = Domain.ChargeRules.FormatInputAmount(outstandingCents); _date = DateTime.Today; _note = $"Ručna potvrda pune uplate za zaduženje {charge.Number:D6}."; _dirty = true; }
    public string AccountNumber { get => _accountNumber; set { if (SetField(ref _accountNumber, value)) Dirty(); } } private string _accountNumber;
    public string Model { get => _model; set { if (SetField(ref _model, value)) Dirty(); } } private string _model;
    public string Reference { get => _reference; set { if (SetField(ref _reference, value)) Dirty(); } } private string _reference;
    public string Amount { get => _amount; set { if (SetField(ref _amount, value)) Dirty(); } } private string _amount;
    public string Statement { get => _statement; set { if (SetField(ref _statement, value)) Dirty(); } } private string _statement;
    public string Transaction { get => _transaction; set { if (SetField(ref _transaction, value)) Dirty(); } } private string _transaction;
    public string Note { get => _note; set { if (SetField(ref _note, value)) Dirty(); } } private string _note;
    public string ReviewReason { get => _reason; set { if (SetField(ref _reason, value)) Dirty(); } } private string _reason;
    public DateTime? Date { get => _date; set { if (SetField(ref _date, value)) Dirty(); } } private DateTime? _date;
    public bool IsDirty => _dirty; private bool _dirty;
    /// <summary>
    /// Raises IsDirty explicitly, because IsDirty is computed from _dirty and has no setter of its
    /// own.
    /// </summary>
    private void Dirty() { _dirty = true; Notify(nameof(IsDirty)); }
    /// <summary>
    /// A missing date throws InvalidOperationException with a user-facing message. Amount is passed
    /// on as the text the user typed, not as parsed cents.
    /// </summary>
    public Domain.PaymentDraft ToDraft(IReadOnlyList<Domain.PaymentAllocation> allocations) => new(AccountNumber, Model, Reference, DateOnly.FromDateTime(Date ?? throw new InvalidOperationException("Unesite datum uplate.")), Amount, Statement, Transaction, Note, ReviewReason, allocations);
}
/// <summary>
/// Amount starts empty and never sets a dirty flag. OutstandingCents is fixed at construction.
/// </summary>
public sealed class PaymentTarget(Domain.ChargeData charge, long outstanding) : Core.ObservableObject
{
    public Domain.ChargeData Charge { get; } = charge; public long OutstandingCents { get; } = outstanding;
    public string OutstandingText => Domain.ChargeRules.FormatAmount(OutstandingCents);
    private string _amount = "";
    public string Amount { get => _amount; set => SetField(ref _amount, value); }
}
public sealed class PurposeEditor : Core.ObservableObject
{
    public Guid Id { get; }
    public bool IsExisting { get; }
    public string Heading => IsExisting ? "Izmena namene" : "Nova namena naplate";
    /// <summary>
    /// A new purpose gets a fresh Guid, Model "00", active status and no per-day billing. AccountId
    /// stays Guid.Empty until one is chosen. The stored rule, or the default year-and-student rule,
    /// is passed through ReferenceNumbers.ForNewCharge before it is kept.
    /// </summary>
    public PurposeEditor(Domain.PurposeData? purpose = null) { Id = purpose?.Id ?? Guid.NewGuid(); IsExisting = purpose is not null; _name = purpose?.Name ?? ""; _paymentPurpose = purpose?.PaymentPurpose ?? ""; _code = purpose?.PaymentCode ?? ""; _model = purpose?.Model ?? "00"; _rule = Domain.ReferenceNumbers.ForNewCharge(purpose?.ReferenceRule ?? "Godina–broj učenika"); _accountId = purpose?.AccountId ?? Guid.Empty; _active = purpose?.IsActive ?? true; _chargePerDay = purpose?.ChargePerDay ?? false; }
    public string Name { get => _name; set { if (SetField(ref _name, value)) Dirty(); } } private string _name;
    public string PaymentPurpose { get => _paymentPurpose; set { if (SetField(ref _paymentPurpose, value)) Dirty(); } } private string _paymentPurpose;
    public string PaymentCode { get => _code; set { if (SetField(ref _code, value)) Dirty(); } } private string _code;
    /// <summary>
    /// Model and ReferenceRule also notify ReferencePreview, because the preview text is computed
    /// from both.
    /// </summary>
    public string Model { get => _model; set { if (SetField(ref _model, value)) { Dirty(); Notify(nameof(ReferencePreview)); } } } private string _model;
    public string ReferenceRule { get => _rule; set { if (SetField(ref _rule, value)) { Dirty(); Notify(nameof(ReferencePreview)); } } } private string _rule;
    /// <summary>
    /// The "or" pattern applies only to Model, so the first branch needs the year-and-student rule
    /// together with model 00 or 97. That branch builds a reference for the current year and the
    /// digits 12345678 and adds model-specific text. The manual-entry rule gets its own hint. Any
    /// other combination, including the year rule with another model, asks the user to pick a rule.
    /// </summary>
    public string ReferencePreview => ReferenceRule == "Godina–broj učenika" && Model is "00" or "97"
        ? $"Poziv (model {Model}): {Domain.ReferenceNumbers.Build(DateTime.Today.Year, "12345678", Model)}. {(Model == "97" ? "Prve dve cifre su kontrolne; model 97 koristi samo cifre. Za oblik godina-broj učenika sa crticom izaberite model 00. " : "Oblik je godina-broj učenika, bez dodatne oznake zaduženja. ")}Isti učenik ima isti poziv za sva zaduženja u godini; svrha i period određuju namenu uplate."
        : ReferenceRule == "Ručni unos" ? "Poziv na broj unosite pri svakom novom zaduženju. Model 97 zahteva ceo poziv sa ispravnim kontrolnim ciframa." : "Izaberite pravilo poziva na broj za izdavanje uplatnice.";
    private string _reason = ""; public string Reason { get => _reason; set { if (SetField(ref _reason, value)) Dirty(); } }
    public Guid AccountId { get => _accountId; set { if (SetField(ref _accountId, value)) Dirty(); } } private Guid _accountId;
    public bool IsActive { get => _active; set { if (SetField(ref _active, value)) Dirty(); } } private bool _active;
    public bool ChargePerDay { get => _chargePerDay; set { if (SetField(ref _chargePerDay, value)) Dirty(); } } private bool _chargePerDay;
    public bool IsDirty => _dirty; private bool _dirty;
    private void Dirty() { _dirty = true; Notify(nameof(IsDirty)); }
    /// <summary>
    /// ChargePerDay is set through an initializer rather than the constructor arguments. Reason is
    /// not part of the returned data.
    /// </summary>
    public Domain.PurposeData ToData() => new(Id, Name, PaymentPurpose, AccountId, PaymentCode, Model, ReferenceRule, IsActive) { ChargePerDay = ChargePerDay };
}
public sealed class AccountEditor : Core.ObservableObject
{
    public Guid Id { get; }
    public bool IsExisting { get; }
    public string Heading => IsExisting ? "Izmena računa" : "Novi račun";
    /// <summary>
    /// A new account gets a fresh Guid, empty text fields and active status. IsExisting records
    /// whether a record was supplied.
    /// </summary>
    public AccountEditor(Domain.AccountData? account = null) { Id = account?.Id ?? Guid.NewGuid(); IsExisting = account is not null; _name = account?.Name ?? ""; _number = account?.Number ?? ""; _recipient = account?.Recipient ?? ""; _active = account?.IsActive ?? true; }
    public string Name { get => _name; set { if (SetField(ref _name, value)) Dirty(); } } private string _name;
    public string Number { get => _number; set { if (SetField(ref _number, value)) Dirty(); } } private string _number;
    public string Recipient { get => _recipient; set { if (SetField(ref _recipient, value)) Dirty(); } } private string _recipient;
    public bool IsActive { get => _active; set { if (SetField(ref _active, value)) Dirty(); } } private bool _active;
    private string _reason = ""; public string Reason { get => _reason; set { if (SetField(ref _reason, value)) Dirty(); } }
    public bool IsDirty => _dirty; private bool _dirty;
    private void Dirty() { _dirty = true; Notify(nameof(IsDirty)); }
    /// <summary>
    /// Reason is kept only on the editor and is not copied into AccountData.
    /// </summary>
    public Domain.AccountData ToData() => new(Id, Name, Number, Recipient, IsActive);
}
/// <summary>
/// Flattens a purpose for list display next to the name of its account. BillingMethod shows per-day
/// or fixed-amount billing depending on ChargePerDay.
/// </summary>
public sealed record PurposeRow(Domain.PurposeData Data, string AccountName)
{
    public string Name => Data.Name; public string PaymentPurpose => Data.PaymentPurpose; public string PaymentCode => Data.PaymentCode; public string Model => Data.Model;
    public string BillingMethod => Data.ChargePerDay ? "Po danu" : "Fiksni iznos"; public bool IsActive => Data.IsActive;
}
public sealed class ReasonDialog : Window
{
    private readonly TextBox _reason;
    /// <summary>
    /// Trimmed, so a reason made only of spaces or line breaks reads as empty.
    /// </summary>
    public string Reason => _reason.Text.Trim();
    public ReasonDialog(string title)
    {
        _reason = new TextBox { MaxLength = 300, AcceptsReturn = true, MinHeight = 70, TextWrapping = TextWrapping.Wrap, Margin = new(0, 12, 0, 16) };
        Title = title; Width = 520; SizeToContent = SizeToContent.Height; ResizeMode = ResizeMode.NoResize; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var panel = new StackPanel { Margin = new(24) };
        panel.Children.Add(new TextBlock { Text = "Unesite razlog ponovne registracije autentifikatora.", TextWrapping = TextWrapping.Wrap });
        panel.Children.Add(_reason);
        var continueButton = new Button { Content = "Nastavi", Padding = new(16, 8, 16, 8), HorizontalAlignment = HorizontalAlignment.Left };
        // DialogResult is set only for a non-blank reason, and setting it closes a window opened
        // with ShowDialog. A blank reason leaves the dialog open, and closing the window any other
        // way never returns true.
        continueButton.Click += (_, _) => { if (!string.IsNullOrWhiteSpace(Reason)) DialogResult = true; };
        panel.Children.Add(continueButton);
        Content = panel;
    }
}
public sealed class RecoveryCodeDialog : Window
{
    public RecoveryCodeDialog(string username, string code)
    {
        Title = "Jednokratni kod za oporavak";
        Width = 600; SizeToContent = SizeToContent.Height; ResizeMode = ResizeMode.NoResize; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var panel = new StackPanel { Margin = new(24) };
        panel.Children.Add(new TextBlock { Text = $"Kod za korisnika {username}. Predajte ga korisniku bezbednim putem. Prikazuje se samo sada; prethodni kodovi više ne važe.", TextWrapping = TextWrapping.Wrap });
        // Read-only, so the code can be selected and copied but not edited.
        var field = new TextBox { Text = code, IsReadOnly = true, FontSize = 20, Margin = new(0, 16, 0, 16) };
        panel.Children.Add(field);
        var close = new Button { Content = "Zabeležen kod — zatvori", Padding = new(16, 8, 16, 8), HorizontalAlignment = HorizontalAlignment.Left };
        close.Click += (_, _) => Close();
        panel.Children.Add(close);
        Content = panel;
        // Once the window has closed, the text box is emptied so the code does not stay in it.
        Closed += (_, _) => field.Clear();
    }
}
