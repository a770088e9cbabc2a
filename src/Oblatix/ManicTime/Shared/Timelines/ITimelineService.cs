using Oblatix.ManicTime.Shared.Tagging;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Shared.Timelines;

public interface ITimelineService
{
    Task<Timeline?> GetTimelineAsync(string timelineKey, CancellationToken cancellationToken);

    Task<Timeline[]> GetTimelinesAsync(CancellationToken cancellationToken);

    Task<TagPeriod[]> GetTagPeriodsAsync(string timelineKey, CancellationToken cancellationToken);

    Task AddTagPeriodsAsync(string timelineKey, IEnumerable<TagPeriod> periods, CancellationToken cancellationToken);

    /// <summary>
    /// Deletes the timeline with its periods; the reason and the deleting user (null for the server) are logged.
    /// </summary>
    Task DeleteTimelineAsync(string timelineKey, string reason, ServerUser? deletedBy, CancellationToken cancellationToken);
}
