using System.Windows.Controls;

namespace NorvaFen.Views
{
    public partial class SettingsView : UserControl
    {
    }
}
