namespace Oblatix.ManicTime.Shared.Timelines.ChangeLogs.Schema;

/// <summary>
/// The schema of a timeline's change log, named by its timeline type.
/// </summary>
public record ChangeLogSchema(ChangeLogSchemaType Type);

public record ChangeLogSchemaType(string Name);
