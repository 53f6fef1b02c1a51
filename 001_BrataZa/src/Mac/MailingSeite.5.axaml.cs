using Avalonia.Controls;

namespace BrataZa.Mac;

public partial class MailingSeite : UserControl
{
}
