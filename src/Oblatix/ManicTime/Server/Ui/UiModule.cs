using Autofac;
using Oblatix.ManicTime.Shared.Mediator;

namespace Oblatix.ManicTime.Server.Ui;

public class UiModule : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        // Built once over the assembly that holds RequestTypeCache.
        builder.Register(_ => new RequestTypeCache(typeof(RequestTypeCache).Assembly)).SingleInstance();
    }
}
