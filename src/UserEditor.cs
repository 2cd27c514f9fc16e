/*
 * Holds editable copies of a user's role and active flag, plus a reason that starts empty, while
 * leaving the wrapped UserSummary unchanged. IsDirty becomes true after any setter changes a value
 * and never goes back to false, even if the original value is restored.
 */
using SkolskaNaplata.Application;
using SkolskaNaplata.Core;
using SkolskaNaplata.Domain;
using SkolskaNaplata.Security;

namespace SkolskaNaplata;

public sealed class UserEditor : ObservableObject
{
    private readonly UserSummary _user;
    private UserRole _role;
    private bool _active;
    private bool _dirty;
    private string _reason;

    public UserEditor(UserSummary user)
    {
        _user = user;
        _role = _user.Role;
        _active = _user.IsActive;
        _reason = "";
    }

    public Guid Id => _user.Id;
    public string Username => _user.Username;
    public UserRole Role
    {
        get => _role;
        // Marks the editor dirty only when SetField reports a change; the other setters follow the
        // same rule.
        set { if (SetField(ref _role, value)) _dirty = true; }
    }
    public bool IsActive
    {
        get => _active;
        set { if (SetField(ref _active, value)) _dirty = true; }
    }
    public string Reason
    {
        get => _reason;
        set { if (SetField(ref _reason, value)) _dirty = true; }
    }
    public bool IsDirty => _dirty;
}
