/*
 * Gets the NetBIOS name of the domain through the Windows netapi32 join-information call, falling
 * back to the machine name. The call hands back a buffer owned by the API, which the method reads
 * and then releases in a finally block so it is freed on both the domain and the non-domain path.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace Oblatix.ManicTime.Shared.Windows;

[SupportedOSPlatform("windows")]
public static class SharedWindowsHelper
{
    /// <summary>
    /// Join status that NetGetJoinInformation reports when the machine is joined to a domain.
    /// </summary>
    private const int NetSetupDomainName = 3;

    /// <summary>
    /// The NetBIOS name of the domain the machine is joined to, else the machine's name.
    /// </summary>
    public static string GetMachineNetBiosDomain()
    {
        // A nonzero result means the call failed and no buffer was handed out, so it returns
        // before the try block and frees nothing.
        if (NetGetJoinInformation(null, out var name, out var joinStatus) != 0)
            return Environment.MachineName;

        try
        {
            return joinStatus == NetSetupDomainName ? Marshal.PtrToStringUni(name)! : Environment.MachineName;
        }
        finally
        {
            // The buffer is returned for any join status, so it is freed even when the workgroup
            // or machine name path is taken.
            NetApiBufferFree(name);
        }
    }

    [DllImport("netapi32.dll", CharSet = CharSet.Unicode)]
    private static extern int NetGetJoinInformation(string? server, out IntPtr name, out int joinStatus);

    [DllImport("netapi32.dll")]
    private static extern int NetApiBufferFree(IntPtr buffer);
}
