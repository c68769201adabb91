using System.Windows.Controls;

namespace ObreVia.UI.Views.Controls
{
    /// <summary>
    /// Interaction logic for AdvancedFiltersPanel.xaml
    /// </summary>
    public partial class AdvancedFiltersPanel : UserControl
    {
        public AdvancedFiltersPanel()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Inhibit user to enter non-numeric data.
        /// </summary>
        public void TextBox_PreviewTextInput(object sender, System.Windows.Input.TextCompositionEventArgs e)
        {
            // Each text chunk must parse as a number, so a lone decimal separator or minus sign is
            // rejected.
            e.Handled = !double.TryParse(e.Text, out _);
        }

        /// <summary>
        /// Open combo box on got focus.
        /// </summary>
        public void ComboBox_GotFocus(object sender, System.Windows.RoutedEventArgs e)
        {
            if (sender is ComboBox comboBox)
            {
                // Opening the list on focus lets the user see the options without clicking the
                // arrow.
                comboBox.IsDropDownOpen = true;
            }
        }

        /// <summary>
        /// Open combo box on text input.
        /// </summary>
        public void ComboBox_PreviewTextInput(object sender, System.Windows.Input.TextCompositionEventArgs e)
        {
            if (sender is ComboBox comboBox)
            {
                comboBox.IsDropDownOpen = true;
            }
        }
    }
}
