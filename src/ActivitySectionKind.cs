#nullable disable warnings

namespace KBackupBasic
{
    /// <summary>
    /// Sections of an activity report; the order here is the order they are declared in.
    /// </summary>
    public enum ActivitySectionKind { Stopped, Problems, Notes, Attention, SkippedNames, SkippedTypes, SkippedCloud, Copied, LeftAlone }
}
