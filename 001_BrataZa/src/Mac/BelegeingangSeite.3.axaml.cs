using Avalonia.Controls;

namespace BrataZa.Mac;

public partial class BelegeingangSeite : UserControl
{
}
