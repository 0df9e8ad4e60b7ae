// Stand-in for .NET 5's TaskDialogPage, TaskDialogButton and TaskDialogIcon, which .NET Framework
// 4.8 and Mono lack. It only holds what a page says; Valnovik.Common.ValnovikDialogs shows it.
namespace System.Windows.Forms;

public sealed class TaskDialogIcon
{
    private TaskDialogIcon() { }

    public static TaskDialogIcon Information { get; } = new();
    public static TaskDialogIcon Warning { get; } = new();
}

public sealed class TaskDialogButton(string text)
{
    public string Text { get; set; } = text;

    public static TaskDialogButton OK => new("OK");
}

public sealed class TaskDialogPage
{
    public string? Caption { get; set; }
    public string? Heading { get; set; }
    public string? Text { get; set; }
    public TaskDialogIcon? Icon { get; set; }
    public List<TaskDialogButton> Buttons { get; } = [];
    public TaskDialogButton? DefaultButton { get; set; }
    public bool AllowCancel { get; set; }
}
