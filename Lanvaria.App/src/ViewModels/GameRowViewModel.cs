/*
 * Turns one installed game into a row of the games list, showing its name, launcher label, size,
 * folder, badges and a phrase for when it was last played, with a tooltip. The row keeps the game
 * as first read in Original, apart from the displayed Game. When NeedsEstimate is true, the owning
 * GamesViewModel can later call ApplyEstimate with a game whose date comes from the files on disk;
 * that swaps the shown values and raises the change notices. Opening the folder and uninstalling
 * are handed to the owner. The uninstall button is disabled while the owner is busy and only
 * re-checks that when RefreshCommands is called.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using Lanvaria.App.Dialogs;
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Extensions.DependencyInjection;
using Lanvaria.Core.Games;

namespace Lanvaria.App.ViewModels;

public sealed partial class GameRowViewModel : ObservableObject
{
    public const string EstimatedToolTip =
        "Estimé d'après le fichier modifié le plus récemment dans le dossier du jeu, " +
        "une mise à jour du jeu compte aussi.";

    private readonly GamesViewModel _owner;
    [ObservableProperty] private InstalledGame _game;
    [ObservableProperty] private string _lastPlayedText;
    [ObservableProperty] private string _lastPlayedToolTip;
    [ObservableProperty] private bool _isStale;
    [ObservableProperty] private IReadOnlyList<GameBadge> _badges;
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(HasStatus))] private string? _statusText;

    internal GameRowViewModel(GamesViewModel owner, InstalledGame original, InstalledGame game,
        IReadOnlyList<GameBadge> badges, IReadOnlyList<string> dependencies, bool folderExists,
        bool stale, DateTime nowUtc)
    {
        _owner = owner;
        Original = original;
        _game = game;
        _badges = badges;
        Dependencies = dependencies;
        // Set once here and also used as the CanExecute of OpenFolderCommand, so the button never
        // re-checks it. It needs an existing folder and a non-blank install path.
        CanOpenFolder = folderExists && !string.IsNullOrWhiteSpace(game.InstallPath);
        _isStale = stale;
        var lastPlayed = LastPlayed(game, nowUtc);
        _lastPlayedText = lastPlayed.Text;
        _lastPlayedToolTip = lastPlayed.ToolTip;
    }

    internal InstalledGame Original { get; }

    /// <summary>Vrai pour les launchers qui ne donnent pas la date du dernier lancement,
    /// qu'il faut donc estimer depuis les fichiers du jeu sur le disque.</summary>
    internal bool NeedsEstimate =>
        Original.LastPlayedUtc is null && Original.Source != LastPlayedSource.Launcher && CanOpenFolder;

    /// <summary>
    /// HasBadges and AccessibleName are computed from several properties, so setting Badges alone
    /// does not announce them; they are raised by hand after the new values are in place.
    /// </summary>
    internal void ApplyEstimate(InstalledGame estimated, bool stale, IReadOnlyList<GameBadge> badges, DateTime nowUtc)
    {
        Game = estimated;
        IsStale = stale;
        Badges = badges;
        var lastPlayed = LastPlayed(estimated, nowUtc);
        LastPlayedText = lastPlayed.Text;
        LastPlayedToolTip = lastPlayed.ToolTip;
        OnPropertyChanged(nameof(HasBadges));
        OnPropertyChanged(nameof(AccessibleName));
    }

    public string Name => Game.Name;

    public string LauncherText => LauncherLabel(Game.Launcher);

    /// <summary>
    /// A negative size counts as 0. For example, -1 gives 0, so sorting by size never sees a
    /// negative value.
    /// </summary>
    public long Size => Math.Max(0, Game.SizeBytes);

    public string SizeText => SizeOrDash(Game.SizeBytes);

    public string Folder => Game.InstallPath ?? "";

    public string FolderToolTip => Folder.Length > 0 ? Folder : "Dossier inconnu";

    public bool CanOpenFolder { get; }

    public bool HasBadges => Badges.Count > 0;

    public IReadOnlyList<string> Dependencies { get; }

    public bool HasDependencies => Dependencies.Count > 0;

    public bool HasStatus => StatusText is not null;

    /// <summary>
    /// Example: "Portal, Steam, taille inconnue, dernier lancement hier", followed by each badge
    /// label after a comma, then the dependencies joined by spaces.
    /// </summary>
    public string AccessibleName =>
        $"{Name}, {LauncherText}, {(SizeText == "-" ? "taille inconnue" : SizeText)}, dernier lancement {LastPlayedText}" +
        (HasBadges ? ", " + string.Join(", ", Badges.Select(b => b.Label)) : "") +
        (HasDependencies ? ", " + string.Join(" ", Dependencies) : "");

    public string UninstallName => "Désinstaller " + Name + " via le launcher";

    public string OpenFolderName => "Ouvrir le dossier de " + Name;

    [RelayCommand(CanExecute = nameof(CanOpenFolder))]
    private void OpenFolder() => _owner.OpenFolder(this);

    private bool CanUninstall() => !_owner.IsBusy;

    [RelayCommand(CanExecute = nameof(CanUninstall))]
    private Task UninstallAsync() => _owner.UninstallAsync(this);

    internal void RefreshCommands() => UninstallCommand.NotifyCanExecuteChanged();

    public static string SizeOrDash(long bytes) => bytes > 0 ? Lanvaria.Core.Common.ByteFormat.Format(bytes) : "-";

    public static string LauncherLabel(Launcher l) => l switch
    {
        Launcher.Steam => "Steam",
        Launcher.Epic => "Epic Games",
        Launcher.Ubisoft => "Ubisoft Connect",
        Launcher.Rockstar => "Rockstar",
        Launcher.BattleNet => "Battle.net",
        Launcher.Riot => "Riot",
        _ => "Autre"
    };

    private static (string Text, string ToolTip) LastPlayed(InstalledGame game, DateTime nowUtc)
    {
        // With no date, the tooltip tells apart a launcher that records launches but has none for
        // this game from a launcher that gives no date at all.
        if (game.LastPlayedUtc is not { } lastPlayed)
        {
            return ("inconnu", game.Source == LastPlayedSource.Launcher
                ? "Le launcher n'a enregistré aucun lancement de ce jeu."
                : "Le launcher ne donne pas la date du dernier lancement.");
        }

        var absolute = Local(lastPlayed).ToString("dd/MM/yyyy HH:mm", Fr.Culture);
        var relative = Relative(lastPlayed, nowUtc);
        // A date taken from the newest file on disk gets "(estimé)" after the phrase, and the
        // tooltip explains how it was estimated.
        return game.Source == LastPlayedSource.FichierLePlusRecent
            ? (relative + " (estimé)", absolute + ". " + EstimatedToolTip)
            : (relative, absolute);
    }

    /// <summary>
    /// A date of Unspecified kind is taken as UTC before being shown in local time.
    /// </summary>
    private static DateTime Local(DateTime d) =>
        d.Kind == DateTimeKind.Local ? d : DateTime.SpecifyKind(d, DateTimeKind.Utc).ToLocalTime();

    private static DateTime Utc(DateTime d) => d.Kind == DateTimeKind.Local ? d.ToUniversalTime() : d;

    public static string Relative(DateTime whenUtc, DateTime nowUtc)
    {
        var when = Utc(whenUtc);
        var now = Utc(nowUtc);
        // A date in the future, for example from a clock set ahead, is shown as today rather than
        // as a negative count.
        if (when > now)
        {
            return "aujourd'hui";
        }

        // Days are counted between calendar dates in UTC. So 23:50 one day and 00:10 the next day
        // give 1, which reads "hier".
        var days = (int)(now.Date - when.Date).TotalDays;
        if (days <= 0)
        {
            return "aujourd'hui";
        }

        if (days == 1)
        {
            return "hier";
        }

        // Mois calendaires écoulés, en tenant compte du jour du mois.
        var months = (now.Year - when.Year) * 12 + now.Month - when.Month - (now.Day < when.Day ? 1 : 0);
        // Example: last played 20 Jan, now 5 Feb gives 1 - 1 = 0 months, so the text is "il y a 16
        // jours". Last played 15 Jan, now 14 Mar gives 3 - 1 - 1 = 1, so the text is "il y a 1
        // mois".
        if (months < 1)
        {
            return $"il y a {days} jours";
        }

        if (months < 12)
        {
            return $"il y a {months} mois";
        }

        // Whole years only, so 23 months reads "il y a 1 an".
        var years = months / 12;
        return years == 1 ? "il y a 1 an" : $"il y a {years} ans";
    }
}

public sealed record GameBadge(GameBadgeKind Kind, string Label, string ToolTip)
{
    public bool IsAttention => Kind is GameBadgeKind.Recovering or GameBadgeKind.Interrupted
        or GameBadgeKind.Partial;
}

public sealed record GameSortOption(GameSort Value, string Label);
