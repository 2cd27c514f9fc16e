/*
 * Holds the payment rules and the rules for building charge reference numbers, plus the student
 * and slip records they sit beside. Paid and outstanding amounts are summed from allocations of
 * payments that have no reversal. ValidateSnapshot checks a loaded ApplicationData against these
 * rules and throws InvalidOperationException at the first breach. ReferenceNumbers builds or
 * checks a reference for model 00 (the plain text) or model 97 (two check digits placed before the
 * digits).
 */
using System.Text.Json.Serialization;

namespace SkolskaNaplata.Domain;

public static class PaymentRules
{
    /// <summary>
    /// ValidateSnapshot rejects any snapshot holding more payments than this.
    /// </summary>
    public const int MaximumPayments = 10000;

    /// <summary>
    /// Only charges with at least one allocation get a key, so callers read the total with
    /// GetValueOrDefault to get 0 for the rest.
    /// </summary>
    public static IReadOnlyDictionary<Guid, long> PaidAmounts(ApplicationData data) =>
        data.Payments.Where(p => p.Reversal == null)
            .SelectMany(p => p.Allocations)
            .GroupBy(a => a.ChargeId)
            .ToDictionary(g => g.Key, g => g.Sum(a => a.AmountCents));

    public static long Paid(ApplicationData data, Guid chargeId) =>
        data.Payments.Where(p => p.Reversal == null)
            .SelectMany(p => p.Allocations)
            .Where(a => a.ChargeId == chargeId)
            .Sum(a => a.AmountCents);

    /// <summary>
    /// A cancelled charge owes 0 whatever was paid. Otherwise, a 5000-cent charge with 3000 cents
    /// allocated from unreversed payments owes 2000.
    /// </summary>
    public static long Outstanding(ApplicationData data, ChargeData charge) =>
        charge.Cancellation == null ? charge.AmountCents - Paid(data, charge.Id) : 0;

    /// <summary>
    /// Trims the reference, with null becoming empty. It throws unless the model is 00 or 97 and
    /// the result has at most 50 characters and no control characters.
    /// </summary>
    public static string Reference(string? reference, string model)
    {
        var value = reference?.Trim() ?? "";
        if (model is not ("00" or "97"))
            throw new InvalidOperationException("Izaberite model 00 ili 97 sa izvoda.");

        if (value.Length > 50 || value.Any(char.IsControl))
            throw new InvalidOperationException("Poziv na broj može imati najviše 50 znakova, bez kontrolnih znakova.");

        return value;
    }

    /// <summary>
    /// Exact, case-sensitive comparison of account, model and reference. When this fails for any
    /// allocation, ValidateSnapshot requires a review reason.
    /// </summary>
    public static bool Matches(PaymentData payment, ChargeData charge) =>
        payment.AccountNumber == charge.AccountNumber &&
        payment.Model == charge.Model &&
        payment.Reference == charge.Reference;

