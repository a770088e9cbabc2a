/*
 * On non-Windows hosts, points ASP.NET Core data protection at the container's FileXmlRepository;
 * on Windows the framework defaults are left untouched.
 */
using System;
using Autofac;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.DataProtection.XmlEncryption;
using Microsoft.Extensions.DependencyInjection;

internal static class DataProtectionConfigurationExtensions
{
    public static void ConfigureDataProtection(this IServiceCollection services, IContainer container)
    {
        if (OperatingSystem.IsWindows())
        {
            return;
        }

        services
            .AddDataProtection()
            .AddKeyManagementOptions(options =>
            {
                // With this null encryptor the framework hands key XML over in plain form, and
                // FileXmlRepository applies its own AES encryption when it writes.
                options.XmlEncryptor = new NullXmlEncryptor();
                options.XmlRepository = container.Resolve<FileXmlRepository>();
            });
    }
}
