/*
 * Keeps the charge form's fields as raw text, GUIDs and nullable dates, and builds a ChargeDraft
 * from them. Each setter marks the form dirty only when SetField reports a change. Amount, Days
 * and IsDailyPricing also refresh the daily-price preview. ToDraft multiplies the daily price by
 * the days to get a single total. ToBatchCommonDraft keeps the amount exactly as typed. Both throw
 * InvalidOperationException when either date is empty.
 */
using SkolskaNaplata.Core;
using SkolskaNaplata.Domain;

namespace SkolskaNaplata;

public sealed class ChargeEditor : ObservableObject
{
    private Guid _studentId;
    private Guid _purposeId;
    private Guid _accountId;
    private string _amount = "";
    private string _days = "";
    private string _period = "";
    private string _installment = "";
    private string _referenceRule = "Godina–broj učenika";
    private string _manualReference = "";
    private bool _isDailyPricing;
    private DateTime? _issueDate = DateTime.Today;
    private DateTime? _dueDate = DateTime.Today;
    private bool _dirty;

    public Guid StudentId { get => _studentId; set { if (SetField(ref _studentId, value)) Dirty(); } }
    public Guid PurposeId { get => _purposeId; set { if (SetField(ref _purposeId, value)) Dirty(); } }
    public Guid AccountId { get => _accountId; set { if (SetField(ref _accountId, value)) Dirty(); } }

    public string Amount
    {
        get => _amount;
        // Daily pricing reads Amount as a price per day, so the preview must be recomputed here
        // too.
        set { if (SetField(ref _amount, value)) { Dirty(); Notify(nameof(CalculationPreview)); } }
    }

    public string Days
    {
        get => _days;
        set { if (SetField(ref _days, value)) { Dirty(); Notify(nameof(CalculationPreview)); } }
    }

    public bool IsDailyPricing
    {
        get => _isDailyPricing;
        set
        {
            if (SetField(ref _isDailyPricing, value))
            {
                // A day count from the previous mode is meaningless in the new one. Clearing it
                // through the Days setter also raises the preview change.
                Days = "";
                Dirty();
                Notify(nameof(AmountLabel));
                Notify(nameof(CalculationPreview));
            }
        }
    }

    public string AmountLabel => IsDailyPricing ? "Cena po danu RSD (npr. 410)" : "Iznos RSD (npr. 1250,50)";

    public string CalculationPreview
    {
        get
        {
            // Fixed-amount mode has nothing to multiply, so the preview stays empty.
            if (!IsDailyPricing) return "";
            // Parsing errors surface as InvalidOperationException and become an input prompt here.
            // Any other exception still propagates out of the getter.
            try
            {
                var dailyPrice = ChargeRules.ParseAmount(Amount);
                var days = ChargeRules.ParseDays(Days);
                var total = ChargeRules.DailyAmount(dailyPrice, days);
                return $"Ukupno: {ChargeRules.FormatAmount(total)} RSD ({ChargeRules.FormatAmount(dailyPrice)} × {days} dana)";
            }
            catch (InvalidOperationException)
            {
                return "Unesite cenu po danu i broj dana.";
            }
        }
    }

    public string Period { get => _period; set { if (SetField(ref _period, value)) Dirty(); } }
    public string Installment { get => _installment; set { if (SetField(ref _installment, value)) Dirty(); } }
    public string ReferenceRule
    {
        get => _referenceRule;
        // IsManualReference is derived from this value, so the view must also be told it changed.
        set { if (SetField(ref _referenceRule, value)) { Dirty(); Notify(nameof(IsManualReference)); } }
    }

    public string ManualReference { get => _manualReference; set { if (SetField(ref _manualReference, value)) Dirty(); } }
    /// <summary>
    /// Only this exact rule text enables the manual reference field. Any other spelling counts as
    /// automatic.
    /// </summary>
    public bool IsManualReference => ReferenceRule == "Ručni unos";
    public DateTime? IssueDate { get => _issueDate; set { if (SetField(ref _issueDate, value)) Dirty(); } }
    public DateTime? DueDate { get => _dueDate; set { if (SetField(ref _dueDate, value)) Dirty(); } }
    public bool IsDirty => _dirty;

    /// <summary>
    /// Nothing in this class clears _dirty, so IsDirty stays true once any field has changed.
    /// </summary>
    private void Dirty()
    {
        _dirty = true;
        Notify(nameof(IsDirty));
    }

    public ChargeDraft ToDraft()
    {
        return ToDraftCore(calculateDaily: true);
    }

    public ChargeDraft ToBatchCommonDraft()
    {
        return ToDraftCore(calculateDaily: false);
    }

    private ChargeDraft ToDraftCore(bool calculateDaily)
    {
        var amount = Amount;
        long? dailyPrice = null;
        int? dailyDays = null;

        // The daily total is stored as formatted input text in amount. The parsed price and day
        // count travel alongside it, while fixed or batch drafts leave both null.
        if (IsDailyPricing && calculateDaily)
        {
            dailyPrice = ChargeRules.ParseAmount(Amount);
            dailyDays = ChargeRules.ParseDays(Days);
            var total = ChargeRules.DailyAmount(dailyPrice.Value, dailyDays.Value);
            amount = ChargeRules.FormatInputAmount(total);
        }

        // Missing dates throw with a user-facing message. A manual reference is sent only when the
        // manual rule is selected, otherwise as an empty string.
        return new ChargeDraft(
            StudentId,
            PurposeId,
            AccountId,
            amount,
            Period,
            Installment,
            DateOnly.FromDateTime(IssueDate ?? throw new InvalidOperationException("Unesite datum izdavanja.")),
            DateOnly.FromDateTime(DueDate ?? throw new InvalidOperationException("Unesite rok plaćanja.")),
            ReferenceRule,
            IsManualReference ? ManualReference : "",
            dailyPrice,
            dailyDays);
    }
}
