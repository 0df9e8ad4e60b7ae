namespace KBackupBasic;

/// <summary>A copy that failed; the message says why in words a person can act on.</summary>
public sealed class CopyFailure(string message, Exception? inner = null) : IOException(message, inner);

/// <summary>The file's contents are only in the cloud, and a backup never downloads them.</summary>
public sealed class CloudOnlyFile(string path) : IOException(path);

public static class IoProblems
{
    // ERROR_DISK_FULL and ERROR_HANDLE_DISK_FULL; Mono reports ENOSPC as the latter.
    public static bool IsDiskFull(Exception ex) => ex is IOException && (ex.HResult & 0xFFFF) is 0x70 or 0x27;
}

public static class Copier
{
    private const int BufferSize = 1 << 20;

    /// <summary>
    /// Copies into a *.kbtmp beside the destination and moves it into place only when it is
    /// complete, so an interrupted copy never leaves a half-written file under the real name.
    /// </summary>
    public static void CopyFile(string from, string to, DateTime mtimeUtc, BackupPlatform platform,
        CancellationToken token, Action<long> progress)
    {
        token.ThrowIfCancellationRequested();
        // Opening an online-only file would make OneDrive download it.
        if (CloudFiles.IsCloudOnly(File.GetAttributes(from) | platform.ExtraAttributes(from))) throw new CloudOnlyFile(from);

        string temp = to + ".kbtmp";
        var stage = CopyStage.ReadOriginal;
        try
        {
            using (var input = new FileStream(from, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 1 << 16, FileOptions.SequentialScan))
            {
                stage = CopyStage.WriteBackup;
                using var output = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 16);
                var buffer = new byte[BufferSize];
                long done = 0;
                while (true)
                {
                    token.ThrowIfCancellationRequested();
                    stage = CopyStage.ReadOriginal;
                    int n = input.Read(buffer, 0, buffer.Length);
                    if (n == 0) break;
                    stage = CopyStage.WriteBackup;
                    output.Write(buffer, 0, n);
                    done += n;
                    progress(done);
                }
            }
            if (mtimeUtc > DateTime.MinValue) File.SetLastWriteTimeUtc(temp, mtimeUtc);

            stage = CopyStage.ReplaceBackup;
            // A read-only old copy would refuse to be replaced.
            if (File.Exists(to) && (File.GetAttributes(to) & FileAttributes.ReadOnly) != 0)
                File.SetAttributes(to, File.GetAttributes(to) & ~FileAttributes.ReadOnly);
            File.Move(temp, to, true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or OperationCanceledException)
        {
            try { File.Delete(temp); } catch (Exception gone) when (gone is IOException or UnauthorizedAccessException) { }
            // A source that vanished is left as it is: the runner says it was moved or deleted.
            if (ex is OperationCanceledException || stage == CopyStage.ReadOriginal && ex is FileNotFoundException or DirectoryNotFoundException) throw;
            throw new CopyFailure(Reason(stage, ex), ex);
        }
    }

    private static string Reason(CopyStage stage, Exception ex)
    {
        bool reading = stage == CopyStage.ReadOriginal;
        if (IoProblems.IsDiskFull(ex)) return "There isn't enough free space for its copy.";
        if (ex is UnauthorizedAccessException)
            return reading ? "Windows didn't allow KBackup to read it." : "Windows didn't allow KBackup to write its copy.";
        return stage switch
        {
            CopyStage.ReadOriginal => "It couldn't be read: " + ex.Message,
            CopyStage.WriteBackup => "Its copy couldn't be written: " + ex.Message,
            _ => "The old copy couldn't be replaced: " + ex.Message,
        };
    }
}
