/*
 * Backs up local zip archives to a Google Drive folder and restores the newest one. An account is
 * first linked through a browser sign-in, and the browser's answer is caught by a one-shot local
 * TCP listener. ConnectAsync exchanges the returned code for tokens and stores them
 * DPAPI-encrypted on disk. Each public Drive operation then goes through GetValidTokenAsync, which
 * reuses or refreshes the stored access token, and EnsureFolderAsync, which finds or creates the
 * backup folder, before listing, uploading, downloading or deleting. Credentials must be imported
 * before connecting, and the token file is the shared state: it is rewritten on each refresh and
 * removed whenever a token lacks Drive scope.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using NorvaFen.Models;

namespace NorvaFen.Infrastructure
{
    /// <summary>
    /// Интеграция с Google Drive через OFFICIAL OAuth loopback flow.
    ///
    /// - вход выполняется через loopback redirect: http://127.0.0.1:PORT/;
    /// - PKCE (code_verifier + S256);
    /// - desktop client secret не требуется. Client Secret в credentials.json является необязательным;
    /// - state проверяется на совпадение;
    /// - refresh_token сохраняется только зашифрованным DPAPI текущим пользователем Windows;
    /// - token/client_id/client_secret нигде не логируются.
    /// </summary>
    public sealed class GoogleDriveBackupService
    {
        /// <summary>
        /// Requested alongside EmailScope. HasRequiredDriveScope accepts this scope or the full
        /// Drive scope, and a granted scope list holding neither gets the stored token deleted.
        /// </summary>
        private const string DriveScope = "https://www.googleapis.com/auth/drive.file";
        private const string EmailScope = "openid email";
        /// <summary>
        /// EnsureFolderAsync searches for either folder name and takes the first match, but a newly
        /// created folder always gets FolderName.
        /// </summary>
        private const string FolderName = "NorvaFen Backups";
        private const string LegacyFolderName = "RetailPOS Backups";
        /// <summary>
        /// CleanupRemoteAsync keeps this many of the newest matching archives and deletes the rest;
        /// with 95 present, the 5 oldest by CreatedAt are removed.
        /// </summary>
        private const int RemoteRetention = 90;

        /// <summary>
        /// How long ConnectAsync waits for the browser to reach the loopback listener before
        /// throwing TimeoutException.
        /// </summary>
        private static readonly TimeSpan OAuthTimeout = TimeSpan.FromMinutes(5);
        /// <summary>
        /// Per-request limit set on every HttpClient built by CreateHttpClient.
        /// </summary>
        private static readonly TimeSpan HttpTimeout = TimeSpan.FromSeconds(45);
        /// <summary>
        /// Passed to both ProtectedData.Protect and Unprotect. Changing it makes token files saved
        /// earlier undecryptable, which TryLoadToken treats as no token.
        /// </summary>
        private static readonly byte[] TokenEntropy = System.Text.Encoding.UTF8.GetBytes("RetailPOS.GoogleDrive.v0.11");
        /// <summary>
        /// Used for all JSON reading and writing. It yields Dictionary&lt;string, object&gt; for
        /// objects and object[] for arrays, which GetString, GetInt and ExtractFiles rely on.
        /// </summary>
        private readonly JavaScriptSerializer _json = new JavaScriptSerializer();
        /// <summary>
        /// Static, so it is shared by every instance in the process. Only SyncBackupsAsync and
        /// DownloadLatestBackupAsync wait on it, so those two never overlap; status, connect and
        /// folder URL calls are not gated.
        /// </summary>
        private static readonly SemaphoreSlim SyncGate = new SemaphoreSlim(1, 1);

        /// <summary>
        /// Client id and optional secret read from the installed section of the imported JSON. An
        /// empty secret is simply left out of token requests.
        /// </summary>
        private sealed class OAuthCredentials
        {
            public string ClientId { get; set; }
            public string ClientSecret { get; set; }
        }

        /// <summary>
        /// In-memory form of the token file. In GetValidTokenAsync, ObtainedAtUtc plus ExpiresIn
        /// decide whether AccessToken is still usable, and RefreshToken must be non-empty for any
        /// Drive call.
        /// </summary>
        private sealed class OAuthToken
        {
            public string AccessToken { get; set; }
            public string RefreshToken { get; set; }
            public string TokenType { get; set; }
            public string Scope { get; set; }
            public string IdToken { get; set; }
            public string Email { get; set; }
            public int ExpiresIn { get; set; }
            public DateTime ObtainedAtUtc { get; set; }
        }

        /// <summary>
        /// One Drive entry from a list or upload reply. Size is 0 when missing or unparsable, and
        /// CreatedAt is local time, or DateTime.MinValue when unparsable.
        /// </summary>
        private sealed class RemoteFile
        {
            public string Id { get; set; }
            public string Name { get; set; }
            public long Size { get; set; }
            public DateTime CreatedAt { get; set; }
        }

        // NORVAFEN_GOOGLE_BASE_URL (напр. http://127.0.0.1:8080) замінює адреси Google для тестового стенду.
        private static string Google(string address)
        {
            // The whole scheme and host are swapped, so every Google service used here (accounts,
            // oauth2, www, openidconnect) collapses onto one base. Trailing slashes are trimmed
            // because callers append paths that start with '/'.
            string overrideAddress = Environment.GetEnvironmentVariable("NORVAFEN_GOOGLE_BASE_URL");
            return string.IsNullOrWhiteSpace(overrideAddress) ? address : overrideAddress.Trim().TrimEnd('/');
        }

        /// <summary>
        /// Both flags test only whether the file exists. A present but unreadable or revoked file
        /// still reports true until a live call in GetStatusAsync fails.
        /// </summary>
        public bool HasCredentials => File.Exists(AppPaths.GoogleDriveCredentialsPath);
        public bool HasToken => File.Exists(AppPaths.GoogleDriveTokenPath);

        public void ImportCredentials(string sourcePath)
        {
            // The file is parsed before anything is written, so one without an installed section
            // or client_id throws and leaves the stored credentials untouched.
            if (string.IsNullOrWhiteSpace(sourcePath) || !File.Exists(sourcePath))
                throw new FileNotFoundException("Файл credentials.json не знайдено.", sourcePath);

            var credentials = ParseCredentials(File.ReadAllText(sourcePath));
            if (string.IsNullOrWhiteSpace(credentials.ClientId))
                throw new InvalidOperationException("У credentials.json не знайдено client_id для Desktop app.");

            Directory.CreateDirectory(AppPaths.SecretsDirectory);
            // Copies to a .tmp sibling and then swaps it in, so the stored file is replaced whole.
            // File.Replace is used when a file already exists because File.Move fails on an
            // existing destination.
            string temp = AppPaths.GoogleDriveCredentialsPath + ".tmp";
            File.Copy(sourcePath, temp, true);
            if (File.Exists(AppPaths.GoogleDriveCredentialsPath))
                File.Replace(temp, AppPaths.GoogleDriveCredentialsPath, null);
            else
                File.Move(temp, AppPaths.GoogleDriveCredentialsPath);
            Log("OAuth credentials imported", null);
        }

        /// <summary>
        /// Runs the whole browser sign-in. It builds a PKCE verifier, a challenge and a random
        /// state, opens the consent page with a loopback redirect and waits for one HTTP request.
        /// It then checks that request, exchanges the code, saves the token and returns a live
        /// status.
        /// </summary>
        public async Task<GoogleDriveBackupStatus> ConnectAsync()
        {
            OAuthCredentials credentials = LoadCredentials();
            // 64 random bytes give an 86-character URL-safe verifier. The challenge is the
            // Base64Url of the SHA-256 of its ASCII bytes, and the token endpoint rechecks it
            // against the code_verifier sent by ExchangeCodeAsync.
            string codeVerifier = Base64Url(RandomBytes(64));
            string challenge;
            using (var sha = SHA256.Create())
                challenge = Base64Url(sha.ComputeHash(System.Text.Encoding.ASCII.GetBytes(codeVerifier)));
            // 32 random bytes give 43 characters, which Google echoes back. The callback is
            // rejected unless it carries exactly this value.
            string state = Base64Url(RandomBytes(32));

            TcpListener listener = null;
            try
            {
                // Port 0 lets the OS pick a free port. It is read back from LocalEndpoint so the
                // redirect URI matches what the listener serves. The backlog is 1 because only one
                // connection is ever accepted.
                listener = new TcpListener(IPAddress.Loopback, 0);
                listener.Start(1);
                int port = ((IPEndPoint)listener.LocalEndpoint).Port;
                string redirectUri = "http://127.0.0.1:" + port + "/";

                // access_type=offline with prompt=consent asks for a refresh token on every
                // connect. Every variable value is escaped, and the scope is the two constants
                // joined by a space.
                string authUrl =
                    Google("https://accounts.google.com") + "/o/oauth2/v2/auth" +
                    "?client_id=" + Uri.EscapeDataString(credentials.ClientId) +
                    "&redirect_uri=" + Uri.EscapeDataString(redirectUri) +
                    "&response_type=code" +
                    "&scope=" + Uri.EscapeDataString(EmailScope + " " + DriveScope) +
                    "&access_type=offline" +
                    "&prompt=consent" +
                    "&code_challenge_method=S256" +
                    "&code_challenge=" + Uri.EscapeDataString(challenge) +
                    "&state=" + Uri.EscapeDataString(state);

                // UseShellExecute hands the URL to the default browser; without it, Process.Start
                // would try to run the URL as a program.
                Process.Start(new ProcessStartInfo { FileName = authUrl, UseShellExecute = true });

                // Only the first incoming connection is read. If the delay wins, the pending
                // accept is abandoned and the finally block stops the listener.
                var acceptTask = listener.AcceptTcpClientAsync();
                Task completed = await Task.WhenAny(acceptTask, Task.Delay(OAuthTimeout)).ConfigureAwait(false);
                if (completed != acceptTask)
                    throw new TimeoutException("Час очікування входу Google минув. Спробуйте підключення ще раз.");

                using (TcpClient client = await acceptTask.ConfigureAwait(false))
                {
                    // 15-second limits keep a stalled browser connection from blocking the read or
                    // the reply.
                    client.ReceiveTimeout = 15000;
                    client.SendTimeout = 15000;
                    NetworkStream stream = client.GetStream();
                    string requestLine = null;
                    // leaveOpen is true, so disposing the reader keeps the NetworkStream usable
                    // for WriteBrowserResponse.
                    using (var reader = new StreamReader(stream, System.Text.Encoding.ASCII, false, 4096, true))
                    {
                        // The first line looks like "GET /?state=...&code=... HTTP/1.1". The loop
                        // below drains header lines up to the blank line.
                        requestLine = reader.ReadLine();
                        // Прочитать остальные заголовки, чтобы браузер не рвал соединение сразу.
                        string line;
                        while (!string.IsNullOrEmpty(line = reader.ReadLine())) { }
                    }

                    if (string.IsNullOrWhiteSpace(requestLine))
                        throw new InvalidOperationException("Google не повернув код авторизації.");

                    // parts[1] is the request target. Prefixing a fixed origin makes it an
                    // absolute Uri whose Query can be parsed.
                    string[] parts = requestLine.Split(' ');
                    if (parts.Length < 2)
                        throw new InvalidOperationException("Некоректна відповідь OAuth.");

                    Uri uri = new Uri("http://127.0.0.1" + parts[1]);
                    var query = ParseQuery(uri.Query);
                    string error;
                    // An error parameter means the sign-in was declined or refused. The browser
                    // still gets a page before the exception is thrown.
                    if (query.TryGetValue("error", out error))
                    {
                        string html = HtmlResponse("Підключення скасовано", "Google Drive не підключено. Можна закрити цю вкладку і повернутися до NorvaFen.");
                        await WriteBrowserResponse(stream, html).ConfigureAwait(false);
                        throw new InvalidOperationException("Google відхилив авторизацію: " + error);
                    }

                    string returnedState;
                    // A missing or different state ends the flow before the code is looked at.
                    if (!query.TryGetValue("state", out returnedState) || !SlowEquals(state, returnedState))
                    {
                        string html = HtmlResponse("Помилка безпеки", "NorvaFen відхилив відповідь авторизації. Закрийте вкладку і повторіть підключення.");
                        await WriteBrowserResponse(stream, html).ConfigureAwait(false);
                        throw new InvalidOperationException("OAuth state не співпадає. Авторизацію зупинено для захисту облікового запису.");
                    }

                    string code;
                    // Checked only after the state matches, so a code is never taken from an
                    // unverified callback.
                    if (!query.TryGetValue("code", out code) || string.IsNullOrWhiteSpace(code))
                        throw new InvalidOperationException("Google не повернув authorization code.");

                    // The browser page is written before the network exchange, so the tab does not
                    // wait on the token endpoint.
                    await WriteBrowserResponse(
                        stream,
                        HtmlResponse("Авторизацію отримано", "Можна закрити цю вкладку та повернутися до NorvaFen. Підключення завершиться у програмі.")).ConfigureAwait(false);

                    OAuthToken token = await ExchangeCodeAsync(credentials, code, codeVerifier, redirectUri).ConfigureAwait(false);
                    // Set here because ParseToken leaves it unset and GetValidTokenAsync measures
                    // expiry from it.
                    token.ObtainedAtUtc = DateTime.UtcNow;
                    // If the reply has no refresh_token, the one from a token saved earlier is
                    // kept.
                    if (string.IsNullOrWhiteSpace(token.RefreshToken))
                    {
                        var existing = TryLoadToken();
                        token.RefreshToken = existing?.RefreshToken;
                    }
                    // With no refresh token from either source, later refreshes would be
                    // impossible, so the connect fails here.
                    if (string.IsNullOrWhiteSpace(token.RefreshToken))
                        throw new InvalidOperationException("Google не повернув refresh token. Повторіть підключення та дозвольте доступ до Drive.");

                    // Если Google вернул scope, проверяем его ДО сохранения токена.
                    // После частично одобренного consent-экрана нельзя оставлять локальный токен,
                    // который дальше будет тихо падать 403 при создании папки или upload.
                    if (!string.IsNullOrWhiteSpace(token.Scope) && !HasRequiredDriveScope(token.Scope))
                    {
                        // The new token has not been saved yet, so this removes any earlier token
                        // file.
                        DeleteLocalToken();
                        throw new InvalidOperationException(BuildMissingDriveScopeMessage());
                    }

                    try
                    {
                        // The email lookup is best-effort: any failure leaves an empty string and
                        // the connection still completes.
                        token.Email = await GetAccountEmailAsync(token.AccessToken).ConfigureAwait(false);
                    }
                    catch
                    {
                        token.Email = string.Empty;
                    }
                    SaveToken(token);
                }

                // Status is read back from the saved file. This also finds or creates the backup
                // folder, showing that the token works against Drive.
                GoogleDriveBackupStatus status = await GetStatusAsync().ConfigureAwait(false);
                Log("Google Drive connected: " + (status.AccountEmail ?? string.Empty), null);
                return status;
            }
            finally
            {
                // Stops the listener on every exit path, including a timeout and validation
                // errors. Errors from Stop are ignored.
                try { listener?.Stop(); } catch { }
            }
        }

        /// <summary>
        /// Revokes the stored refresh token at Google when there is one, then deletes the local
        /// file. The revoke reply's HTTP status is not inspected; only thrown exceptions are
        /// logged.
        /// </summary>
        public async Task DisconnectAsync()
        {
            OAuthToken token = TryLoadToken();
            if (token != null && !string.IsNullOrWhiteSpace(token.RefreshToken))
            {
                try
                {
                    using (HttpClient client = CreateHttpClient())
                    using (var content = new FormUrlEncodedContent(new[]
                    {
                        new KeyValuePair<string, string>("token", token.RefreshToken)
                    }))
                    {
                        await client.PostAsync(Google("https://oauth2.googleapis.com") + "/revoke", content).ConfigureAwait(false);
                    }
                }
                catch (Exception ex)
                {
                    Log("Token revoke failed", ex);
                }
            }
            // Local deletion runs whether or not the revoke succeeded. An error from the delete
            // itself is swallowed.
            try { if (File.Exists(AppPaths.GoogleDriveTokenPath)) File.Delete(AppPaths.GoogleDriveTokenPath); } catch { }
            Log("Google Drive disconnected locally", null);
        }

        /// <summary>
        /// Starts from the file-existence flags alone. When a token file exists, it then runs a
        /// real token check, folder lookup and listing; any failure sets Connected to false and
        /// shows the exception message.
        /// </summary>
        public async Task<GoogleDriveBackupStatus> GetStatusAsync()
        {
            var result = new GoogleDriveBackupStatus
            {
                CredentialsConfigured = HasCredentials,
                Connected = HasToken,
                AccountEmail = string.Empty,
                Message = HasToken ? "Підключено" : (HasCredentials ? "Очікує входу Google" : "Потрібен credentials.json")
            };
            // Without a token file, no network call is made.
            if (!HasToken) return result;
            try
            {
                OAuthToken token = await GetValidTokenAsync().ConfigureAwait(false);
                string folderId = await EnsureFolderAsync(token.AccessToken).ConfigureAwait(false);
                var files = await ListRemoteBackupsAsync(token.AccessToken, folderId).ConfigureAwait(false);
                result.Connected = true;
                result.AccountEmail = token.Email ?? string.Empty;
                result.FolderId = folderId;
                result.RemoteBackupCount = files.Count;
                // The newest CreatedAt among matching archives, or null when there are none.
                result.LastBackupAt = files.Count == 0 ? (DateTime?)null : files.Max(x => x.CreatedAt);
                result.Message = "Google Drive доступний";
            }
            catch (Exception ex)
            {
                // The failing call may already have deleted the token file, for example on a
                // missing-scope reply, so the next status reports not connected.
                result.Connected = false;
                result.Message = ex.Message;
                Log("Status check failed", ex);
            }
            return result;
        }

        /// <summary>
        /// Отправляет только files, отсутствующие/отличные по размеру в облаке.
        /// Это предотвращает стабильное накопление дублей в Google Drive при частом sync.
        /// </summary>
        public async Task<int> SyncBackupsAsync(IEnumerable<string> localPaths)
        {
            if (localPaths == null) return 0;
            await SyncGate.WaitAsync().ConfigureAwait(false);
            try
            {
                OAuthToken token = await GetValidTokenAsync().ConfigureAwait(false);
                string folderId = await EnsureFolderAsync(token.AccessToken).ConfigureAwait(false);
                var remote = await ListRemoteBackupsAsync(token.AccessToken, folderId).ConfigureAwait(false);
                // Indexes remote copies by name, ignoring case, and keeps only the newest when
                // several share a name; two entries named "X.zip" collapse to the later one.
                var remoteByName = remote
                    .GroupBy(x => x.Name, StringComparer.OrdinalIgnoreCase)
                    .ToDictionary(g => g.Key, g => g.OrderByDescending(x => x.CreatedAt).First(), StringComparer.OrdinalIgnoreCase);

                int uploaded = 0;
                // Paths to missing files are skipped, and paths that differ only in case count as
                // one.
                foreach (string path in localPaths.Where(File.Exists).Distinct(StringComparer.OrdinalIgnoreCase))
                {
                    FileInfo fi = new FileInfo(path);
                    RemoteFile existing;
                    // Name plus byte size is the whole equality test. Content is not compared, so
                    // a changed file of identical size is not sent again.
                    if (remoteByName.TryGetValue(fi.Name, out existing) && existing.Size == fi.Length)
                        continue;
                    // A same-name copy with a different size is deleted first. If that delete
                    // fails, it is logged and the upload still goes ahead.
                    if (existing != null)
                    {
                        try
                        {
                            await DeleteRemoteFileAsync(token.AccessToken, existing.Id).ConfigureAwait(false);
                        }
                        catch (Exception ex)
                        {
                            Log("Delete stale remote copy " + existing.Name, ex);
                        }
                    }
                    RemoteFile created = await UploadFileAsync(token.AccessToken, folderId, path).ConfigureAwait(false);
                    // Records the new upload, so a later local path with the same file name is
                    // compared against it rather than the replaced entry.
                    remoteByName[fi.Name] = created;
                    uploaded++;
                }
                // Retention runs after the uploads and lists the folder again, so files just
                // uploaded count toward the limit.
                await CleanupRemoteAsync(token.AccessToken, folderId).ConfigureAwait(false);
                Log("Google Drive sync complete. Uploaded=" + uploaded, null);
                return uploaded;
            }
            finally
            {
                SyncGate.Release();
            }
        }

        /// <summary>
        /// Загружает последнюю резервную копию NorvaFen из Google Drive в указанную локальную папку.
        /// </summary>
        public async Task<string> DownloadLatestBackupAsync(string destinationDirectory)
        {
            await SyncGate.WaitAsync().ConfigureAwait(false);
            try
            {
                // The destination folder is created before any network call.
                Directory.CreateDirectory(destinationDirectory);
                OAuthToken token = await GetValidTokenAsync().ConfigureAwait(false);
                string folderId = await EnsureFolderAsync(token.AccessToken).ConfigureAwait(false);
                RemoteFile latest = (await ListRemoteBackupsAsync(token.AccessToken, folderId).ConfigureAwait(false))
                    .OrderByDescending(x => x.CreatedAt).FirstOrDefault();
                if (latest == null)
                    throw new InvalidOperationException("У папці Google Drive ще немає резервних копій NorvaFen.");

                string target = Path.Combine(destinationDirectory, latest.Name);
                // If a local file of that name already has the same size, nothing is downloaded
                // and its path is returned.
                if (File.Exists(target) && new FileInfo(target).Length == latest.Size)
                    return target;

                // Content streams into a .download sibling and is renamed only on success, so an
                // interrupted transfer never replaces the target.
                string temp = target + ".download";
                try
                {
                    if (File.Exists(temp)) File.Delete(temp);
                    // ResponseHeadersRead lets the body be copied as a stream instead of being
                    // buffered in memory, and alt=media asks Drive for the file content rather
                    // than its metadata.
                    using (HttpClient client = CreateHttpClient(token.AccessToken))
                    using (HttpResponseMessage response = await client.GetAsync(Google("https://www.googleapis.com") + "/drive/v3/files/" + Uri.EscapeDataString(latest.Id) + "?alt=media", HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false))
                    {
                        await EnsureSuccess(response, "завантаження backup з Google Drive").ConfigureAwait(false);
                        using (Stream input = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                        using (FileStream output = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None))
                            await input.CopyToAsync(output).ConfigureAwait(false);
                    }
                    // File.Move fails when the destination exists, hence the delete first.
                    if (File.Exists(target)) File.Delete(target);
                    File.Move(temp, target);
                    Log("Downloaded latest Google Drive backup: " + target, null);
                    return target;
                }
                finally
                {
                    // Removes the partial temp file when anything above threw. After a successful
                    // move it no longer exists, so nothing is deleted.
                    try { if (File.Exists(temp)) File.Delete(temp); } catch { }
                }
            }
            finally
            {
                SyncGate.Release();
            }
        }

        /// <summary>
        /// Builds a browser link from the folder id, creating the folder first when it is absent.
        /// </summary>
        public async Task<string> GetFolderUrlAsync()
        {
            OAuthToken token = await GetValidTokenAsync().ConfigureAwait(false);
            string folderId = await EnsureFolderAsync(token.AccessToken).ConfigureAwait(false);
            return "https://drive.google.com/drive/folders/" + folderId;
        }

        /// <summary>
        /// Trades the one-time code for tokens. The code_verifier and redirect_uri must equal those
        /// used to build the consent URL in ConnectAsync.
        /// </summary>
        private async Task<OAuthToken> ExchangeCodeAsync(OAuthCredentials credentials, string code, string codeVerifier, string redirectUri)
        {
            var fields = new List<KeyValuePair<string, string>>
            {
                new KeyValuePair<string, string>("client_id", credentials.ClientId),
                new KeyValuePair<string, string>("code", code),
                new KeyValuePair<string, string>("code_verifier", codeVerifier),
                new KeyValuePair<string, string>("grant_type", "authorization_code"),
                new KeyValuePair<string, string>("redirect_uri", redirectUri)
            };
            if (!string.IsNullOrWhiteSpace(credentials.ClientSecret))
                fields.Add(new KeyValuePair<string, string>("client_secret", credentials.ClientSecret));

            using (HttpClient client = CreateHttpClient())
            using (var content = new FormUrlEncodedContent(fields))
            using (HttpResponseMessage response = await client.PostAsync(Google("https://oauth2.googleapis.com") + "/token", content).ConfigureAwait(false))
            {
                string body = await EnsureSuccess(response, "обмін коду Google OAuth").ConfigureAwait(false);
                return ParseToken(body);
            }
        }

        /// <summary>
        /// Gets a new access token. The refresh token and email are carried over from the old
        /// token, and so is its scope when the reply has none. The merged token is saved before it
        /// is returned.
        /// </summary>
        private async Task<OAuthToken> RefreshTokenAsync(OAuthCredentials credentials, OAuthToken token)
        {
            var fields = new List<KeyValuePair<string, string>>
            {
                new KeyValuePair<string, string>("client_id", credentials.ClientId),
                new KeyValuePair<string, string>("refresh_token", token.RefreshToken),
                new KeyValuePair<string, string>("grant_type", "refresh_token")
            };
            if (!string.IsNullOrWhiteSpace(credentials.ClientSecret))
                fields.Add(new KeyValuePair<string, string>("client_secret", credentials.ClientSecret));

            using (HttpClient client = CreateHttpClient())
            using (var content = new FormUrlEncodedContent(fields))
            using (HttpResponseMessage response = await client.PostAsync(Google("https://oauth2.googleapis.com") + "/token", content).ConfigureAwait(false))
            {
                string body = await EnsureSuccess(response, "оновлення Google OAuth token").ConfigureAwait(false);
                OAuthToken fresh = ParseToken(body);
                fresh.RefreshToken = token.RefreshToken;
                fresh.Email = token.Email;
                if (string.IsNullOrWhiteSpace(fresh.Scope)) fresh.Scope = token.Scope;
                fresh.ObtainedAtUtc = DateTime.UtcNow;
                // Scope is checked again after the merge, so a token whose grant shrank is deleted
                // rather than saved.
                if (!string.IsNullOrWhiteSpace(fresh.Scope) && !HasRequiredDriveScope(fresh.Scope))
                {
                    DeleteLocalToken();
                    throw new InvalidOperationException(BuildMissingDriveScopeMessage());
                }
                SaveToken(fresh);
                return fresh;
            }
        }

        /// <summary>
        /// Loads the stored token and rejects it when it has no refresh token or lacks Drive scope.
        /// It returns the token unchanged while it is still fresh and refreshes it otherwise.
        /// </summary>
        private async Task<OAuthToken> GetValidTokenAsync()
        {
            OAuthToken token = TryLoadToken();
            if (token == null || string.IsNullOrWhiteSpace(token.RefreshToken))
                throw new InvalidOperationException("Google Drive не підключено. Відкрийте Налаштування → Захист даних.");
            // A stored empty scope skips this check.
            if (!string.IsNullOrWhiteSpace(token.Scope) && !HasRequiredDriveScope(token.Scope))
            {
                DeleteLocalToken();
                throw new InvalidOperationException(BuildMissingDriveScopeMessage());
            }
            // Fresh means ExpiresIn minus a 180-second margin, never less than 60 seconds:
            // ExpiresIn 3599 gives 3419 s, and ExpiresIn 0 gives 60 s. An ObtainedAtUtc of
            // MinValue always forces a refresh.
            if (!string.IsNullOrWhiteSpace(token.AccessToken) &&
                token.ObtainedAtUtc.AddSeconds(Math.Max(60, token.ExpiresIn - 180)) > DateTime.UtcNow)
                return token;
            // Credentials are read only when a refresh is needed, so a still-fresh token works
            // even if the credentials file is gone.
            OAuthCredentials credentials = LoadCredentials();
            return await RefreshTokenAsync(credentials, token).ConfigureAwait(false);
        }

        /// <summary>
        /// Reads the email field from the OpenID userinfo endpoint, returning an empty string when
        /// the field is absent.
        /// </summary>
        private async Task<string> GetAccountEmailAsync(string accessToken)
        {
            using (HttpClient client = CreateHttpClient(accessToken))
            using (HttpResponseMessage response = await client.GetAsync(Google("https://openidconnect.googleapis.com") + "/v1/userinfo").ConfigureAwait(false))
            {
                string body = await EnsureSuccess(response, "отримання Google account").ConfigureAwait(false);
                var data = _json.DeserializeObject(body) as Dictionary<string, object>;
                return GetString(data, "email");
            }
        }

        private async Task<string> EnsureFolderAsync(string accessToken)
        {
            using (HttpClient client = CreateHttpClient(accessToken))
            {
                // Both names are escaped for the Drive query language and trashed folders are
                // excluded. When several folders match, the first one returned wins.
                string query = "(name = '" + EscapeDriveQuery(FolderName) + "' or name = '" + EscapeDriveQuery(LegacyFolderName) + "') and mimeType = 'application/vnd.google-apps.folder' and trashed = false";
                string url = Google("https://www.googleapis.com") + "/drive/v3/files?q=" + Uri.EscapeDataString(query) + "&spaces=drive&pageSize=20&fields=files(id,name)";
                using (HttpResponseMessage response = await client.GetAsync(url).ConfigureAwait(false))
                {
                    string body = await EnsureSuccess(response, "пошук папки Google Drive").ConfigureAwait(false);
                    var existing = ExtractFiles(body).FirstOrDefault();
                    if (existing != null && !string.IsNullOrWhiteSpace(existing.Id))
                        return existing.Id;
                }

                // No parents are set, so a newly created folder lands in the Drive root.
                string metadata = _json.Serialize(new Dictionary<string, object>
                {
                    ["name"] = FolderName,
                    ["mimeType"] = "application/vnd.google-apps.folder"
                });
                using (var content = new StringContent(metadata, Encoding.UTF8, "application/json"))
                using (HttpResponseMessage response = await client.PostAsync(Google("https://www.googleapis.com") + "/drive/v3/files?fields=id,name", content).ConfigureAwait(false))
                {
                    string body = await EnsureSuccess(response, "створення папки Google Drive").ConfigureAwait(false);
                    var data = _json.DeserializeObject(body) as Dictionary<string, object>;
                    string id = GetString(data, "id");
                    if (string.IsNullOrWhiteSpace(id)) throw new InvalidOperationException("Google Drive не повернув id папки backup.");
                    return id;
                }
            }
        }

        /// <summary>
        /// Walks every page of the folder listing through nextPageToken, keeping only .zip files
        /// whose names start with one of the two prefixes below. The loop ends when a page carries
        /// no token.
        /// </summary>
        private async Task<List<RemoteFile>> ListRemoteBackupsAsync(string accessToken, string folderId)
        {
            var result = new List<RemoteFile>();
            string pageToken = null;
            do
            {
                // The query is the same on every pass; only pageToken differs between requests.
                string query = "'" + EscapeDriveQuery(folderId) + "' in parents and trashed = false";
                string url = Google("https://www.googleapis.com") + "/drive/v3/files?q=" + Uri.EscapeDataString(query) +
                            "&spaces=drive&pageSize=200&orderBy=createdTime%20desc&fields=nextPageToken,files(id,name,size,createdTime)";
                if (!string.IsNullOrWhiteSpace(pageToken)) url += "&pageToken=" + Uri.EscapeDataString(pageToken);
                using (HttpClient client = CreateHttpClient(accessToken))
                using (HttpResponseMessage response = await client.GetAsync(url).ConfigureAwait(false))
                {
                    string body = await EnsureSuccess(response, "список backup у Google Drive").ConfigureAwait(false);
                    var data = _json.DeserializeObject(body) as Dictionary<string, object>;
                    foreach (RemoteFile file in ExtractFiles(data))
                    {
                        if (file.Name == null) continue;
                        // Prefix and suffix are both compared ignoring case, so a name with either
                        // prefix and a ".ZIP" ending qualifies.
                        bool retailPosZip = file.Name.StartsWith("NorvaFen_", StringComparison.OrdinalIgnoreCase)
                            || file.Name.StartsWith("RetailPOS_", StringComparison.OrdinalIgnoreCase);
                        if (retailPosZip && file.Name.EndsWith(".zip", StringComparison.OrdinalIgnoreCase)) result.Add(file);
                    }
                    pageToken = GetString(data, "nextPageToken");
                }
            } while (!string.IsNullOrWhiteSpace(pageToken));
            return result;
        }

        /// <summary>
        /// Sends metadata and content in one multipart/related request with a fresh GUID-based
        /// boundary. Returns the created entry parsed from the requested reply fields.
        /// </summary>
        private async Task<RemoteFile> UploadFileAsync(string accessToken, string folderId, string path)
        {
            FileInfo fi = new FileInfo(path);
            string metadata = _json.Serialize(new Dictionary<string, object>
            {
                ["name"] = fi.Name,
                ["parents"] = new[] { folderId },
                ["mimeType"] = "application/zip"
            });

            using (HttpClient client = CreateHttpClient(accessToken))
            using (var form = new MultipartContent("related", "NorvaFenBoundary" + Guid.NewGuid().ToString("N")))
            using (var meta = new StringContent(metadata, Encoding.UTF8, "application/json"))
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (var binary = new StreamContent(stream))
            {
                binary.Headers.ContentType = new MediaTypeHeaderValue("application/zip");
                // The JSON metadata part must come first and the media part second in a multipart
                // upload.
                form.Add(meta);
                form.Add(binary);
                string url = Google("https://www.googleapis.com") + "/upload/drive/v3/files?uploadType=multipart&fields=id,name,size,createdTime";
                using (HttpResponseMessage response = await client.PostAsync(url, form).ConfigureAwait(false))
                {
                    string body = await EnsureSuccess(response, "відправлення backup у Google Drive").ConfigureAwait(false);
                    return ToRemoteFile(_json.DeserializeObject(body) as Dictionary<string, object>);
                }
            }
        }

        /// <summary>
        /// Returns quietly on success. A failure goes through EnsureSuccess, which always throws
        /// for a non-success status.
        /// </summary>
        private async Task DeleteRemoteFileAsync(string accessToken, string fileId)
        {
            using (HttpClient client = CreateHttpClient(accessToken))
            using (HttpResponseMessage response = await client.DeleteAsync(Google("https://www.googleapis.com") + "/drive/v3/files/" + Uri.EscapeDataString(fileId)).ConfigureAwait(false))
            {
                if (!response.IsSuccessStatusCode)
                    await EnsureSuccess(response, "видалення старої копії Google Drive").ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Lists the folder again, sorts newest first and deletes everything past RemoteRetention.
        /// A failed delete is logged and the rest continue.
        /// </summary>
        private async Task CleanupRemoteAsync(string accessToken, string folderId)
        {
            var remote = await ListRemoteBackupsAsync(accessToken, folderId).ConfigureAwait(false);
            foreach (RemoteFile old in remote.OrderByDescending(x => x.CreatedAt).Skip(RemoteRetention))
            {
                try { await DeleteRemoteFileAsync(accessToken, old.Id).ConfigureAwait(false); }
                catch (Exception ex) { Log("Remote retention cleanup failed: " + old.Name, ex); }
            }
        }

        /// <summary>
        /// Reads and parses the imported file on every call; nothing is cached.
        /// </summary>
        private OAuthCredentials LoadCredentials()
        {
            if (!File.Exists(AppPaths.GoogleDriveCredentialsPath))
                throw new InvalidOperationException("Спочатку імпортуйте OAuth credentials.json типу Desktop app.");
            return ParseCredentials(File.ReadAllText(AppPaths.GoogleDriveCredentialsPath));
        }

        /// <summary>
        /// Requires an installed section and throws when the file has only another section. Missing
        /// keys become empty strings through GetString.
        /// </summary>
        private OAuthCredentials ParseCredentials(string json)
        {
            var root = _json.DeserializeObject(json) as Dictionary<string, object>;
            if (root == null) throw new InvalidOperationException("Некоректний credentials.json.");

            Dictionary<string, object> section = null;
            object value;
            if (root.TryGetValue("installed", out value)) section = value as Dictionary<string, object>;
            if (section == null)
                throw new InvalidOperationException("Потрібен OAuth Client ID типу Desktop app (секція installed у credentials.json).");

            return new OAuthCredentials
            {
                ClientId = GetString(section, "client_id"),
                ClientSecret = GetString(section, "client_secret")
            };
        }

        /// <summary>
        /// Maps the token endpoint reply. Email and ObtainedAtUtc are left for the caller to fill.
        /// </summary>
        private OAuthToken ParseToken(string json)
        {
            var data = _json.DeserializeObject(json) as Dictionary<string, object>;
            if (data == null) throw new InvalidOperationException("Google повернув некоректний token JSON.");
            return new OAuthToken
            {
                AccessToken = GetString(data, "access_token"),
                RefreshToken = GetString(data, "refresh_token"),
                TokenType = GetString(data, "token_type"),
                Scope = GetString(data, "scope"),
                IdToken = GetString(data, "id_token"),
                ExpiresIn = GetInt(data, "expires_in")
            };
        }

        /// <summary>
        /// Returns null for a missing file and for any decrypt or parse failure, which is logged.
        /// Callers treat null as not connected.
        /// </summary>
        private OAuthToken TryLoadToken()
        {
            if (!File.Exists(AppPaths.GoogleDriveTokenPath)) return null;
            try
            {
                byte[] encrypted = File.ReadAllBytes(AppPaths.GoogleDriveTokenPath);
                // CurrentUser scope means only the same Windows account can decrypt the file.
                byte[] decrypted = ProtectedData.Unprotect(encrypted, TokenEntropy, DataProtectionScope.CurrentUser);
                string json = Encoding.UTF8.GetString(decrypted);
                var data = _json.DeserializeObject(json) as Dictionary<string, object>;
                if (data == null) return null;
                DateTime obtained;
                // A missing or unparsable timestamp falls back to MinValue in UTC. The access
                // token then looks expired, which forces a refresh.
                if (!DateTime.TryParse(GetString(data, "obtained_at_utc"), null, DateTimeStyles.RoundtripKind, out obtained))
                    obtained = DateTime.SpecifyKind(DateTime.MinValue, DateTimeKind.Utc);
                return new OAuthToken
                {
                    AccessToken = GetString(data, "access_token"),
                    RefreshToken = GetString(data, "refresh_token"),
                    TokenType = GetString(data, "token_type"),
                    Scope = GetString(data, "scope"),
                    IdToken = GetString(data, "id_token"),
                    Email = GetString(data, "email"),
                    ExpiresIn = GetInt(data, "expires_in"),
                    ObtainedAtUtc = obtained.Kind == DateTimeKind.Utc ? obtained : obtained.ToUniversalTime()
                };
            }
            catch (Exception ex)
            {
                Log("Cannot decrypt Google token", ex);
                return null;
            }
        }

        /// <summary>
        /// Nulls are written as empty strings and the time in round-trip "O" format, matching what
        /// TryLoadToken parses. The encrypted bytes go to a .tmp file that is then swapped in, so
        /// the token file is replaced whole rather than rewritten in place.
        /// </summary>
        private void SaveToken(OAuthToken token)
        {
            Directory.CreateDirectory(AppPaths.SecretsDirectory);
            var data = new Dictionary<string, object>
            {
                ["access_token"] = token.AccessToken ?? string.Empty,
                ["refresh_token"] = token.RefreshToken ?? string.Empty,
                ["token_type"] = token.TokenType ?? string.Empty,
                ["scope"] = token.Scope ?? string.Empty,
                ["id_token"] = token.IdToken ?? string.Empty,
                ["email"] = token.Email ?? string.Empty,
                ["expires_in"] = token.ExpiresIn,
                ["obtained_at_utc"] = token.ObtainedAtUtc.ToUniversalTime().ToString("O")
            };
            string json = _json.Serialize(data);
            byte[] plain = Encoding.UTF8.GetBytes(json);
            byte[] encrypted = ProtectedData.Protect(plain, TokenEntropy, DataProtectionScope.CurrentUser);
            string temp = AppPaths.GoogleDriveTokenPath + ".tmp";
            File.WriteAllBytes(temp, encrypted);
            if (File.Exists(AppPaths.GoogleDriveTokenPath)) File.Replace(temp, AppPaths.GoogleDriveTokenPath, null);
            else File.Move(temp, AppPaths.GoogleDriveTokenPath);
        }

        /// <summary>
        /// Each call builds a new client that the caller disposes. The bearer header is added only
        /// when a token is given; token and revoke requests are sent without one.
        /// </summary>
        private static HttpClient CreateHttpClient(string accessToken = null)
        {
            var client = new HttpClient { Timeout = HttpTimeout };
            client.DefaultRequestHeaders.UserAgent.ParseAdd("NorvaFen/0.23.1 Windows");
            if (!string.IsNullOrWhiteSpace(accessToken))
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
            return client;
        }

        /// <summary>
        /// Reads the body in every case and returns it on success. On a 403 whose body names an
        /// insufficient scope, it deletes the local token and throws the reconnect message. Any
        /// other failure throws with the status code and at most 800 characters of the body; a
        /// 2000-character body is cut to 800 plus an ellipsis.
        /// </summary>
        private async Task<string> EnsureSuccess(HttpResponseMessage response, string action)
        {
            string body = response.Content == null ? string.Empty : await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                // Google возвращает 403 + ACCESS_TOKEN_SCOPE_INSUFFICIENT, если пользователь оставил
                // NorvaFen без scope https://www.googleapis.com/auth/drive.file. Для конечного пользователя
                // технический JSON бесполезен: удаляем локальный scope-limited токен и просим переподключиться.
                if (response.StatusCode == HttpStatusCode.Forbidden && IsInsufficientScopeResponse(body))
                {
                    DeleteLocalToken();
                    throw new InvalidOperationException(BuildMissingDriveScopeMessage());
                }
                string details = body ?? string.Empty;
                if (details.Length > 800) details = details.Substring(0, 800) + "…";
                throw new InvalidOperationException("Помилка Google Drive під час " + action + " (HTTP " + (int)response.StatusCode + "). " + details);
            }
            return body;
        }

        private static bool HasRequiredDriveScope(string scopeText)
        {
            if (string.IsNullOrWhiteSpace(scopeText)) return false;
            // Splits on any whitespace, so a space- or tab-separated scope list works. Empty input
            // counts as missing, but callers skip the check when Google returned no scope at all.
            string[] scopes = scopeText.Split(new[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            return scopes.Any(scope =>
                string.Equals(scope, DriveScope, StringComparison.OrdinalIgnoreCase) ||
                // Если пользователь уже выдал полный Drive scope, тоже достаточно. Не считаем его ошибкой.
                string.Equals(scope, "https://www.googleapis.com/auth/drive", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// A case-insensitive substring search over the raw body for any of three markers; the JSON
        /// is not parsed.
        /// </summary>
        private static bool IsInsufficientScopeResponse(string body)
        {
            if (string.IsNullOrWhiteSpace(body)) return false;
            return body.IndexOf("ACCESS_TOKEN_SCOPE_INSUFFICIENT", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   body.IndexOf("insufficient authentication scopes", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   body.IndexOf("insufficientPermissions", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static string BuildMissingDriveScopeMessage()
        {
            return "Google видав NorvaFen токен без потрібного доступу до Drive. У Google Cloud Console відкрийте Google Auth Platform → Data Access, додайте scope https://www.googleapis.com/auth/drive.file, збережіть зміни, а потім в NorvaFen натисніть «Підключити Google Drive» ще раз. Старий недостатній токен NorvaFen уже видалив локально.";
        }

        /// <summary>
        /// Delete errors are swallowed so that the caller's own exception is the one that surfaces.
        /// </summary>
        private static void DeleteLocalToken()
        {
            try { if (File.Exists(AppPaths.GoogleDriveTokenPath)) File.Delete(AppPaths.GoogleDriveTokenPath); }
            catch { }
        }

        /// <summary>
        /// Parses the raw JSON and delegates; JSON that is not an object gives an empty list.
        /// </summary>
        private List<RemoteFile> ExtractFiles(string json)
        {
            return ExtractFiles(_json.DeserializeObject(json) as Dictionary<string, object>);
        }

        /// <summary>
        /// A missing or non-array files member gives an empty list, and items that are not objects
        /// are skipped, so this never throws on odd shapes.
        /// </summary>
        private static List<RemoteFile> ExtractFiles(Dictionary<string, object> root)
        {
            var result = new List<RemoteFile>();
            object value;
            if (root == null || !root.TryGetValue("files", out value)) return result;
            var files = value as object[];
            if (files == null) return result;
            foreach (object item in files)
            {
                var d = item as Dictionary<string, object>;
                if (d != null) result.Add(ToRemoteFile(d));
            }
            return result;
        }

        /// <summary>
        /// Drive sends size as a string and can omit it, so a failed parse leaves 0. createdTime is
        /// parsed with RoundtripKind and shifted to local time.
        /// </summary>
        private static RemoteFile ToRemoteFile(Dictionary<string, object> item)
        {
            DateTime created;
            bool ok = DateTime.TryParse(GetString(item, "createdTime"), null, DateTimeStyles.RoundtripKind, out created);
            long size = 0;
            long.TryParse(GetString(item, "size"), out size);
            return new RemoteFile
            {
                Id = GetString(item, "id"),
                Name = GetString(item, "name"),
                Size = size,
                CreatedAt = ok ? created.ToLocalTime() : DateTime.MinValue
            };
        }

        /// <summary>
        /// Splits on '&amp;' and then on the first '=', decoding both sides after turning '+' into
        /// spaces. Keys ignore case, a later duplicate overwrites an earlier one, and a part with
        /// no '=' maps to an empty value.
        /// </summary>
        private static Dictionary<string, string> ParseQuery(string query)
        {
            var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string part in (query ?? string.Empty).TrimStart('?').Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int sep = part.IndexOf('=');
                string key = sep < 0 ? part : part.Substring(0, sep);
                string value = sep < 0 ? string.Empty : part.Substring(sep + 1);
                result[Uri.UnescapeDataString(key.Replace("+", " "))] = Uri.UnescapeDataString(value.Replace("+", " "));
            }
            return result;
        }

        /// <summary>
        /// Content-Length counts UTF-8 bytes, not characters, because Cyrillic letters take two
        /// bytes each. Connection: close tells the browser that no further requests follow.
        /// </summary>
        private static async Task WriteBrowserResponse(NetworkStream stream, string html)
        {
            byte[] body = Encoding.UTF8.GetBytes(html);
            byte[] header = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Type: text/html; charset=utf-8\r\nContent-Length: " + body.Length + "\r\nConnection: close\r\n\r\n");
            await stream.WriteAsync(header, 0, header.Length).ConfigureAwait(false);
            await stream.WriteAsync(body, 0, body.Length).ConfigureAwait(false);
            await stream.FlushAsync().ConfigureAwait(false);
        }

        /// <summary>
        /// Title and message are HTML-encoded before insertion, so quotes or angle brackets in them
        /// show as text.
        /// </summary>
        private static string HtmlResponse(string title, string message)
        {
            return "<!doctype html><html><head><meta charset=\"utf-8\"><title>NorvaFen</title>" +
                   "<style>body{font-family:Segoe UI,Arial,sans-serif;background:#f5f7fa;color:#1f2937;margin:0;padding:60px}" +
                   ".card{max-width:650px;margin:auto;background:white;border:1px solid #dfe3e8;border-radius:12px;padding:30px;box-shadow:0 8px 30px rgba(0,0,0,.08)}" +
                   "h1{font-size:26px;margin:0 0 12px}p{font-size:17px;line-height:1.5}</style></head><body><div class=\"card\">" +
                   "<h1>" + WebUtility.HtmlEncode(title) + "</h1><p>" + WebUtility.HtmlEncode(message) + "</p></div></body></html>";
        }

        /// <summary>
        /// Fills the buffer from the platform's cryptographic random generator.
        /// </summary>
        private static byte[] RandomBytes(int count)
        {
            byte[] data = new byte[count];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(data);
            return data;
        }

        /// <summary>
        /// Turns standard Base64 into its URL-safe form; 32 bytes become 44 characters, then 43
        /// once the single '=' is dropped.
        /// </summary>
        private static string Base64Url(byte[] bytes)
        {
            return Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        /// <summary>
        /// Collects XOR differences with no early exit, and a length mismatch alone makes diff
        /// non-zero: "ab" against "abc" starts with 2^3=1. Null on either side returns false.
        /// </summary>
        private static bool SlowEquals(string a, string b)
        {
            if (a == null || b == null) return false;
            int diff = a.Length ^ b.Length;
            for (int i = 0; i < Math.Min(a.Length, b.Length); i++) diff |= a[i] ^ b[i];
            return diff == 0;
        }

        /// <summary>
        /// Backslashes are doubled before quotes get their backslash, so a'b becomes a\'b. The
        /// reverse order would double the backslash just added and give a\\'b.
        /// </summary>
        private static string EscapeDriveQuery(string value)
        {
            return (value ?? string.Empty).Replace("\\", "\\\\").Replace("'", "\\'");
        }

        /// <summary>
        /// A missing key or null value gives an empty string rather than null, so callers test with
        /// IsNullOrWhiteSpace. Numbers are formatted with the invariant culture.
        /// </summary>
        private static string GetString(Dictionary<string, object> data, string key)
        {
            object value;
            return data == null || !data.TryGetValue(key, out value) || value == null ? string.Empty : Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty;
        }

        /// <summary>
        /// Handles int, long and decimal boxes directly, truncating decimals so 3599.9 becomes
        /// 3599. Anything else is parsed as text and gives 0 on failure.
        /// </summary>
        private static int GetInt(Dictionary<string, object> data, string key)
        {
            object value;
            if (data == null || !data.TryGetValue(key, out value) || value == null) return 0;
            if (value is int) return (int)value;
            if (value is long) return (int)(long)value;
            if (value is decimal) return (int)(decimal)value;
            int result;
            int.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), out result);
            return result;
        }

        /// <summary>
        /// Appends a local-time line, plus the full exception text when one is given. Write
        /// failures are ignored, so logging never throws into the caller.
        /// </summary>
        private static void Log(string message, Exception ex)
        {
            try
            {
                File.AppendAllText(AppPaths.GoogleDriveLogPath,
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " | " + message + Environment.NewLine +
                    (ex == null ? string.Empty : ex + Environment.NewLine) + Environment.NewLine);
            }
            catch { }
        }
    }
}