    public static void ValidateSnapshot(ApplicationData data)
    {
        // Payments present at a data version below 5 are rejected.
        if (data.Payments == null || data.Payments.Count > MaximumPayments || data.Payments.Count > 0 && data.Version < 5)
            throw new InvalidOperationException("Neispravna evidencija uplata ili verzija podataka.");

        // ToDictionary throws if two charges share an Id.
        var charges = data.Charges.ToDictionary(c => c.Id);
        // A payment's account must be a normalized account of some account or charge.
        var accountNumbers = data.Accounts.Select(a => DataRules.AccountNumber(a.Number)).Concat(data.Charges.Select(c => c.AccountNumber)).ToHashSet();
        foreach (var payment in data.Payments)
        {
            // Each stored field must already be in the form that DataRules.AccountNumber and
            // Reference would produce, so unnormalized data fails. Allocations must be unique per
            // charge and belong to an existing charge on the same account. Only a reversed payment
            // may point at a cancelled charge.
            if (payment == null || payment.Id == Guid.Empty || payment.Date.Year < 2000 || payment.CreatedAt == default ||
                payment.AmountCents is < 1 or > ChargeRules.MaximumAmountCents || DataRules.AccountNumber(payment.AccountNumber) != payment.AccountNumber ||
                Reference(payment.Reference, payment.Model) != payment.Reference || !accountNumbers.Contains(payment.AccountNumber) ||
                payment.Allocations == null || payment.Allocations.Count > 100 || payment.Allocations.Any(a => a == null || a.AmountCents is < 1 or > ChargeRules.MaximumAmountCents || !charges.TryGetValue(a.ChargeId, out var c) || c.AccountNumber != payment.AccountNumber || payment.Reversal == null && c.Cancellation != null) ||
                payment.Allocations.Select(a => a.ChargeId).Distinct().Count() != payment.Allocations.Count || payment.UnallocatedCents < 0)
                throw new InvalidOperationException("Neispravna uplata ili raspodela.");
            // The stored text must come back unchanged from DataRules.Required.
            static void Text(string? value, string label, int maximum)
            {
                if (DataRules.Required(value, label, maximum) != value)
                    throw new InvalidOperationException("Neispravni podaci izvoda.");
            }
            Text(payment.Statement, "oznaku izvoda", 80); Text(payment.Transaction, "oznaku transakcije/stavke", 100); Text(payment.CreatedBy, "korisnika", 100);
            // The charges indexer below cannot miss, because the earlier check already proved
            // every allocated charge exists. A payment with no allocations, or one whose charge
            // does not match it, needs a non-empty review reason.
            if (payment.Note is not { Length: <= 300 } || payment.Note.Trim() != payment.Note ||
                payment.ReviewReason is not { Length: <= 300 } || payment.ReviewReason.Trim() != payment.ReviewReason ||
                (!payment.Allocations.Any() || payment.Allocations.Any(a => !Matches(payment, charges[a.ChargeId]))) && payment.ReviewReason.Length == 0)
                throw new InvalidOperationException("Nedostaje razlog ručnog povezivanja ili neispravna napomena.");
            // A reversal cannot be timed before the payment was created.
            if (payment.Reversal is { } reversal && (reversal.Time < payment.CreatedAt || DataRules.Required(reversal.Actor, "korisnika storniranja", 100) != reversal.Actor || DataRules.Required(reversal.Reason, "razlog storniranja", 300) != reversal.Reason))
                throw new InvalidOperationException("Neispravno storniranje uplate.");
        }

        // Payment ids must be unique across all payments. Among unreversed payments, transaction
        // and statement labels are compared without case, so a reversed payment can be entered
        // again.
        if (data.Payments.Select(p => p.Id).Distinct().Count() != data.Payments.Count ||
            data.Payments.Where(p => p.Reversal == null).GroupBy(p => (p.AccountNumber, p.Transaction.ToUpperInvariant())).Any(g => g.Count() > 1) ||
            data.Payments.Where(p => p.Reversal == null).GroupBy(p => (p.AccountNumber, p.Date, p.Statement.ToUpperInvariant(), p.Transaction.ToUpperInvariant())).Any(g => g.Count() > 1))
            throw new InvalidOperationException("Duplirana uplata. Za transakciju/stavku koristite jedinstvenu bankarsku oznaku ili kombinaciju broja izvoda i stavke.");

        // The sum over unreversed payments for any charge may not exceed its amount. Any extra
        // must stay unallocated.
        var paid = PaidAmounts(data);
        foreach (var charge in data.Charges)
            if (paid.GetValueOrDefault(charge.Id) > charge.AmountCents)
                throw new InvalidOperationException("Raspodela premašuje iznos zaduženja. Višak ostavite neraspoređen.");
    }
}

public static class ReferenceNumbers
{
    /// <summary>
    /// The current built-in rule. With model 00, year 2024 and student 123 give "2024-123".
    /// </summary>
    public const string YearStudentRule = "Godina–broj učenika";
    /// <summary>User-entered reference by a rule other than the built-in year/student format.</summary>
    public const string ManualRule = "Ručni unos";
    /// <summary>Older rule; new charges use <see cref="YearStudentRule"/> instead.</summary>
    public const string LegacyYearStudentRule = "Godina–interni broj učenika–oznaka zaduženja";

    /// <summary>
    /// Charges created from a legacy rule get the current rule instead.
    /// </summary>
    public static string ForNewCharge(string rule) =>
        rule == LegacyYearStudentRule ? YearStudentRule : rule;

    public static string Base(int issueYear, string studentNumber)
    {
        if (issueYear is < 2000 or > 9999 || !System.Text.RegularExpressions.Regex.IsMatch(studentNumber, "^[0-9]{1,10}$"))
            throw new InvalidOperationException("Potrebni su godina izdavanja i interni broj učenika od najviše 10 cifara.");
        return $"{issueYear}-{studentNumber}";
    }

    public static string Build(int issueYear, string studentNumber, string model) =>
        Format(Base(issueYear, studentNumber), model);

