/*
 * Holds what a license check reports to the admin UI: an error code, or, on success, the
 * free-upgrade expiry date and seat count.
 */
namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.License;

public class LicenseCheckResult
{
	/// <summary>
	/// An all-null result, which the controller returns when the caller may not edit settings.
	/// </summary>
	public static LicenseCheckResult Null = new LicenseCheckResult(null, null, null);

	public static LicenseCheckResult InvalidLicenseKey = new LicenseCheckResult("Invalid", null, null);

	public static LicenseCheckResult Expired = new LicenseCheckResult("Expired", null, null);

	public static LicenseCheckResult SHA1NotSupported = new LicenseCheckResult("SHA1NotSupported", null, null);

	public string ErrorMessage { get; }

	public DateTime? FreeUpgradeExpirationDate { get; }

	public int? Quantity { get; }

	public LicenseCheckResult(string errorMessage, DateTime? freeUpgradeExpirationDate, int? quantity)
	{
		ErrorMessage = errorMessage;
		FreeUpgradeExpirationDate = freeUpgradeExpirationDate;
		Quantity = quantity;
	}
}
