/*
 * Reads and writes the Checkbox / PRRO integration settings as a plain key=value text file, and
 * the related secrets as a DPAPI-encrypted JSON file. Both writers put the new content in a ".tmp"
 * file next to the target and then swap it in through ReplaceFile. Values pass through the same
 * normalizers and timeout clamp on both load and save, so the text file holds canonical values.
 * Loaders never throw for unreadable content; they fall back to defaults instead.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using NorvaFen.Models;

namespace NorvaFen.Infrastructure
{
    public sealed class CheckBoxSettingsService
    {
        /// <summary>
        /// Fixed extra entropy passed to ProtectedData. The same bytes must be used to protect and
        /// unprotect, or decryption fails and LoadProtected returns an empty object.
        /// </summary>
        private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("NorvaFen.CheckBox.v0.14");

        public CheckBoxSettings Load()
        {
            var settings = new CheckBoxSettings();
            // With no file yet, the defaults from the CheckBoxSettings constructor are returned.
            if (!File.Exists(AppPaths.CheckBoxSettingsPath)) return settings;
            // Any exception here is swallowed. Settings keep whatever values were assigned before
            // the failure, which are usually the defaults.
            try
            {
                foreach (string rawLine in File.ReadAllLines(AppPaths.CheckBoxSettingsPath))
                {
                    string line = (rawLine ?? string.Empty).Trim();
                    // Skips blank lines and lines starting with '#', including the header line
                    // that Save writes.
                    if (line.Length == 0 || line.StartsWith("#")) continue;
                    int idx = line.IndexOf('=');
                    // A negative index means there is no '='. Zero means an empty key. Both lines
                    // are ignored, and unknown keys fall through every branch below.
                    if (idx <= 0) continue;
                    string key = line.Substring(0, idx).Trim();
                    string value = line.Substring(idx + 1).Trim();
                    // Flags are on only for the text "true", except RetryPendingSales, which is on
                    // for anything but "false". TimeoutSeconds is clamped to 10..120, so 5 becomes
                    // 10 and 300 becomes 120. A non-numeric value leaves the default.
                    if (key.Equals("Enabled", StringComparison.OrdinalIgnoreCase)) settings.Enabled = value.Equals("true", StringComparison.OrdinalIgnoreCase);
                    else if (key.Equals("Environment", StringComparison.OrdinalIgnoreCase)) settings.Environment = NormalizeEnvironment(value);
                    else if (key.Equals("AuthMode", StringComparison.OrdinalIgnoreCase)) settings.AuthMode = NormalizeAuthMode(value);
                    else if (key.Equals("CashierLogin", StringComparison.OrdinalIgnoreCase)) settings.CashierLogin = value;
                    else if (key.Equals("TimeoutSeconds", StringComparison.OrdinalIgnoreCase) && int.TryParse(value, out int timeout)) settings.TimeoutSeconds = Math.Max(10, Math.Min(120, timeout));
                    else if (key.Equals("AutoFiscalizeSales", StringComparison.OrdinalIgnoreCase)) settings.AutoFiscalizeSales = value.Equals("true", StringComparison.OrdinalIgnoreCase);
                    else if (key.Equals("RetryPendingSales", StringComparison.OrdinalIgnoreCase)) settings.RetryPendingSales = !value.Equals("false", StringComparison.OrdinalIgnoreCase);
                    else if (key.Equals("LinkCashAndFiscalShifts", StringComparison.OrdinalIgnoreCase)) settings.LinkCashAndFiscalShifts = value.Equals("true", StringComparison.OrdinalIgnoreCase);
                }
            }
            catch
            {
            }
            return settings;
        }

        public void Save(CheckBoxSettings settings)
        {
            if (settings == null) throw new ArgumentNullException("settings");
            Directory.CreateDirectory(AppPaths.DataDirectory);
            // The text is written in full to a sibling temp file first, so a failed write leaves
            // the previous settings file untouched.
            string tmp = AppPaths.CheckBoxSettingsPath + ".tmp";
            File.WriteAllText(tmp, "# NorvaFen Checkbox / PRRO settings (no passwords or keys here)" + Environment.NewLine +
                "Enabled=" + (settings.Enabled ? "true" : "false") + Environment.NewLine +
                "Environment=" + NormalizeEnvironment(settings.Environment) + Environment.NewLine +
                "AuthMode=" + NormalizeAuthMode(settings.AuthMode) + Environment.NewLine +
                "CashierLogin=" + (settings.CashierLogin ?? string.Empty).Trim() + Environment.NewLine +
                "TimeoutSeconds=" + Math.Max(10, Math.Min(120, settings.TimeoutSeconds)).ToString() + Environment.NewLine +
                "AutoFiscalizeSales=" + (settings.AutoFiscalizeSales ? "true" : "false") + Environment.NewLine +
                "RetryPendingSales=" + (settings.RetryPendingSales ? "true" : "false") + Environment.NewLine +
                "LinkCashAndFiscalShifts=" + (settings.LinkCashAndFiscalShifts ? "true" : "false") + Environment.NewLine,
                Encoding.UTF8);
            ReplaceFile(tmp, AppPaths.CheckBoxSettingsPath);
        }

        public CheckBoxSecrets LoadSecrets()
        {
            return LoadProtected<CheckBoxSecrets>(AppPaths.CheckBoxSecretsPath, Entropy);
        }

        public void SaveSecrets(CheckBoxSecrets secrets)
        {
            if (secrets == null) throw new ArgumentNullException("secrets");
            SaveProtected(AppPaths.CheckBoxSecretsPath, Entropy, secrets);
        }

        internal static T LoadProtected<T>(string path, byte[] entropy) where T : class, new()
        {
            // A missing file gives a new empty T, just as any decryption or JSON error does below.
            if (!File.Exists(path)) return new T();
            try
            {
                byte[] protectedBytes = File.ReadAllBytes(path);
                // CurrentUser scope ties the ciphertext to the Windows user account that saved it.
                // Another account cannot decrypt it.
                byte[] clear = ProtectedData.Unprotect(protectedBytes, entropy, DataProtectionScope.CurrentUser);
                string json = Encoding.UTF8.GetString(clear);
                // The decrypted byte buffer is zeroed once it has been turned into a string.
                Array.Clear(clear, 0, clear.Length);
                return new System.Web.Script.Serialization.JavaScriptSerializer().Deserialize<T>(json) ?? new T();
            }
            catch
            {
                return new T();
            }
        }

        internal static void SaveProtected(string path, byte[] entropy, object secrets)
        {
            // Creates AppPaths.SecretsDirectory, not necessarily the directory of the path
            // argument.
            Directory.CreateDirectory(AppPaths.SecretsDirectory);
            string json = new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(secrets);
            byte[] clear = Encoding.UTF8.GetBytes(json);
            byte[] protectedBytes = null;
            try
            {
                protectedBytes = ProtectedData.Protect(clear, entropy, DataProtectionScope.CurrentUser);
                string tmp = path + ".tmp";
                File.WriteAllBytes(tmp, protectedBytes);
                ReplaceFile(tmp, path);
            }
            finally
            {
                // Runs even when encryption or the file write throws, so both byte buffers are
                // always zeroed.
                Array.Clear(clear, 0, clear.Length);
                if (protectedBytes != null) Array.Clear(protectedBytes, 0, protectedBytes.Length);
            }
        }

        public static string NormalizeEnvironment(string value)
        {
            // Null or any other text maps to "Test", so "production" becomes "Production" and
            // "prod" becomes "Test".
            return string.Equals(value, "Production", StringComparison.OrdinalIgnoreCase) ? "Production" : "Test";
        }

        public static string NormalizeAuthMode(string value)
        {
            // Anything other than LoginPassword, ignoring case, maps to "PinCode".
            return string.Equals(value, "LoginPassword", StringComparison.OrdinalIgnoreCase) ? "LoginPassword" : "PinCode";
        }

        internal static void ReplaceFile(string temp, string destination)
        {
            // File.Replace requires an existing destination and keeps no backup here. For a first
            // save the temp file is moved into place instead.
            if (File.Exists(destination)) File.Replace(temp, destination, null);
            else File.Move(temp, destination);
        }
    }
}
