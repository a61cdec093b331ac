namespace Lanvaria.Tests.Caches;

/// <summary>
/// A test of a step that only Windows can run: the path guard needs drive-letter paths, which
/// Path.GetFullPath never yields elsewhere, and the deleters open Win32 handles. Skipped, with
/// that reason, on any other system.
/// </summary>
public sealed class WindowsFactAttribute : FactAttribute
{
    public const string Reason = "Windows seulement : PathGuard exige des chemins à lettre de lecteur (Path.GetFullPath n'en rend jamais hors Windows) et les suppressions passent par des handles Win32.";

    public WindowsFactAttribute()
    {
        if (!OperatingSystem.IsWindows()) Skip = Reason;
    }
}

/// <inheritdoc cref="WindowsFactAttribute"/>
public sealed class WindowsTheoryAttribute : TheoryAttribute
{
    public WindowsTheoryAttribute()
    {
        if (!OperatingSystem.IsWindows()) Skip = WindowsFactAttribute.Reason;
    }
}
