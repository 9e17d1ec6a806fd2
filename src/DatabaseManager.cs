/*
 * Registers and checks a per-user license record in Firestore. CheckFirestoreConnection must run
 * first: it points Google credentials at Auth.json beside the executable, creates the client and
 * probes the licenses collection, setting connected. CheckUserLicense_FS then needs userLicense
 * pre-filled with at least UserName. It hashes the Windows domain, Windows user and company into a
 * document ID, creates a record with AccessLevel 0 if none exists, and otherwise stamps LastAccess
 * and loads the stored record. licenseActive ends true only when the stored AccessLevel is above
 * 0.
 */
using LittleHelper.Scripts;
using System.Net.Http;
using System.IO;
using System.Collections.Generic;
using System.Windows;
using System.Text;
using System;
using DocumentFormat.OpenXml.Drawing.Charts;
using System.Threading.Tasks;
using System.Collections.ObjectModel;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;


using Google.Cloud.Firestore;
using System.Text.Json.Serialization;

using System.Security.Cryptography;        // SHA256

namespace LittleHelper
{
    /// <summary>
    /// Field names match the dictionary keys written during auto-registration, so ConvertTo can
    /// read those documents back; ConvertTo needs the parameterless constructor.
    /// </summary>
    [Google.Cloud.Firestore.FirestoreData]
    public class UserLicense
    {
        [Google.Cloud.Firestore.FirestoreProperty]
        public string UserName { get; set; }

        [Google.Cloud.Firestore.FirestoreProperty]
        public string Company { get; set; }

        [Google.Cloud.Firestore.FirestoreProperty]
        public int AccessLevel { get; set; }

        [Google.Cloud.Firestore.FirestoreProperty]
        public Timestamp LastAccess { get; set; }

        [Google.Cloud.Firestore.FirestoreProperty]
        public string WindowsUser { get; set; }

        [Google.Cloud.Firestore.FirestoreProperty]
        public string WindowsDomain { get; set; }

        // Optional: store it too (handy for debugging)
        [Google.Cloud.Firestore.FirestoreProperty]
        public string IdentityHash { get; set; }

        public UserLicense() { }
    }
    public class DatabaseManager
    {
        /// <summary>
        /// The caller sets this before the license check. For an existing record it is replaced by
        /// the stored document; for a new one only IdentityHash is filled in.
        /// </summary>
        public UserLicense userLicense;

        private FirestoreDb firestoreDB;
        public bool connected = false;
        public bool licenseActive = false;

        private const string ProjectId = "your-firestore-project-id";
        private const string LicensesCollection = "LittleHelperLicenses";

        public async Task CheckFirestoreConnection()
        {
            string inputFileName = AppDomain.CurrentDomain.BaseDirectory + "Auth.json";
            // Sets the variable for the whole process; the Google client reads it to find default
            // credentials when FirestoreDb.Create is given no explicit credentials.
            Environment.SetEnvironmentVariable("GOOGLE_APPLICATION_CREDENTIALS", inputFileName);

            try
            {
                firestoreDB = FirestoreDb.Create(ProjectId);
                // A one-document query forces a real round trip, so bad credentials or no network
                // show up here; the exception itself is discarded and only connected is cleared.
                await firestoreDB.Collection(LicensesCollection).Limit(1).GetSnapshotAsync();
                connected = true;
            }
            catch
            {
                connected = false;
            }
        }

        public async Task CheckUserLicense_FS()
        {
            if (firestoreDB == null)
                throw new Exception("Firestore DB not initialized. Call CheckFirestoreConnection() first.");

            if (userLicense == null || string.IsNullOrWhiteSpace(userLicense.UserName))
                throw new Exception("userLicense is null or missing UserName.");

            // Unique enough for most intents/purposes; (technically) keep it stable.
            // Example: "domain\\user|company"
            string uniqueIdentity = BuildUniqueUserIdentity(userLicense.Company);

            // Use a hash as the document ID so IDs stay fixed length and safe.
            string identityHash = Sha256Hex(uniqueIdentity);
            userLicense.IdentityHash = identityHash;

            DocumentReference docRef = firestoreDB.Collection(LicensesCollection).Document(identityHash);
            DocumentSnapshot snap = await docRef.GetSnapshotAsync();

            if (!snap.Exists)
            {
                // AUTO-REGISTER: create a new document with AccessLevel=0
                var newUser = new Dictionary<string, object>
                {
                    { "UserName", userLicense.UserName },
                    { "Company", userLicense.Company},
                    { "AccessLevel", 0 },
                    { "LastAccess", Timestamp.FromDateTime(DateTime.UtcNow) },

                    { "WindowsUser", Environment.UserName },
                    { "WindowsDomain", Environment.UserDomainName },
                    { "IdentityHash", identityHash }
                };

                await docRef.SetAsync(newUser);
                // The caller's userLicense is kept as it is, apart from IdentityHash.
                licenseActive = false; // new always starts inactive
                return;
            }

            // Existing doc: update LastAccess and read level fields
            UserLicense ul = snap.ConvertTo<UserLicense>();
            // Only LastAccess is changed; ul was read before this update, so it still holds the
            // previous access time.
            await docRef.UpdateAsync(new Dictionary<string, object>
            {
                { "LastAccess", Timestamp.FromDateTime(DateTime.UtcNow) }
            });

            userLicense = ul;
            licenseActive = ul.AccessLevel > 0;
        }

        private static string BuildUniqueUserIdentity(string company)
        {
            var domain = (Environment.UserDomainName ?? "").Trim();
            var user = (Environment.UserName ?? "").Trim();
            var comp = (company ?? "").Trim();
            return $"{domain}\\{user}|{comp}".ToLowerInvariant();
        }

        /// <summary>
        /// Returns 64 lowercase hex characters; BitConverter formats the bytes as "AB-CD-…", hence
        /// the dash removal.
        /// </summary>
        private static string Sha256Hex(string input)
        {
            using (var sha = SHA256.Create())
            {
                var bytes = Encoding.UTF8.GetBytes(input);
                var hash = sha.ComputeHash(bytes);
                return BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();
            }
        }
    }
    public class LicenseCheckResult
    {
        public bool Allowed { get; set; }
        public int AccessLevel { get; set; }
        public bool CreatedNew { get; set; }
    }
}
