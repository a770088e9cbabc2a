/*
 * A fixed message written to the application log at stop.
 */
namespace Oblatix.ManicTime.Shared.Logging.LogEntries;

public class ApplicationStopLogEntry
{
    public string Message => "Application stopped.";
}
