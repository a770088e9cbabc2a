/*
 * Decides which users the current user may see, returning all requested users, only the current
 * user, or the current user plus team members they may view. With multitenancy, visibility is
 * limited to the current user alone. Otherwise the database is queried and the result is filtered
 * by the ViewUsers permission or by team membership.
 */
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Teams;
using Oblatix.ManicTime.Shared.Multitenancy;
using Oblatix.ManicTime.Shared.Users;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.ManicTime.Server.Users.Filtering
{
	public class VisibleUsersChecker
	{
		private readonly IUserAccessor _userAccessor;
		private readonly IUserDatabase _userDatabase;
		private readonly IMultitenancySettings _multitenancySettings;
		private readonly TeamMembersChecker _teamMembersChecker;
		private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;

		public VisibleUsersChecker(IAuthorizationTokenAccessor authorizationTokenAccessor, IUserAccessor userAccessor, IUserDatabase userDatabase, IMultitenancySettings multitenancySettings, TeamMembersChecker teamMembersChecker)
		{
			_authorizationTokenAccessor = authorizationTokenAccessor;
			_userAccessor = userAccessor;
			_userDatabase = userDatabase;
			_multitenancySettings = multitenancySettings;
			_teamMembersChecker = teamMembersChecker;
		}

		public async Task<ServerUser[]> GetAllUsersVisibleToCurrentUserAsync(CancellationToken cancellationToken = default)
		{
			return await GetUsersVisibleToCurrentUserAsync(null, cancellationToken).ConfigureAwait(false);
		}

		public async Task<ServerUser[]> GetUsersVisibleToCurrentUserAsync(int[]? userIdsToCheck, CancellationToken cancellationToken = default)
		{
			// An empty list means nothing was requested, whereas null means every user.
			if (userIdsToCheck?.Length == 0)
			{
				return Array.Empty<ServerUser>();
			}
			if (_multitenancySettings.Enabled)
			{
				// With multitenancy, no other user is ever returned, even when requested.
				if (userIdsToCheck == null || userIdsToCheck.Contains(_userAccessor.User.UserId))
				{
					return new ServerUser[1] { _userAccessor.User };
				}
				return Array.Empty<ServerUser>();
			}
			// A request for only the current user is answered without a database query.
			if (userIdsToCheck?.Length == 1 && userIdsToCheck[0] == _userAccessor.User.UserId)
			{
				return new ServerUser[1] { _userAccessor.User };
			}
			ServerUser[] users = userIdsToCheck == null ? await _userDatabase.GetAllUsersAsync(cancellationToken).ConfigureAwait(false) : await _userDatabase.GetUsersAsync(cancellationToken, userIdsToCheck).ConfigureAwait(false);
			// Holders of ViewUsers see every fetched user without filtering.
			if (_authorizationTokenAccessor.Token.IsAuthorized(Operation.ViewUsers))
			{
				return users;
			}
			// Example: for ids [3,5,7], current user 5 and authorized teammate 3, the set is
			// {3,5}, so users 3 and 5 come back in database order.
			HashSet<int> returnUserIds = (await _teamMembersChecker.GetOtherTeamMembersCurrentUserIsAuthorizedAsync(Operation.ViewUsers, cancellationToken).ConfigureAwait(false)).Select(a => a.UserId).Append(_userAccessor.User.UserId)
				.ToHashSet();
			return users.Where(a => returnUserIds.Contains(a.UserId)).ToArray();
		}
	}
}
