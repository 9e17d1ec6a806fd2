using LittleHelper.Prompts;
using System.Threading.Tasks;
using System.Windows;

namespace LittleHelper.Scripts
{
    public static class AuthGateService
    {
        /// <summary>
        /// Restores the session from a saved refresh token, or shows the login
        /// window when no session can be restored.
        ///
        /// Returns true if a valid session was established. Returns false if the
        /// user cancelled the login or the login failed.
        /// </summary>
        public static async Task<bool> EnsureEntitledOrExitAsync()
        {
            try
            {
                FirebaseAuthResult auth = null;

                string lastEmail = App._UserPreferences?.LastLoginEmail ?? "";

                // 1) If we have a saved refresh token from a previous session,
                //    try to restore auth without showing login UI.
                string savedRefreshToken = TokenStore.LoadRefreshToken();

                // Fall back to the refresh token kept in the user preferences.
                if (string.IsNullOrWhiteSpace(savedRefreshToken)
                    && !string.IsNullOrWhiteSpace(App._UserPreferences?.FirebaseRefreshToken))
                {
                    savedRefreshToken = App._UserPreferences.FirebaseRefreshToken;
                }

                if (!string.IsNullOrWhiteSpace(savedRefreshToken))
                {
                    try
                    {
                        // Any failure to refresh, network or expired token alike, falls through to
                        // the login window instead of ending startup.
                        auth = await FirebaseAuthService.RefreshIdTokenAsync(savedRefreshToken);
                    }
                    catch
                    {
                        auth = null;
                    }
                }

                // 2) Otherwise show Login UI.
                if (auth == null)
                {
                    // The login window is prefilled with the last used email.
                    var login = new LoginWindow(App._UserPreferences?.LastLoginEmail);
                    bool? ok = login.ShowDialog();

                    // A closed or cancelled dialog returns false without any message.
                    if (ok != true) return false;

                    auth = login.AuthResult;
                    lastEmail = login.EmailUsed;

                    // Store email for prefill next time
                    App._UserPreferences.LastLoginEmail = lastEmail;
                }

                // 3) Safety check: we must have a token
                if (auth == null || string.IsNullOrWhiteSpace(auth.IdToken))
                {
                    // Guards against a login or refresh that completed without an id token.
                    MessageBox.Show("Login failed: no valid session returned.", "Login Failed",
                        MessageBoxButton.OK, MessageBoxImage.Error);
                    return false;
                }

                // 4) Persist refresh token for next time so we don't ask again.
                TokenStore.SaveRefreshToken(auth.RefreshToken);
                // The refresh token is kept both in TokenStore and in the preferences, matching
                // the two places it is read from above.
                App._UserPreferences.FirebaseRefreshToken = auth.RefreshToken;
                App._UserPreferences.FirebaseUid = auth.LocalId;

                // Preferences are saved before CurrentAuth is set, so an exception there reports
                // login failed and no session is stored.
                App._SaveAndLoadHandler.SaveUserPreferences();

                // 5) Store the session.
                App.CurrentAuth = auth;
                return true;
            }
            catch (System.Exception ex)
            {
                // Any unexpected exception is shown to the user and treated as a failed login.
                MessageBox.Show("Login failed:\n\n" + ex.Message, "Login Failed",
                    MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }
        }

        public enum GateResult
        {
            Cancel,
            Continue,
            Logout,
            Retry
        }
    }
}
