namespace Oblatix.ManicTime.Shared.Users;

/// <summary>
/// The sources a user account comes from.
/// </summary>
public static class UserType
{
    public const string ManicTime = nameof(ManicTime);
    public const string Windows = nameof(Windows);
}
