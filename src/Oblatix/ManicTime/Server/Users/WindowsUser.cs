/*
 * Represents a Windows account as a user source. It is keyed by its security identifier string,
 * carries the account name, and has an optional delegate that looks up a display name from the
 * key.
 */
using Oblatix.ManicTime.Shared.Users;
using System;
using System.Runtime.Versioning;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.ManicTime.Server.Users;

[SupportedOSPlatform("windows")]
public class WindowsUser : IUserSource
{
	private readonly Func<string, CancellationToken, Task<string?>>? _getDisplayNameBySidAsync;

	public string UserType => "Windows";

	public string UserKey { get; }

	/// <summary>
	/// The security identifier, which is the key.
	/// </summary>
	public string WindowsIdentity => UserKey;

	public string Username { get; }

	public WindowsUser(string securityId, string username, Func<string, CancellationToken, Task<string?>>? getDisplayNameBySidAsync = null)
	{
		UserKey = securityId;
		Username = username;
		_getDisplayNameBySidAsync = getDisplayNameBySidAsync;
	}

	public static WindowsUser Create(WindowsIdentity windowsIdentity, Func<string, CancellationToken, Task<string?>>? getDisplayNameBySidAsync = null)
	{
		if (windowsIdentity == null)
		{
			throw new ArgumentNullException("windowsIdentity");
		}
		// A null User means the identity has no SID, as for an anonymous identity, so there is no
		// key to use.
		if (windowsIdentity.User == null)
		{
			throw new ArgumentException("Cannot create anonymous windows user.", "windowsIdentity");
		}
		return new WindowsUser(windowsIdentity.User.ToString(), windowsIdentity.Name, getDisplayNameBySidAsync);
	}

	public async Task<UserDetails> GetUserDetailsAsync(TimeSpan timeout, CancellationToken cancellationToken)
	{
		// Without a delegate no lookup happens; otherwise the lookup is given the timeout and
		// token through TimeoutAndCancel.
		string? displayName = _getDisplayNameBySidAsync == null ? null : await _getDisplayNameBySidAsync(UserKey, cancellationToken).TimeoutAndCancel(timeout, cancellationToken).ConfigureAwait(false);
		// A null or empty display name falls back to the stored username.
		string fullName = ((!string.IsNullOrEmpty(displayName)) ? displayName : Username);
		return new UserDetails(fullName, null);
	}
}
