/*
 * Identifies one screenshot for user data moving by user, environment, capture time and sequence.
 * Create fills all four properties without validation, so null user or environment ids pass
 * through.
 */
using System;

namespace Oblatix.ManicTime.Server.UserDataMoving.Target;

public class ScreenshotDocumentsResource
{
	public string? OpenIdConnectUserId { get; set; }

	public string? EnvironmentId { get; set; }

	public DateTimeOffset ScreenshotTime { get; set; }

	public long Sequence { get; set; }

	public static ScreenshotDocumentsResource Create(string? openIdConnectUserId, string? environmentId, DateTimeOffset screenshotTime, long sequence)
	{
		return new ScreenshotDocumentsResource
		{
			OpenIdConnectUserId = openIdConnectUserId,
			EnvironmentId = environmentId,
			ScreenshotTime = screenshotTime,
			Sequence = sequence
		};
	}
}
