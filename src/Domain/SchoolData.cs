/*
 * School name and address; both emails default to empty when not set.
 */
namespace SkolskaNaplata.Domain;

public sealed record SchoolData(string Name, string Address)
{
    public string Email { get; init; } = "";
    public string NotificationSenderEmail { get; init; } = "";
}
