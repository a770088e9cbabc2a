namespace Oblatix.ManicTime.Shared.Users;

/// <summary>
/// What the current user may do to a user.
/// </summary>
public enum ServerUserOperation
{
    Delete,
    ChangeEmail,
    ResetPassword,
    Lock,
    Unarchive
}
