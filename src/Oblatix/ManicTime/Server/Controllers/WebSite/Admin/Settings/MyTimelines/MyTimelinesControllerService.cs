/*
 * Merges one timeline into its owner's server tag timeline and then deletes the source. The caller
 * needs the EditTimelines operation. The source is looked up by key, its owner's server tag
 * timeline is found, and merging a timeline into itself is refused. The import runs under an
 * update lock on the target, and the delete runs under a separate update lock on the source, each
 * taken with a ten-second timeout.
 */
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.ServerTagging;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Tagging;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Timelines.Locking;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.MyTimelines;
    
public class MyTimelinesControllerService(
    ITimelineService timelineService,
    ServerTagTimelineService serverTagTimelineService,
    TagImportService tagImportService,
    TimelineLockService timelineLockService,
    IAuthorizationTokenAccessor authorizationTokenAccessor
)
{
    private readonly ITimelineService _timelineService = timelineService;
    private readonly ServerTagTimelineService _serverTagTimelineService = serverTagTimelineService;
    private readonly TagImportService _tagImportService = tagImportService;
    private readonly TimelineLockService _timelineLockService = timelineLockService;
    private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor = authorizationTokenAccessor;
        
    public async Task MergeTimelineIntoServerTagTimelineAsync(string sourceTimelineKey, CancellationToken cancellationToken)
    {
        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditTimelines);

        // This lookup passes CancellationToken.None, so cancelling the request does not stop this
        // first fetch, while every later call here uses the token.
        var sourceTimeline = await _timelineService
            .GetTimelineAsync(sourceTimelineKey, CancellationToken.None)
            .ConfigureAwait(false);

        if (sourceTimeline is null)
        {
            throw new NotFoundException("Timeline " + sourceTimelineKey + " not found!");
        }
            
        var serverTagTimeline = await _serverTagTimelineService
            .GetServerTagTimelineAsync(sourceTimeline.OwnerId, cancellationToken)
            .ConfigureAwait(false);

        if (serverTagTimeline is null)
        {
            throw new OperationValidationException("Server tag timeline for user " + sourceTimeline.OwnerId + " not found!");
        }
            
        // Keys are compared so that a source that already is the server tag timeline is rejected,
        // rather than being imported into itself and then deleted.
        if (serverTagTimeline.TimelineKey == sourceTimeline.TimelineKey)
        {
            throw new OperationValidationException("Cannot merge same timeline!");
        }

        // Merge into server tag timeline.
        using (await _timelineLockService
                   .LockTimelineForUpdateAsync(serverTagTimeline.TimelineKey, TimeSpan.FromSeconds(10), cancellationToken)
                   .ConfigureAwait(false))
        {
            // The import runs before the delete, so if it throws, the source timeline is left in
            // place.
            await _tagImportService
                .ImportFromTimelineAsync(serverTagTimeline, sourceTimeline, TagMode.ImportMissingPeriods, cancellationToken)
                .ConfigureAwait(false);
        }

        // Delete source timeline.
        using (await _timelineLockService
                   .LockTimelineForUpdateAsync(sourceTimeline.TimelineKey, TimeSpan.FromSeconds(10), cancellationToken)
                   .ConfigureAwait(false))
        {
            // The delete runs only after the target lock is released; if it fails, the tags
            // already imported into the server tag timeline remain.
            await _timelineService
                .DeleteTimelineAsync(
                    sourceTimeline.TimelineKey,
                    "Merged into server tag timeline",
                    null, 
                    cancellationToken
                ).ConfigureAwait(false);
        }
    }
}
