/*
 * Builds every on-disk location the application uses. Most of them sit under one data folder in
 * the user profile, which an environment variable can redirect, and a license folder sits under
 * local application data with its own override. Directory getters work out the root again on each
 * access and create every folder along the chain, so callers can write into a returned folder
 * straight away. File getters only join a name onto such a folder.
 * EnsureDataLayoutAndMigrateLegacy builds the whole tree, writes a readme once, and, when no
 * database exists yet and no override is set, copies the database and old backups from the older
 * local-application-data folder.
 */
using System;
using System.IO;

namespace NorvaFen.Infrastructure
{
    public static class AppPaths
    {
        /// <summary>
        /// Folder name joined under the user profile; changing it points every data path at a new,
        /// empty folder and leaves existing data behind in the old one.
        /// </summary>
        private const string DataFolderName = "RetailPOS_Data";
        /// <summary>
        /// Read by both IsQaDataDirectoryOverridden and DataDirectory, so the two always agree on
        /// whether an override is active.
        /// </summary>
        private const string QaDataDirectoryEnvironmentVariable = "NORVAFEN_QA_DATA_DIRECTORY";

        /// <summary>
        /// True for any value other than null, empty or whitespace, which is the same test
        /// DataDirectory uses; when true, the legacy migration is skipped.
        /// </summary>
        public static bool IsQaDataDirectoryOverridden
        {
            get { return !string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable(QaDataDirectoryEnvironmentVariable)); }
        }

        public static string DataDirectory
        {
            get
            {
                // Read on every access, so changing the variable while the process runs moves all
                // later paths.
                string qaOverride = Environment.GetEnvironmentVariable(QaDataDirectoryEnvironmentVariable);
                // The override is trimmed, has %VAR% references expanded, and is made absolute
                // against the current working directory; for example " %TEMP%\qa " becomes the
                // expanded temp folder plus \qa, while a relative "qa" lands under the working
                // directory.
                string path = string.IsNullOrWhiteSpace(qaOverride)
                    ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), DataFolderName)
                    : Path.GetFullPath(Environment.ExpandEnvironmentVariables(qaOverride.Trim()));

