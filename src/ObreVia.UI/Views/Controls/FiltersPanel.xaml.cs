using System.Windows.Controls;

namespace ObreVia.UI.Views.Controls
{
    /// <summary>
    /// Interaction logic for FiltersPanel.xaml
    /// </summary>
    public partial class FiltersPanel : UserControl
    {
        public FiltersPanel()
        {
            // Behaviour and layout are defined in the XAML.
            InitializeComponent();
        }
    }
}
