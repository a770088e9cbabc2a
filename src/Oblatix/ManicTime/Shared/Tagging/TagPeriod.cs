/*
 * A span of time carrying tag text, read and added through ITimelineService.
 */
namespace Oblatix.ManicTime.Shared.Tagging;

public record TagPeriod(DateTime StartTime, DateTime EndTime, string Tags);
