using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Navigation;
using Lanvaria.App.Shell;
using Lanvaria.App.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using Wpf.Ui.Controls;

namespace Lanvaria.App.Views;

/// <summary>
/// The window: navigation among the pages, the page host, the close guard and the window's saved
/// place.
/// </summary>
public partial class MainWindow : FluentWindow
{
    /// <summary>The navigation entries, in the order shown.</summary>
    private static readonly (string Title, Type Page)[] Pages =
    [
        ("Tableau de bord", typeof(DashboardPage)),
        ("Explorateur", typeof(ExplorerPage)),
        ("Caches", typeof(CachesPage)),
        ("Restes de logiciels", typeof(LeftoversPage)),
        ("Jeux", typeof(GamesPage)),
        ("Doublons", typeof(DuplicatesPage)),
        ("Machines virtuelles", typeof(VmsPage)),
        ("Check-up", typeof(CheckupPage)),
        ("Démarrage", typeof(StartupPage)),
        ("Historique", typeof(HistoryPage)),
        ("Réglages", typeof(SettingsPage)),
    ];

    private readonly IServiceProvider _services;
    private readonly CloseGuardViewModel _closeGuard;
    private bool _closed;

    public MainWindow(IServiceProvider services, CloseGuardViewModel closeGuard)
    {
        _services = services;
        _closeGuard = closeGuard;
        InitializeComponent();
        CloseGuardOverlay.DataContext = closeGuard;
        Navigation.ItemsSource = Pages.Select(p => p.Title).ToList();

        // The Frame binds F5 and Escape to its own refresh and stop: these keys are left to the
        // window's bindings (the page's shortcuts or the disk scan).
        foreach (var command in new[] { NavigationCommands.Refresh, NavigationCommands.BrowseStop })
        {
            PageFrame.CommandBindings.Add(new CommandBinding(command, (_, _) => { }, (_, e) =>
            {
                e.CanExecute = false;
                e.ContinueRouting = true;
                e.Handled = true;
            }));
        }

        closeGuard.QuitRequested += (_, _) =>
        {
            if (!_closed)
            {
                Close();
            }
        };
        Closed += (_, _) => _closed = true;

        RestorePlacement();
        // The first page is shown once the window is loaded, after the caller has set StartPage.
        Loaded += (_, _) => ShowPage(StartPage ?? typeof(DashboardPage));
    }

    /// <summary>The first page shown; null shows the dashboard.</summary>
    public Type? StartPage { get; set; }

    /// <summary>The page on screen.</summary>
    public Page? CurrentPage { get; private set; }

    private void ShowPage(Type pageType)
    {
        var index = Array.FindIndex(Pages, p => p.Page == pageType);
        // Selecting the entry navigates through OnNavigationChanged.
        Navigation.SelectedIndex = index < 0 ? 0 : index;
    }

    private void OnNavigationChanged(object sender, SelectionChangedEventArgs e)
    {
        if (Navigation.SelectedIndex < 0)
        {
            return;
        }

        // Pages are transient: each showing takes a fresh page from the services.
        var page = (Page)_services.GetRequiredService(Pages[Navigation.SelectedIndex].Page);
        CurrentPage = page;
        PageScroller.VerticalScrollBarVisibility = PageHost.HostScrollingEnabledFor(page)
            ? ScrollBarVisibility.Auto
            : ScrollBarVisibility.Disabled;
        PageScroller.ScrollToTop();
        PageFrame.Navigate(page);
    }

    private void OnPageNavigated(object sender, NavigationEventArgs e)
    {
        // No back navigation: the journal would keep every page shown alive.
        while (PageFrame.CanGoBack)
        {
            PageFrame.RemoveBackEntry();
        }
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        // During a clean the guard takes over and shows its choice over the window.
        if (_closeGuard.ShouldBlockClose())
        {
            e.Cancel = true;
            return;
        }

        SavePlacement();
        base.OnClosing(e);
    }

    private void RestorePlacement()
    {
        var screens = new Rect(SystemParameters.VirtualScreenLeft, SystemParameters.VirtualScreenTop,
            SystemParameters.VirtualScreenWidth, SystemParameters.VirtualScreenHeight);
        var placement = WindowPlacement.Fit(WindowPlacement.Load(WindowPlacement.DefaultPath), screens,
            new Size(MinWidth, MinHeight));
        if (placement is null)
        {
            return;
        }

        WindowStartupLocation = WindowStartupLocation.Manual;
        Left = placement.Left;
        Top = placement.Top;
        Width = placement.Width;
        Height = placement.Height;
        if (placement.Maximized)
        {
            WindowState = WindowState.Maximized;
        }
    }

    private void SavePlacement()
    {
        // Maximized or minimized, the frame saved is the one the window returns to.
        var frame = WindowState == WindowState.Normal ? new Rect(Left, Top, Width, Height) : RestoreBounds;
        if (frame.IsEmpty)
        {
            return;
        }

        new WindowPlacement(frame.Left, frame.Top, frame.Width, frame.Height, WindowState == WindowState.Maximized)
            .Save(WindowPlacement.DefaultPath);
    }
}
