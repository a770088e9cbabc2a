/*
 * Registers WindowsActiveDirectoryApi as one shared IActiveDirectoryApi, only on Windows; on other
 * systems the builder comes back unchanged.
 */
using System;
using Autofac;
using Autofac.Core;

namespace Oblatix.ManicTime.Server.ActiveDirectory;

public static class ActiveDirectoryConfigurationExtensions
{
    public static ContainerBuilder RegisterActiveDirectory(this ContainerBuilder builder)
    {
        if (OperatingSystem.IsWindows())
        {
            builder
                .RegisterType<WindowsActiveDirectoryApi>()
                .As<IActiveDirectoryApi>()
                .SingleInstance();
        }

        // Returning the builder lets registrations be chained.
        return builder;
    }
}
