using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace BrataZa.Mac;

public partial class AuswahlSeite : UserControl
{
}
