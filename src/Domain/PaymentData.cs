/*
 * Payments are stored in whole cents, and balance, display text and status are derived on each
 * read; JsonIgnore keeps those derived values out of serialized data.
 */
using System.Text.Json.Serialization;

namespace SkolskaNaplata.Domain;

public sealed record PaymentAllocation(Guid ChargeId, long AmountCents);
public sealed record PaymentReversal(DateTimeOffset Time, string Actor, string Reason);
/// <summary>
/// Unlike PaymentData, the draft holds the amount as unparsed text.
/// </summary>
public sealed record PaymentDraft(string AccountNumber, string Model, string Reference, DateOnly Date, string Amount, string Statement, string Transaction, string Note, string ReviewReason, IReadOnlyList<PaymentAllocation> Allocations);

public sealed record PaymentData(Guid Id, string AccountNumber, string Model, string Reference, DateOnly Date, long AmountCents, string Statement, string Transaction, string Note, string ReviewReason, List<PaymentAllocation> Allocations, DateTimeOffset CreatedAt, string CreatedBy, PaymentReversal? Reversal = null)
{
    /// <summary>
    /// E.g. 10000 cents with allocations of 4000 and 2500 leaves 3500; allocations above the amount
    /// make it negative.
    /// </summary>
    [JsonIgnore] public long UnallocatedCents => AmountCents - Allocations.Sum(a => a.AmountCents);
    [JsonIgnore] public string AmountText => ChargeRules.FormatAmount(AmountCents);
    [JsonIgnore] public string UnallocatedText => ChargeRules.FormatAmount(UnallocatedCents);
    [JsonIgnore] public string DateText => Date.ToString("dd.MM.yyyy.");
    /// <summary>
    /// A reversal outranks allocation state, and any nonzero remainder, even a negative one, gets
    /// the third label.
    /// </summary>
    [JsonIgnore] public string Status => Reversal is not null ? "Stornirano" : UnallocatedCents == 0 ? "Raspoređeno" : "Neraspoređeno / preplata";
    /// <summary>
    /// With no allocations the join yields an empty line before the creator line; reversal lines
    /// are added only when a reversal is present.
    /// </summary>
    [JsonIgnore] public string Details => $"Uplata: {Id}\nRačun: {AccountNumber}\nModel: {Model} · Poziv: {Reference}\nDatum: {DateText}\nIznos: {AmountText} RSD\nIzvod: {Statement} · Transakcija/stavka: {Transaction}\nNeraspoređeno: {UnallocatedText} RSD\nNapomena: {Note}\nRazlog ručnog povezivanja: {ReviewReason}\n" + string.Join("\n", Allocations.Select(a => $"Zaduženje {a.ChargeId}: {ChargeRules.FormatAmount(a.AmountCents)} RSD")) + $"\nSačuvao: {CreatedBy} · {CreatedAt:dd.MM.yyyy. HH:mm:ss zzz}" + (Reversal is null ? "" : $"\nStornirao: {Reversal.Actor} · {Reversal.Time:dd.MM.yyyy. HH:mm:ss zzz}\nRazlog: {Reversal.Reason}");
}
