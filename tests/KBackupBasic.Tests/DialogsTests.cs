using System.Reflection;
using Valnovik.Common;

namespace KBackupBasic.Tests;

/// <summary>A test that needs a display: skipped where none is set (run it under Xvfb).</summary>
public sealed class DialogsDisplayFactAttribute : FactAttribute
{
    public DialogsDisplayFactAttribute()
    {
        if (Environment.OSVersion.Platform == PlatformID.Unix && string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DISPLAY")))
            Skip = "Needs a display; run under Xvfb.";
    }
}

public sealed class DialogsDisplayTheoryAttribute : TheoryAttribute
{
    public DialogsDisplayTheoryAttribute() => Skip = new DialogsDisplayFactAttribute().Skip;
}

[CollectionDefinition("Dialogs display", DisableParallelization = true)]
public sealed class DialogsDisplay;

[Collection("Dialogs display")]
public class DialogsTests
{
    // Acts on the dialog once the modal loop has shown it; the program has no hook for this, so
    // a timer on the same thread finds the form. A dialog that never closes is closed after
    // five seconds so a failing test can't hang the run.
    private static void WhenShown(Action<Form> act)
    {
        var timer = new System.Windows.Forms.Timer { Interval = 50 };
        int ticks = 0;
        timer.Tick += (_, _) =>
        {
            var form = Application.OpenForms.OfType<DialogForm>().FirstOrDefault(f => f.Visible);
            if (form is null && ++ticks < 100) return;
            timer.Dispose();
            if (form is null) return;
            try { act(form); }
            finally { if (!form.IsDisposed && form.Visible) form.Close(); }
        };
        timer.Start();
    }

    // Every control inside root, at any depth; the window tests find theirs through it too.
    internal static IEnumerable<Control> All(Control root) => root.Controls.Cast<Control>().SelectMany(c => All(c).Prepend(c));

    private static IEnumerable<T> All<T>(Control root) where T : Control => All(root).OfType<T>();

    private static Button ButtonOf(Form form, string text) => All<Button>(form).Single(b => b.Text == text);

    [DialogsDisplayFact]
    public void NoteShowsHeadingTextAndOk()
    {
        string? caption = null, shown = null;
        bool hasIcon = false;
        WhenShown(form =>
        {
            caption = form.Text;
            shown = string.Join("|", All<Label>(form).Select(l => l.Text));
            hasIcon = All<PictureBox>(form).Any(p => p.Image is not null);
            ButtonOf(form, "OK").PerformClick();
        });
        // As Program.Report calls it: no owner, the product as caption.
        ValnovikDialogs.Note(null, Identity.Product, "Something went wrong", "Your files are safe.", TaskDialogIcon.Warning);
        Assert.Equal("KBackup", caption);
        Assert.Equal("Something went wrong|Your files are safe.", shown);
        Assert.True(hasIcon);
    }

    [DialogsDisplayFact]
    public void LockedRowOpensOnlyTheLockedBox()
    {
        var feature = Locked.Catalog.Features.Single(f => f.Id == "fix-names");
        bool picked = false;
        using var row = new FeatureRow("!", feature.Title, "detail", Color.Teal, feature, selected: true, onPick: () => picked = true);
        string? texts = null;
        string[]? buttons = null;
        bool canType = true;
        WhenShown(form =>
        {
            texts = string.Join("\n", All<Label>(form).Select(l => l.Text));
            buttons = All<Button>(form).Select(b => b.Text).ToArray();
            canType = All<TextBoxBase>(form).Any() || All<LinkLabel>(form).Any() || All<ComboBox>(form).Any();
            ButtonOf(form, "Close").PerformClick();
        });
        typeof(Control).GetMethod("OnClick", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(row, [EventArgs.Empty]);

        Assert.False(picked);
        Assert.Equal(["Close"], buttons);
        Assert.False(canType);
        Assert.Contains(feature.Title, texts);
        Assert.Contains(feature.Description, texts);
        Assert.Contains("This edition of KBackup doesn't include it.", texts);
        Assert.Equal(Color.Transparent, row.FillColor);
    }

    [DialogsDisplayTheory]
    [InlineData("שלום", RightToLeft.Yes)]
    [InlineData("  مرحبا Hello", RightToLeft.Yes)]
    [InlineData("12 Reports", RightToLeft.No)]
    [InlineData("2024", RightToLeft.Yes)]
    public void NameBoxFollowsTheTextsDirection(string typed, RightToLeft expected)
    {
        // In a right-to-left form, a box without letters keeps the form's direction.
        using var form = new Form { RightToLeft = RightToLeft.Yes };
        var box = new TextBox { Parent = form };
        RtlText.Follow(box);
        box.Text = typed;
        Assert.Equal(expected, box.RightToLeft);
    }
}
