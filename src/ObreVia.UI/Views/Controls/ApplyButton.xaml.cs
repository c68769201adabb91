using System.Windows.Controls;

namespace ObreVia.UI.Views.Controls
{
    /// <summary>
    /// Interaction logic for ApplyButton.xaml
    /// </summary>
    public partial class ApplyButton : UserControl
    {
        public ApplyButton()
        {
            // Behaviour and layout are defined in the XAML.
            InitializeComponent();
        }
    }
}
