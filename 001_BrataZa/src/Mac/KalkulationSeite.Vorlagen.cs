/*
 * Starts a new calculation from a template and wraps templates so a list can show them by name.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using BrataZa.Core.Modelle;
using BrataZa.Core.Dienste;

namespace BrataZa.Mac;

public partial class KalkulationSeite : UserControl
{
    public async System.Threading.Tasks.Task Neu(KalkVorlage vorlage)
    {
        // Stops without any change if the user may not leave the current calculation or it is
        // locked.
        if (!await DarfVerlassen() || await Gesperrt()) return;
        Laden(null);                       // alles vergessen, erst dann die Vorlage
        Anzeigen(_dienst.Neu(vorlage));
        TitelFeld.Focus();
    }

    private sealed record VorlagenEintrag(KalkVorlage Vorlage)
    {
        /// <summary>
        /// List controls display ToString, so each entry appears as its template name.
        /// </summary>
        public override string ToString() => Vorlage.Name;
    }
}
