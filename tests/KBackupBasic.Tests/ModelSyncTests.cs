namespace KBackupBasic.Tests;

/// <summary>The sync jobs as the program joins them: BackupModel over a platform, into OneDrive.</summary>
public class ModelSyncTests
{
    [Fact]
    public async Task SyncNowCopiesThenIsUpToDate_AndPreviewCopiesNothing()
    {
        using var pf = new ModelPlatform();
        var od = pf.Folder("OneDrive");
        pf.Hints = () => [od];
        var docs = pf.Folder("home", "Documents");
        File.WriteAllText(Path.Combine(docs, "letter.txt"), "hello");
        var m = new BackupModel(pf);
        Assert.Null(m.AddPair(docs, Path.Combine(od, "Docs")));

        SyncRun? previewed = null;
        m.PreviewReady += r => previewed = r;
        var idleAgain = false;
        m.Changed += () => idleAgain = !m.Busy;
        var preview = await m.Preview();
        Assert.Same(preview, previewed);
        // The window and the tray hear that the model is idle again.
        Assert.True(idleAgain);
        Assert.Contains(preview!.PreviewLines, l => l.StartsWith("Documents/letter.txt"));
        Assert.False(File.Exists(Path.Combine(od, "Docs", "letter.txt")));
        Assert.Empty(m.History);

        var first = await m.Sync();
        Assert.Equal("hello", File.ReadAllText(Path.Combine(od, "Docs", "letter.txt")));
        Assert.Equal("letter.txt", Assert.Single(first!.Changes).RelPath);
        Assert.Equal(first.Id, m.SelectedRunId);
        Assert.Equal("1 file copied", m.Config.Pairs[0].LastSummary);

        var second = await m.Sync();
        Assert.Equal("Everything is up to date", second!.Headline);
        Assert.Equal([second.Id, first.Id], m.History.Select(r => r.Id));
    }
}
