using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using Lanvaria.Core.Common;
using Lanvaria.Core.Drives;
using Lanvaria.Core.Scan;

namespace Lanvaria.App.ViewModels;

/// <summary>
/// Carte d'un disque : compteurs, barre proportionnelle au remplissage, état de santé, boutons
/// d'état. La barre montre la place OCCUPÉE.
/// </summary>
public sealed partial class DriveCardViewModel : ObservableObject
{
    public DriveCardViewModel(DriveCard drive)
    {
        Drive = drive;
        // Clamped at zero so a drive that reports more free than total space never gives a
        // negative used count or bar.
        UsedBytes = Math.Max(0, drive.Total - drive.Free);
        // A divisor of at least 1 avoids a division by zero when a drive reports zero total; both
        // stars then come out as 0.
        var total = Math.Max(1, drive.Total);
        // Star widths are fractions of the total. For example, 60 GB used of 100 GB gives 0.6
        // against 0.4 free.
        UsedStar = new GridLength((double)UsedBytes / total, GridUnitType.Star);
        FreeStar = new GridLength((double)Math.Max(0, drive.Free) / total, GridUnitType.Star);
        HealthState = DriveStatus.Health(drive);
    }

    public DriveCard Drive { get; }
    public string Root => Drive.Root;
    public string Title => DriveStatus.Title(Drive);
    public string Kind => DriveStatus.Kind(Drive);

    /// <summary>Le texte brut de l'état ; « inconnue » quand la santé n'a pas pu être lue.</summary>
    public string HealthText => HealthState == HealthState.Unknown ? "Santé inconnue" : Drive.Health;

    /// <summary>L'état catégorisé, depuis le détail (pas reconstruit depuis le libellé).</summary>
    public HealthState HealthState { get; }

    public bool IsHealthAlarming => HealthState is HealthState.Warning or HealthState.Failing;

    public long UsedBytes { get; }
    public string UsedText => ByteFormat.Format(UsedBytes);
    public string FreeText => ByteFormat.Format(Drive.Free);
    public string TotalText => ByteFormat.Format(Drive.Total);

    /// <summary>La barre : la place occupée au premier plan, la libre en fond.</summary>
    public GridLength UsedStar { get; }
    public GridLength FreeStar { get; }

    // ---------------- Analyse d'un dossier choisi ----------------

    /// <summary>Place liée à ce qu'on analyse, avec l'écart par rapport au dossier déjà analysé.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasComparison))]
    private string? _comparisonText;

    public bool HasComparison => ComparisonText != null;

    [ObservableProperty]
    private bool _isScanning;

    [ObservableProperty]
    private double _progressPercent;

    [ObservableProperty]
    private string _progressText = "";

    [ObservableProperty]
    private string _currentFolder = "";

    /// <summary>
    /// Progress is the bytes seen measured against UsedBytes. When completed is set, the bar is
    /// forced to 100 whatever the byte count.
    /// </summary>
    public void ShowProgress(ScanProgress? p, bool completed = false, long? completedFiles = null)
    {
        var bytes = p?.Bytes ?? 0;
        ProgressPercent = completed ? 100 : DriveProgress.Percent(bytes, UsedBytes);
        // On completion, a supplied final file count wins over the last progress report. A missing
        // report counts as zero files.
        var files = completed && completedFiles.HasValue ? completedFiles.Value : p?.Files ?? 0;
        // Floored rather than rounded, so 99.6 shows as 99 until completion sets 100.
        ProgressText = Fr.Files(files) + " · " + Math.Floor(ProgressPercent).ToString("0", Fr.Culture) + " %";
        CurrentFolder = completed ? "Terminé" : p?.CurrentDir ?? "";
    }
}
