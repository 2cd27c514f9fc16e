/*
 * Holds one saved charge with its student, payment-slip and audit fields and an optional
 * cancellation. The JsonIgnore properties build display text from those fields on each read, so
 * serialized data holds only the stored values. Amounts are kept as whole cents and turned into
 * text by ChargeRules.FormatAmount.
 */
using System.Text.Json.Serialization;
namespace SkolskaNaplata.Domain;
public sealed record ChargeData(Guid Id, int Number, Guid StudentId, Guid PurposeId, Guid AccountId,
    string StudentNumber, string StudentName, string Classroom, string PurposeName, string SchoolName,
    string SchoolAddress, string AccountName, string AccountNumber, string Recipient, string PaymentPurpose,
    string PaymentCode, string Model, string ReferenceRule, string Reference, long AmountCents, string Period,
    string Installment, DateOnly IssueDate, DateOnly DueDate, DateTimeOffset CreatedAt, string CreatedBy,
    ChargeCancellation? Cancellation = null)
{
    public long? UnitPriceCents { get; init; }
    public int? QuantityDays { get; init; }
    [JsonIgnore] public string AmountText => ChargeRules.FormatAmount(AmountCents);
    /// <summary>
    /// The per-day breakdown appears only when both UnitPriceCents and QuantityDays are set; if
    /// either is null, the text is the fixed-amount label.
    /// </summary>
    [JsonIgnore] public string CalculationText => UnitPriceCents is { } unit && QuantityDays is { } days ? $"{ChargeRules.FormatAmount(unit)} RSD × {days} dana" : "Fiksni iznos";
    /// <summary>
    /// Status depends only on whether Cancellation is null.
    /// </summary>
    [JsonIgnore] public string Status => Cancellation is null ? "Zaduženo" : "Stornirano";
    [JsonIgnore] public string IssueDateText => IssueDate.ToString("dd.MM.yyyy.", System.Globalization.CultureInfo.InvariantCulture);
    [JsonIgnore] public string DueDateText => DueDate.ToString("dd.MM.yyyy.", System.Globalization.CultureInfo.InvariantCulture);
    /// <summary>
    /// Number is zero-padded to six digits (42 becomes 000042), and an empty Installment shows a
    /// dash. The cancellation lines are appended only when Cancellation is set.
    /// </summary>
    [JsonIgnore] public string Details => $"zaduženje {Number:D6} · {Status}\nUčenik: {StudentNumber} · {StudentName} · {Classroom}\nNamena: {PurposeName}\nPeriod: {Period} · Rata: {(Installment.Length == 0 ? "—" : Installment)}\nIzdato: {IssueDateText} · Rok: {DueDateText}\nIznos: {AmountText} RSD · Obračun: {CalculationText}\nŠkola: {SchoolName} · {SchoolAddress}\nRačun: {AccountName} · {AccountNumber}\nPrimalac: {Recipient}\nSvrha uplate: {PaymentPurpose}\nŠifra plaćanja: {PaymentCode}\nModel: {Model} · Poziv na broj: {Reference}\nPravilo: {ReferenceRule}\nSačuvao: {CreatedBy} · {CreatedAt:dd.MM.yyyy. HH:mm:ss zzz}" + (Cancellation is { } c ? $"\nStornirao: {c.Actor} · {c.Time:dd.MM.yyyy. HH:mm:ss zzz}\nRazlog: {c.Reason}" : "");
}
public sealed record ChargeCancellation(DateTimeOffset Time, string Actor, string Reason);
