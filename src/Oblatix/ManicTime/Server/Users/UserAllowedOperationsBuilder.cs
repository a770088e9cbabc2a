using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users;

/// <summary>
/// The operations that the current user may do on one user: nobody deletes or locks themselves; the
/// server's own accounts get their account jobs only while the server signs in with them; an archived
/// user is unarchived only while the licence has room.
/// </summary>
public class UserAllowedOperationsBuilder(string authenticationType, int currentUserId, bool canCreateUser)
{
    public IReadOnlySet<ServerUserOperation> Build(ServerUser user)
    {
        var operations = new HashSet<ServerUserOperation>();
        var isCurrentUser = user.UserId == currentUserId;
        if (!isCurrentUser)
            operations.Add(ServerUserOperation.Delete);

        if (authenticationType == UserType.ManicTime && user.UserType == UserType.ManicTime)
        {
            operations.Add(ServerUserOperation.ChangeEmail);
            operations.Add(ServerUserOperation.ResetPassword);
            if (!isCurrentUser)
                operations.Add(ServerUserOperation.Lock);
        }

        if (user.Archived && canCreateUser)
            operations.Add(ServerUserOperation.Unarchive);

        return operations;
    }
}
