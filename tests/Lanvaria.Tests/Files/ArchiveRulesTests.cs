/*
 * Exercises ArchiveDeletionCheck with paths under the temporary folder. It covers the name and
 * kind rules of PairRefusal, the proposal and scope refusals of Resolve, and the rechecks of a
 * simulated set against a real file whose size changes.
 */
using Lanvaria.Core.Files;

namespace Lanvaria.Tests.Files;

/// <summary>
/// The refusals of ArchiveDeletionCheck that come before its real-path step. RealPath resolves
/// only drive-letter paths (Windows), so past the scope a set resolves here as FolderLinked, and the
/// sibling-size, part and recycle-bin rules behind it are reached on Windows only.
/// </summary>
public class ArchiveRulesTests
{
    private static readonly string Folder = Path.Combine(Path.GetTempPath(), "lanvaria-archives", "dl");
    private static readonly string Archive = Path.Combine(Folder, "mods.zip");

    /// <summary>
    /// Only the folder named after the archive (mods for mods.zip), with kind extraite, passes. A
    /// folder of another name or in a sub-folder, an image pair pointing at that folder, and an
    /// unknown kind are all refused.
    /// </summary>
    [Theory]
    [InlineData("mods", "extraite", null)]
    [InlineData("autre", "extraite", ArchiveDeletionCheck.PairMismatch)]
    [InlineData("sous-dossier/mods", "extraite", ArchiveDeletionCheck.PairMismatch)]
    [InlineData("mods", "paire-img", ArchiveDeletionCheck.PairMismatch)]
    [InlineData("mods", "inconnue", ArchiveDeletionCheck.UnknownKind)]
    public void Pair_must_be_the_folder_or_image_of_the_same_name_beside_the_archive(string related, string kind, string? refusal) =>
        Assert.Equal(refusal, ArchiveDeletionCheck.PairRefusal(Archive, Folder,
            new ArchiveFinding(Archive, 2_000_000, kind, Path.Combine(Folder, related), "")));

    /// <summary>
    /// dl is not among the findings. node_modules and steam are proposed but refused by scope,
    /// steam because its folder is the path handed to ForCurrentUser.
    /// </summary>
    [Theory]
    [InlineData("dl", false, ArchiveDeletionCheck.NotFromAnalysis)]
    [InlineData("node_modules", true, ArchiveDeletionCheck.OutOfScope)]
    [InlineData("steam", true, ArchiveDeletionCheck.OutOfScope)]
    public void Archive_not_proposed_or_out_of_scope_is_refused(string folder, bool proposed, string refusal)
    {
        var archive = Path.Combine(Folder, "..", folder, "mods.zip");
        // The related folder is the archive path without its four-character .zip extension.
        var finding = new ArchiveFinding(Path.GetFullPath(archive), 2_000_000, "extraite", Path.GetFullPath(archive)[..^4], "");
        var check = new ArchiveDeletionCheck(proposed ? [finding] : [], null,
            ArchiveScope.ForCurrentUser([Path.GetFullPath(Path.Combine(Folder, "..", "steam"))]));

        Assert.Equal(refusal, check.Resolve(archive).Refusal);
    }

    [Fact]
    public void Recheck_keeps_the_simulated_refusal_and_refuses_a_part_changed_or_foreign()
    {
        using var tree = new TempTree();
        var part = tree.File("mods.zip", 1_000);
        var simulated = new ArchiveSet(part, [new ArchivePart(part, 1_000, File.GetLastWriteTimeUtc(part).ToFileTimeUtc())], 1_000, null);
        var check = new ArchiveDeletionCheck([], null, ArchiveScope.ForCurrentUser());

        Assert.Equal(ArchiveDeletionCheck.NotFromAnalysis, check.Recheck(null));
        Assert.Equal(ArchiveDeletionCheck.OutOfScope, check.Recheck(simulated with { Refusal = ArchiveDeletionCheck.OutOfScope }));
        Assert.Null(check.RecheckPart(simulated, part));
        Assert.Equal(ArchiveDeletionCheck.NotAPart, check.RecheckPart(simulated, tree.File("autre.zip", 1_000)));
        // Rewriting mods.zip at 1,001 bytes no longer matches the recorded part, so the same path
        // is now refused as SetChanged.
        tree.File("mods.zip", 1_001);
        Assert.Equal(ArchiveDeletionCheck.SetChanged, check.RecheckPart(simulated, part));
    }
}
