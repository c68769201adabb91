/*
 * Code-behind for the main window, taking an optional view model as its DataContext. It keeps the
 * Size and Date columns of the documents grid visible only while navigation is shown or a
 * content-level filter is active, updating them on load and on changes to those two properties.
 * Grid events are passed to the view model: scrolling to the bottom asks for more documents,
 * double-clicking a row opens that document, and a plain click toggles a row's selection. It also
 * rejects non-integer keystrokes in numeric boxes, runs the spinner storyboard while the loading
 * icon is visible, and opens the user menu, whose log-out and exit actions go to the App.
 */
using ObreVia.UI.ViewModels;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;

namespace ObreVia.UI.Views
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Read only by UpdateColumnVisibility, so the columns follow the view model given to the
        /// constructor even if DataContext changes later.
        /// </summary>
        private readonly MainViewModel? _viewModel;

        public MainWindow(MainViewModel? viewModel)
        {
            InitializeComponent();
            // The view model may be null; the property-changed hook below is skipped then, and
            // the columns keep their XAML visibility.
            DataContext = _viewModel = viewModel;

            Loaded += (_, _) =>
            {
                // Applies the starting column state once the window is loaded, before any property
                // change arrives.
                UpdateColumnVisibility();
            };

            if (viewModel != null)
            {
                viewModel.PropertyChanged += (_, e) =>
                {
                    // Only these two properties feed showFileColumns, so any other change is
                    // ignored here.
                    if (e.PropertyName == nameof(MainViewModel.ShowNavigation) ||
                        e.PropertyName == nameof(MainViewModel.AnyContentLevelFilter))
                    {
                        UpdateColumnVisibility();
                    }
                };
            }
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Inhibit user to enter non-numeric data.
        /// </summary>
        private void TextBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Each text chunk is tested alone, so a typed "-" or "." is rejected while single
            // digits pass.
            e.Handled = !long.TryParse(e.Text, out _);
        }

        /// <summary>
        /// Inhibit user to enter non-numeric data.
        /// </summary>
        private void TextBox_PreviewTextInput_1(object sender, TextCompositionEventArgs e)
        {
            e.Handled = !long.TryParse(e.Text, out _);
        }

        private void ImageAwesome_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (LoadingIcon.IsVisible)
            {
                ((Storyboard)Resources["RotateSpinner"]).Begin();
            }
            else
            {
                ((Storyboard)Resources["RotateSpinner"]).Stop();
            }
        }

        private async void DocumentsDataGrid_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            // Anything within one unit of the end counts as the bottom, to absorb fractional
            // offsets: offset 90 plus viewport 9.5 gives 99.5, which is at least extent 100 minus
            // 1, so a load is requested. Nearby scroll events can fire this again, and
            // LoadMoreIfNeededAsync decides whether a load is needed.
            if (e.VerticalOffset + e.ViewportHeight >= e.ExtentHeight - 1)
            {
                if (DataContext is MainViewModel vm)
                {
                    await vm.LoadMoreIfNeededAsync();
                }
            }
        }

        private async void DataGridRow_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (sender is DataGridRow row && row.DataContext is DocumentViewModel docViewModel && DataContext is MainViewModel mainViewModel)
            {
                await mainViewModel.ViewDocumentAsync(docViewModel);
            }
        }

        private void UserMenuButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.ContextMenu is ContextMenu menu)
            {
                // A context menu lives outside the window's visual tree, so its DataContext is set
                // here for its bindings to work.
                menu.DataContext = DataContext;
                menu.PlacementTarget = btn;
                menu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
                menu.IsOpen = true;
            }
        }

        private void UserMenu_LogOut_Click(object sender, RoutedEventArgs e)
        {
            ((App)Application.Current).PerformLogOut();
        }

        private void UserMenu_Exit_Click(object sender, RoutedEventArgs e)
        {
            ((App)Application.Current).PerformExit();
        }

        private void DataGridRow_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (sender is DataGridRow row && row.DataContext is DocumentViewModel &&
                DataContext is MainViewModel mainViewModel)
            {
                if (row.DataContext is not DocumentViewModel docViewModel)
                {
                    return;
                }

                // Go-back rows never toggle selection.
                if (docViewModel.IsGoBackRow)
                {
                    return;
                }

                // Do not toggle if the click was on the cell at column index 0.
                if (this.FindParent<DataGridCell>(e.OriginalSource as DependencyObject) is DataGridCell cell && cell.Column.DisplayIndex == 0)
                {
                    return;
                }

                Application.Current.Dispatcher.Invoke(() =>
                {
                    // Flips the flag, so repeated clicks alternate between selected and
                    // unselected.
                    docViewModel.IsSelectedRow = !docViewModel.IsSelectedRow;
                });
            }
        }

        private void UpdateColumnVisibility()
        {
            if (_viewModel == null)
                return;

            bool showFileColumns = _viewModel.ShowNavigation || _viewModel.AnyContentLevelFilter;
            // Invoke runs synchronously and runs directly when already on the UI thread.
            Application.Current.Dispatcher.Invoke(() =>
            {
                foreach (var header in new[] { "Size", "Date" })
                {
                    // Columns are found by header text, so renaming the Size or Date header in
                    // XAML means that column is no longer toggled.
                    var column = DocumentsDataGrid.Columns.FirstOrDefault(c => c?.Header?.ToString() == header);
                    if (column != null)
                    {
                        column.Visibility = showFileColumns ? Visibility.Visible : Visibility.Collapsed;
                    }
                }
            });
        }
    }
}
