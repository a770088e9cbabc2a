using Autofac;
using Oblatix.ManicTime.Server.ServerTagging;
using Oblatix.ManicTime.Shared.Tagging;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Timelines.Locking;

namespace Oblatix.ManicTime.Server.Timelines;

public class TimelinesModule : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        // Exposed as ITimelineService, so ServerTagTimelineService and others get this same
        // SQLite-backed instance.
        builder.RegisterType<TimelineService>().As<ITimelineService>().SingleInstance();
        builder.RegisterType<TimelineLockService>().SingleInstance();
        builder.RegisterType<ServerTagTimelineService>().SingleInstance();
        builder.RegisterType<TagImportService>().SingleInstance();
        builder.RegisterType<ErrorHelper>().SingleInstance();
    }
}
