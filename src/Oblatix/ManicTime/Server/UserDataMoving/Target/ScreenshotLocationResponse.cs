/*
 * Response body carrying a single optional screenshot location string.
 */
namespace Oblatix.ManicTime.Server.UserDataMoving.Target;

public class ScreenshotLocationResponse
{
	public string? Location { get; set; }
}
