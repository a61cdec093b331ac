using CommunityToolkit.Mvvm.Input;

namespace Lanvaria.App.ViewModels;

/// <summary>Un dossier exclu des analyses, dans la liste de la page Réglages, avec son bouton « Retirer ».</summary>
public sealed partial class ExclusionRowViewModel
{
    private readonly SettingsViewModel _owner;

    public ExclusionRowViewModel(SettingsViewModel owner, string path)
    {
        _owner = owner;
        Path = path;
    }

    public string Path { get; }

    [RelayCommand]
    private void Remove() => _owner.RemoveExclusion(this);

    public override string ToString() => Path;
}
