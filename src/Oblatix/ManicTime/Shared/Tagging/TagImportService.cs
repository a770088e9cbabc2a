/*
 * Copies tag periods from a source timeline into a target, adding only the source periods that
 * overlap none of the target's periods.
 */
using Oblatix.ManicTime.Shared.Timelines;

namespace Oblatix.ManicTime.Shared.Tagging;

public class TagImportService(ITimelineService timelineService)
{
    /// <summary>
    /// Adds the source's tag periods to the target as the mode says.
    /// </summary>
    public async Task ImportFromTimelineAsync(Timeline target, Timeline source, TagMode mode, CancellationToken cancellationToken)
    {
        var targetPeriods = await timelineService.GetTagPeriodsAsync(target.TimelineKey, cancellationToken).ConfigureAwait(false);
        var sourcePeriods = await timelineService.GetTagPeriodsAsync(source.TimelineKey, cancellationToken).ConfigureAwait(false);
        // The overlap test is half-open, so periods that only touch don't overlap: with a target
        // of 09:00–10:00, a source of 10:00–11:00 is added and one of 09:30–10:30 is not.
        var missingPeriods = sourcePeriods.Where(s => !targetPeriods.Any(t => t.StartTime < s.EndTime && s.StartTime < t.EndTime));
        await timelineService.AddTagPeriodsAsync(target.TimelineKey, missingPeriods, cancellationToken).ConfigureAwait(false);
    }
}
