/*
 * A login window that sends user name, password and any two-factor code to the shared ApiClient
 * and reports success through the LoginSucceeded event. A first attempt may come back asking for
 * two-factor authentication, which swaps the login button for a six-digit code panel. Once six
 * digits are in the code box, the login runs again on its own. On success the saved session is
 * overwritten, and the password and returned two-factor key are kept only when "remember" is
 * checked. A loading grid with a spinner covers each attempt.
 */
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using ObreVia.Core.API;
using ObreVia.UI.Helpers;

namespace ObreVia.UI.Views
{
    public partial class LoginWindow : Window
    {
        private readonly ApiClient _api;
        /// <summary>
        /// Set after the first two-factor request. From then on, a failed attempt clears the code
        /// box instead of showing the code panel again.
        /// </summary>
        private bool _isTfaChallenge = false;

        public event Action? LoginSucceeded;
        /// <summary>
        /// Matches a whole string of one or more ASCII digits. It is built at compile time by the
        /// GeneratedRegex method at the end of this class.
        /// </summary>
        private static readonly Regex digitsOnly = DigitsOnly();

        public LoginWindow(ApiClient apiClient, string login = "", string password = "")
        {
            InitializeComponent();
            _api = apiClient;
            LoginBox.Text = login;
            PasswordBox.Password = password;
            TwoFaKeyBox.Text = string.Empty;
            tfaPanel.Visibility = Visibility.Collapsed;

            // Initialize loading state
            LoginButton.Visibility = Visibility.Visible;
            LoadingGrid.Visibility = Visibility.Hidden;
        }

        private async void Button_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Show loading state
                LoadingGrid.Visibility = Visibility.Visible;

                var result = await _api.LoginAsync(LoginBox.Text, PasswordBox.Password, TwoFaKeyBox.Text);

                // A null result takes the error branch and shows the fallback message.
                if (result?.Success == true)
                {
                    // Replaces the stored session. If "remember" is unchecked, only the user name
                    // survives, and the next start cannot log in automatically.
                    var session = new WinSession
                    {
                        UserName = LoginBox.Text,
                        Password = (RememberCheck.IsChecked == true) ? PasswordBox.Password : string.Empty,
                        TFASecret = (RememberCheck.IsChecked == true) ? result.NewTFAKey : null
                    };
                    session.Save();

                    // Subscribers run before this window closes; App opens the main window here.
                    LoginSucceeded?.Invoke();

                    this.Close();
                    return;
                }

                if (!_isTfaChallenge && result?.TFARequired == true)
                {
                    LoginButton.Visibility = Visibility.Hidden;
                    tfaPanel.Visibility = Visibility.Visible;
                    TwoFaKeyBox.Text = string.Empty;
                    TwoFaKeyBox.Focus();
                    _isTfaChallenge = true;
                }
                else
                {
                    // Clearing the code box raises TextChanged with length 0, so it does not
                    // resubmit.
                    if (_isTfaChallenge)
                    {
                        TwoFaKeyBox.Text = string.Empty;
                        TwoFaKeyBox.Focus();
                    }
                    MessageBox.Show(result?.ErrorMessage ?? "Something went wrong");
                }
            }
            catch (HttpRequestException ex)
            {
                MessageBox.Show("Server is not accessable. Please try again later.");
                return;
            }
            catch (Exception ex)
            {
                MessageBox.Show("Something went wrong");
                return;
            }
            finally
            {
                // Runs on every path, including success after Close and the early returns in the
                // catch blocks.
                LoadingGrid.Visibility = Visibility.Hidden;
            }
        }

        private void CodeTextBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Allow only numbers and limit to 6 digits
            TextBox textBox = sender as TextBox;
            string newText = textBox.Text.Insert(textBox.CaretIndex, e.Text);
            // Example: the box holds "12345" with the caret at the end. Typing "6" gives length 6
            // and is accepted, but a seventh digit is rejected.
            e.Handled = !digitsOnly.IsMatch(e.Text) || newText.Length > 6;
        }

        private void CodeTextBox_Pasting(object sender, DataObjectPastingEventArgs e)
        {
            // Allow only numbers and limit pasted text to 6 digits
            // Check if the data being pasted is a text format.
            if (e.DataObject.GetDataPresent(typeof(string)))
            {
                string pastedText = (string)e.DataObject.GetData(typeof(string));
                TextBox textBox = sender as TextBox;
                string newText = textBox.Text.Insert(textBox.CaretIndex, pastedText);
                // Example: pasting "123456" into an empty box passes, and TextChanged then submits
                // it. Pasting "12a" is cancelled.
                if (!digitsOnly.IsMatch(pastedText) || newText.Length > 6)
                {
                    // If not, block pasting.
                    e.CancelCommand();
                    return;
                }
            }
            else
            {
                // If data is not text (e.g., an image was copied), block pasting.
                e.CancelCommand();
                return;
            }
        }

        private void TwoFaKeyBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            if (TwoFaKeyBox.Text.Length == 6)
            {
                // Calls the async handler directly, so typing or pasting the sixth digit submits
                // the code without a click.
                Button_Click(sender, new RoutedEventArgs());
            }
        }

        private void LoadingGrid_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (LoadingGrid.IsVisible)
            {
                // Start the spinner animation when loading grid becomes visible
                var storyboard = (Storyboard)Resources["RotateSpinner"];
                // The storyboard "RotateSpinner" must exist in this window's resources, or the
                // cast fails.
                storyboard.Begin();
            }
            else
            {
                // Stop the spinner animation when loading grid is hidden
                var storyboard = (Storyboard)Resources["RotateSpinner"];
                storyboard.Stop();
            }
        }

        [System.Text.RegularExpressions.GeneratedRegex("^[0-9]+$")]
        private static partial Regex DigitsOnly();
    }
}
