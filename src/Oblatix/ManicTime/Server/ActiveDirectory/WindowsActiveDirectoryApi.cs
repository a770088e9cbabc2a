/*
 * An Active Directory access type with no members, supported on Windows only.
 */
using System.Runtime.Versioning;

namespace Oblatix.ManicTime.Server.ActiveDirectory;

[SupportedOSPlatform("windows")]
public class WindowsActiveDirectoryApi : IActiveDirectoryApi;
