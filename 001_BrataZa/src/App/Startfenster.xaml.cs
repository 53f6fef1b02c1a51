using System;
using System.Windows;
using System.Windows.Media.Animation;

namespace BrataZa.App;

/// <summary>
/// Das Fenster, das beim Start von BrataZa aufgeht und die Version zeigt. Es blendet sich beim Laden
/// ein und auf Anforderung wieder aus.
/// </summary>
public partial class StartFenster : Window
{
    /// <summary>Die Zeit, die das Startfenster stehen bleibt.</summary>
    public static readonly TimeSpan Dauer = TimeSpan.FromSeconds(2.2);

    private static readonly Duration Blende = new(TimeSpan.FromSeconds(0.4));

    public StartFenster()
    {
        InitializeComponent();
        VersionText.Text = "Version " + App.AnzeigeVersion;

        // Fades the window in from 0 to 1 over 0.4 s once it has loaded.
        Loaded += (_, _) => BeginAnimation(OpacityProperty,
            new DoubleAnimation(0, 1, Blende) { EasingFunction = new QuadraticEase() });
    }

    /// <summary>Blendet das Fenster aus und schließt es danach.</summary>
    public void Ausblenden()
    {
        // With no start value, the animation runs from the current opacity, so fading out during
        // the fade-in goes on without a jump.
        var animation = new DoubleAnimation(0, Blende) { EasingFunction = new QuadraticEase() };
        // The window closes only after the fade-out ends and stays open until then.
        animation.Completed += (_, _) => Close();
        BeginAnimation(OpacityProperty, animation);
    }
}
