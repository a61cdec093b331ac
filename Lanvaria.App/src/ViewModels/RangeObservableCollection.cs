using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;

namespace Lanvaria.App.ViewModels;

/// <summary>
/// Une collection observable qui insère ou retire un lot d'éléments en une seule notification
/// (Reset) : une liste virtualisée ne se remet en page qu'une fois par lot, quelle que soit sa taille.
/// </summary>
public sealed class RangeObservableCollection<T> : ObservableCollection<T>
{
    public void InsertRange(int index, IEnumerable<T> items)
    {
        CheckReentrancy();
        var at = index;
        foreach (var item in items)
            Items.Insert(at++, item);
        // Nothing inserted, nothing to announce.
        if (at != index)
            RaiseReset();
    }

    public void RemoveRange(int index, int count)
    {
        CheckReentrancy();
        if (count <= 0)
            return;
        for (var i = 0; i < count; i++)
            Items.RemoveAt(index);
        RaiseReset();
    }

    private void RaiseReset()
    {
        OnPropertyChanged(new PropertyChangedEventArgs(nameof(Count)));
        OnPropertyChanged(new PropertyChangedEventArgs("Item[]"));
        OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
    }
}
