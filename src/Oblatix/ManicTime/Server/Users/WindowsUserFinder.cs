/*
 * Resolves Windows accounts to WindowsUser objects by name or by SID, translating between account
 * names and security identifiers. It looks up display names in the machine and domain principal
 * stores. Each user found receives GetDisplayNameAsync as its display-name lookup, so later detail
 * requests query these stores.
 */
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Windows;
using System;
using System.DirectoryServices.AccountManagement;
using System.Runtime.Versioning;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.ManicTime.Server.Users;

public class WindowsUserFinder : IWindowsUserFinder
{
	[SupportedOSPlatform("windows")]
	public WindowsUser? Find(string username)
	{
		// Bare names are qualified with the machine's NetBIOS domain, so alice becomes that
		// domain, a backslash and alice; names containing a backslash or @ are used as given.
		string accountName = ((username.Contains('\\') || username.Contains('@')) ? username : SharedWindowsHelper.GetMachineNetBiosDomain() + "\\" + username);
		NTAccount identity = new NTAccount(accountName);
		// Unmapped names and other system errors from translation yield null.
		try
		{
			return FindByIdentityReference(identity.Translate(typeof(SecurityIdentifier)));
		}
		catch (SystemException)
		{
			return null;
		}
	}

	[SupportedOSPlatform("windows")]
	public WindowsUser? FindBySecurityId(string securityIdentifier)
	{
		// Exceptions from parsing a malformed SID string are not caught here.
		return FindByIdentityReference(new SecurityIdentifier(securityIdentifier));
	}

	[SupportedOSPlatform("windows")]
	public Task<string?> GetDisplayNameAsync(string securityIdentifier, CancellationToken cancellationToken)
	{
		return Task.Run(() => GetDisplayNameCore(), cancellationToken);
		string? GetDisplayNameCore()
		{
			try
			{
				ContextType[] contextTypes = new ContextType[2]
				{
					ContextType.Machine,
					ContextType.Domain
				};
				// Machine accounts are tried before the domain, and the first non-null display
				// name wins.
				foreach (ContextType contextType in contextTypes)
				{
					cancellationToken.ThrowIfCancellationRequested();
					string? displayName = GetDisplayName(securityIdentifier, contextType);
					cancellationToken.ThrowIfCancellationRequested();
					if (displayName != null)
					{
						return displayName;
					}
				}
			}
			catch (Exception exception)
			{
				// This handler also catches cancellation thrown inside the loop, so the
				// cancellation is logged and the task returns null.
				ApplicationLog.WriteError(exception);
			}
			return null;
		}
	}

	[SupportedOSPlatform("windows")]
	private string? GetDisplayName(string id, ContextType contextType)
	{
		try
		{
			using PrincipalContext principalContext = new PrincipalContext(contextType);
			using UserPrincipal? foundPrincipal = UserPrincipal.FindByIdentity(principalContext, id);
			if (foundPrincipal is UserPrincipal userPrincipal)
			{
				return userPrincipal.DisplayName;
			}
		}
		catch (Exception exception)
		{
			ApplicationLog.WriteError(exception);
		}
		return null;
	}

	[SupportedOSPlatform("windows")]
	private WindowsUser? FindByIdentityReference(IdentityReference identityReference)
	{
		try
		{
			IdentityReference account = identityReference.Translate(typeof(NTAccount));
			return new WindowsUser(identityReference.ToString(), account.Value, GetDisplayNameAsync);
		}
		catch (IdentityNotMappedException)
		{
			return null;
		}
	}
}
