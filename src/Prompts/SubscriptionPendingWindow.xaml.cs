/*
 * Holds the user on a subscription that is not yet active. Refresh awaits the entitlement delegate
 * given to the constructor and closes the dialog with a true result once it returns true, while
 * Exit closes it with false. During each check the whole window is disabled and shows a wait
 * cursor. The finally block restores it whether the check succeeds, says no or throws.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;

namespace LittleHelper.Prompts
{
    public partial class SubscriptionPendingWindow
    {
        private readonly Func<Task<bool>> _checkEntitlement;

        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            DragMove();
        }

        public SubscriptionPendingWindow(Func<Task<bool>> checkEntitlement)
        {
            InitializeComponent();
            _checkEntitlement = checkEntitlement;
        }

        private async void Refresh_Click(object sender, RoutedEventArgs e)
        {
            StatusText.Text = "Checking subscription status...";
            SetBusy(true);

            try
            {
                bool active = await _checkEntitlement();
                if (active)
                {
                    DialogResult = true;
                    Close();
                }
                else
                {
                    StatusText.Text = "Subscription not active yet.\n\nIf you have just paid, wait a few seconds and click Refresh again.";
                }
            }
            catch (Exception ex)
            {
                StatusText.Text = $"Check failed: {ex.Message}";
            }
            finally
            {
                SetBusy(false);
            }
        }

        private void Exit_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void SetBusy(bool busy)
        {
            // Disabling the window itself blocks Refresh and Exit alike, so a second check cannot
            // start while one is running.
            IsEnabled = !busy;
            Cursor = busy ? Cursors.Wait : Cursors.Arrow;
        }
    }
}
