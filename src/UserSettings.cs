/*
 * Keeps the user's settings as JSON in an app folder under the roaming application-data directory,
 * and names the upload folder under Documents. The password is encrypted with Windows DPAPI in
 * current-user scope and stored Base64-encoded, so only the same Windows account can decrypt it.
 * Load never throws: a missing, unreadable or null file gives default settings with empty strings.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Newtonsoft.Json;

namespace SyreNo
{
    /// <summary>
    /// These empty-string defaults are what Load returns when no settings file exists.
    /// </summary>
    public class UserSettings
    {
        public string SystemUrl { get; set; } = "";
        public string Email { get; set; } = "";
        public string EncryptedPassword { get; set; } = "";
        public string Role { get; set; } = "";
        public bool DeleteAfterUpload { get; set; } = false;
    }

    public static class SettingsManager
    {
        private static readonly string SettingsFolder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "SyreNo"
        );
        
        private static readonly string SettingsFile = Path.Combine(SettingsFolder, "settings.json");
        /// <summary>
        /// The watcher reads this path once at startup, so changing it later does not move the
        /// watched folder.
        /// </summary>
        public static string UploadFolder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), 
            "PRISATIX_Uploads"
        );

        public static UserSettings Load()
        {
            if (!File.Exists(SettingsFile))
                return new UserSettings();

            try
            {
                string json = File.ReadAllText(SettingsFile);
                // A file holding the JSON literal null deserializes to null, hence the fallback.
                return JsonConvert.DeserializeObject<UserSettings>(json) ?? new UserSettings();
            }
            catch
            {
                return new UserSettings();
            }
        }

        public static void Save(UserSettings settings)
        {
            if (!Directory.Exists(SettingsFolder))
                Directory.CreateDirectory(SettingsFolder);

            string json = JsonConvert.SerializeObject(settings);
            // Each save replaces the whole file.
            File.WriteAllText(SettingsFile, json);
        }

        public static string Encrypt(string plainText)
        {
            if (string.IsNullOrEmpty(plainText)) return "";
            byte[] entropy = null;
            // With null entropy, the current-user scope is the only thing that binds the encrypted
            // data.
            byte[] encrypted = System.Security.Cryptography.ProtectedData.Protect(Encoding.UTF8.GetBytes(plainText), entropy, DataProtectionScope.CurrentUser);
            return Convert.ToBase64String(encrypted);
        }

        public static string Decrypt(string encryptedText)
        {
            // Empty input and any failure, such as bad Base64 or data protected for another user,
            // return an empty string, which leaves the password box blank.
            if (string.IsNullOrEmpty(encryptedText)) return "";
            try
            {
                byte[] entropy = null;
                byte[] data = Convert.FromBase64String(encryptedText);
                byte[] decrypted = System.Security.Cryptography.ProtectedData.Unprotect(data, entropy, DataProtectionScope.CurrentUser);
                return Encoding.UTF8.GetString(decrypted);
            }
            catch
            {
                return "";
            }
        }

        public static void EnsureUploadFolderExists()
        {
            if (!Directory.Exists(UploadFolder))
                Directory.CreateDirectory(UploadFolder);
        }
    }
}
