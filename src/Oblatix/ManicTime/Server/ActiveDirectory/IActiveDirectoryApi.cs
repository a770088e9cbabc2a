namespace Oblatix.ManicTime.Server.ActiveDirectory;

/// <summary>
/// Access to the Active Directory, registered on Windows only.
/// </summary>
public interface IActiveDirectoryApi;
