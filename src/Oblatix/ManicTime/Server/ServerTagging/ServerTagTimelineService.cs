using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Timelines.ChangeLogs.Schema;

namespace Oblatix.ManicTime.Server.ServerTagging;

/// <summary>
/// A user's server tag timeline is the Tags timeline the user owns that belongs to no device.
/// </summary>
public class ServerTagTimelineService(ITimelineService timelineService)
{
    public async Task<Timeline?> GetServerTagTimelineAsync(int userId, CancellationToken cancellationToken) =>
        (await timelineService.GetTimelinesAsync(cancellationToken).ConfigureAwait(false))
        .FirstOrDefault(x => x.OwnerId == userId && x.Schema == ChangeLogSchemas.Tag && x.DeviceName == null);
}
