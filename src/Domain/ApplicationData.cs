/*
 * Holds all stored application state in one record, from school details and students through
 * charges, payments, history, users and login throttling, with collections defaulting to empty
 * lists.
 */
using System.Collections.Generic;
using SkolskaNaplata.Security;

namespace SkolskaNaplata.Domain;

public sealed record ApplicationData
{
    public int Version { get; init; } = 1;
    public bool DemoOnly { get; init; }
    public SchoolData School { get; init; } = new("", "");
    /// <summary>
    /// Init-only stops these lists being replaced but not being edited, and a copy made with a with
    /// expression shares the same list instances.
    /// </summary>
    public List<AccountData> Accounts { get; init; } = new();
    public List<PurposeData> Purposes { get; init; } = new();
    public List<StudentData> Students { get; init; } = new();
    public List<string> Classrooms { get; init; } = new();
    public List<ChargeData> Charges { get; init; } = new();
    public List<SlipIssueData> SlipIssues { get; init; } = new();
    public List<PaymentData> Payments { get; init; } = new();
    public int LastChargeNumber { get; init; }
    public List<ChangeEntry> History { get; init; } = new();
    public List<UserData> Users { get; init; } = new();
    public LoginThrottle LoginThrottle { get; init; } = new(0, null);
}
