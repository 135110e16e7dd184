/*
 * Plain row of display strings for one student in the list: name, class, time and status.
 */
namespace ZenroFen.ViewModels;

public sealed class StudentListItem
{
    public string FullName { get; set; } = string.Empty;
    public string ClassName { get; set; } = string.Empty;
    public string TimeText { get; set; } = string.Empty;
    public string StatusText { get; set; } = string.Empty;
}
