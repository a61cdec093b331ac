using Lanvaria.Core.Startup;

namespace Lanvaria.App.ViewModels;

/// <summary>Groupe affiché dans la liste, avec son compte et son intitulé. Intitulé FR de chaque groupe.</summary>
public sealed class StartupGroupViewModel
{
    public StartupGroupViewModel(string title, IReadOnlyList<StartupRowViewModel> rows)
    {
        Title = title;
        Rows = rows;
    }

    public string Title { get; }

    public IReadOnlyList<StartupRowViewModel> Rows { get; }

    /// <summary>Le compte est annoncé dans l'intitulé du groupe : l'utilisateur voit ce qu'il contient.</summary>
    public int Count => Rows.Count;

    /// <summary>
    /// The count is read from Rows on each access, and no change notification is raised for it.
    /// </summary>
    public string Header => $"{Title} · {Fr.Count(Count)}";
}
