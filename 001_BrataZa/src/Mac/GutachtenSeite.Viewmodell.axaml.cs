/*
 * Avalonia page whose two button handlers pass clicks on to the GutachtenViewModel in its
 * DataContext, doing nothing when there is no such view model or nothing is chosen.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using BrataZa.Core.Data;
using BrataZa.Core.Formulare;
using BrataZa.Core.Services;
using BrataZa.Core.ViewModels;

namespace BrataZa.Mac;

public partial class GutachtenSeite : UserControl
{
    public GutachtenSeite()
    {
        // Throws if the page is built off the UI thread.
        Dispatcher.UIThread.VerifyAccess();
        InitializeComponent();
    }

    private async void Einlesen_Click(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not GutachtenViewModel vm || vm.ProjektAuswahl == null) return;
        await vm.EinlesenAsync();
    }

    private async void Metallpreise_Click(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not GutachtenViewModel vm || vm.Selected == null) return;
        // Any exception from loading metal prices is caught and dropped, so it never reaches the
        // dispatcher from this async void handler.
        try { await vm.EinlesenMetallpreiseAsync(); } catch { }
    }
}
