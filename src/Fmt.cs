using System.Globalization;

namespace KBackupBasic;

/// <summary>Times, counts, sizes and durations the way the window and the tray say them.</summary>
public static class Fmt
{
    /// <summary>A UTC time in local words: "Today 14:05", "Yesterday 09:12" or "3 Dec 2026 14:05".</summary>
    public static string When(DateTime utc)
    {
        var local = (utc.Kind == DateTimeKind.Local ? utc : DateTime.SpecifyKind(utc, DateTimeKind.Utc)).ToLocalTime();
        var time = local.ToString("t", CultureInfo.CurrentCulture);
        var today = DateTime.Now.Date;
        if (local.Date == today) return "Today " + time;
        if (local.Date == today.AddDays(-1)) return "Yesterday " + time;
        return local.ToString("d MMM yyyy", CultureInfo.CurrentCulture) + " " + time;
    }

    /// <summary>"1 file", "2 files", "1,204 files".</summary>
    public static string Count(int n, string noun)
        => n.ToString("N0", CultureInfo.CurrentCulture) + " " + noun + (n == 1 ? "" : "s");

    public static string Bytes(long bytes)
    {
        if (bytes < 1024) return Count((int)bytes, "byte");
        string[] units = ["KB", "MB", "GB", "TB"];
        double value = bytes;
        var unit = -1;
        do { value /= 1024; unit++; } while (value >= 1024 && unit < units.Length - 1);
        return value.ToString(value < 10 ? "0.0" : "0", CultureInfo.CurrentCulture) + " " + units[unit];
    }

    /// <summary>"42s", "3m 05s", "1h 02m".</summary>
    public static string Duration(TimeSpan span)
    {
        if (span < TimeSpan.Zero) span = TimeSpan.Zero;
        if (span.TotalMinutes < 1) return $"{(int)span.TotalSeconds}s";
        if (span.TotalHours < 1) return $"{(int)span.TotalMinutes}m {span.Seconds:00}s";
        return $"{(int)span.TotalHours}h {span.Minutes:00}m";
    }
}
