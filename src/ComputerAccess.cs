/*
 * Holds one computer's access state: its role, which starts as "Pending"; an Enabled flag that
 * defaults to false; its classroom; the announcement and auto-shutdown switches; and a Revision
 * number.
 */
namespace ZenroFen;

public sealed class ComputerAccess
{
    public string DeviceId { get; set; } = "";
    public string? DisplayName { get; set; }
    public string? RenameError { get; set; }
    public string Role { get; set; } = "Pending";
    public bool Enabled { get; set; }
    public long? ClassroomId { get; set; }
    public string ClassroomName { get; set; } = "";
    public bool AnnouncementsEnabled { get; set; }
    public bool AutoShutdownEnabled { get; set; }

    public string? AutoShutdownTime { get; set; }
    public long Revision { get; set; }
}
