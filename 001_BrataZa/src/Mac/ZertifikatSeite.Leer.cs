using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using BrataZa.Core.Modelle;

namespace BrataZa.Mac;

public partial class ZertifikatSeite : UserControl
{
}
