/*
 * Reads and writes the backup options as a plain key=value text file at
 * AppPaths.BackupSettingsPath, where lines starting with '#' are comments. Load starts from a
 * default BackupSettings and overlays the keys it recognises. Save writes all three keys in the
 * format Load parses.
 */
using System;
using System.IO;
using NorvaFen.Models;

namespace NorvaFen.Infrastructure
{
    public sealed class BackupSettingsService
    {
        public BackupSettings Load()
        {
            var settings = new BackupSettings();
            // A missing file returns the defaults rather than an error.
            if (!File.Exists(AppPaths.BackupSettingsPath)) return settings;
            // Any read failure keeps whatever keys were already applied and returns those
            // settings.
            try
            {
                foreach (string rawLine in File.ReadAllLines(AppPaths.BackupSettingsPath))
                {
                    string line = rawLine == null ? string.Empty : rawLine.Trim();
                    if (line.Length == 0 || line.StartsWith("#")) continue;
                    // The line is split at the first '=', so a value may itself contain '='
                    // (NetworkPath=a=b gives a=b). A line with no '=', or one starting with '='
                    // (an empty key), is skipped. Keys match case-insensitively, and a repeated
                    // key keeps its last value.
                    int split = line.IndexOf('=');
                    if (split <= 0) continue;
                    string key = line.Substring(0, split).Trim();
                    string value = line.Substring(split + 1).Trim();
                    // Only the text true, in any case, turns a flag on; yes, 1 or a typo reads as
                    // false.
                    if (string.Equals(key, "NetworkEnabled", StringComparison.OrdinalIgnoreCase)) settings.NetworkEnabled = string.Equals(value, "true", StringComparison.OrdinalIgnoreCase);
                    else if (string.Equals(key, "NetworkPath", StringComparison.OrdinalIgnoreCase)) settings.NetworkPath = value;
                    else if (string.Equals(key, "GoogleDriveEnabled", StringComparison.OrdinalIgnoreCase)) settings.GoogleDriveEnabled = string.Equals(value, "true", StringComparison.OrdinalIgnoreCase);
                }
            }
            catch { }
            return settings;
        }

        public void Save(BackupSettings settings)
        {
            if (settings == null) throw new ArgumentNullException("settings");
            Directory.CreateDirectory(AppPaths.DataDirectory);
            // The content is written to a .tmp file beside the target first. File.Replace is used
            // when the target exists, because File.Move throws if the destination is already
            // there.
            string temp = AppPaths.BackupSettingsPath + ".tmp";
            File.WriteAllText(temp, "# NorvaFen backup settings" + Environment.NewLine +
                "NetworkEnabled=" + (settings.NetworkEnabled ? "true" : "false") + Environment.NewLine +
                "NetworkPath=" + (settings.NetworkPath ?? string.Empty).Trim() + Environment.NewLine +
                "GoogleDriveEnabled=" + (settings.GoogleDriveEnabled ? "true" : "false") + Environment.NewLine);
            if (File.Exists(AppPaths.BackupSettingsPath)) File.Replace(temp, AppPaths.BackupSettingsPath, null);
            else File.Move(temp, AppPaths.BackupSettingsPath);
        }
    }
}
