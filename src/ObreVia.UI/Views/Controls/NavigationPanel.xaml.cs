using System.Windows.Controls;

namespace ObreVia.UI.Views.Controls
{
    /// <summary>
    /// Interaction logic for NavigationPanel.xaml
    /// </summary>
    public partial class NavigationPanel : UserControl
    {
        public NavigationPanel()
        {
            // Behaviour and layout are defined in the XAML.
            InitializeComponent();
        }
    }
}
