/*
 * Describes charge input, for one charge or per student in a batch, and a plan that holds computed
 * charges together with the service, baseline state and user they came from.
 */
namespace SkolskaNaplata.Domain;

public sealed record ChargeDraft(
    Guid StudentId,
    Guid PurposeId,
    Guid AccountId,
    string Amount,
    string Period,
    string Installment,
    DateOnly IssueDate,
    DateOnly DueDate,
    string? ReferenceRule = null,
    string ManualReference = "",
    long? UnitPriceCents = null,
    int? QuantityDays = null);

public sealed record BatchChargeEntryDraft(
    Guid StudentId,
    string Amount,
    long? UnitPriceCents = null,
    int? QuantityDays = null);

public sealed class BatchChargePlan
{
    internal BatchChargePlan(AdministrationService owner, ApplicationData baseline, Guid userId, IReadOnlyList<ChargeData> charges)
    {
        Owner = owner;
        Baseline = baseline;
        UserId = userId;
        Entries = charges;
    }

    internal AdministrationService Owner { get; }
    internal ApplicationData Baseline { get; }
    internal Guid UserId { get; }
    internal IReadOnlyList<ChargeData> Entries { get; }
    /// <summary>
    /// Starts false, and only code in the same assembly can set it.
    /// </summary>
    internal bool Consumed { get; set; }
    public IReadOnlyList<ChargeData> Charges => Entries;
    /// <summary>
    /// Summed again on every read, so an empty plan gives 0 and charges of 1500 and 2500 cents give
    /// 4000.
    /// </summary>
    public long TotalCents => Entries.Sum(c => c.AmountCents);
}
