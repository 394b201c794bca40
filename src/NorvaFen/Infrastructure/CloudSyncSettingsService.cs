using System;
using System.IO;
using System.Text;
using NorvaFen.Models;

namespace NorvaFen.Infrastructure
{
    public sealed class CloudSyncSettingsService
    {
        private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("NorvaFen.CloudSync.v0.23");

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
            Directory.CreateDirectory(AppPaths.DataDirectory);
            string tmp = AppPaths.CloudSyncSettingsPath + ".tmp";
            File.WriteAllText(tmp, "# NorvaFen director cloud sync settings (the device token is in Secrets, not here)" + Environment.NewLine +
                "Enabled=" + (settings.Enabled ? "true" : "false") + Environment.NewLine +
                "ServiceUrl=" + url + Environment.NewLine,
                Encoding.UTF8);
            CheckBoxSettingsService.ReplaceFile(tmp, AppPaths.CloudSyncSettingsPath);
        }

        public bool IsEnrolled()
        {
            return !string.IsNullOrWhiteSpace(LoadSecrets().DeviceToken);
        }

        public CloudSyncSecrets LoadSecrets()
        {
            return CheckBoxSettingsService.LoadProtected<CloudSyncSecrets>(AppPaths.CloudSyncSecretsPath, Entropy);
        }

        public void SaveSecrets(CloudSyncSecrets secrets)
        {
            CheckBoxSettingsService.SaveProtected(AppPaths.CloudSyncSecretsPath, Entropy, secrets);
        }
    }
}
