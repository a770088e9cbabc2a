/*
 * Refreshes each given user's name from Active Directory one at a time, awaiting each update
 * before starting the next, all inside one profiler task; if an update throws, the remaining users
 * are left unchanged.
 */
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Multitenancy;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Users;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.ManicTime.Server.Users
{
    public partial class UserService : IUserService
    {
        public async Task UpdateNamesFromActiveDirectoryAsync(IEnumerable<ServerUser> users, CancellationToken cancellationToken = default)
        {
            using var task = Profiler.Task("UserService.UpdateNamesFromActiveDirectory");
            foreach (var user in users)
                await UpdateNameFromActiveDirectory(user, cancellationToken).ConfigureAwait(false);
        }
    }
}
