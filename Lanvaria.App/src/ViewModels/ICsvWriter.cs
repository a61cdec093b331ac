using Lanvaria.Core.Storage;

namespace Lanvaria.App.ViewModels;

/// <summary>Écrit les lignes du journal dans un fichier CSV.</summary>
public interface ICsvWriter
{
    void Write(IReadOnlyList<JournalRow> rows, string path);
}
