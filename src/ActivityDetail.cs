namespace KBackupBasic;

/// <summary>The kinds of section in a run's detail.</summary>
public enum ActivitySectionKind
{
    /// <summary>The run stopped before it could finish (the fatal reason).</summary>
    Stopped,

    /// <summary>Problems to look at: per-file failures and warnings.</summary>
    Problems,

    /// <summary>What is worth knowing in longer words: pairs skipped, removals held, items left alone.</summary>
    Notes,

    /// <summary>Things a person has to decide and do by hand.</summary>
    Attention,

    /// <summary>Files the run copied.</summary>
    Copied,

    /// <summary>Items skipped because OneDrive can't store the name.</summary>
    SkippedNames,

    /// <summary>Items skipped because OneDrive refuses that file type.</summary>
    SkippedTypes,

    /// <summary>Items skipped because they're online-only on this PC.</summary>
    SkippedCloud,

    /// <summary>Files left alone because the copy in OneDrive is newer.</summary>
    LeftAlone
}

/// <summary>
/// One line inside a section: the primary text, a secondary line under it, and the path it
/// refers to (when there is one) so the view can reveal it in File Explorer.
/// </summary>
public sealed record ActivityLine(string Text, string Detail, string? Path = null, string Tag = "");

/// <summary>One labelled group of a run's detail: a heading, an optional note under it, the lines, and the locked feature it offers, if any.</summary>
public sealed record ActivitySection(ActivitySectionKind Kind, string Title, string? Note,
    IReadOnlyList<ActivityLine> Lines, Valnovik.Common.LockedFeature? Locked = null);

/// <remarks>
/// <para>Turns one <see cref="SyncRun"/> into the sectioned "detail" the Activity view
/// shows: stopped reason, problems, notes, attention, copied files, and the skipped and
/// kept-newer lists. The lists cap at <see cref="MaxLines"/> lines so a run full of mess
/// can't build an unbounded UI; the copied list's footer says how many more there were.</para>
/// </remarks>
public static class ActivityDetail
{
    /// <summary>The most lines one section may hold.</summary>
    public const int MaxLines = 500;

    /// <summary>Build the sections for one run.</summary>
    /// <param name="run">The finished run.</param>
    public static IReadOnlyList<ActivitySection> Sections(SyncRun run)
    {
        // Order of adding is the display order: the stopped reason first, then problems, notes and
        // attention, the skipped lists, copied, and kept-newer last. Empty groups other than
        // Copied are left out.
        var sections = new List<ActivitySection>();
        if (run.Fatal != null)
            sections.Add(new(ActivitySectionKind.Stopped, "Stopped", null,
                [new(run.Fatal, "")]));
        // Headings carry the full count, not the capped line count, so a run with 900 errors says
        // 900 though only 500 lines appear.
        if (run.Errors.Count > 0)
            sections.Add(new(ActivitySectionKind.Problems, $"Problems ({run.Errors.Count})",
                null, Lines(run.Errors), Locked: Locked.RepairTools));
        if (run.Notes.Count > 0)
            sections.Add(new(ActivitySectionKind.Notes, "Notes", null, Lines(run.Notes)));
        if (run.Conflicts.Count > 0)
            sections.Add(new(ActivitySectionKind.Attention, $"Needs your attention ({run.Conflicts.Count})", null, Lines(run.Conflicts)));

        // Each skipped kind is filtered before the cap, so the heading shows the full count while
        // at most MaxLines lines are built.
        var skippedNames = run.Skipped.Where(s => s.Kind == SkipKind.Name).ToList();
        if (skippedNames.Count > 0)
            sections.Add(new(ActivitySectionKind.SkippedNames,
                $"Skipped: names OneDrive can't store ({skippedNames.Count})",
                "OneDrive can't store these names (invisible characters, a space or a dot at the end, " +
                "a name Windows reserves such as CON, or \" * : < > ? \\ |), so they were skipped and not copied. " +
                "Rename them on your drive to back them up; the name after the arrow is what OneDrive would " +
                "have made of it.",
                [.. skippedNames.Take(MaxLines).Select(s => new ActivityLine(
                    OneDriveNames.Visible(UiText.LeafOf(s.RelPath)) + "  →  " + s.Detail,
                    UiText.FolderOf(s.PairName, s.RelPath), s.Path))],
                Locked: Locked.FixNames));
        var skippedTypes = run.Skipped.Where(s => s.Kind == SkipKind.Type).ToList();
        if (skippedTypes.Count > 0)
            sections.Add(new(ActivitySectionKind.SkippedTypes,
                $"Skipped: file types OneDrive refuses ({skippedTypes.Count})", null,
                [.. skippedTypes.Take(MaxLines).Select(s => new ActivityLine(s.PairName + "/" + s.RelPath, s.Detail, s.Path))]));
        var cloudOnly = run.Skipped.Where(s => s.Kind == SkipKind.CloudOnly).ToList();
        if (cloudOnly.Count > 0)
            sections.Add(new(ActivitySectionKind.SkippedCloud,
                $"Skipped: only in the cloud, not on this PC ({cloudOnly.Count})",
                "These files are online-only (OneDrive's cloud icon): their contents aren't on this PC, " +
                "and KBackup never downloads files to back them up. To include one, right-click it in File " +
                "Explorer and choose “Always keep on this device”, then sync again.",
                [.. cloudOnly.Take(MaxLines).Select(s => new ActivityLine(s.PairName + "/" + s.RelPath, "", s.Path))]));

        var copied = run.Changes.Take(MaxLines).Select(c => new ActivityLine(
            UiText.LeafOf(c.RelPath),
            UiText.FolderOf(c.PairName, c.RelPath) + "  ·  " + Fmt.Bytes(c.Size),
            c.Path, UiText.ChangeBadge(c.Kind))).ToList();
        // The footer counts what never reached this list: ChangesOmitted plus anything past
        // MaxLines. With 620 changes and 30 omitted, 500 lines show and the footer reads "…and 150
        // more"; at exactly 500 changes and none omitted there is no footer.
        var copiedFoot = run.Changes.Count == 0
            ? "No files needed copying."
            : run.ChangesOmitted > 0 || run.Changes.Count > MaxLines
                ? "…and " + (run.ChangesOmitted + Math.Max(0, run.Changes.Count - MaxLines)).ToString("N0") + " more (the log file has everything)."
                : null;
        // Copied is always added, even when empty, so the view always has this section; its note
        // then says nothing needed copying.
        sections.Add(new(ActivitySectionKind.Copied, "Copied", copiedFoot, copied));

        if (run.KeptNewer.Count > 0)
            sections.Add(new(ActivitySectionKind.LeftAlone, $"Left alone — the copy in OneDrive is newer ({run.KeptNewer.Count})",
                null, Lines(run.KeptNewer)));
        return sections;
    }

    /// <summary>Turn a list of log lines into <see cref="ActivityLine"/>s, capped at <see cref="MaxLines"/>.</summary>
    internal static List<ActivityLine> Lines(IEnumerable<string> items)
        => [.. items.Take(MaxLines).Select(t => new ActivityLine(t, ""))];
}
