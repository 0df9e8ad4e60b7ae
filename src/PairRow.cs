using System;
using System.Linq;

namespace KBackupBasic;

/// <summary>
/// One pair as shown in the manager.
/// (OriginalSubtitle: "volume › relpath parts").
/// </summary>
public sealed record PairRow(FolderPair Pair, int Number, bool Connected, string BackupFolder, bool BackupExists)
{
    /// <summary>
    /// Id, Name and IsThisPc pass straight through to Pair, so the row never keeps its own copy of
    /// them.
    /// </summary>
    public Guid Id => Pair.Id;
    public string Name => Pair.Name;
    public bool IsThisPc => Pair.IsThisPc;

    /// <summary>
    /// Puts the volume name first, then the parts of the source folder's parent path, joined with "
    /// › "; the folder's own name is left out.
    /// </summary>
    public string OriginalSubtitle =>
        string.Join(" › ", new[] { Pair.VolumeName }
            .Concat(PathText.Parts(PathText.ParentRel(Pair.SourceRelPath))));
}
