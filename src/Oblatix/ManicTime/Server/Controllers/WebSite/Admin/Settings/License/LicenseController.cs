/*
 * Serves the admin license settings over the ui-api/license route: it reads the current license,
 * checks a candidate name and key, and saves either a license or a return to trial. Each action
 * first requires the EditSettings operation on the caller's token. Get and Check return null or
 * the all-null result when that is missing, while Post calls AssertAuthorized instead. Reading
 * goes through the resolver, checking through the client settings service, and saving through the
 * licensing updater.
 */
using Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.License.Infralution;
using Oblatix.ManicTime.Server.Security;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.License;

[Route("ui-api/license")]
public class LicenseController : Controller
{
	private readonly ClientSettingsService _licenseDataProvider;
	private readonly LicenseResolver _licenseReader;
	private readonly ClientLicensingUpdater _licenseWriter;
	private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;

	public LicenseController(IServiceProvider serviceProvider, IAuthorizationTokenAccessor authorizationTokenAccessor)
	{
		// These are resolved with GetRequiredService, so construction fails if any of the three
		// services is not registered.
		_licenseDataProvider = serviceProvider.GetRequiredService<ClientSettingsService>();
		_licenseReader = serviceProvider.GetRequiredService<LicenseResolver>();
		_licenseWriter = serviceProvider.GetRequiredService<ClientLicensingUpdater>();
		_authorizationTokenAccessor = authorizationTokenAccessor;
	}

	[HttpGet]
	[Authorize]
	public LicenseViewModel Get()
	{
		if (!_authorizationTokenAccessor.Token.IsAuthorized(Operation.EditSettings))
		{
			return null;
		}
		SettingsRecord licenseReaderInfo = _licenseReader.Resolve();
		if (licenseReaderInfo == null)
		{
			return null;
		}
		// A scope kind at its default value is treated as a trial, so only the user limit is
		// reported, with no name, key or date.
		if (licenseReaderInfo.Scope.Kind == default)
		{
			return new LicenseViewModel
			{
				LicenseType = "trial",
				Quantity = licenseReaderInfo.Options.UserLimit
			};
		}
		return new LicenseViewModel
		{
			LicenseType = "license",
			LicenseName = licenseReaderInfo.Scope.Prefix,
			LicenseKey = licenseReaderInfo.Scope.Suffix,
			FreeUpgradeExpirationDate = licenseReaderInfo.Options.ExpiryDate?.ToDateTime(TimeOnly.MinValue),
			Quantity = licenseReaderInfo.Options.UserLimit,
			LicenseKeyHash = licenseReaderInfo.Options.CustomerName
		};
	}

	[HttpGet]
	[Route("check")]
	[Authorize]
	public LicenseCheckResult Check(string licenseName, string licenseKey)
	{
		if (!_authorizationTokenAccessor.Token.IsAuthorized(Operation.EditSettings))
		{
			return LicenseCheckResult.Null;
		}
		try
		{
			// Both inputs are trimmed before the lookup, and a null name or key is passed on as
			// null.
			var obj = _licenseDataProvider.FindLicenseDetails(licenseName?.Trim(), licenseKey?.Trim());
			return (obj == null) ? LicenseCheckResult.InvalidLicenseKey : (obj.IsEnabled ? LicenseCheckResult.Expired : new LicenseCheckResult(null, obj.ExpiryDate?.ToDateTime(TimeOnly.MinValue), obj.UserLimit));
		}
		catch (SHA1EncryptionNotSupportedException)
		{
			return LicenseCheckResult.SHA1NotSupported;
		}
	}

	[HttpPost]
	[Authorize]
	public async Task Post([FromBody] LicensePostViewModel viewModel, CancellationToken cancellationToken)
	{
		_authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditSettings);

		LicenseToken licenseWriterInfo;
		// Any type other than the exact, case-sensitive strings "license" or "trial" returns
		// without saving anything.
		switch (viewModel.LicenseType)
		{
			case "license":
				licenseWriterInfo = LicenseToken.Create(viewModel.LicenseName, viewModel.LicenseKey);
				break;
			case "trial":
				licenseWriterInfo = LicenseToken.Empty;
				break;
			default:
				return;
		}
		await _licenseWriter.UpdateLicensingAsync(licenseWriterInfo, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
	}
}
