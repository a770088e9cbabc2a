using System;
using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.ManicTime.Shared.Users;

/// <summary>
/// Where a user comes from: the server's own accounts or another source such as Windows.
/// </summary>
public interface IUserSource
{
    string UserType { get; }

    string UserKey { get; }

    string Username { get; }

    Task<UserDetails> GetUserDetailsAsync(TimeSpan timeout, CancellationToken cancellationToken);
}
