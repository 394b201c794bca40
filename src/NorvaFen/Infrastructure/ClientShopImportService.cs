/*
 * Moves a legacy Firebird shop database into the application's SQLite database in stages that can
 * be repeated safely. Analyze restores a .gbk/.fbk/.zup backup into a temporary .fdb with gbak. If
 * no gbak is found, or a system gbak fails, a portable Firebird kit is downloaded first. Analyze
 * then checks the expected tables and counts what is there. Import reopens that prepared file,
 * makes a backup of the target and records a run row, then runs the chosen stages in a fixed
 * order, each in its own SQLite transaction. Each stage records source key → target id (plus a
 * field hash) in legacy_entity_map, so later stages and reruns find earlier rows instead of
 * inserting duplicates. Rows already mapped are updated, and unchanged sales and purchase sessions
 * keep their lines.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using FirebirdSql.Data.FirebirdClient;
using Microsoft.Data.Sqlite;
using NorvaFen.Models;

namespace NorvaFen.Infrastructure
{
    /// <summary>
    /// Recoverable, idempotent migration from a Client-Shop Firebird/InterBase file.
    /// The risky source work is isolated in a temporary clone; NorvaFen changes are committed per stage in SQLite transactions.
    /// </summary>
    public sealed class ClientShopImportService
    {
        /// <summary>
        /// Value stored in the source_system column of legacy_entity_map and legacy_import_runs.
        /// Every map lookup, map write and run query filters on it, so changing it hides all
        /// existing mappings and the next import inserts every row again.
        /// </summary>
        private const string SourceSystem = "ClientShop";
        /// <summary>
        /// Builds an ordered list of candidate paths and returns the first one that exists on disk.
        /// The order is: the caller's path, the application folder, the app's own Firebird folder,
        /// the FIREBIRD variable, fixed Program Files layouts, registry instances, then a recursive
        /// search of several roots. If none exists, it asks where.exe to search PATH. Returns null
        /// when nothing is found, which PrepareSource treats as the signal to download the portable
        /// kit.
        /// </summary>
        public string FindGbak(string preferredPath = null)
        {
            // A preferred path that does not exist is ignored silently and the normal search runs
            // instead.
            if (!string.IsNullOrWhiteSpace(preferredPath) && File.Exists(preferredPath)) return preferredPath;
            var candidates = new List<string>();
            string appBase=AppDomain.CurrentDomain.BaseDirectory;
            candidates.Add(Path.Combine(appBase,"gbak.exe"));
            candidates.Add(Path.Combine(AppPaths.ClientShopFirebirdDirectory, "gbak.exe"));
            // An unset or blank FIREBIRD variable adds nothing; otherwise both the root and its
            // bin subfolder are tried.
            AddGbakCandidates(candidates, Environment.GetEnvironmentVariable("FIREBIRD"));
            string pf=Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            string pf86=Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
            // Each non-blank Program Files root is combined with every release folder name in two
            // layouts. For example, with the 64-bit root and Firebird_2_5 this adds
            // ...\Firebird\Firebird_2_5\bin\gbak.exe and ...\Firebird\Firebird_2_5\gbak.exe.
            foreach(string root in new[]{pf,pf86}) if(!string.IsNullOrWhiteSpace(root)){
                foreach(string version in new[]{"Firebird_1_5","Firebird_2_0","Firebird_2_1","Firebird_2_5","Firebird_3_0","Firebird_4_0","Firebird_5_0"}){
                    candidates.Add(Path.Combine(root,"Firebird",version,"bin","gbak.exe"));
                    candidates.Add(Path.Combine(root,"Firebird",version,"gbak.exe"));
                }
            }
            AddRegistryFirebirdCandidates(candidates);
            // Recursive fallback: each existing root contributes at most its first gbak.exe found.
            // The try/catch is per root, so an access error under one folder does not stop the
            // search of the others. Null entries from a missing Program Files folder are dropped
            // by the blank check.
            foreach(string root in new[]{string.IsNullOrWhiteSpace(pf)?null:Path.Combine(pf,"Firebird"),string.IsNullOrWhiteSpace(pf86)?null:Path.Combine(pf86,"Firebird"),"C:\\Firebird","C:\\ClientShop","C:\\Client-Shop","C:\\ClientShopDatabase"})
                if(!string.IsNullOrWhiteSpace(root)&&Directory.Exists(root))
                    try{ string found=Directory.GetFiles(root,"gbak.exe",SearchOption.AllDirectories).FirstOrDefault(); if(!string.IsNullOrWhiteSpace(found)) candidates.Add(found);}catch{}
            // Blank entries are dropped and paths differing only in case are tried once. The first
            // candidate that exists as a file is returned.
            foreach(var candidate in candidates.Where(p=>!string.IsNullOrWhiteSpace(p)).Distinct(StringComparer.OrdinalIgnoreCase)) if(File.Exists(candidate)) return candidate;
            // PATH lookup through where.exe. Standard output is read to the end before the
            // 3-second wait, and only the first non-empty line is used. Any failure to start or
            // parse is swallowed, so the method falls through to returning null.
            try{var psi=new ProcessStartInfo{FileName="where.exe",Arguments="gbak.exe",UseShellExecute=false,RedirectStandardOutput=true,CreateNoWindow=true};using(var p=Process.Start(psi)){string output=p.StandardOutput.ReadToEnd();p.WaitForExit(3000);string found=output.Split(new[]{'\r','\n'},StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();if(!string.IsNullOrWhiteSpace(found)&&File.Exists(found.Trim()))return found.Trim();}}catch{}
            return null;
        }
        /// <summary>
        /// Adds both root\gbak.exe and root\bin\gbak.exe for one install root; a blank root adds
        /// nothing.
        /// </summary>
        private static void AddGbakCandidates(List<string> candidates, string root)
        {
            if(string.IsNullOrWhiteSpace(root)) return;
            candidates.Add(Path.Combine(root,"gbak.exe"));
            candidates.Add(Path.Combine(root,"bin","gbak.exe"));
        }
        /// <summary>
        /// Reads every value under the Firebird Server Instances key in both the 32-bit and 64-bit
        /// registry views and treats each value as an install root. The same root can appear in
        /// both views; FindGbak removes such duplicates. A missing key or a registry error for one
        /// view skips only that view.
        /// </summary>
        private static void AddRegistryFirebirdCandidates(List<string> candidates)
        {
            foreach(var view in new[]{Microsoft.Win32.RegistryView.Registry32,Microsoft.Win32.RegistryView.Registry64}) try{
                using(var baseKey=Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine,view))
                using(var key=baseKey.OpenSubKey(@"SOFTWARE\Firebird Project\Firebird Server\Instances")){ if(key==null)continue; foreach(string name in key.GetValueNames())AddGbakCandidates(candidates,Convert.ToString(key.GetValue(name),CultureInfo.InvariantCulture));}
            }catch{}
        }
        /// <summary>
        /// Returns the app-local gbak.exe as soon as both it and fbclient.dll exist there.
        /// Otherwise it downloads the full and embedded Windows kits into a fresh work folder and
        /// extracts them. It then rebuilds the app Firebird folder from the gbak folder and the
        /// embedded client folder, with fbembed.dll copied to the fbclient.dll name. Any failure is
        /// rethrown as one InvalidOperationException that carries the inner message, and the work
        /// folder is removed in every case.
        /// </summary>
        private string EnsurePortableFirebird25()
        {
            Directory.CreateDirectory(AppPaths.ClientShopFirebirdDirectory);
            string gbak=Path.Combine(AppPaths.ClientShopFirebirdDirectory,"gbak.exe");
            string client=Path.Combine(AppPaths.ClientShopFirebirdDirectory,"fbclient.dll");
            if(File.Exists(gbak)&&File.Exists(client))return gbak;
            // A GUID-named work folder keeps leftovers from an interrupted earlier download from
            // mixing with this one.
            string work=Path.Combine(AppPaths.ClientShopImportDirectory,"firebird_download_"+Guid.NewGuid().ToString("N"));
            string fullZip=Path.Combine(work,"firebird-full.zip"),embeddedZip=Path.Combine(work,"firebird-embedded.zip");
            string fullDir=Path.Combine(work,"full"),embeddedDir=Path.Combine(work,"embedded");
            Directory.CreateDirectory(fullDir);Directory.CreateDirectory(embeddedDir);
            try{
                // The |= adds TLS 1.2 to the process-wide allowed protocols without removing any
                // already enabled. This setting applies to every later request made through
                // ServicePointManager in the process.
                System.Net.ServicePointManager.SecurityProtocol|=System.Net.SecurityProtocolType.Tls12;
                // Both archives are downloaded one after the other into the work folder; a failure
                // of either aborts the whole preparation.
                using(var web=new System.Net.WebClient()){web.Headers[System.Net.HttpRequestHeader.UserAgent]="NorvaFen/0.23.1";web.DownloadFile("https://github.com/FirebirdSQL/firebird/releases/download/R2_5_9/Firebird-2.5.9.27139-0_Win32.zip",fullZip);web.DownloadFile("https://github.com/FirebirdSQL/firebird/releases/download/R2_5_9/Firebird-2.5.9.27139-0_Win32_embed.zip",embeddedZip);}
                System.IO.Compression.ZipFile.ExtractToDirectory(fullZip,fullDir);System.IO.Compression.ZipFile.ExtractToDirectory(embeddedZip,embeddedDir);
                // The archives are searched recursively because the files may sit in a nested
                // folder. Only the first match of each file is used.
                string fullGbak=Directory.GetFiles(fullDir,"gbak.exe",SearchOption.AllDirectories).FirstOrDefault();string embeddedClient=Directory.GetFiles(embeddedDir,"fbembed.dll",SearchOption.AllDirectories).FirstOrDefault();
                // Without both gbak.exe and fbembed.dll, neither the restore nor the embedded
                // connection could run, so the kit is rejected before the app folder is touched.
                if(string.IsNullOrWhiteSpace(fullGbak)||string.IsNullOrWhiteSpace(embeddedClient))throw new InvalidOperationException("Завантажений комплект Firebird не містить gbak.exe або fbembed.dll.");
                // The app folder is emptied first; locked items are skipped by ClearDirectory. The
                // full kit's gbak folder is copied next and the embedded client folder after it,
                // so files with the same name come from the embedded kit.
                ClearDirectory(AppPaths.ClientShopFirebirdDirectory);CopyDirectory(Path.GetDirectoryName(fullGbak),AppPaths.ClientShopFirebirdDirectory);CopyDirectory(Path.GetDirectoryName(embeddedClient),AppPaths.ClientShopFirebirdDirectory);
                // The embedded DLL is looked up again in the destination, because its subfolder
                // position depends on the archive layout.
                string extractedClient=Directory.GetFiles(AppPaths.ClientShopFirebirdDirectory,"fbembed.dll",SearchOption.AllDirectories).FirstOrDefault();if(string.IsNullOrWhiteSpace(extractedClient))throw new InvalidOperationException("Не вдалося підготувати вбудований Firebird-клієнт.");
                // fbembed.dll is copied under the fbclient.dll name. That is the file the
                // early-return check, PrepareSource and OpenFirebird look for. If gbak.exe landed
                // in a subfolder, a copy is placed at the folder root so the returned path exists.
                File.Copy(extractedClient,client,true);string copiedGbak=Directory.GetFiles(AppPaths.ClientShopFirebirdDirectory,"gbak.exe",SearchOption.AllDirectories).FirstOrDefault();if(!File.Exists(gbak)&&!string.IsNullOrWhiteSpace(copiedGbak))File.Copy(copiedGbak,gbak,true);
                // Final check of both files; only then is the root gbak path returned.
                if(!File.Exists(gbak)||!File.Exists(client))throw new InvalidOperationException("Не вдалося підготувати portable Firebird 2.5.9.");return gbak;
            }catch(Exception ex){throw new InvalidOperationException("NorvaFen не знайшов Firebird у системі й не зміг автоматично завантажити службовий Firebird 2.5.9. Перевірте інтернет або вкажіть gbak.exe вручну в розширених параметрах.\n\n"+ex.Message,ex);}
            finally{try{if(Directory.Exists(work))Directory.Delete(work,true);}catch{}}
        }
        /// <summary>
        /// Recursive copy that overwrites existing files. A blank or missing source is a no-op
        /// rather than an error.
        /// </summary>
        private static void CopyDirectory(string source,string destination){if(string.IsNullOrWhiteSpace(source)||!Directory.Exists(source))return;Directory.CreateDirectory(destination);foreach(string file in Directory.GetFiles(source))File.Copy(file,Path.Combine(destination,Path.GetFileName(file)),true);foreach(string dir in Directory.GetDirectories(source))CopyDirectory(dir,Path.Combine(destination,Path.GetFileName(dir)));}
        /// <summary>
        /// Best-effort emptying: each file and subfolder is deleted on its own, and failures such
        /// as locked DLLs are ignored, so some old files may remain.
        /// </summary>
        private static void ClearDirectory(string path){if(!Directory.Exists(path))return;foreach(string file in Directory.GetFiles(path))try{File.Delete(file);}catch{}foreach(string dir in Directory.GetDirectories(path))try{Directory.Delete(dir,true);}catch{}}
        // ---------------------------------------------------------------- Analyze

        public ClientShopImportPreview Analyze(string sourcePath, string gbakPath, string user, string password)
        {
            // Checked before any preparation, so a missing file never leads to a gbak search or a
            // download.
            if (string.IsNullOrWhiteSpace(sourcePath) || !File.Exists(sourcePath)) throw new FileNotFoundException("Файл Client-Shop не знайдено.", sourcePath);
            PreparedSource source = null;
            try
            {
                // Returns either the user's own .fdb unchanged or a freshly restored temporary
                // clone; the catch below must tell these apart.
                source = PrepareSource(sourcePath, gbakPath, user, password);
                using (var fb = OpenFirebird(source.DatabasePath, user, password, source.ClientLibraryPath))
                {
                    // Checking the tables first turns a wrong but readable Firebird file into a
                    // clear message instead of a failed COUNT query.
                    ValidateClientShop(fb);
                    // The counts use the same filters as the import stages. ISPATH=0 rows are
                    // goods and ISPATH=1 rows are groups, and CODE<>0 leaves out the root group.
                    // TIP 1 is a supplier and TIP 2 a customer. Only documents with DELETED=0 and
                    // OPENED=1 are counted. ProductCount includes deleted goods, which the import
                    // brings in as inactive, while CategoryCount leaves out deleted groups.
                    var p = new ClientShopImportPreview
                    {
                        SourcePath = sourcePath,
                        SourceType = Path.GetExtension(sourcePath).TrimStart('.').ToUpperInvariant(),
                        DatabasePath = source.DatabasePath,
                        GbakPath = source.GbakPath,
                        FirebirdClientLibraryPath = source.ClientLibraryPath,
                        ProductCount = FbInt(fb, "SELECT COUNT(*) FROM DIR_GOODS WHERE ISPATH=0"),
                        CategoryCount = FbInt(fb, "SELECT COUNT(*) FROM DIR_GOODS WHERE ISPATH=1 AND CODE<>0 AND DELETED=0"),
                        BarcodeCount = FbInt(fb, "SELECT COUNT(*) FROM DIR_GOODS_SCAN WHERE VALUE0<>''"),
                        SupplierCount = FbInt(fb, "SELECT COUNT(*) FROM DIR_CONTRAGENTS WHERE ISPATH=0 AND TIP=1"),
                        CustomerCount = FbInt(fb, "SELECT COUNT(*) FROM DIR_CONTRAGENTS WHERE ISPATH=0 AND TIP=2"),
                        PurchaseSessionCount = FbInt(fb, "SELECT COUNT(*) FROM DOC_SESSION WHERE DELETED=0 AND OPENED=1"),
                        SaleCount = FbInt(fb, "SELECT COUNT(*) FROM DOC_SALE WHERE DELETED=0 AND OPENED=1"),
                        SaleItemCount = FbInt(fb, "SELECT COUNT(*) FROM DOC_SALE_TABLE t JOIN DOC_SALE s ON s.CODE=t.CODE WHERE s.DELETED=0 AND s.OPENED=1"),
                        ProductWithStockCount = FbInt(fb, "SELECT COUNT(*) FROM (SELECT SUBCONTO FROM EXIST0 WHERE ACCOUNT=10 GROUP BY SUBCONTO HAVING ABS(SUM(QUANTITY))>0.000001) x"),
                        LatestSaleAt = FbDate(fb, "SELECT MAX(DOC_DATE) FROM DOC_SALE WHERE DELETED=0 AND OPENED=1"),
                        LatestPurchaseAt = FbDate(fb, "SELECT MAX(DOC_DATE) FROM DOC_SESSION WHERE DELETED=0 AND OPENED=1"),
                        TotalPositiveCustomerDebt = CalculateTotalCustomerDebt(fb)
                    };
                    // On success the prepared clone is kept, because Import reopens it through
                    // preview.DatabasePath. The caller releases it later with
                    // CleanupPreparedSource.
                    return p;
                }
            }
            catch
            {
                // On failure the restored clone is deleted, but only if its full path differs from
                // the user's file. A .fdb opened in place is never removed.
                if (source != null && !string.Equals(Path.GetFullPath(source.DatabasePath), Path.GetFullPath(sourcePath), StringComparison.OrdinalIgnoreCase))
                    try { if (File.Exists(source.DatabasePath)) File.Delete(source.DatabasePath); }
                    catch { }
                // A bare throw keeps the original exception and stack trace for the caller.
                throw;
            }
        }

        // ------------------------------------------------------------- Import

        public ClientShopImportResult Import(ClientShopImportPreview preview, ClientShopImportOptions options,
            long userId, string fbUser, string fbPassword, Action<string, int> progress = null)
        {
            // With null options a default options object is used.
            if (preview == null) throw new ArgumentNullException("preview");
            if (options == null) options = new ClientShopImportOptions();
            // The purchase-history licence check runs before the backup and the run row. If it
            // throws, nothing is recorded.
            if (options.ImportPurchaseHistory) new LicenseService().DemandPurchaseWrite();
            // The prepared clone can disappear between Analyze and Import, through
            // CleanupPreparedSource or the two-day purge, so the user is asked to analyze again.
            if (string.IsNullOrWhiteSpace(preview.DatabasePath) || !File.Exists(preview.DatabasePath))
                throw new InvalidOperationException("Тимчасову базу Client-Shop не знайдено. Натисніть «Проаналізувати» ще раз.");

            // Local start time, used only to compute result.Duration; run timestamps are stored in
            // UTC.
            var started = DateTime.Now;
            progress?.Invoke("Створюю страховочну копію NorvaFen...", 1);
            // The backup is made before any stage writes. Its path is stored on both the run row
            // and the result.
            var backup = _backupService.CreatePreImportBackup();
            // The run row is written on its own connection outside the stage transactions, so it
            // stays as 'Running' even if a stage fails before CompleteRun.
            long runId = CreateRun(preview, options, userId, backup.FilePath);
            var result = new ClientShopImportResult { RunId = runId, BackupPath = backup.FilePath };

            try
            {
                // The connection is opened with the client library Analyze chose. Without it,
                // OpenFirebird goes through a localhost server.
                using (var fb = OpenFirebird(preview.DatabasePath, fbUser, fbPassword, preview.FirebirdClientLibraryPath))
                {
                    ValidateClientShop(fb);
                    // The stages run in this order because each one reads maps written by earlier
                    // ones. Purchases need products and suppliers, sales need products and
                    // customers, and stock and debt work only over mapped products and customers.
                    // Each stage commits separately, so after a failure the earlier stages stay
                    // committed and a rerun picks up from the maps.
                    if (options.ImportCatalogs) { progress?.Invoke("Групи, товари та штрихкоди...", 8); ImportCatalogs(fb, runId, userId, result); }
                    if (options.ImportCounterparties) { progress?.Invoke("Постачальники та клієнти...", 28); ImportCounterparties(fb, runId, result); }
                    // Purchase and sales stages also receive the progress callback so they can
                    // report row counts during long scans.
                    if (options.ImportPurchaseHistory) { progress?.Invoke("Історія закупівель...", 40); ImportPurchaseHistory(fb, runId, userId, result, progress); }
                    if (options.ImportPriceHistory) { progress?.Invoke("Історія цін...", 56); ImportPriceHistory(fb, userId, result); }
                    if (options.ImportSalesHistory) { progress?.Invoke("Історія продажів...", 63); ImportSalesHistory(fb, runId, userId, result, progress); }
                    if (options.ImportCurrentStock) { progress?.Invoke("Синхронізую поточні залишки...", 88); ImportCurrentStock(fb, runId, userId, result); }
                    if (options.ImportCurrentCustomerDebt) { progress?.Invoke("Синхронізую поточні борги...", 94); ImportCurrentCustomerDebt(fb, userId, result); }
                }
                // Duration covers the backup and all stages.
                result.Duration = DateTime.Now - started;
                // The summary stored on the run is the result's display text.
                CompleteRun(runId, "Completed", result.ToDisplayText(), DateTime.UtcNow);
                progress?.Invoke("Готово", 100);
                return result;
            }
            catch (Exception ex)
            {
                // On failure the run is marked 'Failed' with the full exception text, then the
                // exception is rethrown. The backup file stays available.
                result.Duration = DateTime.Now - started;
                CompleteRun(runId, "Failed", ex.ToString(), DateTime.UtcNow);
                throw;
            }
        }

        /// <summary>
        /// Returns up to limit runs for this source system, newest first by id.
        /// </summary>
        public List<ClientShopImportRunRow> GetRuns(int limit = 20)
        {
            var list = new List<ClientShopImportRunRow>();
            using (var c = Database.OpenConnection())
            using (var cmd = c.CreateCommand())
            {
                // COALESCE turns NULL summary and backup paths into empty strings so the GetString
                // calls below do not fail.
                cmd.CommandText = @"SELECT id,started_at,completed_at,source_file,status,COALESCE(summary,''),COALESCE(backup_path,'')
FROM legacy_import_runs WHERE source_system=@s ORDER BY id DESC LIMIT @limit;";
                cmd.Parameters.AddWithValue("@s", SourceSystem);
                cmd.Parameters.AddWithValue("@limit", limit);
                using (var r = cmd.ExecuteReader()) while (r.Read()) list.Add(new ClientShopImportRunRow
                {
                    Id = r.GetInt64(0),
                    StartedAt = DateTime.Parse(r.GetString(1)).ToLocalTime(),
                    CompletedAt = r.IsDBNull(2) ? null : (DateTime?)DateTime.Parse(r.GetString(2)).ToLocalTime(),
                    SourceFile = r.GetString(3), Status = r.GetString(4), Summary = r.GetString(5), BackupPath = r.GetString(6)
                });
            }
            return list;
        }

        /// <summary>
        /// Deletes the temporary restored database after the caller is done with a preview. Delete
        /// errors are ignored, so a locked file is left for the two-day purge in
        /// CleanupOldPreparedSources.
        /// </summary>
        public void CleanupPreparedSource(ClientShopImportPreview preview)
        {
            if (preview == null || string.IsNullOrWhiteSpace(preview.DatabasePath)) return;
            // When the prepared path is the user's own .fdb, the method returns without deleting
            // anything.
            if (string.Equals(Path.GetFullPath(preview.DatabasePath), Path.GetFullPath(preview.SourcePath ?? string.Empty), StringComparison.OrdinalIgnoreCase)) return;
            try { if (File.Exists(preview.DatabasePath)) File.Delete(preview.DatabasePath); } catch { }
        }

        /// <summary>
        /// Turns the user's file into a Firebird database that can be opened. A .fdb is used as it
        /// is. A backup file is copied to a staging name and restored with gbak into a uniquely
        /// named clone, with one retry through the downloaded kit when a system gbak fails.
        /// </summary>
        private ClientShopImportService.PreparedSource PrepareSource(string sourcePath, string gbakPath, string user, string password)
        {
            string ext=Path.GetExtension(sourcePath).ToLowerInvariant();
            // Already a Firebird database — use it directly.
            if(ext==".fdb")
            {
                // The app-local client library is used only if it was prepared earlier. Otherwise
                // ClientLibraryPath stays null and OpenFirebird connects to a localhost server.
                string extractedClient=Path.Combine(AppPaths.ClientShopFirebirdDirectory,"fbclient.dll");
                return new ClientShopImportService.PreparedSource{DatabasePath=sourcePath,GbakPath=gbakPath,ClientLibraryPath=File.Exists(extractedClient)?extractedClient:null};
            }
            // Any other extension is rejected before gbak is searched for or a kit is downloaded.
            if (ext != ".gbk" && ext != ".fbk" && ext != ".zup")
                throw new InvalidOperationException("Підтримуються файли .gbk, .fbk, .zup та вже відновлена .fdb база.");
            // FindGbak treats the user's path as a preference only; a null result triggers the
            // download.
            gbakPath = FindGbak(gbakPath);
            if (string.IsNullOrWhiteSpace(gbakPath)) gbakPath=EnsurePortableFirebird25();

            // The import folder may not exist yet on first use.
            Directory.CreateDirectory(AppPaths.ClientShopImportDirectory);
            // Clones older than two days are purged here, before a new one is created.
            CleanupOldPreparedSources();
            // The timestamp down to milliseconds keeps the clone and staging names distinct
            // between runs.
            string stamp = DateTime.Now.ToString("yyyyMMdd_HHmmss_fff");
            string target = Path.Combine(AppPaths.ClientShopImportDirectory, "clientshop_" + stamp + ".fdb");
            string stagedBackup = Path.Combine(AppPaths.ClientShopImportDirectory, "source_" + stamp + Path.GetExtension(sourcePath).ToLowerInvariant());
            // gbak reads a private copy, so the user's file is not held open during the restore.
            // The copy is deleted in the finally block whatever happens.
            File.Copy(sourcePath, stagedBackup, true);
            try
            {
                // A gbak from the app's own Firebird directory runs embedded. If a system gbak fails,
                // the official Firebird 2.5 Windows kit is downloaded and the restore is retried with it.
                string embeddedClient=IsUnderDirectory(gbakPath,AppPaths.ClientShopFirebirdDirectory)?Path.Combine(AppPaths.ClientShopFirebirdDirectory,"fbclient.dll"):null;
                // The last argument tells RestoreWithGbak to use embedded mode, based on where
                // gbak sits.
                try{RestoreWithGbak(gbakPath,stagedBackup,target,user,password,!string.IsNullOrWhiteSpace(embeddedClient));}
                catch when(string.IsNullOrWhiteSpace(embeddedClient)){gbakPath=EnsurePortableFirebird25();embeddedClient=Path.Combine(AppPaths.ClientShopFirebirdDirectory,"fbclient.dll");RestoreWithGbak(gbakPath,stagedBackup,target,user,password,true);}
                // The clone path is returned together with the gbak actually used and the client
                // library for OpenFirebird.
                return new ClientShopImportService.PreparedSource{DatabasePath=target,GbakPath=gbakPath,ClientLibraryPath=embeddedClient};
            }
            finally { try { if (File.Exists(stagedBackup)) File.Delete(stagedBackup); } catch { } }
        }

        /// <summary>
        /// Runs gbak -c to create targetPath from the backup and succeeds on the first database
        /// spec that yields exit code 0 and an existing file. Blank credentials fall back to SYSDBA
        /// and masterkey, the same defaults as OpenFirebird.
        /// </summary>
        private static void RestoreWithGbak(string gbakPath, string backupPath, string targetPath, string user, string password, bool embedded)
        {
            user = string.IsNullOrWhiteSpace(user) ? "SYSDBA" : user.Trim();
            password = string.IsNullOrEmpty(password) ? "masterkey" : password;
            // Embedded mode tries only the plain file path. A system gbak first tries the plain
            // path and then localhost:path, which goes through a local server.
            string[] databaseSpecs = embedded ? new[] { targetPath } : new[] { targetPath, "localhost:" + targetPath };
            string error = null;
            foreach(string spec in databaseSpecs)
            {
                // Any file left by an earlier attempt is removed first, because gbak -c does not
                // overwrite an existing database.
                try { if (File.Exists(targetPath)) File.Delete(targetPath); } catch { }
                var psi = new ProcessStartInfo
                {
                    FileName = gbakPath,
                    Arguments = "-c -user " + Q(user) + " -password " + Q(password) + " " + Q(backupPath) + " " + Q(spec),
                    UseShellExecute = false,
                    RedirectStandardError = true,
                    CreateNoWindow = true,
                    WorkingDirectory = Path.GetDirectoryName(gbakPath)
                };
                // Make sure the official GBK implementation can load its sibling DLLs even when
                // NorvaFen is launched outside the Firebird installation directory.
                if(embedded)psi.EnvironmentVariables["FIREBIRD"]=Path.GetDirectoryName(gbakPath);
                // Only standard error is redirected; standard output is not captured.
                using (var p = Process.Start(psi))
                {
                    // Standard error is read to the end before waiting, so a full pipe buffer
                    // cannot block gbak while this method waits for it to exit.
                    string err = p.StandardError.ReadToEnd();
                    // 180000 ms is three minutes. On timeout the process is killed and a
                    // TimeoutException is thrown, which also ends the loop over the remaining
                    // specs.
                    if (!p.WaitForExit(180000))
                    {
                        try { p.Kill(); } catch { }
                        throw new TimeoutException("Відновлення GBK триває понад 3 хвилини.");
                    }
                    // Exit code 0 alone is not trusted; the target file must also exist.
                    if (p.ExitCode == 0 && File.Exists(targetPath)) return;
                    // Only the last failed attempt's error text is kept for the final message.
                    error = err;
                }
            }
            // Falls back to a generic message when no attempt produced error text.
            throw new InvalidOperationException("Firebird не зміг відновити резервну копію Client-Shop.\n\n" + (error ?? "gbak завершився з помилкою."));
        }

        /// <summary>
        /// Opens the source database with WIN1251 text, dialect 3 and pooling off. With pooling
        /// off, disposing the connection closes it fully, so the clone file can then be deleted.
        /// </summary>
        private static FbConnection OpenFirebird(string databasePath, string user, string password, string clientLibraryPath)
        {
            var cs = new FbConnectionStringBuilder
            {
                Database = databasePath,
                UserID = string.IsNullOrWhiteSpace(user) ? "SYSDBA" : user.Trim(),
                Password = string.IsNullOrEmpty(password) ? "masterkey" : password,
                Charset = "WIN1251",
                Dialect = 3,
                Pooling = false
            };
            // A client library that exists switches to embedded mode with that DLL. A missing or
            // blank path falls back to a server on localhost.
            if (!string.IsNullOrWhiteSpace(clientLibraryPath) && File.Exists(clientLibraryPath))
            {
                cs.ServerType = FbServerType.Embedded;
                cs.ClientLibrary = clientLibraryPath;
            }
            else cs.DataSource = "localhost";
            var conn = new FbConnection(cs.ToString());
            conn.Open();
            return conn;
        }

        /// <summary>
        /// Tells whether filePath lies inside directory after normalising both paths, ignoring
        /// case. A separator is appended to the folder, so C:\Fire does not match
        /// C:\Firebird\gbak.exe. Blank or invalid paths give false.
        /// </summary>
        private static bool IsUnderDirectory(string filePath,string directory)
        {
            if(string.IsNullOrWhiteSpace(filePath)||string.IsNullOrWhiteSpace(directory))return false;
            try{string file=Path.GetFullPath(filePath).TrimEnd(Path.DirectorySeparatorChar,Path.AltDirectorySeparatorChar);string folder=Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar,Path.AltDirectorySeparatorChar)+Path.DirectorySeparatorChar;return file.StartsWith(folder,StringComparison.OrdinalIgnoreCase);}catch{return false;}
        }

        /// <summary>
        /// Throws on the first of the five required tables missing from RDB$RELATIONS. The names
        /// are upper case, matching how Firebird stores unquoted identifiers.
        /// </summary>
        private static void ValidateClientShop(FbConnection fb)
        {
            foreach (string t in new[] { "DIR_GOODS", "DIR_CONTRAGENTS", "DOC_SESSION", "DOC_SALE", "EXIST0"})
            using (var cmd = new FbCommand("SELECT COUNT(*) FROM RDB$RELATIONS WHERE RDB$RELATION_NAME=@n", fb))
            {
                cmd.Parameters.AddWithValue("@n", t);
                if (Convert.ToInt32(cmd.ExecuteScalar(), CultureInfo.InvariantCulture) == 0)
                    throw new InvalidOperationException("Файл відкрився як Firebird, але це не схожа на Client-Shop база: відсутня таблиця " + t + ".");
            }
        }

        /// <summary>
        /// Runs the catalog stage in one SQLite transaction. Categories are mapped first, then
        /// linked to their parents in a second pass. Products are then upserted with their main
        /// barcode, extra barcodes are added, and one audit row is written. Nothing is saved unless
        /// the final commit runs, so an error anywhere rolls back the whole stage.
        /// </summary>
        private void ImportCatalogs(FbConnection fb, long runId, long userId, ClientShopImportResult result)
        {
            using (var c = Database.OpenConnection())
            using (var tx = c.BeginTransaction())
            {
                // Map of source group code → target category id from earlier runs.
                var categories = LoadMap(c, tx, "Category");
                var sourceCategories = new List<SourceCategory>();
                // All groups are read, including deleted ones, ordered by code. Every group is
                // kept in memory so the second pass can resolve parents that appear later in code
                // order.
                using (var cmd = new FbCommand("SELECT CODE,PARENT,DELETED,NAME FROM DIR_GOODS WHERE ISPATH=1 AND CODE<>0 ORDER BY CODE", fb))
                using (var r = cmd.ExecuteReader()) while (r.Read())
                        sourceCategories.Add(new SourceCategory { Code = I(r[0]), Parent = I(r[1]), Deleted = I(r[2]) != 0, Name = S(r[3]) });
                foreach (var sc in sourceCategories)
                {
                    // A blank group name becomes a generated name that includes the source code.
                    string name = SafeName(sc.Name, "Група Client-Shop #" + sc.Code);
                    MapEntry old;
                    long id;
                    // A mapping is reused only if its target row still exists; a category deleted
                    // in the target is treated as new.
                    if (categories.TryGetValue(sc.Code.ToString(CultureInfo.InvariantCulture), out old) && RowExists(c, tx, "product_categories", old.TargetId))
                    {
                        id = old.TargetId;
                        using (var cmd = c.CreateCommand())
                        {
                            cmd.Transaction = tx;
                            cmd.CommandText = "UPDATE product_categories SET name=@n WHERE id=@id;";
                            // The rename goes through UniqueCategoryName with the row's own id
                            // excluded, so renaming never clashes with another category. A clash
                            // gets a " [CS n]" suffix.
                            cmd.Parameters.AddWithValue("@n", UniqueCategoryName(c, tx, name, id));
                            cmd.Parameters.AddWithValue("@id", id);
                            cmd.ExecuteNonQuery();
                        }
                        // Mapped categories are always rewritten and counted as updated; their
                        // stored hash is not compared.
                        result.CategoriesUpdated++;
                    }
                    else
                    {
                        // An unmapped group first adopts an existing category with the same name,
                        // ignoring case. Only if none exists is a category inserted. Both cases
                        // are counted as created.
                        long? existing = FindCategoryByName(c, tx, name);
                        id = existing ?? InsertCategory(c, tx, UniqueCategoryName(c, tx, name, null));
                        result.CategoriesCreated++;
                    }
                    // The hash stores name, parent and deleted flag, although this stage does not
                    // use it to skip work.
                    SaveMap(c, tx, "Category", sc.Code.ToString(CultureInfo.InvariantCulture), id, Hash(sc.Name, sc.Parent, sc.Deleted));
                    // The in-memory map is updated so the parent pass and the product loop see the
                    // ids assigned in this run.
                    categories[sc.Code.ToString(CultureInfo.InvariantCulture)] = new MapEntry { TargetId = id };
                }
                // Second pass: parents are set only after every group has a target id. Parent code
                // 0, an unmapped parent, or a parent that resolves to the same target id gives
                // NULL. The same target can happen when two groups adopted one category by name.
                foreach (var sc in sourceCategories)
                {
                    MapEntry child;
                    if (!categories.TryGetValue(sc.Code.ToString(CultureInfo.InvariantCulture), out child)) continue;
                    long? parent = null;
                    MapEntry p;
                    if (sc.Parent != 0 && categories.TryGetValue(sc.Parent.ToString(CultureInfo.InvariantCulture), out p) && p.TargetId != child.TargetId) parent = p.TargetId;
                    using (var cmd = c.CreateCommand())
                    {
                        cmd.Transaction = tx;
                        cmd.CommandText = "UPDATE product_categories SET parent_id=@p WHERE id=@id;";
                        cmd.Parameters.AddWithValue("@p", parent.HasValue ? (object)parent.Value : DBNull.Value);
                        cmd.Parameters.AddWithValue("@id", child.TargetId);
                        cmd.ExecuteNonQuery();
                    }
                }

                // Map of source goods code → target product id.
                var products = LoadMap(c, tx, "Product");
                // LEFT JOIN keeps goods without a unit row. Their unit name comes back as '',
                // which NormalizeUnit turns into the default piece unit.
                using (var cmd = new FbCommand(@"SELECT g.CODE,g.PARENT,g.DELETED,g.NAME,g.ART,g.SCAN_,g.PRICE_,g.FIRSTPRICE,g.DATE0,g.DATE1,COALESCE(u.NAME,'')
FROM DIR_GOODS g LEFT JOIN DIR_UNITS u ON u.CODE=g.UNIT WHERE g.ISPATH=0 ORDER BY g.CODE", fb))
                using (var r = cmd.ExecuteReader()) while (r.Read())
                    {
                        int code = I(r[0]);
                        string key = code.ToString(CultureInfo.InvariantCulture);
                        int parent = I(r[1]);
                        bool deleted = I(r[2]) != 0;
                        string name = SafeName(S(r[3]), "Товар Client-Shop #" + code);
                        string article = S(r[4]);
                        string barcode = S(r[5]).Trim();
                        decimal price = D(r[6]);
                        decimal cost = D(r[7]);
                        // Anomalous legacy costs are not imported; the existing cost is kept instead.
                        bool costImportable = !IsClearlyAnomalousImportedCost(cost, price);
                        // A new product gets 0 as its cost when the source cost is rejected.
                        // RestoreImportedCurrentCostsFromPurchases can later replace that 0 with a
                        // purchase cost.
                        decimal purchaseCost = costImportable ? cost : 0;
                        // Warnings are capped at ten across all stages that add them, so a badly
                        // damaged catalog cannot flood the result.
                        if(!costImportable && result.Warnings.Count < 10)result.Warnings.Add("Товар "+code+" має пошкоджену собівартість Client-Shop "+cost.ToString("0.####",CultureInfo.InvariantCulture)+". Значення не перенесено; буде використано проведену закупівлю.");
                        // A NULL source date becomes the current local time through Dt.
                        DateTime created = Dt(r[8]), updated = Dt(r[9]);
                        string unit = NormalizeUnit(S(r[10]));
                        long? categoryId = null;
                        MapEntry cat;
                        // Goods whose parent group is not mapped, including the root code 0, get
                        // no category.
                        if (categories.TryGetValue(parent.ToString(CultureInfo.InvariantCulture), out cat)) categoryId = cat.TargetId;
                        long productId;
                        MapEntry old;
                        bool created_product = false;
                        // A mapped product whose target row still exists is reused and updated
                        // below.
                        if (products.TryGetValue(key, out old) && RowExists(c, tx, "products", old.TargetId))
                        {
                            productId = old.TargetId;
                        }
                        else
                        {
                            // Only codes from 10000 to 99999 are looked up as a five-digit
                            // internal code. Source code 12345 matches an existing product "12345"
                            // and adopts it, while code 7 never matches.
                            long? existing = FindProductByInternalCode(c, tx, code >= 10000 && code <= 99999 ? code.ToString("D5") : null);
                            productId = existing ?? 0;
                            if (productId == 0)
                            {
                                // New products try to keep their source code as the internal code.
                                // ReserveInternalCode falls back to the lowest free five-digit
                                // code.
                                string internalCode = ReserveInternalCode(c, tx, code);
                                productId = InsertProduct(c, tx, internalCode, article, name, categoryId, unit, purchaseCost, price, !deleted, created, updated);
                                created_product = true;
                                result.ProductsCreated++;
                            }
                            else if (result.Warnings.Count < 10) result.Warnings.Add("Код " + code.ToString("D5") + " уже існував у NorvaFen: запис прив'язано до Client-Shop і оновлено за цим кодом.");
                        }
                        // Mapped and adopted products are updated here; newly inserted ones
                        // already carry the same values.
                        if (!created_product)
                        {
                            using (var upd = c.CreateCommand())
                            {
                                upd.Transaction = tx;
                                // The CASE keeps the stored purchase_price when the source cost
                                // was rejected. internal_code is not changed by this update.
                                upd.CommandText = "UPDATE products SET sku=@sku,name=@name,category_id=@cat,unit_name=@unit,purchase_price=CASE WHEN @costValid=1 THEN @cost ELSE purchase_price END,retail_price=@retail,is_active=@active,is_weighted=@weighted,updated_at=@updated WHERE id=@id;";
                                upd.Parameters.AddWithValue("@sku", Db(article));
                                upd.Parameters.AddWithValue("@name", name);
                                upd.Parameters.AddWithValue("@cat", categoryId.HasValue ? (object)categoryId.Value : DBNull.Value);
                                upd.Parameters.AddWithValue("@unit", unit);
                                upd.Parameters.AddWithValue("@cost", N(purchaseCost));
                                upd.Parameters.AddWithValue("@costValid", costImportable ? 1 : 0);
                                upd.Parameters.AddWithValue("@retail", N(price));
                                upd.Parameters.AddWithValue("@active", deleted ? 0 : 1);
                                // Any unit other than the piece unit marks the product as
                                // weighted; for example "кг" gives 1.
                                upd.Parameters.AddWithValue("@weighted", string.Equals(unit, "шт", StringComparison.OrdinalIgnoreCase) ? 0 : 1);
                                upd.Parameters.AddWithValue("@updated", Utc(updated));
                                upd.Parameters.AddWithValue("@id", productId);
                                upd.ExecuteNonQuery();
                            }
                            result.ProductsUpdated++;
                        }
                        // The hash holds the raw source cost, not the possibly zeroed
                        // purchaseCost.
                        SaveMap(c, tx, "Product", key, productId, Hash(name, article, parent, deleted, price, cost, unit));
                        products[key] = new MapEntry { TargetId = productId };
                        // The barcode from the goods row itself is added here. Extra barcodes come
                        // from DIR_GOODS_SCAN below.
                        if (AddBarcode(c, tx, productId, barcode)) result.BarcodesAdded++;
                    }

                // Additional barcodes by goods code. Rows whose code has no product mapping are
                // skipped without counting.
                using (var cmd = new FbCommand("SELECT CODE,VALUE0 FROM DIR_GOODS_SCAN WHERE VALUE0<>'' ORDER BY CODE", fb))
                using (var r = cmd.ExecuteReader()) while (r.Read())
                    {
                        MapEntry product;
                        // AddBarcode returns false for blank or already linked barcodes, so only
                        // real inserts are counted.
                        if (products.TryGetValue(I(r[0]).ToString(CultureInfo.InvariantCulture), out product) && AddBarcode(c, tx, product.TargetId, S(r[1]).Trim())) result.BarcodesAdded++;
                    }
                // The audit text uses the result counters, which add up across this whole Import
                // call.
                AddAudit(c, tx, userId, "CLIENTSHOP_CATALOG_SYNC", "LegacyImport", runId,
                    "Товари: +" + result.ProductsCreated + ", оновлено " + result.ProductsUpdated);
                // Single commit for categories, products and barcodes together.
                tx.Commit();
            }
        }

        /// <summary>
        /// Imports counterparties with one source reader inside one SQLite transaction. TIP 1 rows
        /// become suppliers and TIP 2 rows become customers; other TIP values are ignored. This
        /// stage writes no audit row.
        /// </summary>
        private void ImportCounterparties(FbConnection fb, long runId, ClientShopImportResult result)
        {
            using (var c = Database.OpenConnection())
            using (var tx = c.BeginTransaction())
            using (var cmd = new FbCommand("SELECT CODE,DELETED,NAME,MANFIO,ADDRESS,PHONES,NOTE,EMAIL,INN,TIP,DATE0,DATE1 FROM DIR_CONTRAGENTS WHERE ISPATH=0 ORDER BY CODE", fb))
            using (var r = cmd.ExecuteReader())
            {
                // Map of source contractor code → target supplier id; LoadMap keys are
                // case-insensitive strings.
                var suppliers = LoadMap(c, tx, "Supplier");
                // Map of source contractor code → target customer id.
                var customers = LoadMap(c, tx, "Customer");
                while (r.Read())
                {
                    string key = I(r[0]).ToString(CultureInfo.InvariantCulture);
                    bool deleted = I(r[1]) != 0;
                    string name = S(r[2]).Trim(), manager = S(r[3]).Trim(), address = S(r[4]).Trim(),
                        phone = S(r[5]).Trim(), note = S(r[6]).Trim(), email = S(r[7]).Trim(), inn = S(r[8]).Trim();
                    int tip = I(r[9]);
                    DateTime created = Dt(r[10]), updated = Dt(r[11]);
                    if (tip == 1) // supplier
                    {
                        // Supplier name comes from NAME first, then MANFIO, then a generated name
                        // with the code.
                        name = SafeName(name, SafeName(manager, "Постачальник Client-Shop #" + I(r[0])));
                        MapEntry existing;
                        long id;
                        bool createdRow = false;
                        // A mapping is reused only if the target supplier still exists.
                        if (suppliers.TryGetValue(key, out existing) && RowExists(c, tx, "suppliers", existing.TargetId))
                            id = existing.TargetId;
                        else
                        {
                            // An unmapped supplier adopts a same-named supplier, ignoring case, or
                            // is inserted. Both cases set createdRow, which skips UpdateSupplier
                            // for this row and counts it under SuppliersCreated.
                            long? byName = FindSupplierByName(c, tx, name);
                            id = byName.HasValue ? byName.Value : InsertSupplier(c, tx, UniqueSupplierName(c, tx, name), phone, email, address, inn, note, !deleted, created, updated);
                            createdRow = true;
                        }
                        // Updates also rename through UniqueSupplierName, excluding the row's own
                        // id.
                        if (!createdRow) UpdateSupplier(c, tx, id, name, phone, email, address, inn, note, !deleted, updated);
                        // The hash uses the chosen display name and the deleted flag, alongside
                        // the contact fields.
                        SaveMap(c, tx, "Supplier", key, id, Hash(name, phone, email, address, inn, note, deleted));
                        suppliers[key] = new MapEntry { TargetId = id };
                        if (createdRow) result.SuppliersCreated++; else result.SuppliersUpdated++;
                    }
                    else if (tip == 2) // customer
                    {
                        // Customer name prefers MANFIO over NAME, the reverse of suppliers, before
                        // the generated fallback.
                        name = SafeName(manager, SafeName(name, "Клієнт Client-Shop #" + I(r[0])));
                        MapEntry existing;
                        long id;
                        bool createdRow = false;
                        if (customers.TryGetValue(key, out existing) && RowExists(c, tx, "customers", existing.TargetId)) id = existing.TargetId;
                        else
                        {
                            // Unlike suppliers, unmapped customers are not matched by name; each
                            // one is inserted, so several customers may share a name.
                            id = InsertCustomer(c, tx, name, phone, email, note, !deleted, created, updated);
                            createdRow = true;
                        }
                        if (!createdRow) UpdateCustomer(c, tx, id, name, phone, email, note, !deleted, updated);
                        SaveMap(c, tx, "Customer", key, id, Hash(name, phone, email, note, deleted));
                        customers[key] = new MapEntry { TargetId = id };
                        if (createdRow) result.CustomersCreated++; else result.CustomersUpdated++;
                    }
                }
                // Suppliers and customers are committed together.
                tx.Commit();
            }
        }

        /// <summary>
        /// Imports purchase history in one transaction. Every ISPATH=0 row of DIR_PURCHASES becomes
        /// a posted purchase header. Sessions that are open and not deleted become posted sessions
        /// under their header, and only sessions whose hash changed get their lines rebuilt. Each
        /// session with a supplier gets a 'LegacyPaid' payment, and then totals and damaged product
        /// costs are recalculated.
        /// </summary>
        private void ImportPurchaseHistory(FbConnection fb, long runId, long userId, ClientShopImportResult result, Action<string,int> progress)
        {
            using (var c = Database.OpenConnection())
            using (var tx = c.BeginTransaction())
            {
                var suppliers = LoadMap(c, tx, "Supplier");
                var products = LoadMap(c, tx, "Product");
                // Map of source purchase code → target purchase header id.
                var purchases = LoadMap(c, tx, "Purchase");
                using (var cmd = new FbCommand("SELECT CODE,CONTRAGENT,DOCNUM,NOTE,DATE0,DELETED FROM DIR_PURCHASES WHERE ISPATH=0 ORDER BY CODE", fb))
                using (var r = cmd.ExecuteReader()) while (r.Read())
                    {
                        int code = I(r[0]);
                        string sourceKey = code.ToString(CultureInfo.InvariantCulture);
                        int contractor = I(r[1]);
                        MapEntry sup;
                        // CONTRAGENT maps to a supplier only if the counterparty stage has mapped
                        // it; otherwise the header has no supplier.
                        long? supplierId = suppliers.TryGetValue(contractor.ToString(CultureInfo.InvariantCulture), out sup) ? (long?)sup.TargetId : null;
                        string docNum = S(r[2]); string note = S(r[3]); DateTime date = Dt(r[4]);
                        MapEntry old;
                        long headerId;
                        // A new header is counted as imported. The update below also runs for new
                        // headers, so both paths store the same field values.
                        if (purchases.TryGetValue(sourceKey, out old) && RowExists(c, tx, "purchases", old.TargetId)) headerId = old.TargetId;
                        else { headerId = InsertLegacyPurchase(c, tx, code, supplierId, docNum, note, date, userId); result.PurchasesImported++; }
                        UpdateLegacyPurchase(c, tx, headerId, supplierId, docNum, note, date);
                        // The header hash is stored but not compared here; headers are rewritten
                        // on every run.
                        SaveMap(c, tx, "Purchase", sourceKey, headerId, Hash(contractor, docNum, note, date));
                        purchases[sourceKey] = new MapEntry { TargetId = headerId };
                    }

                // changedSessions holds source session codes whose lines are rebuilt.
                // legacySessionIds maps every session seen in this run to its target id.
                // sessionSupplierIds holds each session's supplier, taken from its header.
                var sessions = LoadMap(c, tx, "PurchaseSession");
                var changedSessions = new HashSet<int>();
                var legacySessionIds = new Dictionary<int, long>();
                var sessionSupplierIds = new Dictionary<int, long?>();
                using (var cmd = new FbCommand(@"SELECT CODE,PURCHASE,DOC_DATE,COMMONFSUMMA,COMMONSUMMA,NOTE,DATE1 FROM DOC_SESSION WHERE DELETED=0 AND OPENED=1 ORDER BY CODE", fb))
                using (var r = cmd.ExecuteReader())
                {
                    int count = 0;
                    while (r.Read())
                    {
                        count++;
                        int code = I(r[0]), purchaseCode = I(r[1]);
                        string sourceKey = code.ToString(CultureInfo.InvariantCulture);
                        MapEntry headerEntry;
                        // A session whose purchase header is not mapped cannot be placed and is
                        // counted as skipped.
                        if (!purchases.TryGetValue(purchaseCode.ToString(CultureInfo.InvariantCulture), out headerEntry)) { result.SkippedRows++; continue; }
                        DateTime date = Dt(r[2]); decimal cost = D(r[3]), retail = D(r[4]);
                        string note = S(r[5]);
                        // The hash includes DATE1 along with the amounts and note, so any change
                        // to these source fields marks the session changed.
                        string hash = Hash(purchaseCode, date, cost, retail, note, Dt(r[6]));
                        MapEntry old;
                        long sessionId;
                        bool changed;
                        if (sessions.TryGetValue(sourceKey, out old) && RowExists(c, tx, "purchase_sessions", old.TargetId))
                        {
                            // A mapped session counts as changed only when its stored hash
                            // differs.
                            sessionId = old.TargetId; changed = old.Hash != hash;
                        }
                        else
                        {
                            // A session inserted in this run is always treated as changed, so its
                            // lines are loaded below.
                            sessionId = InsertLegacyPurchaseSession(c, tx, code, headerEntry.TargetId, date, cost, retail, note, userId);
                            changed = true; result.PurchaseSessionsImported++;
                        }
                        UpdateLegacyPurchaseSession(c, tx, sessionId, headerEntry.TargetId, date, cost, retail, note);
                        SaveMap(c, tx, "PurchaseSession", sourceKey, sessionId, hash);
                        sessions[sourceKey] = new MapEntry { TargetId = sessionId, Hash = hash };
                        legacySessionIds[code] = sessionId;
                        // The supplier is read back from the SQLite header, so it follows whatever
                        // UpdateLegacyPurchase stored.
                        sessionSupplierIds[code] = GetPurchaseSupplier(c, tx, headerEntry.TargetId);
                        // Lines of a changed session are deleted now and re-inserted from the
                        // source table below. Unchanged sessions keep the lines they already have.
                        if (changed) { changedSessions.Add(code); DeletePurchaseItems(c, tx, sessionId); }
                        // Progress every 300 sessions at 40 + min(12, count/250). For example 1500
                        // sessions report 46, and from 3000 on the value stays at 52.
                        if (count % 300 == 0) progress?.Invoke("Історія закупівель: " + count.ToString("N0") + " сесій...", 40 + Math.Min(12, count / 250));
                    }
                }

                // The line table is scanned once, in code order, and only when some session
                // changed; lines of unchanged or skipped sessions are passed over.
                if (changedSessions.Count > 0) using (var cmd = new FbCommand("SELECT CODE,LINE,GOOD,QUANTITY,FIRSTSUMMA,PRICE,SUMMA FROM DOC_SESSION_TABLE ORDER BY CODE,LINE", fb))
                using (var r = cmd.ExecuteReader()) while (r.Read())
                    {
                        int code = I(r[0]);
                        long sessionId;
                        if (!changedSessions.Contains(code) || !legacySessionIds.TryGetValue(code, out sessionId)) continue;
                        MapEntry product;
                        // A line whose goods code has no product mapping is counted as skipped.
                        if (!products.TryGetValue(I(r[2]).ToString(CultureInfo.InvariantCulture), out product)) { result.SkippedRows++; continue; }
                        decimal qty=D(r[3]), cost=D(r[4]), retail=D(r[5]);
                        // FIRSTSUMMA is the line's total cost, so unit cost = total / quantity,
                        // and 0 when the quantity is near zero. Example: quantity 4, cost 20,
                        // price 7 gives unit cost 5 and markup ((7/5)-1)*100 = 40.
                        decimal unitCost = Math.Abs(qty) > 0.000001m ? cost / qty : 0m;
                        decimal markup = unitCost > 0 ? ((retail / unitCost) - 1m) * 100m : 0;
                        using (var ins = c.CreateCommand())
                        {
                            ins.Transaction = tx;
                            // INSERT…SELECT takes purchase_id from the session row, so the line
                            // always sits under the same header as its session.
                            ins.CommandText = "INSERT INTO purchase_items(purchase_id,session_id,product_id,quantity,unit_cost,markup_percent,retail_price,line_total) SELECT purchase_id,@sid,@pid,@qty,@cost,@markup,@retail,@line FROM purchase_sessions WHERE id=@sid;";
                            ins.Parameters.AddWithValue("@sid", sessionId);
                            ins.Parameters.AddWithValue("@pid", product.TargetId);
                            ins.Parameters.AddWithValue("@qty", N(qty));
                            ins.Parameters.AddWithValue("@cost", N(unitCost));
                            ins.Parameters.AddWithValue("@markup", N(markup));
                            ins.Parameters.AddWithValue("@retail", N(retail));
                            // line_total stores the source total cost, not quantity times the
                            // rounded unit cost.
                            ins.Parameters.AddWithValue("@line", N(cost));
                            ins.ExecuteNonQuery();
                        }
                        result.PurchaseItemsImported++;
                    }

                // Supplier payments are written for every session seen in this run, not only
                // changed ones. Their amounts therefore follow each session's current total_cost.
                foreach (var item in legacySessionIds)
                {
                    long? supplierId;
                    if (!sessionSupplierIds.TryGetValue(item.Key, out supplierId) || !supplierId.HasValue) continue;
                    UpsertLegacySupplierPayment(c, tx, item.Key, supplierId.Value, item.Value, userId);
                }

                // Refresh denormalized purchase totals.
                using (var cmd = c.CreateCommand())
                {
                    cmd.Transaction = tx;
                    // Totals are summed from posted sessions only, with CAST to REAL because
                    // amounts are bound as text. The statement covers every row of the purchases
                    // table.
                    cmd.CommandText = "UPDATE purchases SET total_cost=COALESCE((SELECT SUM(CAST(ps.total_cost AS REAL)) FROM purchase_sessions ps WHERE ps.purchase_id=purchases.id AND ps.status='Posted'),0), total_retail=COALESCE((SELECT SUM(CAST(ps.total_retail AS REAL)) FROM purchase_sessions ps WHERE ps.purchase_id=purchases.id AND ps.status='Posted'),0), status='Posted';";
                    cmd.ExecuteNonQuery();
                }
                // Recover an anomalous or zero current cost from the newest valid posted purchase.
                RestoreImportedCurrentCostsFromPurchases(c, tx);
                // The audit text gives the number of sessions seen and the number whose lines were
                // rebuilt.
                AddAudit(c, tx, userId, "CLIENTSHOP_PURCHASE_SYNC", "LegacyImport", runId, "Сесій: " + legacySessionIds.Count + "; змінено: " + changedSessions.Count);
                tx.Commit();
            }
        }

        /// <summary>
        /// Appends price-change rows and never updates or deletes them; a composite source key in
        /// the map prevents the same change from being inserted twice. The purchase_price written
        /// is the product's cost at import time, not the cost at the time of the change. This stage
        /// writes no audit row.
        /// </summary>
        private void ImportPriceHistory(FbConnection fb, long userId, ClientShopImportResult result)
        {
            // DIR_GOODS_PRICE VALUE0 holds the retail price at the time of the change.
            using (var c = Database.OpenConnection())
            using (var tx = c.BeginTransaction())
            {
                var products = LoadMap(c, tx, "Product");
                var imported = LoadMap(c, tx, "PriceHistory");
                var current = new Dictionary<long, decimal>();
                // Current costs are loaded once, before the scan, so every history row for a
                // product gets the same cost snapshot.
                using (var cmd = c.CreateCommand()) { cmd.Transaction = tx; cmd.CommandText = "SELECT id,purchase_price FROM products;"; using (var r = cmd.ExecuteReader()) while (r.Read()) current[r.GetInt64(0)] = D(r.GetValue(1)); }
                using (var cmd = new FbCommand("SELECT CODE,DOC_ID,DOC_CODE,DATE0,VALUE0 FROM DIR_GOODS_PRICE ORDER BY CODE,DATE0,DOC_ID,DOC_CODE", fb))
                using (var r = cmd.ExecuteReader()) while (r.Read())
                    {
                        int code = I(r[0]);
                        MapEntry product;
                        // Price rows for goods with no product mapping are skipped without
                        // counting.
                        if (!products.TryGetValue(code.ToString(CultureInfo.InvariantCulture), out product)) continue;
                        DateTime date = Dt(r[3]); decimal retail = D(r[4]);
                        // The key joins goods code, DOC_ID, DOC_CODE, date ticks and price. For
                        // example code 12, DOC_ID 3, DOC_CODE 7 and price 15.50 give
                        // "12|3|7|<ticks>|15.50". A change with the same code, document, time and
                        // price is imported only once.
                        string key = code+"|"+I(r[1])+"|"+I(r[2])+"|"+date.Ticks.ToString(CultureInfo.InvariantCulture)+"|"+retail.ToString(CultureInfo.InvariantCulture);
                        if (imported.ContainsKey(key)) continue;
                        decimal cost;
                        current.TryGetValue(product.TargetId, out cost);
                        using (var ins = c.CreateCommand())
                        {
                            ins.Transaction = tx;
                            ins.CommandText = "INSERT INTO product_price_history(product_id,purchase_price,retail_price,source_type,reference_id,changed_by,changed_at) VALUES(@p,@cost,@retail,'ClientShop',NULL,@u,@at); SELECT last_insert_rowid();";
                            ins.Parameters.AddWithValue("@p", product.TargetId);
                            ins.Parameters.AddWithValue("@cost", N(cost));
                            ins.Parameters.AddWithValue("@retail", N(retail));
                            ins.Parameters.AddWithValue("@u", userId);
                            ins.Parameters.AddWithValue("@at", Utc(date));
                            // last_insert_rowid() gives the id to record in the map.
                            long id = Convert.ToInt64(ins.ExecuteScalar(), CultureInfo.InvariantCulture);
                            SaveMap(c, tx, "PriceHistory", key, id, Hash(retail, date));
                            imported[key] = new MapEntry { TargetId = id };
                            result.PriceHistoryImported++;
                        }
                    }
                tx.Commit();
            }
        }

        /// <summary>
        /// Imports sales that are open and not deleted in one transaction. New or changed receipts,
        /// found by hash, get their items and payments rebuilt; unchanged ones keep theirs. Line
        /// costs the anomaly check rejects are replaced with the product's current cost, and the
        /// number replaced is reported in a warning and the audit row.
        /// </summary>
        private void ImportSalesHistory(FbConnection fb, long runId, long userId, ClientShopImportResult result, Action<string,int> progress)
        {
            using (var c = Database.OpenConnection())
            using (var tx = c.BeginTransaction())
            {
                var products = LoadMap(c, tx, "Product");
                var customers = LoadMap(c, tx, "Customer");
                var sales = LoadMap(c, tx, "Sale");
                var saleIds = new Dictionary<int, long>();
                var changedSales = new HashSet<int>();
                // Current product costs are loaded once as the replacement source for anomalous
                // line costs.
                var productCosts = new Dictionary<long, decimal>();
                int normalizedCosts = 0;
                using (var cmd = c.CreateCommand())
                {
                    cmd.Transaction = tx;
                    cmd.CommandText = "SELECT id,purchase_price FROM products;";
                    using (var r = cmd.ExecuteReader())
                        while(r.Read())productCosts[r.GetInt64(0)]=D(r.GetValue(1));
                }
                int count = 0;
                using (var cmd = new FbCommand(@"SELECT CODE,DOC_DATE,COMMONSUMMA1,COMMONSUMMA2,COMMONDISCOUNT,MONEY,NONCASH,DEPOSITECONTRAGENT,NOTE,DATE1
FROM DOC_SALE WHERE DELETED=0 AND OPENED=1 ORDER BY CODE", fb))
                using (var r = cmd.ExecuteReader())
                {
                    while (r.Read())
                    {
                        count++;
                        int code = I(r[0]);
                        DateTime date = Dt(r[1]);
                        decimal subtotal = D(r[2]), total = D(r[3]);
                        decimal legacyDiscount = D(r[4]);
                        // The discount is the larger of the stored discount and subtotal − total,
                        // never below 0. Example: subtotal 100, total 90, stored discount 5 gives
                        // 10.
                        decimal discount = Math.Max(legacyDiscount, Math.Max(0m, subtotal - total));
                        decimal money = D(r[5]), noncash = D(r[6]);
                        int deposit = I(r[7]);
                        string note = S(r[8]);
                        // The hash covers date, amounts, payment split, customer, note and DATE1;
                        // a change to any of them rebuilds the receipt.
                        string hash = Hash(date, subtotal, total, money, noncash, deposit, note, Dt(r[9]));
                        long? customerId = null;
                        MapEntry customer;
                        // DEPOSITECONTRAGENT 0 means no customer. A customer code with no mapping
                        // also leaves the sale without a customer.
                        if (deposit != 0 && customers.TryGetValue(deposit.ToString(CultureInfo.InvariantCulture), out customer)) customerId = customer.TargetId;
                        string key = code.ToString(CultureInfo.InvariantCulture);
                        MapEntry old;
                        long saleId;
                        bool changed;
                        if (sales.TryGetValue(key, out old) && RowExists(c, tx, "sales", old.TargetId))
                        {
                            // A mapped receipt whose hash differs is counted as updated; an
                            // unchanged one is not counted.
                            saleId = old.TargetId; changed = old.Hash != hash; if (changed) result.SalesUpdated++;
                        }
                        else
                        {
                            saleId = InsertLegacySale(c, tx, code, customerId, subtotal, discount, total, date, userId);
                            changed = true; result.SalesImported++;
                        }
                        // The header is rewritten even when unchanged, so an edited customer
                        // mapping still reaches the sale.
                        UpdateLegacySale(c, tx, saleId, customerId, subtotal, discount, total, date);
                        SaveMap(c, tx, "Sale", key, saleId, hash);
                        sales[key] = new MapEntry { TargetId = saleId, Hash = hash };
                        saleIds[code] = saleId;
                        if (changed)
                        {
                            changedSales.Add(code);
                            // Items and payments of a changed receipt are deleted together.
                            // Payments are rebuilt at once; items come from the line scan below.
                            using (var del = c.CreateCommand()) { del.Transaction = tx; del.CommandText = "DELETE FROM sale_items WHERE sale_id=@id; DELETE FROM payments WHERE sale_id=@id;"; del.Parameters.AddWithValue("@id", saleId); del.ExecuteNonQuery(); }
                            InsertLegacyPayments(c, tx, saleId, total, money, noncash, customerId.HasValue, date);
                        }
                        // Progress every 5000 receipts at 63 + min(15, count/11000). For example
                        // 55000 receipts report 68.
                        if (count % 5000 == 0) progress?.Invoke("Історія продажів: " + count.ToString("N0") + " чеків...", 63 + Math.Min(15, count / 11000));
                    }
                }

                // Single ordered scan of all sale lines, done only when some receipt changed;
                // lines of unchanged receipts are skipped.
                if (changedSales.Count > 0) using (var cmd = new FbCommand("SELECT CODE,LINE,GOOD,QUANTITY,PRICE1,PRICE2,SUMMA1,SUMMA2,FIRSTSUMMA FROM DOC_SALE_TABLE ORDER BY CODE,LINE", fb))
                using (var r = cmd.ExecuteReader())
                {
                    int rows = 0;
                    while (r.Read())
                    {
                        int code = I(r[0]);
                        long saleId;
                        if (!changedSales.Contains(code) || !saleIds.TryGetValue(code, out saleId)) continue;
                        MapEntry product;
                        if (!products.TryGetValue(I(r[2]).ToString(CultureInfo.InvariantCulture), out product)) { result.SkippedRows++; continue; }
                        decimal qty = D(r[3]);
                        // PRICE2 is the unit price stored, and SUMMA1 and SUMMA2 are the line
                        // amount before and after discount. The line discount is max(0, SUMMA1 −
                        // SUMMA2).
                        decimal unit = D(r[5]);
                        decimal line = D(r[6]);
                        decimal lineTotal = D(r[7]);
                        decimal firstCost = D(r[8]);
                        // FIRSTSUMMA is the line's total cost, so unit cost = FIRSTSUMMA /
                        // quantity, and 0 when the quantity is near zero.
                        decimal unitCost = Math.Abs(qty) > 0.000001m ? firstCost / qty : 0;
                        // The cost is checked against the selling unit price. For example unit
                        // cost 5000 against price 100 (ratio 50) is replaced by the product's
                        // current cost if positive, otherwise 0, and counted.
                        if(IsClearlyAnomalousImportedCost(unitCost,unit)) {decimal current;unitCost=productCosts.TryGetValue(product.TargetId,out current)&&current>0?current:0;normalizedCosts++;}
                        InsertLegacySaleItem(c, tx, saleId, product.TargetId, qty, unit, Math.Max(0m, line - lineTotal), lineTotal, unitCost);
                        result.SaleItemsImported++;
                        rows++;
                        // Progress every 20000 lines at 78 + min(8, rows/50000), so it stays below
                        // the stock step's 88.
                        if (rows % 20000 == 0) progress?.Invoke("Історія продажів: позицій " + rows.ToString("N0") + "...", 78 + Math.Min(8, rows / 50000));
                    }
                }
                if (normalizedCosts > 0 && result.Warnings.Count < 10)
                    result.Warnings.Add("Не перенесено аномальну собівартість у " + normalizedCosts.ToString("N0") + " рядках продажів Client-Shop; використано поточну підтверджену собівартість товарів.");
                // The audit text records receipts seen, receipts rebuilt and lines with replaced
                // cost.
                AddAudit(c, tx, userId, "CLIENTSHOP_SALES_SYNC", "LegacyImport", runId, "Чеків у джерелі: " + saleIds.Count + "; змінено/нових: " + changedSales.Count + "; нормалізовано собівартість: " + normalizedCosts);
                tx.Commit();
            }
        }

        /// <summary>
        /// Makes warehouse 1 stock match the source. For each mapped product, desired = the source
        /// sum on account 10 (0 if absent) and current = the sum of its stock movements. The
        /// difference is written as one 'ClientShopSync' movement. Example: source 12, current 9
        /// gives +3; a product with no source stock is moved down to 0.
        /// </summary>
        private void ImportCurrentStock(FbConnection fb, long runId, long userId, ClientShopImportResult result)
        {
            var target = new Dictionary<int, decimal>();
            // Source totals are read before the SQLite connection opens, so the Firebird reader is
            // not held during the writes.
            using (var cmd = new FbCommand("SELECT SUBCONTO,SUM(QUANTITY) FROM EXIST0 WHERE ACCOUNT=10 GROUP BY SUBCONTO", fb))
            using (var r = cmd.ExecuteReader()) while(r.Read()) target[I(r[0])] = D(r[1]);
            using (var c = Database.OpenConnection())
            using (var tx = c.BeginTransaction())
            {
                var products = LoadMap(c, tx, "Product");
                var current = new Dictionary<long, decimal>();
                // Current stock is the sum of all movements in warehouse 1, cast to REAL because
                // quantities are bound as text.
                using (var cmd = c.CreateCommand()) { cmd.Transaction=tx; cmd.CommandText="SELECT product_id,COALESCE(SUM(CAST(quantity AS REAL)),0) FROM stock_movements WHERE warehouse_id=1 GROUP BY product_id;"; using(var r=cmd.ExecuteReader()) while(r.Read())current[r.GetInt64(0)]=D(r.GetValue(1)); }
            var costs=new Dictionary<long,decimal>();
            // The movement's unit cost is the product's current purchase_price, 0 if none.
            using(var cmd=c.CreateCommand()){cmd.Transaction=tx;cmd.CommandText="SELECT id,purchase_price FROM products;";using(var r=cmd.ExecuteReader())while(r.Read())costs[r.GetInt64(0)]=D(r.GetValue(1));}
                foreach (var item in products)
                {
                    // Only map keys that parse as integers can be matched to source codes.
                    int sourceCode; if (!int.TryParse(item.Key, out sourceCode)) continue;
                    decimal desired; target.TryGetValue(sourceCode, out desired);
                    decimal cur; current.TryGetValue(item.Value.TargetId, out cur);
                    decimal delta = desired - cur;
                    decimal unitCost; costs.TryGetValue(item.Value.TargetId,out unitCost);
                    // Differences below 0.000001 are treated as equal and write nothing, so a
                    // rerun on unchanged data adds no movements.
                    if (Math.Abs(delta) >= 0.000001m)
                    {
                        // The movement carries the run id as its reference and is timestamped at
                        // import time, not at a source date.
                        using (var cmd = c.CreateCommand()) { cmd.Transaction=tx; cmd.CommandText="INSERT INTO stock_movements(product_id,warehouse_id,movement_type,quantity,unit_cost,reference_type,reference_id,user_id,created_at) VALUES(@p,1,'ClientShopSync',@q,@cost,'ClientShopImport',@run,@u,@now);"; cmd.Parameters.AddWithValue("@p",item.Value.TargetId); cmd.Parameters.AddWithValue("@q",N(delta)); cmd.Parameters.AddWithValue("@cost",N(unitCost)); cmd.Parameters.AddWithValue("@run",runId); cmd.Parameters.AddWithValue("@u",userId); cmd.Parameters.AddWithValue("@now",DateTime.UtcNow.ToString("o")); cmd.ExecuteNonQuery(); }
                        result.StockAdjusted++;
                    }
                }
                tx.Commit();
            }
        }

        /// <summary>
        /// Brings each mapped customer's debt in line with the source. Source debt = unpaid parts
        /// of cash receipts minus signed payments, floored at 0. One 'LegacyOpeningDebt' row per
        /// customer is set so that it plus all other debt rows equals that figure. Example: desired
        /// 500 with 320 in other rows gives 180; with 600 in other rows it gives −100.
        /// </summary>
        private void ImportCurrentCustomerDebt(FbConnection fb, long userId, ClientShopImportResult result)
        {
            var salesDebt = new Dictionary<int, decimal>();
            var lastOperation=new Dictionary<int,DateTime>();
            using (var cmd = new FbCommand("SELECT DEPOSITECONTRAGENT,SUM(COMMONSUMMA2-MONEY),MAX(DOC_DATE) FROM DOC_SALE WHERE DELETED=0 AND OPENED=1 AND DEPOSITECONTRAGENT<>0 AND NONCASH=0 AND COMMONSUMMA2>MONEY GROUP BY DEPOSITECONTRAGENT", fb))
            using (var r = cmd.ExecuteReader()) while(r.Read()) {int id=I(r[0]);salesDebt[id] = D(r[1]);if(r[2]!=DBNull.Value)lastOperation[id]=Dt(r[2]);}
            var paid = new Dictionary<int, decimal>();
            // Payments are summed with their sign, so a negative SUMMA increases the debt.
            using (var cmd = new FbCommand("SELECT DEPOSITECONTRAGENT,SUM(SUMMA) FROM DOC_PAYS WHERE DELETED=0 AND OPENED=1 AND DEPOSITECONTRAGENT<>0 GROUP BY DEPOSITECONTRAGENT", fb))
            using (var r = cmd.ExecuteReader()) while(r.Read()) paid[I(r[0])] = D(r[1]);
            using (var c = Database.OpenConnection())
            using (var tx = c.BeginTransaction())
            {
                var customers = LoadMap(c, tx, "Customer");
                var opening = LoadMap(c, tx, "CustomerOpeningDebt");
                foreach (var item in customers)
                {
                    int sourceCode; if(!int.TryParse(item.Key,out sourceCode))continue;
                    // Deleted customers are skipped, and any opening row they already have is left
                    // unchanged.
                    if(IsDeletedCustomer(c,tx,item.Value.TargetId))continue;
                    decimal debtInClientShop; salesDebt.TryGetValue(sourceCode,out debtInClientShop);
                    decimal paidForDebt; paid.TryGetValue(sourceCode,out paidForDebt);
                    // Overpayments open with zero debt rather than a negative balance.
                    decimal desired = Math.Max(0, debtInClientShop - paidForDebt);
                    // Customers without a qualifying receipt get the current UTC time as the debt
                    // date.
                    string debtDate=lastOperation.TryGetValue(sourceCode,out DateTime opDate)?Utc(opDate):DateTime.UtcNow.ToString("o");
                    long? openingId;
                    MapEntry existingOpening;
                    // The earlier opening row is reused only if its mapping still points at an
                    // existing transaction.
                    openingId=opening.TryGetValue(item.Key,out existingOpening)&&RowExists(c,tx,"customer_debt_transactions",existingOpening.TargetId)?(long?)existingOpening.TargetId:null;
                    decimal currentWithoutLegacy;
                    // Sums every other debt transaction of the customer. With no opening row,
                    // @legacy is NULL and all of them count.
                    using(var cmd=c.CreateCommand()){cmd.Transaction=tx;cmd.CommandText="SELECT COALESCE(SUM(CAST(amount AS REAL)),0) FROM customer_debt_transactions WHERE customer_id=@c AND (@legacy IS NULL OR id<>@legacy);";cmd.Parameters.AddWithValue("@c",item.Value.TargetId);cmd.Parameters.AddWithValue("@legacy",openingId.HasValue?(object)openingId.Value:DBNull.Value);currentWithoutLegacy=D(cmd.ExecuteScalar());}
                    // The opening row takes whatever is needed to reach the desired total.
                    decimal amount=desired-currentWithoutLegacy;
                    // An existing opening row is rewritten in place; otherwise a new one is
                    // inserted and its id kept for the map.
                    if(openingId.HasValue)
                        using (var cmd = c.CreateCommand()) { cmd.Transaction=tx; cmd.CommandText="UPDATE customer_debt_transactions SET amount=@a,comment=@comment,user_id=@u,created_at=@debtDate WHERE id=@id;"; cmd.Parameters.AddWithValue("@a",N(amount)); cmd.Parameters.AddWithValue("@comment","Синхронізовано з Client-Shop. Поточний борг у джерелі: "+desired.ToString("N2")+" грн"); cmd.Parameters.AddWithValue("@u",userId); cmd.Parameters.AddWithValue("@debtDate",debtDate); cmd.Parameters.AddWithValue("@id",openingId.Value); cmd.ExecuteNonQuery(); }
                    else
                        using (var cmd = c.CreateCommand()) { cmd.Transaction=tx; cmd.CommandText="INSERT INTO customer_debt_transactions(customer_id,transaction_type,amount,sale_id,payment_type,due_date,comment,user_id,created_at) VALUES(@c,'LegacyOpeningDebt',@a,NULL,NULL,NULL,@comment,@u,@debtDate); SELECT last_insert_rowid();"; cmd.Parameters.AddWithValue("@c",item.Value.TargetId); cmd.Parameters.AddWithValue("@a",N(amount)); cmd.Parameters.AddWithValue("@comment","Синхронізовано з Client-Shop. Поточний борг у джерелі: "+desired.ToString("N2")+" грн"); cmd.Parameters.AddWithValue("@u",userId); cmd.Parameters.AddWithValue("@debtDate",debtDate); openingId=Convert.ToInt64(cmd.ExecuteScalar(),CultureInfo.InvariantCulture); }
                    // Every customer processed gets an opening row and a mapping, even when the
                    // amount is 0.
                    SaveMap(c,tx,"CustomerOpeningDebt",item.Key,openingId.Value,Hash(desired));
                    // The count covers every customer processed here, including those whose amount
                    // did not change.
                    result.DebtsSynchronized++;
                }
                tx.Commit();
            }
        }

        /// <summary>
        /// Splits a receipt total into payment rows; totals of 0 or less write nothing. Example:
        /// total 100, cash 30 with a customer gives Cash 30 and Debt 70. The same receipt without a
        /// customer gives Cash 100, and with non-cash ≥ 0.5 it gives Card 100.
        /// </summary>
        private static void InsertLegacyPayments(SqliteConnection c,SqliteTransaction tx,long saleId,decimal total,decimal money,decimal noncash,bool hasCustomer,DateTime date)
        {
            if(total<=0)return;
            // A receipt with a non-cash amount is paid in full by card. On a customer receipt,
            // cash below the total is a partial payment and the remainder becomes debt.
            if(noncash>=0.5m)InsertPayment(c,tx,saleId,"Card",total,date);
            else if(hasCustomer&&money+0.004m<total)
            {
                // Cash is clamped to the range 0..total, so overstated or negative cash cannot
                // produce a negative debt.
                decimal prepayment=Math.Max(0,Math.Min(total,money));
                // Parts of 0.004 or less are treated as rounding noise and not written.
                if(prepayment>0.004m)InsertPayment(c,tx,saleId,"Cash",prepayment,date);
                decimal debt=total-prepayment;
                if(debt>0.004m)InsertPayment(c,tx,saleId,"Debt",debt,date);
            }
            else InsertPayment(c,tx,saleId,"Cash",total,date);
        }
        /// <summary>
        /// Writes one payment row dated at the sale time in UTC.
        /// </summary>
        private static void InsertPayment(SqliteConnection c,SqliteTransaction tx,long saleId,string type,decimal amount,DateTime date)
        {using(var cmd=c.CreateCommand()){cmd.Transaction=tx;cmd.CommandText="INSERT INTO payments(sale_id,payment_type,amount,created_at) VALUES(@s,@t,@a,@d);";cmd.Parameters.AddWithValue("@s",saleId);cmd.Parameters.AddWithValue("@t",type);cmd.Parameters.AddWithValue("@a",N(amount));cmd.Parameters.AddWithValue("@d",Utc(date));cmd.ExecuteNonQuery();}}

        /// <summary>
        /// INSERT…SELECT copies code, name, SKU and unit from the current product row, so the item
        /// shows product data as of the import. Barcode is left NULL.
        /// </summary>
        private static void InsertLegacySaleItem(SqliteConnection c, SqliteTransaction tx, long saleId, long productId, decimal qty, decimal price, decimal discount, decimal total, decimal cost)
        {
            using (var cmd = c.CreateCommand())
            {
                cmd.Transaction = tx;
                cmd.CommandText = @"INSERT INTO sale_items(sale_id,product_id,product_code,barcode,product_name,sku,unit_name,quantity,unit_price,discount_amount,line_total,unit_cost)
SELECT @sale,id,internal_code,NULL,name,sku,unit_name,@qty,@price,@discount,@total,@cost FROM products WHERE id=@p;";
                cmd.Parameters.AddWithValue("@sale", saleId);
                cmd.Parameters.AddWithValue("@p", productId);
                cmd.Parameters.AddWithValue("@qty", N(qty));
                cmd.Parameters.AddWithValue("@price", N(price));
                cmd.Parameters.AddWithValue("@discount", N(discount));
                cmd.Parameters.AddWithValue("@total", N(total));
                cmd.Parameters.AddWithValue("@cost", N(cost));
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Creates a posted sale in warehouse 1 and register 1 with both created_at and posted_at
        /// set to the sale date. The number is the code padded to six digits, for example 42 gives
        /// "CS-S-000042".
        /// </summary>
        private static long InsertLegacySale(SqliteConnection c, SqliteTransaction tx, int code, long? customerId, decimal subtotal, decimal discount, decimal total, DateTime date, long userId)
        {
            using (var cmd = c.CreateCommand())
            {
                cmd.Transaction = tx;
                cmd.CommandText = "INSERT INTO sales(number,warehouse_id,cash_register_id,customer_id,status,subtotal,discount_amount,total_amount,created_by,created_at,posted_at) VALUES(@n,1,1,@customer,'Posted',@sub,@discount,@total,@u,@date,@date); SELECT last_insert_rowid();";
                cmd.Parameters.AddWithValue("@n", "CS-S-" + code.ToString("D6"));
                cmd.Parameters.AddWithValue("@customer", customerId.HasValue ? (object)customerId.Value : DBNull.Value);
                cmd.Parameters.AddWithValue("@sub", N(subtotal)); cmd.Parameters.AddWithValue("@discount", N(discount)); cmd.Parameters.AddWithValue("@total", N(total));
                cmd.Parameters.AddWithValue("@u", userId); cmd.Parameters.AddWithValue("@date", Utc(date));
                return Convert.ToInt64(cmd.ExecuteScalar(), CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// Rewrites a sale's amounts, customer and dates; the sale number is left as first
        /// assigned.
        /// </summary>
        private static void UpdateLegacySale(SqliteConnection c, SqliteTransaction tx, long id, long? customerId, decimal subtotal, decimal discount, decimal total, DateTime date)
        {
            using (var cmd = c.CreateCommand())
            {
                cmd.Transaction = tx;
                cmd.CommandText = "UPDATE sales SET customer_id=@customer,status='Posted',subtotal=@sub,discount_amount=@discount,total_amount=@total,created_at=@date,posted_at=@date WHERE id=@id;";
                cmd.Parameters.AddWithValue("@customer", customerId.HasValue ? (object)customerId.Value : DBNull.Value);
                cmd.Parameters.AddWithValue("@sub", N(subtotal)); cmd.Parameters.AddWithValue("@discount", N(discount)); cmd.Parameters.AddWithValue("@total", N(total));
                cmd.Parameters.AddWithValue("@date", Utc(date)); cmd.Parameters.AddWithValue("@id", id); cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Creates a posted purchase with zero totals, which the totals refresh fills in later. The
        /// supplier name is copied from suppliers by subquery and is NULL without a supplier.
        /// Example number: code 73 gives "CS-PUR-00073".
        /// </summary>
        private static long InsertLegacyPurchase(SqliteConnection c, SqliteTransaction tx, int code, long? supplierId, string docNum, string note, DateTime date, long userId)
        {
            using (var cmd = c.CreateCommand())
            {
                cmd.Transaction = tx;
                cmd.CommandText = "INSERT INTO purchases(number,supplier_id,supplier_name,warehouse_id,document_number,document_date,status,total_cost,total_retail,comment,created_by,created_at,posted_at) VALUES(@n,@s,(SELECT name FROM suppliers WHERE id=@s),1,@doc,@date,'Posted',0,0,@note,@u,@at,@at); SELECT last_insert_rowid();";
                cmd.Parameters.AddWithValue("@n", "CS-PUR-" + code.ToString("D5"));
                cmd.Parameters.AddWithValue("@s", supplierId.HasValue ? (object)supplierId.Value : DBNull.Value);
                // document_date is stored as a plain yyyy-MM-dd date from the source value,
                // without UTC conversion.
                cmd.Parameters.AddWithValue("@doc", Db(docNum)); cmd.Parameters.AddWithValue("@date", date.ToString("yyyy-MM-dd"));
                // The note gets a fixed tag prefix, so the comment is stored (trimmed) even when
                // the source note is blank.
                cmd.Parameters.AddWithValue("@note", Db("[Client-Shop] " + note)); cmd.Parameters.AddWithValue("@u", userId); cmd.Parameters.AddWithValue("@at", Utc(date));
                return Convert.ToInt64(cmd.ExecuteScalar(), CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// Rewrites supplier, document fields and posted time of an existing purchase; created_at
        /// and totals are not changed here.
        /// </summary>
        private static void UpdateLegacyPurchase(SqliteConnection c, SqliteTransaction tx, long id, long? supplierId, string docNum, string note, DateTime date)
        {
            using (var cmd = c.CreateCommand())
            {
                cmd.Transaction = tx;
                cmd.CommandText = "UPDATE purchases SET supplier_id=@s,supplier_name=(SELECT name FROM suppliers WHERE id=@s),document_number=@doc,document_date=@date,status='Posted',comment=@note,posted_at=@at WHERE id=@id;";
                cmd.Parameters.AddWithValue("@s", supplierId.HasValue ? (object)supplierId.Value : DBNull.Value);
                cmd.Parameters.AddWithValue("@doc", Db(docNum)); cmd.Parameters.AddWithValue("@date", date.ToString("yyyy-MM-dd"));
                cmd.Parameters.AddWithValue("@note", Db("[Client-Shop] " + note)); cmd.Parameters.AddWithValue("@at", Utc(date)); cmd.Parameters.AddWithValue("@id", id);
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Creates a posted session with markup 0 and the given totals. Example number: code 42
        /// gives "CS-SES-000042".
        /// </summary>
        private static long InsertLegacyPurchaseSession(SqliteConnection c, SqliteTransaction tx, int code, long purchaseId, DateTime date, decimal cost, decimal retail, string note, long userId)
        {
            using (var cmd = c.CreateCommand())
            {
                cmd.Transaction = tx;
                cmd.CommandText = "INSERT INTO purchase_sessions(purchase_id,number,session_date,status,total_cost,total_retail,default_markup_percent,comment,created_by,created_at,posted_at) VALUES(@p,@n,@date,'Posted',@cost,@retail,0,@note,@u,@at,@at); SELECT last_insert_rowid();";
                cmd.Parameters.AddWithValue("@p", purchaseId); cmd.Parameters.AddWithValue("@n", "CS-SES-" + code.ToString("D6"));
                cmd.Parameters.AddWithValue("@date", date.ToString("yyyy-MM-dd")); cmd.Parameters.AddWithValue("@cost", N(cost)); cmd.Parameters.AddWithValue("@retail", N(retail));
                cmd.Parameters.AddWithValue("@note", Db("[Client-Shop] " + note)); cmd.Parameters.AddWithValue("@u", userId); cmd.Parameters.AddWithValue("@at", Utc(date));
                return Convert.ToInt64(cmd.ExecuteScalar(), CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// Rewrites a session, including which header it belongs to, so a session moved between
        /// purchases in the source follows the move.
        /// </summary>
        private static void UpdateLegacyPurchaseSession(SqliteConnection c, SqliteTransaction tx, long id, long purchaseId, DateTime date, decimal cost, decimal retail, string note)
        {
            using (var cmd = c.CreateCommand())
            {
                cmd.Transaction = tx;
                cmd.CommandText = "UPDATE purchase_sessions SET purchase_id=@p,session_date=@date,status='Posted',total_cost=@cost,total_retail=@retail,comment=@note,posted_at=@at WHERE id=@id;";
                cmd.Parameters.AddWithValue("@p", purchaseId); cmd.Parameters.AddWithValue("@date", date.ToString("yyyy-MM-dd")); cmd.Parameters.AddWithValue("@cost", N(cost)); cmd.Parameters.AddWithValue("@retail", N(retail));
                cmd.Parameters.AddWithValue("@note", Db("[Client-Shop] " + note)); cmd.Parameters.AddWithValue("@at", Utc(date)); cmd.Parameters.AddWithValue("@id", id); cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Removes all lines of one session before they are rebuilt.
        /// </summary>
        private static void DeletePurchaseItems(SqliteConnection c, SqliteTransaction tx, long sessionId)
        {
            using (var cmd = c.CreateCommand()) { cmd.Transaction = tx; cmd.CommandText = "DELETE FROM purchase_items WHERE session_id=@id;"; cmd.Parameters.AddWithValue("@id", sessionId); cmd.ExecuteNonQuery(); }
        }

        /// <summary>
        /// Returns the header's supplier id, or null when the header has none or does not exist.
        /// </summary>
        private static long? GetPurchaseSupplier(SqliteConnection c, SqliteTransaction tx, long purchaseId)
        {
            using (var cmd = c.CreateCommand()) { cmd.Transaction = tx; cmd.CommandText = "SELECT supplier_id FROM purchases WHERE id=@id;"; cmd.Parameters.AddWithValue("@id", purchaseId); object value = cmd.ExecuteScalar(); return value == null || value == DBNull.Value ? (long?)null : Convert.ToInt64(value, CultureInfo.InvariantCulture); }
        }

        /// <summary>
        /// Keeps one 'LegacyPaid' supplier payment per source session, mapped by session code. The
        /// amount always equals the session's total_cost, and no cash movement is linked.
        /// </summary>
        private static void UpsertLegacySupplierPayment(SqliteConnection c, SqliteTransaction tx, int sessionCode, long supplierId, long sessionId, long userId)
        {
            var map = FindMap(c, tx, "SupplierPaymentSession", sessionCode.ToString(CultureInfo.InvariantCulture));
            decimal amount;
            using (var cmd = c.CreateCommand()) { cmd.Transaction = tx; cmd.CommandText = "SELECT total_cost FROM purchase_sessions WHERE id=@id;"; cmd.Parameters.AddWithValue("@id", sessionId); amount = D(cmd.ExecuteScalar()); }
            long id;
            // An existing payment is updated in place. Its date follows the session's posted_at
            // and keeps the old value when posted_at is NULL.
            if (map.HasValue && RowExists(c, tx, "supplier_payments", map.Value.TargetId))
            {
                id = map.Value.TargetId;
                using (var cmd = c.CreateCommand()) { cmd.Transaction = tx; cmd.CommandText = "UPDATE supplier_payments SET supplier_id=@s,purchase_session_id=@ps,amount=@a,payment_method='LegacyPaid',cash_movement_id=NULL,comment='Історична закупівля Client-Shop — вважається оплаченою',user_id=@u,created_at=COALESCE((SELECT posted_at FROM purchase_sessions WHERE id=@ps),created_at) WHERE id=@id;"; cmd.Parameters.AddWithValue("@s", supplierId); cmd.Parameters.AddWithValue("@ps", sessionId); cmd.Parameters.AddWithValue("@a", N(amount)); cmd.Parameters.AddWithValue("@u", userId); cmd.Parameters.AddWithValue("@id", id); cmd.ExecuteNonQuery(); }
            }
            else
            {
                // New payments are dated at the session's posted_at, or the current UTC time when
                // that is NULL.
                using (var cmd = c.CreateCommand()) { cmd.Transaction = tx; cmd.CommandText = "INSERT INTO supplier_payments(supplier_id,purchase_session_id,amount,payment_method,cash_movement_id,comment,user_id,created_at) SELECT @s,@ps,@a,'LegacyPaid',NULL,'Історична закупівля Client-Shop — вважається оплаченою',@u,COALESCE(posted_at,@now) FROM purchase_sessions WHERE id=@ps; SELECT last_insert_rowid();"; cmd.Parameters.AddWithValue("@s", supplierId); cmd.Parameters.AddWithValue("@ps", sessionId); cmd.Parameters.AddWithValue("@a", N(amount)); cmd.Parameters.AddWithValue("@u", userId); cmd.Parameters.AddWithValue("@now", DateTime.UtcNow.ToString("o")); id = Convert.ToInt64(cmd.ExecuteScalar(), CultureInfo.InvariantCulture); }
            }
            SaveMap(c, tx, "SupplierPaymentSession", sessionCode.ToString(CultureInfo.InvariantCulture), id, Hash(amount));
        }

        /// <summary>
        /// Inserts a product with minimum price and minimum stock of 0. The weighted flag comes
        /// from the unit, as in the catalog update.
        /// </summary>
        private static long InsertProduct(SqliteConnection c, SqliteTransaction tx, string code, string sku, string name, long? categoryId, string unit, decimal cost, decimal retail, bool active, DateTime created, DateTime updated)
        {
            using (var cmd = c.CreateCommand())
            {
                cmd.Transaction = tx;
                cmd.CommandText = @"INSERT INTO products(internal_code,sku,name,category_id,unit_name,purchase_price,retail_price,minimum_price,minimum_stock,is_active,is_weighted,created_at,updated_at)
VALUES(@code,@sku,@name,@cat,@unit,@cost,@retail,0,0,@active,@weighted,@created,@updated); SELECT last_insert_rowid();";
                cmd.Parameters.AddWithValue("@code", code); cmd.Parameters.AddWithValue("@sku", Db(sku)); cmd.Parameters.AddWithValue("@name", name);
                cmd.Parameters.AddWithValue("@cat", categoryId.HasValue ? (object)categoryId.Value : DBNull.Value);
                cmd.Parameters.AddWithValue("@unit", unit); cmd.Parameters.AddWithValue("@cost", N(cost)); cmd.Parameters.AddWithValue("@retail", N(retail));
                cmd.Parameters.AddWithValue("@active", active ? 1 : 0); cmd.Parameters.AddWithValue("@weighted", string.Equals(unit, "шт", StringComparison.OrdinalIgnoreCase) ? 0 : 1);
                cmd.Parameters.AddWithValue("@created", Utc(created)); cmd.Parameters.AddWithValue("@updated", Utc(updated));
                return Convert.ToInt64(cmd.ExecuteScalar(), CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// Returns true only when a row is inserted. Blank codes and codes already linked to this
        /// product return false. Only this product is checked, so another product with the same
        /// barcode does not stop the insert.
        /// </summary>
        private static bool AddBarcode(SqliteConnection c, SqliteTransaction tx, long productId, string barcode)
        {
            barcode = (barcode ?? string.Empty).Trim();
            if (barcode.Length == 0) return false;
            using (var cmd = c.CreateCommand()) { cmd.Transaction = tx; cmd.CommandText = "SELECT COUNT(*) FROM product_barcodes WHERE product_id=@p AND barcode=@b;"; cmd.Parameters.AddWithValue("@p", productId); cmd.Parameters.AddWithValue("@b", barcode); if (Convert.ToInt32(cmd.ExecuteScalar(), CultureInfo.InvariantCulture) > 0) return false; }
            using (var cmd = c.CreateCommand()) { cmd.Transaction = tx; cmd.CommandText = "INSERT INTO product_barcodes(product_id,barcode) VALUES(@p,@b);"; cmd.Parameters.AddWithValue("@p", productId); cmd.Parameters.AddWithValue("@b", barcode); cmd.ExecuteNonQuery(); return true; }
        }

        /// <summary>
        /// Repairs costs of mapped products whose purchase_price is ≤ 0 or fails the same
        /// thresholds as IsClearlyAnomalousImportedCost. The new value is the unit cost of the
        /// newest valid posted purchase line. The final EXISTS ensures such a line exists, so the
        /// subquery never writes NULL. Example: cost 0 and a newest valid line of 12.5 gives 12.5.
        /// Keep these thresholds in step with the C# check.
        /// </summary>
        private static void RestoreImportedCurrentCostsFromPurchases(SqliteConnection c, SqliteTransaction tx)
        {
            using (var cmd = c.CreateCommand())
            {
                cmd.Transaction = tx;
                cmd.CommandText = @"
UPDATE products
SET purchase_price=(
    SELECT pi.unit_cost
    FROM purchase_items pi JOIN purchase_sessions ps ON ps.id=pi.session_id
    WHERE pi.product_id=products.id AND ps.status='Posted'
      AND CAST(pi.unit_cost AS REAL)>0 AND CAST(pi.unit_cost AS REAL)<=1000000
      AND (CAST(pi.unit_cost AS REAL)<=1000 OR
           (CAST(pi.retail_price AS REAL)>0 AND CAST(pi.unit_cost AS REAL)<=CAST(pi.retail_price AS REAL)*10))
    ORDER BY COALESCE(ps.posted_at,ps.session_date) DESC,pi.id DESC LIMIT 1)
WHERE EXISTS(SELECT 1 FROM legacy_entity_map m
             WHERE m.source_system='ClientShop' AND m.entity_type='Product' AND m.target_id=products.id)
  AND (CAST(products.purchase_price AS REAL)<=0 OR
       (CAST(products.purchase_price AS REAL)>1000 AND
        ((CAST(products.retail_price AS REAL)>0 AND CAST(products.purchase_price AS REAL)>CAST(products.retail_price AS REAL)*10) OR
         (CAST(products.retail_price AS REAL)<=0 AND CAST(products.purchase_price AS REAL)>1000000))))
  AND EXISTS(
    SELECT 1 FROM purchase_items pi JOIN purchase_sessions ps ON ps.id=pi.session_id
    WHERE pi.product_id=products.id AND ps.status='Posted'
      AND CAST(pi.unit_cost AS REAL)>0 AND CAST(pi.unit_cost AS REAL)<=1000000
      AND (CAST(pi.unit_cost AS REAL)<=1000 OR
           (CAST(pi.retail_price AS REAL)>0 AND CAST(pi.unit_cost AS REAL)<=CAST(pi.retail_price AS REAL)*10)));
";
                // A product with no valid purchase line keeps its current value.
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Example: 500 passes whatever the price. 5000 against price 400 is a ratio of 12.5 and is
        /// rejected, while against 600 it is 8.3 and passes. 2,000,000 with no price is rejected,
        /// and −1 is rejected. A cost of 0 passes.
        /// </summary>
        private static bool IsClearlyAnomalousImportedCost(decimal cost, decimal comparisonPrice)
        {
            // Negative costs are invalid. Costs above 1000 are rejected when they exceed the
            // comparison price tenfold, or exceed 1000000 when no comparison price exists.
            if(cost<0)return true;
            if(cost<=1000)return false;
            if(comparisonPrice<=0)return cost>1000000;
            return cost/comparisonPrice>10;
        }

        /// <summary>
        /// Inserts a supplier; blank contact fields become NULL through Db.
        /// </summary>
        private static long InsertSupplier(SqliteConnection c, SqliteTransaction tx, string name, string phone, string email, string address, string tax, string note, bool active, DateTime created, DateTime updated)
        {
            using (var cmd = c.CreateCommand())
            {
                cmd.Transaction = tx;
                cmd.CommandText = "INSERT INTO suppliers(name,phone,email,address,tax_id,comment,is_active,created_at,updated_at) VALUES(@n,@p,@e,@a,@t,@c,@active,@created,@updated); SELECT last_insert_rowid();";
                cmd.Parameters.AddWithValue("@n", name); cmd.Parameters.AddWithValue("@p", Db(phone)); cmd.Parameters.AddWithValue("@e", Db(email)); cmd.Parameters.AddWithValue("@a", Db(address)); cmd.Parameters.AddWithValue("@t", Db(tax)); cmd.Parameters.AddWithValue("@c", Db(note)); cmd.Parameters.AddWithValue("@active", active ? 1 : 0); cmd.Parameters.AddWithValue("@created", Utc(created)); cmd.Parameters.AddWithValue("@updated", Utc(updated));
                return Convert.ToInt64(cmd.ExecuteScalar(), CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// Renames through UniqueSupplierName with its own id excluded, so keeping its name is
        /// never seen as a clash.
        /// </summary>
        private static void UpdateSupplier(SqliteConnection c, SqliteTransaction tx, long id, string name, string phone, string email, string address, string tax, string note, bool active, DateTime updated)
        {
            using (var cmd = c.CreateCommand()) { cmd.Transaction = tx; cmd.CommandText = "UPDATE suppliers SET name=@n,phone=@p,email=@e,address=@a,tax_id=@t,comment=@c,is_active=@active,updated_at=@updated WHERE id=@id;"; cmd.Parameters.AddWithValue("@n", UniqueSupplierName(c,tx,name,id)); cmd.Parameters.AddWithValue("@p", Db(phone)); cmd.Parameters.AddWithValue("@e", Db(email)); cmd.Parameters.AddWithValue("@a", Db(address)); cmd.Parameters.AddWithValue("@t", Db(tax)); cmd.Parameters.AddWithValue("@c", Db(note)); cmd.Parameters.AddWithValue("@active", active ? 1 : 0); cmd.Parameters.AddWithValue("@updated", Utc(updated)); cmd.Parameters.AddWithValue("@id", id); cmd.ExecuteNonQuery(); }
        }

        /// <summary>
        /// New customers get 0 % discount, credit allowed and no credit limit. Updates do not touch
        /// these settings.
        /// </summary>
        private static long InsertCustomer(SqliteConnection c, SqliteTransaction tx, string name, string phone, string email, string note, bool active, DateTime created, DateTime updated)
        {
            using (var cmd = c.CreateCommand())
            {
                cmd.Transaction = tx;
                cmd.CommandText = "INSERT INTO customers(name,phone,email,comment,discount_percent,credit_allowed,credit_limit,is_active,created_at,updated_at) VALUES(@n,@p,@e,@c,0,1,NULL,@active,@created,@updated); SELECT last_insert_rowid();";
                cmd.Parameters.AddWithValue("@n", name); cmd.Parameters.AddWithValue("@p", Db(phone)); cmd.Parameters.AddWithValue("@e", Db(email)); cmd.Parameters.AddWithValue("@c", Db(note)); cmd.Parameters.AddWithValue("@active", active ? 1 : 0); cmd.Parameters.AddWithValue("@created", Utc(created)); cmd.Parameters.AddWithValue("@updated", Utc(updated));
                return Convert.ToInt64(cmd.ExecuteScalar(), CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// Updates contact data and the active flag only; discount, credit settings and deletion
        /// state are left alone.
        /// </summary>
        private static void UpdateCustomer(SqliteConnection c, SqliteTransaction tx, long id, string name, string phone, string email, string note, bool active, DateTime updated)
        {
            using (var cmd = c.CreateCommand()) { cmd.Transaction = tx; cmd.CommandText = "UPDATE customers SET name=@n,phone=@p,email=@e,comment=@c,is_active=@active,updated_at=@updated WHERE id=@id;"; cmd.Parameters.AddWithValue("@n", name); cmd.Parameters.AddWithValue("@p", Db(phone)); cmd.Parameters.AddWithValue("@e", Db(email)); cmd.Parameters.AddWithValue("@c", Db(note)); cmd.Parameters.AddWithValue("@active", active ? 1 : 0); cmd.Parameters.AddWithValue("@updated", Utc(updated)); cmd.Parameters.AddWithValue("@id", id); cmd.ExecuteNonQuery(); }
        }

        /// <summary>
        /// Parent is left NULL here because the parent pass in ImportCatalogs sets it once all
        /// groups have ids.
        /// </summary>
        private static long InsertCategory(SqliteConnection c, SqliteTransaction tx, string name)
        {
            using (var cmd = c.CreateCommand()) { cmd.Transaction = tx; cmd.CommandText = "INSERT INTO product_categories(name,parent_id) VALUES(@n,NULL); SELECT last_insert_rowid();"; cmd.Parameters.AddWithValue("@n", name); return Convert.ToInt64(cmd.ExecuteScalar(), CultureInfo.InvariantCulture); }
        }

        /// <summary>
        /// Name match ignoring case; returns the first matching id, or null.
        /// </summary>
        private static long? FindCategoryByName(SqliteConnection c, SqliteTransaction tx, string name)
        {
            using (var cmd = c.CreateCommand()) { cmd.Transaction = tx; cmd.CommandText = "SELECT id FROM product_categories WHERE lower(name)=lower(@n) LIMIT 1;"; cmd.Parameters.AddWithValue("@n", name); object value = cmd.ExecuteScalar(); return value == null || value == DBNull.Value ? (long?)null : Convert.ToInt64(value, CultureInfo.InvariantCulture); }
        }

        /// <summary>
        /// Same matching as FindCategoryByName, applied to suppliers.
        /// </summary>
        private static long? FindSupplierByName(SqliteConnection c, SqliteTransaction tx, string name)
        {
            using (var cmd = c.CreateCommand()) { cmd.Transaction = tx; cmd.CommandText = "SELECT id FROM suppliers WHERE lower(name)=lower(@n) LIMIT 1;"; cmd.Parameters.AddWithValue("@n", name); object value = cmd.ExecuteScalar(); return value == null || value == DBNull.Value ? (long?)null : Convert.ToInt64(value, CultureInfo.InvariantCulture); }
        }

        /// <summary>
        /// A blank code returns null without a query.
        /// </summary>
        private static long? FindProductByInternalCode(SqliteConnection c, SqliteTransaction tx, string code)
        {
            if (string.IsNullOrWhiteSpace(code)) return null;
            using (var cmd = c.CreateCommand()) { cmd.Transaction = tx; cmd.CommandText = "SELECT id FROM products WHERE internal_code=@code LIMIT 1;"; cmd.Parameters.AddWithValue("@code", code); object value = cmd.ExecuteScalar(); return value == null || value == DBNull.Value ? (long?)null : Convert.ToInt64(value, CultureInfo.InvariantCulture); }
        }

        /// <summary>
        /// Keeps a five-digit source code when neither products nor purchase draft items use it.
        /// Otherwise the lowest free code from 10000 up is returned, one query per candidate.
        /// Example: source code 123 is not five digits, so the scan starts at 10000. Throws when
        /// all 90000 codes are taken.
        /// </summary>
        private static string ReserveInternalCode(SqliteConnection c, SqliteTransaction tx, int preferred)
        {
            if (preferred >= 10000 && preferred <= 99999)
            {
                string candidate = preferred.ToString("D5");
                using (var cmd = c.CreateCommand()) { cmd.Transaction = tx; cmd.CommandText = "SELECT (SELECT COUNT(*) FROM products WHERE internal_code=@c) + (SELECT COUNT(*) FROM purchase_session_draft_items WHERE internal_code=@c);"; cmd.Parameters.AddWithValue("@c", candidate); if (Convert.ToInt32(cmd.ExecuteScalar(), CultureInfo.InvariantCulture) == 0) return candidate; }
            }
            for (int i = 10000; i <= 99999; i++)
            {
                string candidate = i.ToString("D5");
                using (var cmd = c.CreateCommand()) { cmd.Transaction = tx; cmd.CommandText = "SELECT (SELECT COUNT(*) FROM products WHERE internal_code=@c) + (SELECT COUNT(*) FROM purchase_session_draft_items WHERE internal_code=@c);"; cmd.Parameters.AddWithValue("@c", candidate); if (Convert.ToInt32(cmd.ExecuteScalar(), CultureInfo.InvariantCulture) == 0) return candidate; }
            }
            throw new InvalidOperationException("Немає вільних 5-значних кодів товару.");
        }


        /// <summary>
        /// Tries the name as is, then "name [CS 2]", "[CS 3]" up to "[CS 1000]", ignoring case and
        /// the row's own id. After that it returns a fixed suffix without checking it.
        /// </summary>
        private static string UniqueCategoryName(SqliteConnection c, SqliteTransaction tx, string name, long? ownId)
        {
            string baseName = name;
            for (int i = 0; i < 1000; i++)
            {
                string candidate = i == 0 ? baseName : baseName + " [CS " + (i + 1) + "]";
                using (var cmd = c.CreateCommand())
                {
                    cmd.Transaction = tx;
                    cmd.CommandText = "SELECT COUNT(*) FROM product_categories WHERE lower(name)=lower(@n) AND (@id IS NULL OR id<>@id);";
                    cmd.Parameters.AddWithValue("@n", candidate);
                    cmd.Parameters.AddWithValue("@id", ownId.HasValue ? (object)ownId.Value : DBNull.Value);
                    if (Convert.ToInt32(cmd.ExecuteScalar(), CultureInfo.InvariantCulture) == 0) return candidate;
                }
            }
            return baseName + " [Client-Shop]";
        }

        /// <summary>
        /// Same naming scheme as UniqueCategoryName, applied to suppliers; ownId is null for new
        /// rows.
        /// </summary>
        private static string UniqueSupplierName(SqliteConnection c, SqliteTransaction tx, string name, long? ownId=null)
        {
            string baseName = name;
            for (int i = 0; i < 1000; i++)
            {
                string candidate = i == 0 ? baseName : baseName + " [CS " + (i + 1) + "]";
                using (var cmd = c.CreateCommand())
                {
                    cmd.Transaction = tx;
                    cmd.CommandText = "SELECT COUNT(*) FROM suppliers WHERE lower(name)=lower(@n) AND (@id IS NULL OR id<>@id);";
                    cmd.Parameters.AddWithValue("@n", candidate);
                    cmd.Parameters.AddWithValue("@id", ownId.HasValue ? (object)ownId.Value : DBNull.Value);
                    if (Convert.ToInt32(cmd.ExecuteScalar(), CultureInfo.InvariantCulture) == 0) return candidate;
                }
            }
            return baseName + " [Client-Shop]";
        }

        /// <summary>
        /// Inserts a 'Running' run row on its own connection and returns its id. It stores a
        /// size:timestamp fingerprint of the source file and the latest sale time from the preview.
        /// </summary>
        private long CreateRun(ClientShopImportPreview preview, ClientShopImportOptions options, long userId, string backupPath)
        {
            using (var c = Database.OpenConnection())
            using (var cmd = c.CreateCommand())
            {
                cmd.CommandText = @"INSERT INTO legacy_import_runs(source_system,source_file,source_fingerprint,source_latest_at,options_json,status,summary,backup_path,started_by,started_at,completed_at)
VALUES(@s,@f,@fp,@latest,@opt,'Running','',@backup,@u,@now,NULL); SELECT last_insert_rowid();";
                cmd.Parameters.AddWithValue("@s", SourceSystem);
                cmd.Parameters.AddWithValue("@f", preview.SourcePath ?? string.Empty);
                cmd.Parameters.AddWithValue("@fp", SourceFingerprint(preview.SourcePath));
                cmd.Parameters.AddWithValue("@latest", preview.LatestSaleAt.HasValue ? (object)Utc(preview.LatestSaleAt.Value) : DBNull.Value);
                cmd.Parameters.AddWithValue("@opt", OptionsText(options));
                cmd.Parameters.AddWithValue("@backup", backupPath ?? string.Empty);
                cmd.Parameters.AddWithValue("@u", userId);
                cmd.Parameters.AddWithValue("@now", DateTime.UtcNow.ToString("o"));
                return Convert.ToInt64(cmd.ExecuteScalar(), CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// Writes the final status, summary and UTC completion time; it runs outside the stage
        /// transactions.
        /// </summary>
        private static void CompleteRun(long id, string status, string summary, DateTime completed)
        {
            using (var c = Database.OpenConnection()) using (var cmd = c.CreateCommand()) { cmd.CommandText = "UPDATE legacy_import_runs SET status=@s,summary=@m,completed_at=@at WHERE id=@id;"; cmd.Parameters.AddWithValue("@s", status); cmd.Parameters.AddWithValue("@m", summary ?? string.Empty); cmd.Parameters.AddWithValue("@at", completed.ToString("o")); cmd.Parameters.AddWithValue("@id", id); cmd.ExecuteNonQuery(); }
        }

        /// <summary>
        /// Loads all mappings of one entity type into a dictionary keyed by source id, ignoring
        /// case. Source ids in this file are numeric strings or the composite price keys.
        /// </summary>
        private static Dictionary<string, MapEntry> LoadMap(SqliteConnection c, SqliteTransaction tx, string entityType)
        {
            var result = new Dictionary<string, MapEntry>(StringComparer.OrdinalIgnoreCase);
            using (var cmd = c.CreateCommand())
            {
                cmd.Transaction = tx;
                cmd.CommandText = "SELECT source_id,target_id,COALESCE(source_hash,'') FROM legacy_entity_map WHERE source_system=@s AND entity_type=@t;";
                cmd.Parameters.AddWithValue("@s", SourceSystem); cmd.Parameters.AddWithValue("@t", entityType);
                using (var r = cmd.ExecuteReader()) while (r.Read()) result[r.GetString(0)] = new MapEntry { TargetId = r.GetInt64(1), Hash = r.GetString(2) };
            }
            return result;
        }

        /// <summary>
        /// Looks up a single mapping and returns null when there is none.
        /// </summary>
        private static MapEntry? FindMap(SqliteConnection c, SqliteTransaction tx, string entityType, string sourceId)
        {
            using (var cmd = c.CreateCommand())
            {
                cmd.Transaction = tx;
                cmd.CommandText = "SELECT target_id,COALESCE(source_hash,'') FROM legacy_entity_map WHERE source_system=@s AND entity_type=@t AND source_id=@id;";
                cmd.Parameters.AddWithValue("@s", SourceSystem); cmd.Parameters.AddWithValue("@t", entityType); cmd.Parameters.AddWithValue("@id", sourceId);
                using (var r = cmd.ExecuteReader()) if (r.Read()) return new MapEntry { TargetId = r.GetInt64(0), Hash = r.GetString(1) };
            }
            return null;
        }

        /// <summary>
        /// Upserts on (source_system, entity_type, source_id), so each source row keeps one mapping
        /// whose target and hash are replaced. The ON CONFLICT clause requires a unique constraint
        /// on those three columns.
        /// </summary>
        private static void SaveMap(SqliteConnection c, SqliteTransaction tx, string entityType, string sourceId, long targetId, string hash)
        {
            using (var cmd = c.CreateCommand())
            {
                cmd.Transaction = tx;
                cmd.CommandText = @"INSERT INTO legacy_entity_map(source_system,entity_type,source_id,target_id,source_hash,last_seen_at,last_imported_at)
VALUES(@s,@t,@id,@target,@hash,@now,@now) ON CONFLICT(source_system,entity_type,source_id)
DO UPDATE SET target_id=excluded.target_id,source_hash=excluded.source_hash,last_seen_at=excluded.last_seen_at,last_imported_at=excluded.last_imported_at;";
                cmd.Parameters.AddWithValue("@s", SourceSystem); cmd.Parameters.AddWithValue("@t", entityType); cmd.Parameters.AddWithValue("@id", sourceId);
                cmd.Parameters.AddWithValue("@target", targetId); cmd.Parameters.AddWithValue("@hash", hash ?? string.Empty);
                cmd.Parameters.AddWithValue("@now", DateTime.UtcNow.ToString("o")); cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// The table name is built into the SQL text because identifiers cannot be parameters;
        /// every call in this file passes a fixed table name.
        /// </summary>
        private static bool RowExists(SqliteConnection c, SqliteTransaction tx, string table, long id)
        {
            using (var cmd = c.CreateCommand()) { cmd.Transaction = tx; cmd.CommandText = "SELECT COUNT(*) FROM " + table + " WHERE id=@id;"; cmd.Parameters.AddWithValue("@id", id); return Convert.ToInt32(cmd.ExecuteScalar(), CultureInfo.InvariantCulture) > 0; }
        }
        /// <summary>
        /// A missing customer row or a NULL flag counts as not deleted.
        /// </summary>
        private static bool IsDeletedCustomer(SqliteConnection c, SqliteTransaction tx, long id)
        {
            using (var cmd=c.CreateCommand()){cmd.Transaction=tx;cmd.CommandText="SELECT COALESCE(is_deleted,0) FROM customers WHERE id=@id;";cmd.Parameters.AddWithValue("@id",id);object value=cmd.ExecuteScalar();return value!=null&&value!=DBNull.Value&&Convert.ToInt32(value,CultureInfo.InvariantCulture)!=0;}
        }
        /// <summary>
        /// Writes inside the caller's transaction, so the audit row commits or rolls back with the
        /// stage.
        /// </summary>
        private static void AddAudit(SqliteConnection c, SqliteTransaction tx, long userId, string action, string entityType, long entityId, string details)
        {
            using (var cmd = c.CreateCommand()) { cmd.Transaction = tx; cmd.CommandText = "INSERT INTO audit_log(user_id,action,entity_type,entity_id,details,created_at) VALUES(@u,@a,@e,@id,@d,@now);"; cmd.Parameters.AddWithValue("@u", userId); cmd.Parameters.AddWithValue("@a", action); cmd.Parameters.AddWithValue("@e", entityType); cmd.Parameters.AddWithValue("@id", entityId); cmd.Parameters.AddWithValue("@d", details ?? string.Empty); cmd.Parameters.AddWithValue("@now", DateTime.UtcNow.ToString("o")); cmd.ExecuteNonQuery(); }
        }

        /// <summary>
        /// COUNT queries always return one row, so the scalar is converted directly.
        /// </summary>
        private static int FbInt(FbConnection fb, string sql) { using (var cmd = new FbCommand(sql, fb)) return Convert.ToInt32(cmd.ExecuteScalar(), CultureInfo.InvariantCulture); }
        /// <summary>
        /// MAX over no rows gives NULL, which becomes a null date.
        /// </summary>
        private static DateTime? FbDate(FbConnection fb, string sql) { using (var cmd = new FbCommand(sql, fb)) { object value = cmd.ExecuteScalar(); return value == null || value == DBNull.Value ? (DateTime?)null : Convert.ToDateTime(value, CultureInfo.InvariantCulture); } }
        /// <summary>
        /// Uses the same two queries as the debt stage and adds each customer's max(0, sales −
        /// payments). Example: 300 − 100 gives 200 and 50 − 80 gives 0, for a total of 200.
        /// Customers with payments but no qualifying sales add nothing.
        /// </summary>
        private static decimal CalculateTotalCustomerDebt(FbConnection fb)
        {
            var sales=new Dictionary<int,decimal>();
            using(var cmd=new FbCommand("SELECT DEPOSITECONTRAGENT,SUM(COMMONSUMMA2-MONEY) FROM DOC_SALE WHERE DELETED=0 AND OPENED=1 AND DEPOSITECONTRAGENT<>0 AND NONCASH=0 AND COMMONSUMMA2>MONEY GROUP BY DEPOSITECONTRAGENT",fb))using(var r=cmd.ExecuteReader())while(r.Read())sales[I(r[0])]=D(r[1]);
            var paid=new Dictionary<int,decimal>();
            using(var cmd=new FbCommand("SELECT DEPOSITECONTRAGENT,SUM(SUMMA) FROM DOC_PAYS WHERE DELETED=0 AND OPENED=1 AND DEPOSITECONTRAGENT<>0 GROUP BY DEPOSITECONTRAGENT",fb))using(var r=cmd.ExecuteReader())while(r.Read())paid[I(r[0])]=D(r[1]);
            decimal total=0;foreach(var item in sales){decimal p;paid.TryGetValue(item.Key,out p);total+=Math.Max(0,item.Value-p);}return total;
        }

        /// <summary>
        /// Lower-cases and trims, maps a blank value to the piece unit, and folds a few spellings
        /// to short forms such as "кг." → "кг". Any other unit is kept as given.
        /// </summary>
        private static string NormalizeUnit(string value) { value = (value ?? string.Empty).Trim().ToLowerInvariant(); if (value.Length == 0) return "шт"; if (value == "штук" || value == "шт.") return "шт"; if (value == "килограмм" || value == "кг.") return "кг"; if (value == "литр" || value == "л.") return "л"; return value; }
        /// <summary>
        /// Trims the value and uses the fallback when nothing remains.
        /// </summary>
        private static string SafeName(string value, string fallback) { value = (value ?? string.Empty).Trim(); return value.Length == 0 ? fallback : value; }
        /// <summary>
        /// Blank strings are stored as NULL and other values are trimmed.
        /// </summary>
        private static object Db(string value) { return string.IsNullOrWhiteSpace(value) ? (object)DBNull.Value : value.Trim(); }
        /// <summary>
        /// Amounts are bound as invariant-culture strings, so a comma decimal separator never
        /// reaches the database. The queries here CAST amount columns AS REAL before arithmetic or
        /// comparison.
        /// </summary>
        private static string N(decimal value) { return value.ToString(CultureInfo.InvariantCulture); }
        /// <summary>
        /// NULL source values become 0 for integers.
        /// </summary>
        private static int I(object value) { return value == null || value == DBNull.Value ? 0 : Convert.ToInt32(value, CultureInfo.InvariantCulture); }
        /// <summary>
        /// NULL source values become 0 for decimals.
        /// </summary>
        private static decimal D(object value) { return value == null || value == DBNull.Value ? 0 : Convert.ToDecimal(value, CultureInfo.InvariantCulture); }
        /// <summary>
        /// NULL source values become empty strings.
        /// </summary>
        private static string S(object value) { return value == null || value == DBNull.Value ? string.Empty : Convert.ToString(value, CultureInfo.InvariantCulture); }
        /// <summary>
        /// A NULL date becomes the current local time.
        /// </summary>
        private static DateTime Dt(object value) { return value == null || value == DBNull.Value ? DateTime.Now : Convert.ToDateTime(value, CultureInfo.InvariantCulture); }
        /// <summary>
        /// Local and Unspecified values are converted with ToUniversalTime and then written in
        /// round-trip "o" format.
        /// </summary>
        private static string Utc(DateTime value) { return (value.Kind == DateTimeKind.Utc ? value : value.ToUniversalTime()).ToString("o"); }
        /// <summary>
        /// Wraps a value in double quotes and escapes inner quotes with a backslash for the gbak
        /// command line.
        /// </summary>
        private static string Q(string value) { return "\"" + (value ?? string.Empty).Replace("\"", "\\\"") + "\""; }
        /// <summary>
        /// Joins the values as invariant strings with "|"; it is a comparison string, not a digest.
        /// For example ("A", 1, true) gives "A|1|True".
        /// </summary>
        private static string Hash(params object[] values) { return string.Join("|", values.Select(v => v == null ? string.Empty : Convert.ToString(v, CultureInfo.InvariantCulture))); }
        /// <summary>
        /// File length and UTC write time in ticks, separated by a colon; any error gives an empty
        /// fingerprint.
        /// </summary>
        private static string SourceFingerprint(string path) { try { var fi = new FileInfo(path); return fi.Length.ToString(CultureInfo.InvariantCulture) + ":" + fi.LastWriteTimeUtc.Ticks.ToString(CultureInfo.InvariantCulture); } catch { return string.Empty; } }
        /// <summary>
        /// Records which stages were chosen, as key=value pairs separated by semicolons.
        /// </summary>
        private static string OptionsText(ClientShopImportOptions o) { return "catalogs=" + o.ImportCatalogs + ";counterparties=" + o.ImportCounterparties + ";stock=" + o.ImportCurrentStock + ";debt=" + o.ImportCurrentCustomerDebt + ";purchases=" + o.ImportPurchaseHistory + ";prices=" + o.ImportPriceHistory + ";sales=" + o.ImportSalesHistory; }
        /// <summary>
        /// Deletes restored clones last written more than two days ago. Any error stops the purge
        /// silently.
        /// </summary>
        private static void CleanupOldPreparedSources()
        {
            try { foreach (var file in Directory.GetFiles(AppPaths.ClientShopImportDirectory, "clientshop_*.fdb")) if (File.GetLastWriteTimeUtc(file) < DateTime.UtcNow.AddDays(-2)) File.Delete(file); } catch { }
        }

        /// <summary>
        /// Makes the pre-import backup that Import records on the run row.
        /// </summary>
        private readonly BackupService _backupService = new BackupService();

        /// <summary>
        /// Result of PrepareSource: the database to open, the gbak used, and the client library
        /// path, which is null for a localhost server connection.
        /// </summary>
        private sealed class PreparedSource { public string DatabasePath { get; set; } public string GbakPath { get; set; } public string ClientLibraryPath { get; set; } }
        /// <summary>
        /// A source group held in memory between the name pass and the parent pass.
        /// </summary>
        private sealed class SourceCategory { public int Code { get; set; } public int Parent { get; set; } public bool Deleted { get; set; } public string Name { get; set; } }
        /// <summary>
        /// Target id plus stored hash for one mapping. Hash is null in entries added with only
        /// TargetId, which the catalog and counterparty stages never compare.
        /// </summary>
        private struct MapEntry { public long TargetId { get; set; } public string Hash { get; set; } }
    }
}
