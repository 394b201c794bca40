using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using NorvaFen.Models;

namespace NorvaFen.Infrastructure
{
    public sealed class CloudSyncSettingsService
    {
        private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("NorvaFen.CloudSync.v0.23");
        private readonly System.Web.Script.Serialization.JavaScriptSerializer _json = new System.Web.Script.Serialization.JavaScriptSerializer();

        public CloudSyncSettings Load()
        {
            var settings = new CloudSyncSettings();
            if (!File.Exists(AppPaths.CloudSyncSettingsPath)) return settings;
            try
            {
                foreach (string rawLine in File.ReadAllLines(AppPaths.CloudSyncSettingsPath))
                {
                    string line = (rawLine ?? string.Empty).Trim();
                    if (line.Length == 0 || line.StartsWith("#")) continue;
                    int idx = line.IndexOf('=');
                    if (idx <= 0) continue;
                    string key = line.Substring(0, idx).Trim();
                    string value = line.Substring(idx + 1).Trim();
                    if (key.Equals("Enabled", StringComparison.OrdinalIgnoreCase)) settings.Enabled = value.Equals("true", StringComparison.OrdinalIgnoreCase);
                    else if (key.Equals("ServiceUrl", StringComparison.OrdinalIgnoreCase) && value.Length > 0) settings.ServiceUrl = value.TrimEnd('/');
                }
            }
            catch
            {
            }
            return settings;
        }

        public void Save(CloudSyncSettings settings)
        {
            if (settings == null) throw new ArgumentNullException("settings");
            string url = (settings.ServiceUrl ?? string.Empty).Trim().TrimEnd('/');
            if (!Uri.TryCreate(url, UriKind.Absolute, out Uri uri) || (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp))
                throw new ArgumentException("Адреса сервера синхронізації має бути повною адресою http(s)://…");
            Directory.CreateDirectory(AppPaths.DataDirectory);
            string tmp = AppPaths.CloudSyncSettingsPath + ".tmp";
            File.WriteAllText(tmp, "# NorvaFen director cloud sync settings (the device token is in Secrets, not here)" + Environment.NewLine +
                "Enabled=" + (settings.Enabled ? "true" : "false") + Environment.NewLine +
                "ServiceUrl=" + url + Environment.NewLine,
                Encoding.UTF8);
            ReplaceFile(tmp, AppPaths.CloudSyncSettingsPath);
        }

        public bool IsEnrolled()
        {
            return !string.IsNullOrWhiteSpace(LoadSecrets().DeviceToken);
        }

        public CloudSyncSecrets LoadSecrets()
        {
            if (!File.Exists(AppPaths.CloudSyncSecretsPath)) return new CloudSyncSecrets();
            try
            {
                byte[] protectedBytes = File.ReadAllBytes(AppPaths.CloudSyncSecretsPath);
                byte[] clear = ProtectedData.Unprotect(protectedBytes, Entropy, DataProtectionScope.CurrentUser);
                string json = Encoding.UTF8.GetString(clear);
                Array.Clear(clear, 0, clear.Length);
                return _json.Deserialize<CloudSyncSecrets>(json) ?? new CloudSyncSecrets();
            }
            catch
            {
                return new CloudSyncSecrets();
            }
        }

        public void SaveSecrets(CloudSyncSecrets secrets)
        {
            if (secrets == null) throw new ArgumentNullException("secrets");
            Directory.CreateDirectory(AppPaths.SecretsDirectory);
            string json = _json.Serialize(secrets);
            byte[] clear = Encoding.UTF8.GetBytes(json);
            byte[] protectedBytes = null;
            try
            {
                protectedBytes = ProtectedData.Protect(clear, Entropy, DataProtectionScope.CurrentUser);
                string tmp = AppPaths.CloudSyncSecretsPath + ".tmp";
                File.WriteAllBytes(tmp, protectedBytes);
                ReplaceFile(tmp, AppPaths.CloudSyncSecretsPath);
            }
            finally
            {
                Array.Clear(clear, 0, clear.Length);
                if (protectedBytes != null) Array.Clear(protectedBytes, 0, protectedBytes.Length);
            }
        }

        private static void ReplaceFile(string temp, string destination)
        {
            if (File.Exists(destination)) File.Replace(temp, destination, null);
            else File.Move(temp, destination);
        }
    }
}