    /// <summary>
    /// The charge number is padded to six digits, so year 2024, student 123 and charge 42 give
    /// "2024-123-000042" before Format.
    /// </summary>
    public static string BuildLegacy(int issueYear, string studentNumber, int chargeNumber, string model)
    {
        if (chargeNumber is < 1 or > 999999)
            throw new InvalidOperationException("Oznaka zaduženja mora biti između 1 i 999999.");
        return Format($"{Base(issueYear, studentNumber)}-{chargeNumber:D6}", model);
    }

    /// <summary>
    /// Model 97 drops the hyphens before the check digits are added.
    /// </summary>
    private static string Format(string reference, string model) => model switch
    {
        "00" => reference,
        "97" => WithModel97(reference.Replace("-", "")),
        _ => throw new InvalidOperationException("Model poziva na broj nije podržan.")
    };

    /// <summary>
    /// For model 00, the value must be digit groups joined by single hyphens, such as "12-345". For
    /// model 97, the first two digits must equal the check digits WithModel97 computes for the
    /// rest. Any other model throws from inside the condition.
    /// </summary>
    public static string Manual(string reference, string model)
    {
        var value = DataRules.Required(reference, "poziv na broj", 23);
        if (model == "00"
            ? !System.Text.RegularExpressions.Regex.IsMatch(value, "^[0-9]+(-[0-9]+)*$")
            : model == "97"
                ? !System.Text.RegularExpressions.Regex.IsMatch(value, "^[0-9]{3,22}$") ||
                  WithModel97(value[2..]) != value
                : throw new InvalidOperationException("Model poziva na broj nije podržan."))
            throw new InvalidOperationException(model == "00"
                ? "Poziv za model 00 unesite kao cifre, po potrebi odvojene crticama, do 23 znaka."
                : "Poziv za model 97 mora imati 3–22 cifre bez crtica i ispravne kontrolne cifre. Unesite ceo poziv, uključujući kontrolne cifre.");
        return value;
    }

    /// <summary>Resolves a charge's (or prospective charge's) reference according
    /// to its rule. Built-in rules derive the reference from the year and student
    /// number; <see cref="ManualRule"/> uses the user-entered
    /// reference. Throws InvalidOperationException for unsupported combinations.</summary>
    public static string Resolve(string rule, int year, string studentNumber, int chargeNumber, string model, string? manualReference = null) => rule switch
    {
        YearStudentRule => Build(year, studentNumber, model),
        LegacyYearStudentRule => BuildLegacy(year, studentNumber, chargeNumber, model),
        ManualRule => Manual(manualReference!, model),
        _ => throw new InvalidOperationException("Izaberite pravilo Godina–broj učenika ili Ručni unos.")
    };

    /// <summary>
    /// For the manual rule, the stored reference is passed as the manual input, so it only has to
    /// validate against itself. The charge number matters only for the legacy rule.
    /// </summary>
    public static bool Matches(ChargeData charge) =>
        charge.Reference == Resolve(charge.ReferenceRule, charge.IssueDate.Year, charge.StudentNumber, charge.Number, charge.Model, charge.Reference);

    /// <summary>
    /// Appending two zeros to the digits gives a number whose remainder modulo 97, r, sets the
    /// check digits to 98 − r. For example, "1" gives remainder 1, then 100 % 97 = 3, so the
    /// control is 95 and the result is "951".
    /// </summary>
    public static string WithModel97(string digits)
    {
        if (!System.Text.RegularExpressions.Regex.IsMatch(digits, "^[0-9]{1,20}$"))
            throw new InvalidOperationException("Osnova modela 97 mora sadržati 1–20 cifara.");
        var remainder = 0;
        // Reducing modulo 97 one digit at a time avoids overflow, since up to 20 digits can exceed
        // the range of long.
        foreach (var digit in digits)
            remainder = (remainder * 10 + digit - '0') % 97;
        var control = 98 - (remainder * 100 % 97);
        return control.ToString("D2", System.Globalization.CultureInfo.InvariantCulture) + digits;
    }
}

public sealed record SlipIssueData(Guid ChargeId, DateTimeOffset FirstIssuedAt, string IssuedBy, string Method);

public sealed record StudentData(Guid Id, string Number, string FirstName, string LastName, string Classroom, bool IsActive)
{
    /// <summary>
    /// Ignored by JSON, so it is rebuilt from the other fields. Inactive students get a trailing
    /// marker.
    /// </summary>
    [JsonIgnore] public string DisplayName => $"{Number} · {FirstName} {LastName} · {Classroom}{(IsActive ? "" : " · neaktivan")}";
}

public sealed record StudentDraft(Guid? Id, string FirstName, string LastName, string Classroom, bool IsActive);
