/*
 * Makes checkbox columns in every DataGrid toggle on the first click. A class handler catches the
 * mouse press on any cell, finds the owning grid, enters edit mode and flips the checkbox.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace BrataZa.App;

/// <summary>
/// Haken in Rastern per einfachem Klick auf die Zelle setzen oder entfernen,
/// ohne die Zelle vorher auszuwählen.
/// </summary>
public static class Haekchen
{
    public static void Einschalten()
        => EventManager.RegisterClassHandler(typeof(DataGridCell), UIElement.PreviewMouseLeftButtonDownEvent,
            new MouseButtonEventHandler(Klick));

    private static void Klick(object sender, MouseButtonEventArgs e)
    {
        var zelle = sender as DataGridCell;
        if (zelle is null || zelle.Column is not DataGridCheckBoxColumn || zelle.IsReadOnly) return;

        var lage = zelle as DependencyObject;
        while (lage != null && lage is not DataGrid) lage = VisualTreeHelper.GetParent(lage);
        if (lage is not DataGrid liste || liste.IsReadOnly) return;

        // Marking the press handled stops the grid's normal select-first click.
        e.Handled = true;
        zelle.Focus();
        liste.CurrentCell = new DataGridCellInfo(zelle);
        liste.BeginEdit();
        // The CheckBox is only present once editing has begun; a null state becomes checked.
        if (zelle.Content is CheckBox haken)
        {
            haken.IsChecked = haken.IsChecked != true;
            // Committing the whole row right away writes the new value to the bound item.
            liste.CommitEdit(DataGridEditingUnit.Row, true);
        }
    }
}
