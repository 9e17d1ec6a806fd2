using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace LittleHelper.Scripts
{
    /// <summary>
    /// Encrypts and decrypts a refresh token using Windows DPAPI
    /// (ProtectedData). The protected bytes are stored in a file in the user's
    /// app-data folder (see <see cref="App.UserInfoFolderLocation"/>), so only
    /// the same Windows user account can decrypt them.
    /// 
    /// Call <see cref="SaveRefreshToken"/> after obtaining a new token,
    /// <see cref="LoadRefreshToken"/> to read it back, and
    /// <see cref="ClearRefreshToken"/> to delete the stored token.
    /// </summary>
    public static class TokenStore
    {
        /// <summary>
        /// The token file lives in the user's app-data folder that App.UserInfoFolderLocation
        /// gives.
        /// </summary>
        private static string TokenFilePath =>
            Path.Combine(App.UserInfoFolderLocation, ".lhtoken");

        /// <summary>
        /// Encrypts the refresh token with DPAPI and saves it to disk.
        /// An empty token deletes the stored file instead.
        /// </summary>
        public static void SaveRefreshToken(string token)
        {
            try
            {
                // A null, empty or whitespace token deletes any stored token instead of saving it.
                if (string.IsNullOrWhiteSpace(token))
                {
                    if (File.Exists(TokenFilePath)) File.Delete(TokenFilePath);
                    return;
                }

                // The folder is created first because WriteAllBytes does not create missing
                // directories.
                Directory.CreateDirectory(App.UserInfoFolderLocation);
                byte[] encrypted = ProtectedData.Protect(
                    Encoding.UTF8.GetBytes(token),
                    optionalEntropy: null,
                    scope: DataProtectionScope.CurrentUser
                    // CurrentUser scope means the file can only be decrypted
                    // by the same Windows user account that wrote it.
                    // LocalMachine scope would make it readable by any account.
                );
                File.WriteAllBytes(TokenFilePath, encrypted);
            }
            catch (Exception)
            {
                // Storage failure is non-fatal.
            }
        }

        /// <summary>
        /// Reads and decrypts the stored refresh token.
        /// Returns null if no token is stored or if decryption fails.
        /// </summary>
        public static string LoadRefreshToken()
        {
            try
            {
                if (!File.Exists(TokenFilePath)) return null;

                byte[] encrypted = File.ReadAllBytes(TokenFilePath);
                // Unprotect throws for data written by another user or on another machine; that is
                // caught below and becomes null.
                byte[] decrypted = ProtectedData.Unprotect(
                    encrypted,
                    optionalEntropy: null,
                    scope: DataProtectionScope.CurrentUser
                );
                return Encoding.UTF8.GetString(decrypted);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Deletes the stored refresh token file.
        /// </summary>
        public static void ClearRefreshToken()
        {
            try
            {
                if (File.Exists(TokenFilePath)) File.Delete(TokenFilePath);
            }
            catch (Exception)
            {
            }
        }
    }
}
