using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Lanvaria.App.Services;

namespace Lanvaria.App.ViewModels;

/// <summary>
/// Base des pages qui montrent l'analyse des disques : suit l'état de la <see cref="ScanSession"/>
/// partagée (en cours, enregistrement, erreur) et porte le bouton « Analyser » / « Annuler ».
/// </summary>
public abstract partial class ScanAwareViewModel : ObservableObject
{
    protected ScanAwareViewModel(ScanSession session, IUiDispatcher ui)
    {
        Session = session;
        Ui = ui;
        // The fields are set directly: the virtual OnSessionStateChanged must not run before the
        // derived constructor has set its own fields.
        _isScanning = session.IsScanning;
        _isFinishing = session.IsFinishing;
        _scanError = session.Error;
        // The session raises its events on the UI thread (its worker callbacks are posted there).
        Session.StateChanged += (_, _) => OnSessionStateChanged();
    }

    protected ScanSession Session { get; }

    protected IUiDispatcher Ui { get; }

    [ObservableProperty]
    private bool _isScanning;

    /// <summary>L'analyse est finie et ses résultats s'enregistrent : elle ne peut plus être annulée.</summary>
    [ObservableProperty]
    private bool _isFinishing;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasScanError))]
    private string? _scanError;

    public bool HasScanError => ScanError is not null;

    public virtual string ScanButtonText => IsFinishing ? "Enregistrement…" : IsScanning ? "Annuler" : "Analyser";

    private bool CanScanToggle() => !IsFinishing;

    /// <summary>Le bouton d'analyse : lance l'analyse des disques, ou l'annule pendant qu'elle tourne.</summary>
    [RelayCommand(CanExecute = nameof(CanScanToggle))]
    private void ScanToggle() => OnScanToggle();

    protected virtual void OnScanToggle()
    {
        if (Session.IsScanning)
            Session.Cancel();
        else
            // StartAsync catches its own failures and reports them through Error.
            _ = Session.StartAsync();
    }

    /// <summary>Recopie l'état de la session ; les pages y ajoutent leur propre mise à jour.</summary>
    protected virtual void OnSessionStateChanged()
    {
        IsScanning = Session.IsScanning;
        IsFinishing = Session.IsFinishing;
        ScanError = Session.Error;
        OnPropertyChanged(nameof(ScanButtonText));
        ScanToggleCommand.NotifyCanExecuteChanged();
    }
}
