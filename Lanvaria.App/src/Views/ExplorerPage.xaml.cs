using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Lanvaria.App.ViewModels;

namespace Lanvaria.App.Views;

public partial class ExplorerPage : Page
{
    private readonly ExplorerViewModel _vm;

    public ExplorerPage(ExplorerViewModel vm)
    {
        _vm = vm;
        // DataContext is set before InitializeComponent, so the bindings it creates find the view
        // model at once.
        DataContext = vm;
        InitializeComponent();
    }

    // Right-click menu of the treemap: same three commands as the lists. Opened from
    // the keyboard, it is placed below the focused rectangle.
    private void OnTreemapContextMenuOpening(object sender, ContextMenuEventArgs e)
    {
        // Setting Handled cancels the opening, so nothing appears when no treemap item is under
        // the menu.
        if (Treemap.ContextItem?.FullPath is not { } path)
        {
            e.Handled = true;
            return;
        }
        var menu = Fill(Treemap.ContextMenu, path);
        // A negative CursorLeft means the menu was opened from the keyboard, not by a right-click.
        var atCursor = e.CursorLeft >= 0.0;
        menu.Placement = atCursor ? System.Windows.Controls.Primitives.PlacementMode.MousePoint
                                 : System.Windows.Controls.Primitives.PlacementMode.Bottom;
        menu.PlacementTarget = Treemap;
        // At the cursor the rectangle must be empty, or it would override the mouse point.
        menu.PlacementRectangle = atCursor ? Rect.Empty : Treemap.ContextRect;
    }

    // Right-click menu of a file list. Right-clicking a row also selects it, so the
    // commands always act on the row the menu opened on.
    private void OnListContextMenuOpening(object sender, ContextMenuEventArgs e)
    {
        var list = (ListView)sender;
        // Only a mouse opening reselects; from the keyboard the current selection is kept.
        if (e.CursorLeft >= 0.0 && ItemUnder(list, e.OriginalSource) is { } hit)
            list.SelectedItem = hit;

        var path = list.SelectedItem switch
        {
            DirNodeViewModel node => node.FullPath,
            FileRow file => file.FullPath,
            _ => null,
        };
        if (path is null)
        {
            e.Handled = true;
            return;
        }
        var menu = Fill(list.ContextMenu, path);
        var atCursor = e.CursorLeft >= 0.0;
        menu.Placement = atCursor ? System.Windows.Controls.Primitives.PlacementMode.MousePoint
                                 : System.Windows.Controls.Primitives.PlacementMode.Bottom;
        // Opened from the keyboard, the menu is anchored on the selected row rather
        // than on the list.
        menu.PlacementTarget = atCursor ? list
            : list.ItemContainerGenerator.ContainerFromItem(list.SelectedItem) as UIElement ?? list;
    }

    private static object? ItemUnder(ItemsControl list, object source)
    {
        // Walks up from the clicked element and stops at the list, so a click on empty list space
        // yields null.
        for (DependencyObject? o = source as DependencyObject; o is not null && o != list; o = VisualTreeHelper.GetParent(o))
            if (o is ListViewItem)
                return list.ItemContainerGenerator.ItemFromContainer(o);
        return null;
    }

    private ContextMenu Fill(ContextMenu? menu, string path)
    {
        // The items are rebuilt on every opening so CommandParameter carries the current path. A
        // control without a ContextMenu fails here.
        menu!.Items.Clear();
        menu.Items.Add(Item("Ouvrir dans l'Explorateur", _vm.OpenInExplorerCommand, path));
        menu.Items.Add(Item("Copier le chemin", _vm.CopyPathCommand, path));
        menu.Items.Add(new Separator());
        menu.Items.Add(Item("Ajouter aux exclusions", _vm.AddExclusionCommand, path));
        return menu;
    }

    private static MenuItem Item(string header, System.Windows.Input.ICommand command, string path)
        => new() { Header = header, Command = command, CommandParameter = path };

    // Keyboard expansion of the tree rows: Left collapses or moves to the parent row,
    // Right expands, Enter toggles.
    private void OnTreeKeyDown(object sender, KeyEventArgs e)
    {
        // Keys pressed with any modifier keep their default handling.
        if (Tree.SelectedItem is not DirNodeViewModel row || Keyboard.Modifiers != ModifierKeys.None) return;
        var index = Tree.SelectedIndex;
        switch (e.Key)
        {
            case Key.Left when row.IsExpanded:
                _vm.Collapse(row, index);
                KeepOnRow(row, focus: true);
                e.Handled = true;
                break;
            // Only reached for collapsed rows, because the expanded case above is tested first.
            case Key.Left when row.Level > 0:
                // Scans back to the nearest row with a smaller level, the parent. Levels 0,1,2,2
                // with the last row selected stop at index 1.
                while (--index >= 0 && _vm.Rows[index].Level >= row.Level) { }
                if (index >= 0) Select(_vm.Rows[index]);
                e.Handled = true;
                break;
            // Right on a leaf or an expanded row is left unhandled.
            case Key.Right when row.HasChildren && !row.IsExpanded:
                _vm.Expand(row, index);
                KeepOnRow(row, focus: true);
                e.Handled = true;
                break;
            case Key.Enter:
                _vm.Toggle(row, index);
                KeepOnRow(row, focus: true);
                e.Handled = true;
                break;
        }
    }

    // The row's own expander button.
    private void OnExpanderClick(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { DataContext: DirNodeViewModel row } fe) return;
        var container = ItemsControl.ContainerFromElement(Tree, fe);
        // The index is -1 when the button has no row container.
        var index = container is null ? -1 : Tree.ItemContainerGenerator.IndexFromContainer(container);
        _vm.Toggle(row, index);
        // A click leaves keyboard focus where the click put it.
        KeepOnRow(row, focus: false);
    }

    private void Select(DirNodeViewModel row)
    {
        Tree.SelectedItem = row;
        Tree.ScrollIntoView(row);
        // No focus is set when no container has been generated for the row.
        if (Tree.ItemContainerGenerator.ContainerFromItem(row) is UIElement container) container.Focus();
    }

    // Rebuilding the rows can move the selection; keep it on the row and bring the row
    // into view once layout has run.
    private void KeepOnRow(DirNodeViewModel row, bool focus)
    {
        Tree.SelectedItem = row;
        // Loaded priority runs after layout, so the rebuilt row has a container to scroll to and
        // focus.
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, new System.Action(() =>
        {
            Tree.ScrollIntoView(row);
            if (focus && Tree.ItemContainerGenerator.ContainerFromItem(row) is UIElement container)
                container.Focus();
        }));
    }

    // The first column takes the spare width (at least Column.NameMin); the other
    // columns keep their own width.
    private void OnListSizeChanged(object sender, SizeChangedEventArgs e)
    {
        if (sender is not ListView { View: GridView view } list || view.Columns.Count == 0) return;
        var others = view.Columns.Skip(1).Sum(c => c.ActualWidth);
        // With the resource missing, the minimum is 0.
        var min = TryFindResource("Column.NameMin") is double m ? m : 0.0;
        // The scroll bar width is always subtracted, whether a vertical scroll bar shows or not.
        var chrome = SystemParameters.VerticalScrollBarWidth + list.Padding.Left + list.Padding.Right
                   + list.BorderThickness.Left + list.BorderThickness.Right;
        // List 800, other columns 300, chrome 20: the first column gets 480, but never less than
        // the minimum.
        view.Columns[0].Width = Math.Max(min, list.ActualWidth - others - chrome);
    }
}
