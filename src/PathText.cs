namespace KBackupBasic;

/// <summary>
/// Path comparison and relative paths. Windows paths ignore case; relative paths are written with
/// "/" so they read the same in the manifest, the activity list and the drive's profile.
/// </summary>
public static class PathText
{
    private static readonly char[] Separators = ['/', '\\'];

    /// <summary>The full path without a trailing separator, except for a root such as "C:\".</summary>
    public static string Full(string path)
    {
        var full = Path.GetFullPath(path);
        var trimmed = full.TrimEnd(Separators);
        // A root keeps its separator: "C:\" and "/" stay as they are.
        return trimmed.Length == 0 || trimmed.EndsWith(':') ? full : trimmed;
    }

    public static bool Same(string a, string b) => string.Equals(Full(a), Full(b), StringComparison.OrdinalIgnoreCase);

    /// <summary>Either folder holds the other, or they are the same.</summary>
    public static bool Overlaps(string a, string b) => IsInsideOrSame(a, b) || IsInsideOrSame(b, a);

    public static bool IsInsideOrSame(string path, string root) => Relative(path, root) is not null;

    /// <summary>The last part of a path; a drive root goes by itself.</summary>
    public static string NameOf(string path)
    {
        var name = LastPart(path);
        return name.Length == 0 ? path : name;
    }

    /// <summary>The path below root with "/" between parts, "" for root itself, or null when the
    /// path is not inside root.</summary>
    public static string? Relative(string path, string root)
    {
        var p = Full(path);
        var r = Full(root);
        if (string.Equals(p, r, StringComparison.OrdinalIgnoreCase)) return "";
        // The separator check keeps "D:\Photos2" from counting as inside "D:\Photos".
        var prefix = r.EndsWith("\\") || r.EndsWith("/") ? r : r + Path.DirectorySeparatorChar;
        if (!p.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) return null;
        return string.Join("/", Parts(p.Substring(prefix.Length)));
    }

    public static string[] Parts(string rel) => rel.Split(Separators, StringSplitOptions.RemoveEmptyEntries);

    /// <summary>The folder part of a relative path: "a/b/c" gives "a/b", "c" gives "".</summary>
    public static string ParentRel(string rel)
    {
        var parts = Parts(rel);
        return parts.Length <= 1 ? "" : string.Join("/", parts.Take(parts.Length - 1));
    }

    public static string LastPart(string rel) => Parts(rel).LastOrDefault() ?? "";
}
