using System.Windows.Controls;

namespace ObreVia.UI.Views.Controls
{
    /// <summary>
    /// Interaction logic for FileTasksPanel.xaml
    /// </summary>
    public partial class FileTasksPanel : UserControl
    {
        public FileTasksPanel()
        {
            // Behaviour and layout are defined in the XAML.
            InitializeComponent();
        }
    }
}
