// Stand-ins for .NET 5+ members that .NET Framework 4.8 and Mono lack and that neither PolySharp nor
// Polyfill supplies: FolderBrowserDialog.InitialDirectory and UseDescriptionForTitle,
// ObjectDisposedException.ThrowIf, FileAttributes.None, IReadOnlySet<T> and
// FileSystemInfo.LinkTarget. They are C# 14 extension members, so the callers stay as written.
using System.Collections;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using System.Text;

namespace System.Collections.Generic
{
    /// <summary>A read-only view of a set. A class here, since an interface can't take the
    /// conversion from HashSet that the callers rely on.</summary>
    public sealed class IReadOnlySet<T>(ISet<T> set) : IReadOnlyCollection<T>
    {
        public int Count => set.Count;
        public bool Contains(T item) => set.Contains(item);
        public IEnumerator<T> GetEnumerator() => set.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => set.GetEnumerator();

        [return: NotNullIfNotNull(nameof(set))]
        public static implicit operator IReadOnlySet<T>?(HashSet<T>? set) => set is null ? null : new(set);
    }
}

// In namespace System, so every file finds them without a using.
namespace System
{
    internal static class FrameworkGaps
    {
        extension(FolderBrowserDialog dialog)
        {
            // .NET Framework's dialog starts in SelectedPath.
            public string InitialDirectory { set => dialog.SelectedPath = value; }

            // .NET Framework's dialog always shows its Description inside it, under its own title.
            public bool UseDescriptionForTitle { set { } }
        }

        extension(ObjectDisposedException)
        {
            public static void ThrowIf(bool condition, object instance)
            {
                if (condition) throw new ObjectDisposedException(instance?.GetType().FullName);
            }
        }

        extension(FileAttributes)
        {
            public static FileAttributes None => 0;
        }

        extension(FileSystemInfo info)
        {
            /// <summary>Where a link points, or null when the entry is no link.</summary>
            public string? LinkTarget
            {
                get
                {
                    if ((info.Attributes & FileAttributes.ReparsePoint) == 0) return null;
                    if (Environment.OSVersion.Platform == PlatformID.Win32NT) return info.FullName;
                    var buffer = new byte[4096];
                    int n = ReadLink(info.FullName, buffer, buffer.Length);
                    if (n < 0) throw new IOException("The link “" + info.FullName + "” can't be read.");
                    return Encoding.UTF8.GetString(buffer, 0, n);
                }
            }
        }

        [DllImport("libc", EntryPoint = "readlink", SetLastError = true)]
        private static extern int ReadLink(string path, byte[] buffer, int size);
    }
}
