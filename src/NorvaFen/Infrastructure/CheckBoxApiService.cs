/*
 * Wraps the Checkbox cashier HTTP API for a fiscal cash register. Each public operation validates
 * configuration, signs in for a bearer token, makes one or more JSON calls, and builds a status
 * object from the cashier profile and shift or receipt data. A `finally` block signs out whenever
 * a token was obtained. Every request uses a fresh HttpClient whose headers come from settings and
 * secrets; its body is parsed into a string-keyed dictionary, and a non-success code becomes a
 * CheckBoxApiException carrying the HTTP status. Shift opening and closing are polled with fixed
 * delays until the service reports a final state.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using NorvaFen.Models;

namespace NorvaFen.Infrastructure
{
    public sealed partial class CheckBoxApiService
    {
        /// <summary>
        /// Sent as the X-Client-Name header on every request, together with ClientVersion as
        /// X-Client-Version; CreateClient adds both unconditionally.
        /// </summary>
        private const string ClientName = "NorvaFen";
        private const string ClientVersion = "0.23.1";
        /// <summary>
        /// Settings supply the auth mode, cashier login, environment and timeout; secrets supply
        /// the license key, access key, password and PIN. Both are guaranteed non-null by the
        /// constructor.
        /// </summary>
        private readonly CheckBoxSettings _settings;
        private readonly CheckBoxSecrets _secrets;
        /// <summary>
        /// A single serializer builds request bodies, parses responses and error bodies, and
        /// re-serializes receipts. JavaScriptSerializer turns nested JSON objects into
        /// Dictionary&lt;string, object&gt;, which is why nested fields are read with an `as` cast.
        /// </summary>
        private readonly JavaScriptSerializer _json = new JavaScriptSerializer();

        public CheckBoxApiService(CheckBoxSettings settings, CheckBoxSecrets secrets)
        {
            _settings = settings ?? throw new ArgumentNullException(nameof(settings));
            _secrets = secrets ?? throw new ArgumentNullException(nameof(secrets));
        }

        /// <summary>
        /// Performs a full round trip: sign in, read the cashier profile, then read the active
        /// shift, which is null when none is open. Any exception is logged with line breaks
        /// flattened and then rethrown unchanged. The token is still signed out in `finally`, after
        /// the result or exception is already determined.
        /// </summary>
        public async Task<CheckBoxConnectionStatus> TestConnectionAsync()
        {
            ValidateConfiguration(requireCredentials: true);
            string token = null;
            try
            {
                // The token is stored before the later calls so that `finally` can sign out even
                // if they fail. If sign-in itself throws, the token stays null and no sign-out
                // request is sent.
                token = await SignInAsync().ConfigureAwait(false);
                var profile = await GetJsonAsync("cashier/me", token, licenseHeader: true).ConfigureAwait(false);
                var activeShift = await TryGetActiveShiftAsync(token).ConfigureAwait(false);
                var status = BuildStatus(profile, activeShift);
                status.Connected = true;
                status.Environment = CheckBoxSettingsService.NormalizeEnvironment(_settings.Environment);
                status.Message = "Підключення успішне";
                return status;
            }
            catch (Exception ex)
            {
                Log("Connection test failed: " + Sanitize(ex.Message));
                throw;
            }
            finally
            {
                if (!string.IsNullOrWhiteSpace(token))
                    await TrySignOutAsync(token).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Not a cached read: every call repeats the whole connection test, including sign-in and
        /// sign-out.
        /// </summary>
        public async Task<CheckBoxConnectionStatus> GetStatusAsync()
        {
            return await TestConnectionAsync().ConfigureAwait(false);
        }

        /// <summary>
        /// Reads one shift by ID instead of the cashier's active shift. There is no catch here, so
        /// an HTTP error such as an unknown ID surfaces as CheckBoxApiException without being
        /// logged.
        /// </summary>
        public async Task<CheckBoxConnectionStatus> GetShiftStatusAsync(string shiftId)
        {
            ValidateConfiguration(requireCredentials: true);
            if (string.IsNullOrWhiteSpace(shiftId))
                throw new ArgumentException("Не вказано ID фіскальної зміни.", nameof(shiftId));

            string token = null;
            try
            {
                token = await SignInAsync().ConfigureAwait(false);
                // The ID is trimmed before escaping, so stray spaces from a pasted ID are not
                // encoded into the path as %20.
                var shift = await GetJsonAsync("shifts/" + Uri.EscapeDataString(shiftId.Trim()), token, licenseHeader: true).ConfigureAwait(false);
                var profile = await GetJsonAsync("cashier/me", token, licenseHeader: true).ConfigureAwait(false);
                var status = BuildStatus(profile, shift);
                status.Connected = true;
                status.Environment = CheckBoxSettingsService.NormalizeEnvironment(_settings.Environment);
                status.Message = "Стан фіскальної зміни отримано";
                return status;
            }
            finally
            {
                if (!string.IsNullOrWhiteSpace(token))
                    await TrySignOutAsync(token).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Polls a known shift until its status matches the requested one. It returns a status even
        /// when the target state is never reached; the message then reports the last status seen.
        /// The desired status is upper-cased here and compared case-insensitively below.
        /// </summary>
        public async Task<CheckBoxConnectionStatus> WaitForShiftStatusAsync(string shiftId, string desiredStatus)
        {
            ValidateConfiguration(requireCredentials: true);
            if (string.IsNullOrWhiteSpace(shiftId))
                throw new ArgumentException("Не вказано ID фіскальної зміни.", nameof(shiftId));

            desiredStatus = (desiredStatus ?? string.Empty).Trim().ToUpperInvariant();
            if (desiredStatus.Length == 0)
                throw new ArgumentException("Не вказано очікуваний стан фіскальної зміни.", nameof(desiredStatus));

            string token = null;
            try
            {
                token = await SignInAsync().ConfigureAwait(false);
                Dictionary<string, object> shift = null;
                // Attempts 0 to 11 give at most 12 GET requests. The delay runs only between
                // attempts, so the worst case is 11 seconds of waiting plus request time, with no
                // pause after the last read.
                for (var attempt = 0; attempt < 12; attempt++)
                {
                    shift = await GetJsonAsync("shifts/" + Uri.EscapeDataString(shiftId.Trim()), token, licenseHeader: true).ConfigureAwait(false);
                    if (string.Equals(GetString(shift, "status"), desiredStatus, StringComparison.OrdinalIgnoreCase))
                        break;
                    if (attempt < 11)
                        await Task.Delay(1000).ConfigureAwait(false);
                }

                var profile = await GetJsonAsync("cashier/me", token, licenseHeader: true).ConfigureAwait(false);
                var status = BuildStatus(profile, shift);
                status.Connected = true;
                status.Environment = CheckBoxSettingsService.NormalizeEnvironment(_settings.Environment);
                // ShiftStatus comes from GetString, so a shift without a status field yields an
                // empty string and falls into the not-yet-reached message.
                status.Message = string.Equals(status.ShiftStatus, desiredStatus, StringComparison.OrdinalIgnoreCase)
                    ? "Фіскальна зміна досягла стану " + desiredStatus
                    : "Фіскальна зміна ще має стан " + (status.ShiftStatus ?? "UNKNOWN");
                return status;
            }
            finally
            {
                if (!string.IsNullOrWhiteSpace(token))
                    await TrySignOutAsync(token).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// If an active shift already exists, it is reported as-is and no POST is made. Otherwise
        /// an empty POST to shifts creates one, and its ID is polled until the status becomes
        /// OPENED or CLOSED. The creation response is kept as the result when it carries no ID.
        /// </summary>
        public async Task<CheckBoxConnectionStatus> OpenShiftAsync()
        {
            ValidateConfiguration(requireCredentials: true);
            string token = null;
            try
            {
                token = await SignInAsync().ConfigureAwait(false);
                var currentShift = await TryGetActiveShiftAsync(token).ConfigureAwait(false);
                if (currentShift != null)
                {
                    var profileStatus = await GetJsonAsync("cashier/me", token, licenseHeader: true).ConfigureAwait(false);
                    var alreadyOpen = BuildStatus(profileStatus, currentShift);
                    alreadyOpen.Connected = true;
                    alreadyOpen.Environment = CheckBoxSettingsService.NormalizeEnvironment(_settings.Environment);
                    alreadyOpen.Message = "Фіскальна зміна вже існує";
                    return alreadyOpen;
                }

                var created = await PostJsonAsync("shifts", new Dictionary<string, object>(), token, licenseHeader: true).ConfigureAwait(false);
                var shiftId = GetString(created, "id");
                var finalShift = created;
                if (!string.IsNullOrWhiteSpace(shiftId))
                {
                    // CLOSED is passed as the terminal status, so a shift that ends up closed
                    // stops the polling early instead of using all 12 attempts.
                    var polled = await PollShiftAsync(token, shiftId, "OPENED", "CLOSED").ConfigureAwait(false);
                    finalShift = polled ?? created;
                }

                var profile = await GetJsonAsync("cashier/me", token, licenseHeader: true).ConfigureAwait(false);
                var result = BuildStatus(profile, finalShift);
                result.Connected = true;
                result.Environment = CheckBoxSettingsService.NormalizeEnvironment(_settings.Environment);
                // Any status other than OPENED, including an empty one, gets the message saying
                // the request was accepted but signing is still in progress.
                result.Message = string.Equals(result.ShiftStatus, "OPENED", StringComparison.OrdinalIgnoreCase)
                    ? "Фіскальну зміну відкрито"
                    : "Запит на відкриття зміни прийнято; підпис/ДПС ще обробляють його";
                Log("Shift open: status=" + (result.ShiftStatus ?? string.Empty) + ", id=" + (result.ShiftId ?? string.Empty));
                return result;
            }
            catch (Exception ex)
            {
                Log("Open shift failed: " + Sanitize(ex.Message));
                throw;
            }
            finally
            {
                if (!string.IsNullOrWhiteSpace(token))
                    await TrySignOutAsync(token).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// With no active shift, this only reports the cashier profile and sends no close request.
        /// Otherwise it posts shifts/close and polls until the shift reaches CLOSED.
        /// </summary>
        public async Task<CheckBoxConnectionStatus> CloseShiftAsync()
        {
            ValidateConfiguration(requireCredentials: true);
            string token = null;
            try
            {
                token = await SignInAsync().ConfigureAwait(false);
                var current = await TryGetActiveShiftAsync(token).ConfigureAwait(false);
                if (current == null)
                {
                    var profileStatus = await GetJsonAsync("cashier/me", token, licenseHeader: true).ConfigureAwait(false);
                    var status = BuildStatus(profileStatus, null);
                    status.Connected = true;
                    status.Environment = CheckBoxSettingsService.NormalizeEnvironment(_settings.Environment);
                    status.Message = "Активної фіскальної зміни немає";
                    return status;
                }

                var currentId = GetString(current, "id");
                var closing = await PostJsonAsync("shifts/close", new Dictionary<string, object>(), token, licenseHeader: true).ConfigureAwait(false);
                var closingId = GetString(closing, "id");
                // When the close response has no ID, the ID of the active shift read just before
                // is polled instead.
                if (string.IsNullOrWhiteSpace(closingId))
                    closingId = currentId;

                var finalShift = closing;
                if (!string.IsNullOrWhiteSpace(closingId))
                {
                    // A null terminal status means only CLOSED ends polling early; otherwise all
                    // 12 reads run, which is at least 12 seconds.
                    var polled = await PollShiftAsync(token, closingId, "CLOSED", null).ConfigureAwait(false);
                    finalShift = polled ?? closing;
                }

                var profile = await GetJsonAsync("cashier/me", token, licenseHeader: true).ConfigureAwait(false);
                var result = BuildStatus(profile, finalShift);
                result.Connected = true;
                result.Environment = CheckBoxSettingsService.NormalizeEnvironment(_settings.Environment);
                result.Message = string.Equals(result.ShiftStatus, "CLOSED", StringComparison.OrdinalIgnoreCase)
                    ? "Фіскальну зміну закрито"
                    : "Запит на закриття прийнято; Z-звіт/ДПС ще обробляються";
                Log("Shift close: status=" + (result.ShiftStatus ?? string.Empty) + ", id=" + (result.ShiftId ?? string.Empty));
                return result;
            }
            catch (Exception ex)
            {
                Log("Close shift failed: " + Sanitize(ex.Message));
                throw;
            }
            finally
            {
                if (!string.IsNullOrWhiteSpace(token))
                    await TrySignOutAsync(token).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Passes the receipt type string "sell" on to FiscalizeReceiptAsync; the return variant
        /// below differs only in passing "return".
        /// </summary>
        public Task<CheckBoxReceiptStatus> FiscalizeSellAsync(string receiptId, object payload)
        {
            return FiscalizeReceiptAsync(receiptId, payload, "sell");
        }

        public Task<CheckBoxReceiptStatus> FiscalizeReturnAsync(string receiptId, object payload)
        {
            return FiscalizeReceiptAsync(receiptId, payload, "return");
        }

        /// <summary>
        /// TryGetReceiptAsync maps a 404 to null, and this method turns that null back into a
        /// NotFound CheckBoxApiException with a localized message. Other HTTP errors propagate as
        /// thrown.
        /// </summary>
        public async Task<CheckBoxReceiptStatus> GetReceiptStatusAsync(string receiptId)
        {
            ValidateConfiguration(requireCredentials: true);
            string token = null;
            try
            {
                token = await SignInAsync().ConfigureAwait(false);
                var status = await TryGetReceiptAsync(token, receiptId).ConfigureAwait(false);
                return status ?? throw new CheckBoxApiException(HttpStatusCode.NotFound, "Checkbox: фіскальний чек не знайдено.");
            }
            finally
            {
                if (!string.IsNullOrWhiteSpace(token))
                    await TrySignOutAsync(token).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// The normalized auth mode selects the endpoint: "LoginPassword" sends login and password,
        /// and any other value falls through to PIN sign-in. The login is trimmed, but the password
        /// and PIN are sent exactly as stored.
        /// </summary>
        private async Task<string> SignInAsync()
        {
            string endpoint;
            object payload;
            if (CheckBoxSettingsService.NormalizeAuthMode(_settings.AuthMode) == "LoginPassword")
            {
                endpoint = "cashier/signin";
                payload = new Dictionary<string, object>
                {
                    { "login", (_settings.CashierLogin ?? string.Empty).Trim() },
                    { "password", _secrets.CashierPassword ?? string.Empty }
                };
            }
            else
            {
                endpoint = "cashier/signinPinCode";
                payload = new Dictionary<string, object>
                {
                    { "pin_code", _secrets.CashierPinCode ?? string.Empty }
                };
            }

            // There is no token yet, so CreateClient adds no Authorization header, while the
            // license key is still sent.
            var data = await PostJsonAsync(endpoint, payload, null, licenseHeader: true).ConfigureAwait(false);
            var token = GetString(data, "access_token");
            if (string.IsNullOrWhiteSpace(token))
                throw new InvalidOperationException("Checkbox не повернув access_token після авторизації касира.");
            return token;
        }

        /// <summary>
        /// Both 404 and 400 from cashier/shift are read as "no active shift" and return null, which
        /// callers use to decide whether to open or close. Any other failure propagates.
        /// </summary>
        private async Task<Dictionary<string, object>> TryGetActiveShiftAsync(string token)
        {
            try
            {
                return await GetJsonAsync("cashier/shift", token, licenseHeader: true).ConfigureAwait(false);
            }
            catch (CheckBoxApiException ex) when (ex.StatusCode == HttpStatusCode.NotFound || ex.StatusCode == HttpStatusCode.BadRequest)
            {
                return null;
            }
        }

        /// <summary>
        /// Only a 404 is converted to null; every other error status still throws.
        /// </summary>
        private async Task<CheckBoxReceiptStatus> TryGetReceiptAsync(string token, string receiptId)
        {
            try
            {
                var data = await GetJsonAsync("receipts/" + Uri.EscapeDataString(receiptId), token, licenseHeader: true).ConfigureAwait(false);
                return BuildReceiptStatus(data);
            }
            catch (CheckBoxApiException ex) when (ex.StatusCode == HttpStatusCode.NotFound)
            {
                return null;
            }
        }

        /// <summary>
        /// The state is checked before each wait, so a first status of DONE or ERROR returns
        /// immediately without a request. Otherwise it runs up to 10 rounds of a 750 ms pause
        /// followed by a GET, about 7.5 seconds of waiting in the worst case. A 404 during polling
        /// keeps the previous status, and `first` is returned when nothing newer arrives.
        /// </summary>
        private async Task<CheckBoxReceiptStatus> PollReceiptAsync(string token, string receiptId, CheckBoxReceiptStatus first)
        {
            CheckBoxReceiptStatus last = first;
            for (var attempt = 0; attempt < 10; attempt++)
            {
                var state = (last?.Status ?? string.Empty).Trim().ToUpperInvariant();
                if (state == "DONE" || state == "ERROR")
                    break;
                await Task.Delay(750).ConfigureAwait(false);
                var updated = await TryGetReceiptAsync(token, receiptId).ConfigureAwait(false);
                if (updated != null)
                    last = updated;
            }
            return last;
        }

        /// <summary>
        /// Unlike WaitForShiftStatusAsync, the delay comes before each read, giving the service
        /// time after the POST. It returns at the first match on the desired or terminal status, or
        /// else the twelfth response. HTTP errors are not caught here.
        /// </summary>
        private async Task<Dictionary<string, object>> PollShiftAsync(string token, string shiftId, string desiredStatus, string terminalFailureStatus)
        {
            Dictionary<string, object> last = null;
            for (var attempt = 0; attempt < 12; attempt++)
            {
                await Task.Delay(1000).ConfigureAwait(false);
                last = await GetJsonAsync("shifts/" + Uri.EscapeDataString(shiftId), token, licenseHeader: true).ConfigureAwait(false);
                var status = GetString(last, "status");
                if (string.Equals(status, desiredStatus, StringComparison.OrdinalIgnoreCase))
                    return last;
                if (!string.IsNullOrWhiteSpace(terminalFailureStatus) && string.Equals(status, terminalFailureStatus, StringComparison.OrdinalIgnoreCase))
                    return last;
            }
            return last;
        }

        /// <summary>
        /// Sign-out is sent without the license header; only the access key and the bearer token
        /// identify the request.
        /// </summary>
        private async Task TrySignOutAsync(string token)
        {
            try
            {
                await PostJsonAsync("cashier/signout", new Dictionary<string, object>(), token, licenseHeader: false).ConfigureAwait(false);
            }
            catch
            {
                // Помилка sign-out не має перекривати результат основної операції.
            }
        }

        /// <summary>
        /// A client is created and disposed per request. The relative path is resolved against
        /// BaseAddress and also names the operation in parse errors.
        /// </summary>
        private async Task<Dictionary<string, object>> GetJsonAsync(string relative, string token, bool licenseHeader)
        {
            using (var client = CreateClient(token, licenseHeader))
            using (var response = await client.GetAsync(relative).ConfigureAwait(false))
                return await ParseResponseAsync(response, relative).ConfigureAwait(false);
        }

        /// <summary>
        /// A null payload is serialized as an empty JSON object and sent as a UTF-8
        /// application/json body.
        /// </summary>
        private async Task<Dictionary<string, object>> PostJsonAsync(string relative, object payload, string token, bool licenseHeader)
        {
            using (var client = CreateClient(token, licenseHeader))
            using (var content = new StringContent(_json.Serialize(payload ?? new Dictionary<string, object>()), Encoding.UTF8, "application/json"))
            using (var response = await client.PostAsync(relative, content).ConfigureAwait(false))
                return await ParseResponseAsync(response, relative).ConfigureAwait(false);
        }

        /// <summary>
        /// The timeout is clamped to 10–120 seconds; for example, 5 becomes 10, 300 becomes 120,
        /// and 30 stays 30. An override of the base URL via NORVAFEN_CHECKBOX_API_URL must end with
        /// a slash. Otherwise Uri resolution replaces the last segment, so a base ending in /api/v1
        /// would send cashier/me to /api/cashier/me.
        /// </summary>
        private HttpClient CreateClient(string token, bool licenseHeader)
        {
            var seconds = Math.Max(10, Math.Min(120, _settings.TimeoutSeconds));
            var client = new HttpClient
            {
                BaseAddress = new Uri(Environment.GetEnvironmentVariable("NORVAFEN_CHECKBOX_API_URL") ?? "https://api.checkbox.ua/api/v1/"),
                Timeout = TimeSpan.FromSeconds(seconds)
            };
            // The access key is added whenever it is present, the license key only when
            // licenseHeader is true, and the Bearer header only for a non-empty token. Key values
            // are trimmed before sending.
            client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            client.DefaultRequestHeaders.TryAddWithoutValidation("X-Client-Name", ClientName);
            client.DefaultRequestHeaders.TryAddWithoutValidation("X-Client-Version", ClientVersion);
            if (!string.IsNullOrWhiteSpace(_secrets.AccessKey))
                client.DefaultRequestHeaders.TryAddWithoutValidation("X-Access-Key", _secrets.AccessKey.Trim());
            if (licenseHeader && !string.IsNullOrWhiteSpace(_secrets.LicenseKey))
                client.DefaultRequestHeaders.TryAddWithoutValidation("X-License-Key", _secrets.LicenseKey.Trim());
            if (!string.IsNullOrWhiteSpace(token))
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
            return client;
        }

        /// <summary>
        /// The body is read before the status is checked so that error responses can supply a
        /// message. With an empty error body, the exception text falls back to the code and reason,
        /// for example "Checkbox: 502 Bad Gateway". An empty successful body yields an empty
        /// dictionary. A body that cannot be deserialized becomes an InvalidOperationException that
        /// names the path.
        /// </summary>
        private async Task<Dictionary<string, object>> ParseResponseAsync(HttpResponseMessage response, string operation)
        {
            var body = response.Content == null ? string.Empty : await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                var message = ExtractMessage(body);
                throw new CheckBoxApiException(response.StatusCode, "Checkbox: " + (string.IsNullOrWhiteSpace(message) ? ((int)response.StatusCode) + " " + response.ReasonPhrase : message));
            }

            if (string.IsNullOrWhiteSpace(body))
                return new Dictionary<string, object>();

            try
            {
                return _json.Deserialize<Dictionary<string, object>>(body) ?? new Dictionary<string, object>();
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException("Checkbox повернув неочікувану відповідь для " + operation + ".", ex);
            }
        }

        /// <summary>
        /// Looks first for a non-blank "message" field, then for any non-null "detail". Parse
        /// failures are swallowed, so a non-JSON body such as an HTML error page falls back to the
        /// raw text. That text is truncated: an 800-character body becomes its first 500 characters
        /// plus an ellipsis.
        /// </summary>
        private string ExtractMessage(string json)
        {
            if (string.IsNullOrWhiteSpace(json))
                return string.Empty;
            try
            {
                var data = _json.Deserialize<Dictionary<string, object>>(json);
                var message = GetString(data, "message");
                if (!string.IsNullOrWhiteSpace(message))
                    return message;
                object detail;
                if (data != null && data.TryGetValue("detail", out detail) && detail != null)
                    return Convert.ToString(detail);
            }
            catch
            {
            }
            return json.Length > 500 ? json.Substring(0, 500) + "…" : json;
        }

        /// <summary>
        /// Either dictionary may be null, and missing fields become empty strings through
        /// GetString. The fiscal number is filled only when the shift contains a nested
        /// cash_register object.
        /// </summary>
        private CheckBoxConnectionStatus BuildStatus(Dictionary<string, object> profile, Dictionary<string, object> shift)
        {
            var status = new CheckBoxConnectionStatus
            {
                CashierId = GetString(profile, "id"),
                CashierName = GetString(profile, "full_name"),
                ShiftId = GetString(shift, "id"),
                ShiftStatus = GetString(shift, "status")
            };
            object cashRegister;
            if (shift != null && shift.TryGetValue("cash_register", out cashRegister))
            {
                var cashRegisterData = cashRegister as Dictionary<string, object>;
                if (cashRegisterData != null)
                    status.CashRegisterFiscalNumber = GetString(cashRegisterData, "fiscal_number");
            }
            return status;
        }

        /// <summary>
        /// ResponseJson holds the parsed dictionary serialized again, not the original response
        /// text. Transaction status and error text are taken from the nested transaction object
        /// when it is a dictionary.
        /// </summary>
        private CheckBoxReceiptStatus BuildReceiptStatus(Dictionary<string, object> data)
        {
            if (data == null)
                return null;
            var status = new CheckBoxReceiptStatus
            {
                Id = GetString(data, "id"),
                Status = GetString(data, "status"),
                FiscalCode = GetString(data, "fiscal_code"),
                ResponseJson = _json.Serialize(data)
            };
            object transaction;
            if (data.TryGetValue("transaction", out transaction))
            {
                var details = transaction as Dictionary<string, object>;
                if (details != null)
                {
                    status.TransactionStatus = GetString(details, "status");
                    status.ErrorMessage = GetString(details, "response_error_message");
                }
            }
            DateTime fiscalDate;
            // A missing fiscal_date gives an empty string, TryParse fails, and FiscalDate keeps
            // its default. The null provider means the current culture is used for parsing.
            if (DateTime.TryParse(GetString(data, "fiscal_date"), null, DateTimeStyles.RoundtripKind, out fiscalDate))
                status.FiscalDate = fiscalDate;
            object shift;
            if (data.TryGetValue("shift", out shift))
            {
                var shiftData = shift as Dictionary<string, object>;
                if (shiftData != null)
                    status.ShiftId = GetString(shiftData, "id");
            }
            return status;
        }

        /// <summary>
        /// The license key is checked first, so it is required even when requireCredentials is
        /// false. Auth mode is normalized the same way as in SignInAsync, so the required
        /// credentials match the endpoint that will be called. Every check runs before any network
        /// traffic.
        /// </summary>
        private void ValidateConfiguration(bool requireCredentials)
        {
            if (string.IsNullOrWhiteSpace(_secrets.LicenseKey))
                throw new InvalidOperationException("Вкажіть ключ ліцензії каси Checkbox (X-License-Key).");
            if (!requireCredentials)
                return;
            if (CheckBoxSettingsService.NormalizeAuthMode(_settings.AuthMode) == "LoginPassword")
            {
                if (string.IsNullOrWhiteSpace(_settings.CashierLogin))
                    throw new InvalidOperationException("Вкажіть логін касира Checkbox.");
                if (string.IsNullOrWhiteSpace(_secrets.CashierPassword))
                    throw new InvalidOperationException("Вкажіть пароль касира Checkbox.");
            }
            else if (string.IsNullOrWhiteSpace(_secrets.CashierPinCode))
            {
                throw new InvalidOperationException("Вкажіть PIN-код касира Checkbox.");
            }
        }

        /// <summary>
        /// Returns an empty string, never null, for null data, a missing key or a null value.
        /// Non-string values are converted, so a numeric ID of 42 becomes "42".
        /// </summary>
        private static string GetString(Dictionary<string, object> data, string key)
        {
            object value;
            return data != null && data.TryGetValue(key, out value) && value != null ? Convert.ToString(value) : string.Empty;
        }

        /// <summary>
        /// Each CR and LF becomes a space, so a multi-line exception message stays on one log line;
        /// "\r\n" turns into two spaces.
        /// </summary>
        private static string Sanitize(string value)
        {
            return string.IsNullOrEmpty(value) ? string.Empty : value.Replace("\r", " ").Replace("\n", " ");
        }

        /// <summary>
        /// Writes one line per call with a local-time timestamp. The log directory is created on
        /// each call, which is harmless when it already exists.
        /// </summary>
        private static void Log(string message)
        {
            try
            {
                Directory.CreateDirectory(AppPaths.LogDirectory);
                File.AppendAllText(AppPaths.CheckBoxLogPath, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " — " + message + Environment.NewLine, Encoding.UTF8);
            }
            catch
            {
                // Журнал не може блокувати роботу каси.
            }
        }
    }

    /// <summary>
    /// Carries the HTTP status code so that callers such as TryGetActiveShiftAsync and
    /// TryGetReceiptAsync can filter specific codes with `when` clauses.
    /// </summary>
    public sealed class CheckBoxApiException : Exception
    {
        public CheckBoxApiException(HttpStatusCode statusCode, string message) : base(message)
        {
            StatusCode = statusCode;
        }

        public HttpStatusCode StatusCode { get; }
    }
}
