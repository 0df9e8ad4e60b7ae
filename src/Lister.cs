namespace KBackupBasic;

public static class Lister
{
    // One listing per directory: it reads the name, the type, the attributes, the size and
    // the time, and nothing else.
    private static readonly EnumerationOptions Everything = new()
    {
        AttributesToSkip = FileAttributes.None, IgnoreInaccessible = false,
        RecurseSubdirectories = false, ReturnSpecialDirectories = false,
        MatchType = MatchType.Simple
    };

    public static List<Entry> List(string dir, bool isBackup, BackupPlatform platform,
                                   ref int skippedLinks, List<string> staleTemps)
    {
        var info = new DirectoryInfo(dir);
        var results = new List<Entry>();

        foreach (var fsInfo in info.EnumerateFileSystemInfos("*", Everything))
        {
            string name = fsInfo.Name;

            // Temporary names are checked before ignore rules, so a leftover still reaches the
            // cleanup list.
            if (IgnoreRules.IsOwnTemp(name))
            {
                // A leftover temporary file is never part of the data. On the backup side it
                // is collected for cleanup; on the active side it is left where it is.
                if (isBackup)
                    staleTemps.Add(fsInfo.FullName);
                continue;
            }

            if (IgnoreRules.IsIgnored(name))
                continue;

            FileAttributes attrs;
            // Attributes from the platform are merged with the file system's own, so later hidden,
            // system and cloud checks see both.
            try { attrs = fsInfo.Attributes | platform.ExtraAttributes(fsInfo.FullName); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { continue; }

            // Hidden and system entries are filtered only on the live side; the backup side keeps
            // them.
            if (!isBackup && IgnoreRules.IsHiddenOrSystem(attrs)) continue;

            // A reparse point that is not a cloud placeholder is a link when it has a link
            // target; one whose target cannot be read is treated as a link too.
            bool isLink = false;
            // Cloud placeholders are reparse points too, so they are kept as ordinary entries
            // instead of being tested as links.
            if ((attrs & FileAttributes.ReparsePoint) != 0 && !CloudFiles.IsCloudPlaceholder(attrs))
            {
                try { isLink = fsInfo.LinkTarget != null; }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { isLink = true; }
            }
            if (isLink && !isBackup)
            {
                // The active side is mirrored without following links.
                skippedLinks++;
                continue;
            }

            bool isDir = (attrs & FileAttributes.Directory) != 0;
            long size = 0;
            if (!isDir)
            {
                // An unreadable size drops the entry entirely, while an unreadable time below
                // keeps it with DateTime.MinValue.
                try { size = ((FileInfo)fsInfo).Length; }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { continue; }
            }

            DateTime mtime;
            try { mtime = fsInfo.LastWriteTimeUtc; }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { mtime = DateTime.MinValue; }

            // Links survive only on the backup side, flagged by IsLink.
            results.Add(new Entry(fsInfo.FullName, name, isDir, size, mtime, attrs, isLink));
        }

        return results;
    }
}
