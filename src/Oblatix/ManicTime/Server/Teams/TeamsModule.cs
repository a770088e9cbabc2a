using Autofac;
using Oblatix.ManicTime.Server.Users.Filtering;
using Oblatix.ManicTime.Shared.Teams;

namespace Oblatix.ManicTime.Server.Teams;

public class TeamsModule : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        // Each is one instance for the container's life, shared by all callers.
        builder.RegisterType<TeamDatabase>().SingleInstance();
        builder.RegisterType<TeamMembersChecker>().SingleInstance();
        builder.RegisterType<VisibleUsersChecker>().SingleInstance();
    }
}
