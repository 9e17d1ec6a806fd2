/*
 * Runs a two-step subscribe dialog. Checkout opens checkout with the current user's ID token and
 * unlocks Refresh. Refresh then runs the CheckEntitlement delegate, and once that reports true it
 * closes the dialog with Action set to Subscribe. Cancel closes with Action set to Cancel. Until
 * either handler sets it, Action holds the enum's first value, which is Cancel.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using LittleHelper.Scripts;

namespace LittleHelper.Prompts
{
    public partial class SubscribeWindow
    {
        /// <summary>
        /// Set only after checkout opens without error; until then Refresh does nothing.
        /// </summary>
        private bool _checkoutOpened;

        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            DragMove();
        }

        public SubscribeAction Action { get; private set; }
        /// <summary>
        /// The entitlement check Refresh runs; App.RunSubscribeFlowFromApp hands it the account check.
        /// </summary>
        public Func<Task<bool>>? CheckEntitlement { get; set; }

        public SubscribeWindow()
        {
            InitializeComponent();
        }

        private async void Checkout_Click(object sender, RoutedEventArgs e)
        {
            // Disabled during the call to block repeat clicks; it is enabled again only if opening
            // checkout fails.
            CheckoutButton.IsEnabled = false;
            StatusText.Visibility = Visibility.Collapsed;

            try
            {
                // Any exception from this line, including one raised while reading the ID token,
                // lands in the catch below and re-enables Checkout.
                await StripeCheckoutClient.OpenCheckoutAsync(App.CurrentAuth.IdToken);
                _checkoutOpened = true;

                RefreshButton.IsEnabled = true;
                // Refresh is given its active colours here as it becomes usable.
                RefreshButton.Background = new SolidColorBrush(
                    (Color)ColorConverter.ConvertFromString("#3DA9FC"));
                RefreshButton.Foreground = new SolidColorBrush(
                    (Color)ColorConverter.ConvertFromString("#071018"));

                ShowStatus("Checkout opened in your browser. Complete payment then click Refresh.", isError: false);
            }
            catch (Exception ex)
            {
                CheckoutButton.IsEnabled = true;
                ShowStatus($"Could not open checkout: {ex.Message}", isError: true);
            }
        }

        private async void Refresh_Click(object sender, RoutedEventArgs e)
        {
            if (!_checkoutOpened) return;

            RefreshButton.IsEnabled = false;
            CheckoutButton.IsEnabled = false;
            ShowStatus("Checking subscription status...", isError: false);

            try
            {
                // A missing delegate counts as not active rather than raising an error.
                bool active = CheckEntitlement != null && await CheckEntitlement();
                if (active)
                {
                    MessageBox.Show(
                        "Your subscription is active!\n\nLittle Helper will now restart to unlock all Pro features.",
                        "Subscription Active",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);

                    Action = SubscribeAction.Subscribe;
                    DialogResult = true;
                    Close();
                }
                else
                {
                    // When the check says no, only Refresh comes back and Checkout stays disabled;
                    // both are enabled again only after an exception.
                    RefreshButton.IsEnabled = true;
                    ShowStatus("Subscription not confirmed yet. If you have just paid, wait a few seconds and try again.", isError: true);
                }
            }
            catch (Exception ex)
            {
                RefreshButton.IsEnabled = true;
                CheckoutButton.IsEnabled = true;
                ShowStatus($"Check failed: {ex.Message}", isError: true);
            }
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            Action = SubscribeAction.Cancel;
            DialogResult = false;
            Close();
        }

        private void Support_Click(object sender, RoutedEventArgs e) => RalreNia.ContactSupport();

        private void ShowStatus(string msg, bool isError)
        {
            StatusText.Text = msg;
            // Errors and other messages get different colours.
            StatusText.Foreground = new SolidColorBrush(isError
                ? (Color)ColorConverter.ConvertFromString("#FF6B6B")
                : (Color)ColorConverter.ConvertFromString("#FFB74D"));
            StatusText.Visibility = Visibility.Visible;
        }
    }

    public enum SubscribeAction
    {
        Cancel,
        Subscribe,
        Logout
    }
}
