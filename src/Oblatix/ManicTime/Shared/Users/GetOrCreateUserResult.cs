/*
 * A user that was found or created, with whether it was created.
 */
namespace Oblatix.ManicTime.Shared.Users;

public record GetOrCreateUserResult(ServerUser ServerUser, bool UserCreated);
