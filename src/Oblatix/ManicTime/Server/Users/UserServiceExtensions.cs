/*
 * Gets one user's allowed operations by asking the batch method for a single-user dictionary;
 * Single throws unless exactly one entry comes back, for example when the result is empty.
 */
using Oblatix.ManicTime.Shared.Users;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.ManicTime.Server.Users;

public static class UserServiceExtensions
{
	public static async Task<IReadOnlySet<ServerUserOperation>> GetAllowedOperationsAsync(this IUserService userService, ServerUser user, int currentUserId, CancellationToken cancellationToken = default)
	{
		var dictionary = await userService.GetUsersAllowedOperationsAsync(currentUserId, new[] { user }, cancellationToken).ConfigureAwait(false);
		return dictionary.Single().Value;
	}
}
