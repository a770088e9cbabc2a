namespace Oblatix.ManicTime.Shared.Timelines.ChangeLogs;

/// <summary>
/// A change-log entry; EntityId is the id of the entity it made or changed.
/// </summary>
public record Change(string EntityId);
