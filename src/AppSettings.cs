/*
 * Holds the app's settings, with defaults for a fresh instance.
 */
namespace ZenroFen;

public sealed class AppSettings
{
    public string ComputerName { get; set; } = string.Empty;

    public bool ShowOnNewCard { get; set; } = false;

    public bool StartAtLogin { get; set; } = true;

    public string WindowMode { get; set; } = "Normal";

    public string KioskIpAddress { get; set; } = "127.0.0.1";

    public int KioskPort { get; set; } = 5050;

    public string? LastAutoShutdownAttemptDate { get; set; }

    public long SelectedClassroomId { get; set; }

    public string? ClassroomAccessToken { get; set; }
}
