/*
 * One immutable change record with actor, reason, and before/after text.
 */
namespace SkolskaNaplata.Domain;

public sealed record ChangeEntry(Guid Id, DateTimeOffset Time, string Actor, string Action, string Entity, string Reason, string Before, string After);