                // Does nothing if the folder already exists and throws if the path is invalid or
                // can't be created; because every data getter starts here, any of them can throw
                // for that reason.
                Directory.CreateDirectory(path);
                return path;
            }
        }

        public static string DatabaseDirectory
        {
            get
            {
                // Each nested getter creates only its own level and relies on DataDirectory for
                // the root, so Database ends up two levels deep without any explicit parent
                // creation.
                string path = Path.Combine(DataDirectory, "Database");
                Directory.CreateDirectory(path);
                return path;
            }
        }

        public static string DatabasePath
        {
            // Only the folder is ensured; the database file itself is not created or checked here.
            get { return Path.Combine(DatabaseDirectory, "retailpos.db"); }
        }

        public static string BackupRootDirectory
        {
            get
            {
                string path = Path.Combine(DataDirectory, "Backups");
                Directory.CreateDirectory(path);
                return path;
            }
        }

        public static string BackupDirectory
        {
            get
            {
                // Resolves to Backups\Local; BackupRootDirectory creates Backups first, so both
                // levels exist once this returns.
                string path = Path.Combine(BackupRootDirectory, "Local");
                Directory.CreateDirectory(path);
                return path;
            }
        }

        public static string LegacyBackupDirectory
        {
            get
            {
                string path = Path.Combine(BackupRootDirectory, "Legacy");
                Directory.CreateDirectory(path);
                return path;
            }
        }

        public static string LogDirectory
        {
            get
            {
                string path = Path.Combine(DataDirectory, "Logs");
                Directory.CreateDirectory(path);
                return path;
            }
        }

        public static string SecretsDirectory
        {
            get
            {
                string path = Path.Combine(DataDirectory, "Secrets");
                Directory.CreateDirectory(path);
                return path;
            }
        }

        public static string LicenseDirectory
        {
            get
            {
                // Uses its own variable, independent of the data override, so pointing the data
                // folder elsewhere still shares the same license folder unless this one is set
                // too; the value gets the same trim, expand and absolute-path treatment.
                string overridePath = Environment.GetEnvironmentVariable("NORVAFEN_LICENSE_DIRECTORY");
                string path = string.IsNullOrWhiteSpace(overridePath)
                    ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NorvaFen", "License")
                    : Path.GetFullPath(Environment.ExpandEnvironmentVariables(overridePath.Trim()));
                Directory.CreateDirectory(path);
                return path;
            }
        }

        public static string LicenseFilePath
        {
            get { return Path.Combine(LicenseDirectory, "norvafen-license.txt"); }
        }

        public static string ExportDirectory
        {
            get
            {
                string path = Path.Combine(DataDirectory, "Exports");
                Directory.CreateDirectory(path);
                return path;
            }
        }

        public static string ImportDirectory
        {
            get
            {
                string path = Path.Combine(DataDirectory, "Imports");
                Directory.CreateDirectory(path);
                return path;
            }
        }

        public static string ClientShopImportDirectory
        {
            get
            {
                string path = Path.Combine(ImportDirectory, "ClientShop");
                Directory.CreateDirectory(path);
                return path;
            }
        }

        public static string ClientShopFirebirdDirectory
        {
            get
            {
                // Lives under Tools rather than Imports, so clearing the import folders leaves it
                // in place.
                string path = Path.Combine(DataDirectory, "Tools", "Firebird25");
                Directory.CreateDirectory(path);
                return path;
            }
        }
        /// <summary>
        /// Log path getters create the Logs folder through LogDirectory but never the log file,
        /// which appears when something first writes to it.
        /// </summary>
        public static string StartupErrorLogPath
        {
            get { return Path.Combine(LogDirectory, "startup-error.log"); }
        }
        public static string BackupErrorLogPath
        {
            get { return Path.Combine(LogDirectory, "backup-error.log"); }
        }
        public static string RecoveryLogPath
        {
            get { return Path.Combine(LogDirectory, "recovery.log"); }
        }

        public static string ApplicationLogPath
        {
            get { return Path.Combine(LogDirectory, "application.log"); }
        }

        public static string SecurityLogPath
        {
            get { return Path.Combine(LogDirectory, "security.log"); }
        }

        public static string NetworkSyncLogPath
        {
            get { return Path.Combine(LogDirectory, "network-sync.log"); }
        }

        public static string GoogleDriveLogPath
        {
            get { return Path.Combine(LogDirectory, "google-drive.log"); }
        }

        public static string DatabaseResetLogPath
        {
            get { return Path.Combine(LogDirectory, "database-reset.log"); }
        }


        public static string LoginSettingsPath
        {
            get { return Path.Combine(DataDirectory, "login-settings.txt"); }
        }

        public static string AppearanceSettingsPath
        {
            get { return Path.Combine(DataDirectory, "appearance-settings.ini"); }
        }

        public static string LanguageSettingsPath
        {
            get { return Path.Combine(DataDirectory, "language-settings.ini"); }
        }

        public static string MainMenuSettingsPath(long userId)
        {
            // Negative ids are clamped to zero, so userId -5 and userId 0 both resolve to
            // main-menu-user-0.ini; positive ids keep one file per user.
            return Path.Combine(DataDirectory, "main-menu-user-" + Math.Max(0L, userId).ToString() + ".ini");
        }

        public static string QuickProductsSettingsPath
        {
            get { return Path.Combine(DataDirectory, "quick-products.ini"); }
        }


        public static string ModuleSettingsPath
        {
            get { return Path.Combine(DataDirectory, "modules-settings.ini"); }
        }

        public static string WindowLayoutPath
        {
            get { return Path.Combine(DataDirectory, "window-layout.ini"); }
        }

        public static string SidebarLayoutPath(long userId)
        {
            // Uses the same clamping as MainMenuSettingsPath, so negative ids share
            // sidebar-layout-user-0.ini.
            return Path.Combine(DataDirectory, "sidebar-layout-user-" + Math.Max(0L, userId).ToString() + ".ini");
        }

        public static string CheckBoxSettingsPath
        {
            get { return Path.Combine(DataDirectory, "checkbox-settings.ini"); }
        }

        public static string CheckBoxSecretsPath
        {
            // Files named as secrets are placed under the Secrets folder, while their non-secret
            // settings counterparts stay in the data root.
            get { return Path.Combine(SecretsDirectory, "checkbox-secrets.dat"); }
        }

        public static string CheckBoxLogPath
        {
            get { return Path.Combine(LogDirectory, "checkbox.log"); }
        }

        public static string MiniT400SettingsPath
        {
            get { return Path.Combine(DataDirectory, "mini-t400-settings.ini"); }
        }

        public static string MiniT400SecretsPath
        {
            get { return Path.Combine(SecretsDirectory, "mini-t400-secrets.dat"); }
        }

        public static string MiniT400LogPath
        {
            get { return Path.Combine(LogDirectory, "mini-t400.log"); }
        }

        public static string SessionMarkerPath
        {
            get { return Path.Combine(DataDirectory, "retailpos.running"); }
        }

        public static string BackupSettingsPath
        {
            get { return Path.Combine(DataDirectory, "backup-settings.ini"); }
        }

        public static string GoogleDriveCredentialsPath
        {
            get { return Path.Combine(SecretsDirectory, "google-drive-credentials.json"); }
        }

        public static string GoogleDriveTokenPath
        {
            get { return Path.Combine(SecretsDirectory, "google-drive-token.dat"); }
        }

        public static string NetworkDeviceIdentityPath
        {
            get { return Path.Combine(DataDirectory, "network-device.ini"); }
        }

        public static string CloudSyncSettingsPath
        {
            get { return Path.Combine(DataDirectory, "cloud-sync-settings.ini"); }
        }

        public static string CloudSyncSecretsPath
        {
            get { return Path.Combine(SecretsDirectory, "cloud-sync-secrets.dat"); }
        }
        /// <summary>
        /// Unlike the other folder getters this one never creates the folder, so checking for old
        /// data doesn't leave an empty folder behind.
        /// </summary>
        public static string LegacyDataDirectory
        {
            get
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RetailPOS");
            }
        }

        /// <summary>
        /// Safe to call repeatedly: folders are created only if missing, the readme is written only
        /// if absent, and copying stops once a database exists at DatabasePath.
        /// </summary>
        public static void EnsureDataLayoutAndMigrateLegacy()
        {
            // Each getter already creates its folder as a side effect, so the order of these calls
            // doesn't matter; together they make the full tree exist before anything else runs.
            Directory.CreateDirectory(DataDirectory);
            Directory.CreateDirectory(DatabaseDirectory);
            Directory.CreateDirectory(BackupDirectory);
            Directory.CreateDirectory(LegacyBackupDirectory);
            Directory.CreateDirectory(LogDirectory);
            Directory.CreateDirectory(ExportDirectory);
            Directory.CreateDirectory(SecretsDirectory);
            Directory.CreateDirectory(ImportDirectory);
            Directory.CreateDirectory(ClientShopImportDirectory);
            Directory.CreateDirectory(ClientShopFirebirdDirectory);

            string readme = Path.Combine(DataDirectory, "README-NorvaFen.txt");
            // Written only when missing, so an existing readme keeps its old text even if this
            // text changes; File.WriteAllText writes UTF-8, which keeps the Cyrillic text
            // readable.
            if (!File.Exists(readme))
            {
                File.WriteAllText(readme,
                    "NorvaFen — папка даних" + Environment.NewLine +
                    "=======================" + Environment.NewLine + Environment.NewLine +
                    "Для сумісності після перейменування фізична папка даних зберігає технічне ім’я RetailPOS_Data. Не перейменовуйте її вручну." + Environment.NewLine + Environment.NewLine +
                    "Database\\retailpos.db — робоча база: товари, контрагенти, продажі, закупівлі, борги, каса та інші дані." + Environment.NewLine +
                    "Backups\\Local — локальні стиснені резервні копії." + Environment.NewLine +
                    "Backups\\Legacy — копії старого формату, перенесені з попередніх версій." + Environment.NewLine +
                    "Logs — технічні журнали та інформація про аварійне відновлення; application.log містить неперервні помилки фонового обслуговування, crash-*.log — останні аварійні завершення." + Environment.NewLine +
                    "Exports — файли, які NorvaFen експортує для користувача." + Environment.NewLine +
                    "Secrets — службові файли підключень. OAuth-токен Google Drive шифрується Windows для поточного користувача." + Environment.NewLine +
                    "login-settings.txt — лише логін останнього успішного користувача для швидкого входу; PIN тут не зберігається." + Environment.NewLine +
                    "appearance-settings.ini — тема, детальна палітра, розмір і жирність шрифту інтерфейсу; облікових даних магазину тут немає." + Environment.NewLine +
                    "modules-settings.ini — увімкнені додаткові бізнес-модулі; вимкнені модулі не запускають фонових задач і не показуються в інтерфейсі." + Environment.NewLine +
                    "window-layout.ini — останні розміри та позиції вікон NorvaFen; файл не містить даних магазину." + Environment.NewLine +
                    "checkbox-settings.ini — несекретні параметри ПРРО/CheckBox; паролі, PIN та ключі тут не зберігаються." + Environment.NewLine +
                    "Secrets\\checkbox-secrets.dat — секрети CheckBox, зашифровані Windows DPAPI для поточного користувача." + Environment.NewLine +
                    "mini-t400-settings.ini — параметри COM/USB підключення апаратного РРО MINI-T400ME." + Environment.NewLine +
                    "network-device.ini — локальний DeviceId цього ПК для майбутньої мережевої синхронізації; файл не переноситься як ідентичність іншого касового пристрою." + Environment.NewLine +
                    "cloud-sync-settings.ini — перемикач безпечної синхронізації з кабінетом директора та адреса сервісу; секрети сюди не записуються." + Environment.NewLine +
                    "Secrets\\cloud-sync-secrets.dat — токен цього пристрою, зашифрований Windows DPAPI для поточного користувача і ПК." + Environment.NewLine +
                    "Secrets\\mini-t400-secrets.dat — паролі касира/звітів MINI-T400ME, зашифровані Windows DPAPI." + Environment.NewLine +
                    "Imports\\ClientShop — тимчасові файли для міграції з Client-Shop. Їх можна видаляти, коли імпорт не виконується." + Environment.NewLine +
                    "Tools\\Firebird25 — службовий portable Firebird для читання backup Client-Shop." + Environment.NewLine + Environment.NewLine +
                    "Не редагуйте retailpos.db вручну. Для перенесення/відновлення використовуйте NorvaFen → Налаштування → Бекапи.");
            }

            // Migration runs only when there is no current database and no data override; an
            // active override therefore never pulls old data into that folder.
            if (File.Exists(DatabasePath) || IsQaDataDirectoryOverridden)
            {
                return;
            }

            // Only a database file in the legacy root triggers migration; a legacy folder that
            // holds only backups is left alone.
            string legacyDb = Path.Combine(LegacyDataDirectory, "retailpos.db");
            if (!File.Exists(legacyDb))
            {
                return;
            }

            // The main database is copied first, then its -wal and -shm companions under matching
            // names; errors from these copies are not caught and leave this method.
            CopyIfExists(legacyDb, DatabasePath);
            CopyIfExists(legacyDb + "-wal", DatabasePath + "-wal");
            CopyIfExists(legacyDb + "-shm", DatabasePath + "-shm");

            string legacyBackups = Path.Combine(LegacyDataDirectory, "Backups");
            if (Directory.Exists(legacyBackups))
            {
                // Only files directly in the legacy Backups folder are copied; subfolders are
                // ignored.
                foreach (string file in Directory.GetFiles(legacyBackups, "*", SearchOption.TopDirectoryOnly))
                {
                    try
                    {
                        string destination = Path.Combine(LegacyBackupDirectory, Path.GetFileName(file));
                        // Existing files with the same name are kept, so a repeated run never
                        // overwrites a backup already in Legacy.
                        if (!File.Exists(destination))
                        {
                            File.Copy(file, destination, false);
                        }
                    }
                    catch
                    {
                        // Старі файли не блокують запуск програми.
                    }
                }
            }

            try
            {
                // Appends one line with the local time and both folder paths, for example
                // "2024-01-31 09:05:00 — ..."; a failure to write it is ignored, since the copies
                // have already finished.
                File.AppendAllText(Path.Combine(LogDirectory, "migration.log"),
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " — перенесено робочу базу з " + LegacyDataDirectory + " до " + DataDirectory + Environment.NewLine);
            }
            catch
            {
                // Міграція вже виконана.
            }
        }

        /// <summary>
        /// Copies only when the source exists and the destination does not; with overwrite set to
        /// false, a destination created in the meantime makes File.Copy throw.
        /// </summary>
        private static void CopyIfExists(string source, string destination)
        {
            if (File.Exists(source) && !File.Exists(destination))
            {
                File.Copy(source, destination, false);
            }
        }
    }
}
