/*
 * Shows a placeholder user control whose text block displays the title passed in.
 */
using System.Windows.Controls;

namespace NorvaFen.Views
{
    public partial class PlaceholderView : UserControl
    {
        public PlaceholderView(string title)
        {
            InitializeComponent();
            TitleText.Text = title;
        }
    }
}
