/*
 * Tests PathGuard against one fixed GuardContext. It checks the reason text for each protected or
 * invalid path and the throw from EnsureDeletable. It also checks the narrow case of
 * C:\Windows\Temp, which is protected yet may be emptied. Last, it checks CacheRuleSafety.Check,
 * which adds mode and depth rules to the guard for a cache target.
 */
using Lanvaria.Core.Caches;
using Lanvaria.Core.Common;

namespace Lanvaria.Tests.Caches;

public class GuardTests
{
    /// <summary>
    /// Windows folder, user profile, Program Files, then the personal folders. Here Documents is
    /// the only one.
    /// </summary>
    private static readonly GuardContext Context =
        new(@"C:\Windows", @"C:\Users\u", @"C:\Program Files", [@"C:\Users\u\Documents"]);

    /// <summary>"" when the path may be deleted, otherwise the guard's reason.</summary>
    [WindowsTheory]
    [InlineData(@"C:\Users\u\AppData\Local\Temp\x.tmp", "")]
    [InlineData(@"C:\Windows\Temp\x.tmp", "")]
    [InlineData(@"C:\", "Racine de disque")]
    [InlineData(@"C:\Windows\System32\drivers", "Dossier système Windows")]
    [InlineData(@"C:\Program Files\WindowsApps\app", "Applications Windows protégées")]
    [InlineData(@"C:\Users\u\Documents\notes.txt", "Dossier personnel (Documents)")]
    [InlineData(@"C:\Users", "Dossier personnel")]
    [InlineData(@"C:\Users\u\AppData\Local", "")]
    [InlineData(@"C:\Dev\projet\.git\objects", "Dépôt Git")]
    [InlineData(@"C:\Users\u\AppData\Local\PROGRA~1\x", "Chemin ambigu (nom court ou flux)")]
    [InlineData(@"C:\Users\u\AppData\Local\x.txt:flux", "Chemin ambigu (nom court ou flux)")]
    [InlineData(@"Temp\x.tmp", "Chemin relatif ou invalide")]
    public void Guard_refuses_protected_paths_with_their_reason(string path, string reason)
    {
        var guard = new PathGuard(Context);

        // An empty reason means allowed. IsProtected must be true exactly when a reason is
        // expected, and why must match it.
        Assert.Equal(reason != "", guard.IsProtected(path, out var why));
        Assert.Equal(reason, why);
        if (reason != "") Assert.Throws<ProtectedPathException>(() => guard.EnsureDeletable(path));
    }

    [WindowsFact]
    public void Only_the_exact_emptiable_windows_folders_may_be_emptied()
    {
        var guard = new PathGuard(Context);

        Assert.True(guard.IsProtected(@"C:\Windows\Temp", out _));
        // Windows\Temp is refused for deletion but allowed for emptying, while Windows\Logs stays
        // refused with the system-folder reason.
        Assert.True(guard.MayEmpty(@"C:\Windows\Temp", out _));
        Assert.False(guard.MayEmpty(@"C:\Windows\Logs", out var why));
        Assert.Equal("Dossier système Windows", why);
    }

    /// <summary>The checks every scanned cache target passes, null when it may be cleaned.</summary>
    [WindowsTheory]
    [InlineData(RuleMode.Contents, @"C:\Users\u\AppData\Local\Demo\Cache", null)]
    [InlineData(RuleMode.Contents, @"C:\Windows\Temp", null)]
    [InlineData(RuleMode.Folder, @"C:\Windows\Temp", "Dossier protégé (Dossier système Windows).")]
    [InlineData(RuleMode.Contents, @"C:\Windows\Logs", "Son contenu est protégé (Dossier système Windows).")]
    [InlineData(RuleMode.Contents, @"C:\Users\u\Documents\Cache", "Son contenu est protégé (Dossier personnel (Documents)).")]
    [InlineData(RuleMode.Folder, @"C:\Users\u\AppData\Local", "Dossier qui contient d'autres données que le cache.")]
    [InlineData(RuleMode.Contents, @"C:\Cache", "Dossier placé directement à la racine d'un disque.")]
    [InlineData(RuleMode.Contents, @"C:\Outils\Cache", "Chemin trop proche de la racine du disque pour être un cache.")]
    [InlineData(RuleMode.Contents, @"Cache\Demo", "Chemin relatif ou invalide.")]
    [InlineData(RuleMode.RecycleBin, @"C:\Users\u\AppData\Local\Demo\Cache", "Cette règle ne nettoie aucun chemin elle-même.")]
    public void Rule_safety_refuses_what_is_not_a_rebuildable_cache(RuleMode mode, string path, string? refusal)
    {
        // A safe rule whose only path is the tested path, so only the mode and path change the
        // verdict.
        var rule = new CacheRule("demo", "Démo", "Applications", [path], "d", RiskLevel.Safe, true, "c", [], null, false, true, mode);
        // Null means cleanable, otherwise the refusal sentence. Contents mode on Windows\Temp
        // passes, but Folder mode fails. C:\Cache fails as a child of a root, and C:\Outils\Cache
        // as too shallow.
        Assert.Equal(refusal, CacheRuleSafety.Check(rule, path, new PathGuard(Context), Context));
    }
}
