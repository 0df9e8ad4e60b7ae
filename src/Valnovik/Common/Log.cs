using System.IO;

namespace Valnovik.Common;

/// <summary>A plain text log: one time-stamped line per event, appended. A log that can't be
/// written never stops the program.</summary>
public sealed class Log(string file)
{
    private readonly object _gate = new();

    public string FilePath { get; } = file;

    public void Write(string line)
    {
        try
        {
            lock (_gate)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(FilePath))!);
                File.AppendAllText(FilePath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss}  {line}{Environment.NewLine}");
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }
}
