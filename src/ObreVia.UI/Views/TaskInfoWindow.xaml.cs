/*
 * Shows one file task result in a window whose bindings read the view model passed to its
 * constructor.
 */
using ObreVia.UI.ViewModels;
using System.Windows;

namespace ObreVia.UI.Views
{
    /// <summary>
    /// Interaction logic for TaskInfoWindow.xaml
    /// </summary>
    public partial class TaskInfoWindow : Window
    {
        public TaskInfoWindow(FileTaskResultViewModel taskResultViewModel)
        {
            InitializeComponent();
            DataContext = taskResultViewModel;
        }
    }
}
