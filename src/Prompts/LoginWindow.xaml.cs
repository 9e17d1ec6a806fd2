/*
 * Runs a modal dialog for signing in or creating an account through FirebaseAuthService. Continue,
 * by button or Enter, validates the selected tab's fields and awaits the matching service call. On
 * success it stores AuthResult and the trimmed EmailUsed, then closes with a true DialogResult;
 * any exception becomes text in the error banner instead. Each tab pairs a PasswordBox with a
 * plain TextBox, swapped by a show-password check box, and the shared _syncing flag keeps the two
 * equal without their change handlers re-entering each other.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using LittleHelper.Scripts;

namespace LittleHelper.Prompts
{
    /// <summary>
    /// Login / Create Account window.
    /// Shows errors + calls FirebaseAuthService.
    /// </summary>
    public partial class LoginWindow : Window
    {
        /// <summary>
        /// Set while SyncPassword writes into one password control, so the change event that write
        /// raises in the other control returns early instead of writing back.
        /// </summary>
        private bool _syncing = false;
        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            DragMove();
        }
        /// <summary>
        /// Assigned only after a successful sign-in or account creation, so it is meaningful only
        /// when the dialog returned true.
        /// </summary>
        public FirebaseAuthResult AuthResult { get; private set; }
        public string EmailUsed { get; private set; }

        public LoginWindow(string prefillEmail = null)
        {
            InitializeComponent();

            if (!string.IsNullOrWhiteSpace(prefillEmail))
            {
                SignInEmailBox.Text = prefillEmail;
                CreateEmailBox.Text = prefillEmail;
            }

            // Focus is deferred to Loaded because the controls cannot take keyboard focus before
            // the window is loaded.
            Loaded += (s, e) => SignInEmailBox.Focus();
        }

        private async void Continue_Click(object sender, RoutedEventArgs e)
        {
            // Validation failures and service errors both arrive as exceptions, and the window
            // closes with true only if neither throws.
            ClearError();
            SetBusy(true);

            try
            {
                // Any header other than exactly "Sign In", including an empty one, runs account
                // creation.
                var tab = GetSelectedTabHeader();
                if (tab == "Sign In")
                    await DoSignInAsync();
                else
                    await DoCreateAccountAsync();

                DialogResult = true;
                Close();
            }
            catch (Exception ex)
            {
                ShowError(SanitizeErrorMessage(ex.Message));
            }
            finally
            {
                SetBusy(false);
            }
        }

        private async System.Threading.Tasks.Task DoSignInAsync()
        {
            var email = (SignInEmailBox.Text ?? "").Trim();
            // Reads whichever control is currently visible, as chosen by the show-password check
            // box.
            var pass = GetPassword(SignInPasswordBox, SignInPasswordTextBox, SignInShowPasswordCheck);

            ValidateEmailPassword(email, pass);

            AuthResult = await FirebaseAuthService.SignInWithEmailPasswordAsync(email, pass);
            EmailUsed = email;
        }

        private async System.Threading.Tasks.Task DoCreateAccountAsync()
        {
            var email = (CreateEmailBox.Text ?? "").Trim();
            var pass = GetPassword(CreatePasswordBox, CreatePasswordTextBox, CreateShowPasswordCheck);
            // The confirmation is read straight from its PasswordBox, whatever the show-password
            // setting.
            var pass2 = CreateConfirmPasswordBox.Password ?? "";

            ValidateEmailPassword(email, pass);

            // Checked after ValidateEmailPassword, so an empty or too-short password is reported
            // before a mismatch.
            if (pass != pass2)
                throw new Exception("Passwords do not match.");

            AuthResult = await FirebaseAuthService.CreateUserAsync(email, pass);
            EmailUsed = email;
        }

        /// <summary>
        /// Always reads the Sign In tab's email box, even when Create Account is selected.
        /// </summary>
        private async void ForgotPassword_Click(object sender, RoutedEventArgs e)
        {
            ClearError();
            SetBusy(true);

            try
            {
                var email = (SignInEmailBox.Text ?? "").Trim();
                if (string.IsNullOrWhiteSpace(email))
                    throw new Exception("Enter your email first, then click Forgot password.");

                await FirebaseAuthService.SendPasswordResetEmailAsync(email);

                MessageBox.Show(this,
                    "A password reset email has been sent.\n\nCheck your inbox (and junk folder).",
                    "Password Reset Sent",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                ShowError(ex.Message);
            }
            finally
            {
                SetBusy(false);
            }
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                DialogResult = false;
                Close();
                return;
            }

            // Enter submits the selected tab just as the Continue button does; the async handler
            // is started here and not awaited.
            if (e.Key == Key.Enter)
            {
                Continue_Click(this, new RoutedEventArgs());
                return;
            }
        }

        private void ValidateEmailPassword(string email, string pass)
        {
            // The first failing rule throws, so a whitespace-only password fails the emptiness
            // rule and "abc12" fails only the length rule.
            if (string.IsNullOrWhiteSpace(email))
                throw new Exception("Please enter your email.");

            if (string.IsNullOrWhiteSpace(pass))
                throw new Exception("Please enter your password.");

            if (pass.Length < 6)
                throw new Exception("Password must be at least 6 characters.");
        }

        private string GetSelectedTabHeader()
        {
            // Uses the first TabControl found in the visual tree; with none, or no TabItem
            // selected, the Sign In path is assumed.
            var tabControl = FindChild<TabControl>(this);
            if (tabControl?.SelectedItem is TabItem ti)
                return ti.Header?.ToString() ?? "";
            return "Sign In";
        }

        private void SetBusy(bool busy)
        {
            // Disabling the whole window blocks clicks and key presses while a request is awaited,
            // so Continue cannot start a second request meanwhile.
            IsEnabled = !busy;
            Cursor = busy ? System.Windows.Input.Cursors.Wait : System.Windows.Input.Cursors.Arrow;
        }

        /// <summary>
        /// SyncPassword keeps both controls equal, so reading the visible one gives what the user
        /// typed.
        /// </summary>
        private static string GetPassword(
            System.Windows.Controls.PasswordBox pb,
            System.Windows.Controls.TextBox tb,
            System.Windows.Controls.CheckBox show)
            => show.IsChecked == true ? (tb.Text ?? "") : (pb.Password ?? "");

        // -------------------------
        // SHOW PASSWORD TOGGLES
        // -------------------------

        private void SignInShowPasswordCheck_Checked(object sender, RoutedEventArgs e)
            => TogglePassword(SignInPasswordBox, SignInPasswordTextBox, show: true);

        private void SignInShowPasswordCheck_Unchecked(object sender, RoutedEventArgs e)
            => TogglePassword(SignInPasswordBox, SignInPasswordTextBox, show: false);

        private void SignInPasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
            => SyncPassword(SignInPasswordBox, SignInPasswordTextBox, SignInShowPasswordCheck, fromPasswordBox: true);

        private void SignInPasswordTextBox_TextChanged(object sender, TextChangedEventArgs e)
            => SyncPassword(SignInPasswordBox, SignInPasswordTextBox, SignInShowPasswordCheck, fromPasswordBox: false);


        private void CreateShowPasswordCheck_Checked(object sender, RoutedEventArgs e)
            => TogglePassword(CreatePasswordBox, CreatePasswordTextBox, show: true);

        private void CreateShowPasswordCheck_Unchecked(object sender, RoutedEventArgs e)
            => TogglePassword(CreatePasswordBox, CreatePasswordTextBox, show: false);

        private void CreatePasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
            => SyncPassword(CreatePasswordBox, CreatePasswordTextBox, CreateShowPasswordCheck, fromPasswordBox: true);

        private void CreatePasswordTextBox_TextChanged(object sender, TextChangedEventArgs e)
            => SyncPassword(CreatePasswordBox, CreatePasswordTextBox, CreateShowPasswordCheck, fromPasswordBox: false);


        /// <summary>
        /// Copies the value from the control being hidden into the one being shown, then focuses
        /// it; in the text box the caret moves to the end so typing continues after the existing
        /// characters.
        /// </summary>
        private void TogglePassword(
            System.Windows.Controls.PasswordBox pb,
            System.Windows.Controls.TextBox tb,
            bool show)
        {
            if (show)
            {
                tb.Visibility = Visibility.Visible;
                pb.Visibility = Visibility.Collapsed;

                tb.Text = pb.Password;
                tb.Focus();
                tb.CaretIndex = tb.Text.Length;
            }
            else
            {
                pb.Visibility = Visibility.Visible;
                tb.Visibility = Visibility.Collapsed;

                pb.Password = tb.Text;
                pb.Focus();
            }
        }

        private void SyncPassword(
            System.Windows.Controls.PasswordBox pb,
            System.Windows.Controls.TextBox tb,
            System.Windows.Controls.CheckBox show,
            bool fromPasswordBox)
        {
            if (_syncing)
                return;

            // The write below raises the other control's change event synchronously, and the flag
            // makes that nested call return at the guard; finally resets it even if the write
            // throws.
            _syncing = true;
            try
            {
                // Only edits in the visible control are copied. Checked means text box changes go
                // to the PasswordBox, and unchecked means PasswordBox changes go to the text box.
                if (show.IsChecked == true)
                {
                    if (!fromPasswordBox)
                        pb.Password = tb.Text;
                }
                else
                {
                    if (fromPasswordBox)
                        tb.Text = pb.Password;
                }
            }
            finally
            {
                _syncing = false;
            }
        }

        /// <summary>
        /// Checks each child, then searches inside it before moving to the next sibling, returning
        /// the first element of type T, or null when none matches.
        /// </summary>
        private static T FindChild<T>(DependencyObject parent) where T : DependencyObject
        {
            if (parent == null) return null;
            var count = VisualTreeHelper.GetChildrenCount(parent);
            for (int i = 0; i < count; i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);
                if (child is T match) return match;
                var deep = FindChild<T>(child);
                if (deep != null) return deep;
            }
            return null;
        }

        private void ClearError()
        {
            ErrorText.Text = "";
            ErrorBorder.Visibility = Visibility.Collapsed;
        }

        private void ShowError(string message)
        {
            ErrorText.Text = message ?? "";
            ErrorBorder.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// A blank message gets a generic retry text, one containing both braces is replaced with a
        /// sign-in hint, and one over 160 characters is cut, so a 200-character message becomes its
        /// first 160 characters plus an ellipsis.
        /// </summary>
        private string SanitizeErrorMessage(string msg)
        {
            if (string.IsNullOrWhiteSpace(msg))
                return "Something went wrong. Please try again.";

            // Hide raw Firebase/JSON blobs
            if (msg.Contains("{") && msg.Contains("}"))
                return "Sign-in failed. Please check your email and password.";

            // Shorten very long messages
            if (msg.Length > 160)
                return msg.Substring(0, 160) + "…";

            return msg;
        }
        private void Support_Click(object sender, RoutedEventArgs e)
        {
            RalreNia.ContactSupport();
        }



    }
}
