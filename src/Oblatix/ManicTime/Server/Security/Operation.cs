namespace Oblatix.ManicTime.Server.Security;

/// <summary>
/// What a server role may allow its users to do.
/// </summary>
public enum Operation
{
    EditSettings,
    EditScreenshotsSettings,
    CreateSetup,
    EditTimelines,
    ViewUsers
}
