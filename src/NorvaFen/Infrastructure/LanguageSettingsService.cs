/*
 * Reads and writes the interface-language choice as a small UTF-8 key=value text file at
 * AppPaths.LanguageSettingsPath. Load tolerates a missing or unreadable file by returning
 * defaults. Save normalizes the code and swaps the file in through a temporary copy.
 */
using System;
using System.IO;
using System.Text;
using NorvaFen.Models;

namespace NorvaFen.Infrastructure
{
    public sealed class LanguageSettingsService
    {
        public LanguageSettings Load()
        {
            var result = new LanguageSettings();

            try
            {
                // With no file, the LanguageSettings defaults are returned unchanged.
                if (!File.Exists(AppPaths.LanguageSettingsPath))
                    return result;

                foreach (string rawLine in File.ReadAllLines(AppPaths.LanguageSettingsPath, Encoding.UTF8))
                {
                    string line = (rawLine ?? string.Empty).Trim();
                    // Blank lines and lines starting with '#' are skipped, so the comment header
                    // that Save writes is ignored on reload.
                    if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal))
                        continue;

                    int separator = line.IndexOf('=');
                    // A line with no '=' or starting with '=' has no key and is skipped.
                    if (separator <= 0)
                        continue;

                    string key = line.Substring(0, separator).Trim();
                    string value = line.Substring(separator + 1);
                    // The key match ignores case, so "Language=en" also counts. If several
                    // language lines exist, the last one wins.
                    if (key.Equals("language", StringComparison.OrdinalIgnoreCase))
                        result.LanguageCode = AppLanguageCodes.Normalize(value);
                }
            }
            catch
            {
                // Any read or parse failure forces the "uk" code, even if an earlier line had
                // already set a value.
                result.LanguageCode = "uk";
            }

            return result;
        }

        public void Save(LanguageSettings settings)
        {
            if (settings == null)
                throw new ArgumentNullException("settings");

            string code = AppLanguageCodes.Normalize(settings.LanguageCode);
            string path = AppPaths.LanguageSettingsPath;
            string tempPath = path + ".tmp";

            // Creates the settings folder on first save, because the temp-file write would fail
            // without it.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(
                tempPath,
                "# NorvaFen interface language. Applied after application restart." + Environment.NewLine +
                "language=" + code + Environment.NewLine,
                new UTF8Encoding(false));

            // File.Replace needs an existing target, so a first save moves the temp file into
            // place instead.
            if (File.Exists(path))
                File.Replace(tempPath, path, null);
            else
                File.Move(tempPath, path);
        }
    }
}
