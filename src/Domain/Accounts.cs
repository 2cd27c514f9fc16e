/*
 * Immutable records for payment accounts and purposes; a purpose links to its account by
 * AccountId.
 */
using System.Text.Json.Serialization;

namespace SkolskaNaplata.Domain;

public sealed record AccountData(Guid Id, string Name, string Number, string Recipient, bool IsActive)
{
    /// <summary>
    /// Derived text, excluded from JSON; inactive accounts get an extra suffix.
    /// </summary>
    [JsonIgnore]
    public string DisplayName => Name + " · " + Number + (IsActive ? "" : " · neaktivan");
}

public sealed record PurposeData(Guid Id, string Name, string PaymentPurpose, Guid AccountId,
    string PaymentCode, string Model, string ReferenceRule, bool IsActive)
{
    public bool ChargePerDay { get; init; } = false;
}
