using Autofac;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Security.ServerRoles;
using Oblatix.ManicTime.Shared.StartupServices;

namespace Oblatix.ManicTime.Server.Authentication.ManicTime;

/// <summary>
/// Registers sign-in, server roles, the first administrator and the data protection key storage.
/// </summary>
public class ManicTimeAuthenticationModule : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        builder.RegisterType<PasswordHasher>().SingleInstance();
        builder.RegisterType<ServerRoleDatabase>().SingleInstance();
        builder.RegisterType<FirstAdministratorStartupService>().As<IStartupService>().SingleInstance();
        builder.RegisterType<FileXmlRepository>().SingleInstance();
    }
}
