/*
 * Drives the CheckBox cash register HTTP API for connection checks, fiscal shifts and receipts.
 * Each public operation builds its own HttpClient, signs in first, then routes every request
 * through SendAsync. SendAsync attaches the cashier token, license and access keys, turns an
 * unsuccessful status into CheckBoxApiException and returns the JSON object with its raw text
 * added. Opening and closing a shift first read the current shift and skip the POST when it is
 * already in the wanted state. Creating a receipt falls back to looking the receipt up by id when
 * the POST is refused, then polls until it reaches a final status.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using OutPOSt.Models;

namespace OutPOSt.Infrastructure
{
    /// <summary>A CheckBox API call answered with an unsuccessful HTTP status.</summary>
    public sealed class CheckBoxApiException : Exception
    {
        public CheckBoxApiException(HttpStatusCode statusCode, string message)
            : base(message)
        {
            StatusCode = statusCode;
        }

        /// <summary>
        /// Callers filter on this value: 404 becomes a null result in the lookups, and 409 or 400
        /// triggers the receipt recovery path.
        /// </summary>
        public HttpStatusCode StatusCode { get; }
    }

    /// <summary>
    /// Client of the CheckBox cloud cash register (ПРРО) API: cashier sign-in, shift status,
    /// opening and closing the fiscal shift, and sale/return receipts keyed by their request id,
    /// so a repeated send finds the receipt already created instead of making a second one.
    /// </summary>
    public sealed class CheckBoxApiService : ICheckBoxReceiptClient
    {
        /// <summary>
        /// CreateClient picks one of these two bases through IsProduction; relative paths such as
        /// "shifts" are resolved against it.
        /// </summary>
        private const string ProductionBase = "https://api.checkbox.ua/api/v1/";
        private const string TestBase = "https://dev-api.checkbox.in.ua/api/v1/";
        private readonly CheckBoxSettings _settings;
        private readonly CheckBoxSecrets _secrets;
        /// <summary>
        /// Raises the serializer's default length limit so that long receipt answers still
        /// deserialize.
        /// </summary>
        private readonly JavaScriptSerializer _json = new JavaScriptSerializer { MaxJsonLength = 16 * 1024 * 1024 };
        /// <summary>
        /// Set by SignInAsync and read by SendAsync on every later request, so it outlives a single
        /// call. A sign-in request also carries any token still held from an earlier one.
        /// </summary>
        private string _accessToken;

        public CheckBoxApiService(CheckBoxSettings settings, CheckBoxSecrets secrets)
        {
            _settings = settings ?? throw new ArgumentNullException(nameof(settings));
            // A null secrets object is replaced, so later reads of _secrets need no null check.
            _secrets = secrets ?? new CheckBoxSecrets();
        }

        /// <summary>
        /// Any environment that does not normalize to "Production" sends requests to the test base.
        /// </summary>
        private bool IsProduction => CheckBoxSettingsService.NormalizeEnvironment(_settings.Environment) == "Production";

        public async Task<CheckBoxConnectionStatus> TestConnectionAsync()
        {
            // Performs the same sign-in, cashier and shift round trip as GetStatusAsync and only
            // replaces its message; failures reach the caller as exceptions.
            CheckBoxConnectionStatus status = await GetStatusAsync().ConfigureAwait(false);
            status.Message = "Підключення до CheckBox успішне";
            return status;
        }

        public async Task<CheckBoxConnectionStatus> GetStatusAsync()
        {
            using (HttpClient client = CreateClient())
            {
                await SignInAsync(client).ConfigureAwait(false);
                Dictionary<string, object> me = await SendAsync(client, HttpMethod.Get, "cashier/me", null, false).ConfigureAwait(false);
                // A 404 comes back as null, and ToStatus(null) still reports Connected with empty
                // shift fields.
                Dictionary<string, object> shift = await GetCurrentShiftAsync(client).ConfigureAwait(false);
                CheckBoxConnectionStatus status = ToStatus(shift);
                status.CashierId = Text(me, "id");
                status.CashierName = Text(me, "full_name");
                status.Message = status.HasOpenShift ? "Фіскальна зміна відкрита" : "Фіскальна зміна закрита";
                return status;
            }
        }

        public async Task<CheckBoxConnectionStatus> OpenShiftAsync()
        {
            using (HttpClient client = CreateClient())
            {
                await SignInAsync(client).ConfigureAwait(false);
                Dictionary<string, object> current = await GetCurrentShiftAsync(client).ConfigureAwait(false);
                CheckBoxConnectionStatus status = ToStatus(current);
                // Returning here avoids sending a second open request while a shift is already
                // open.
                if (status.HasOpenShift)
                {
                    status.Message = "Фіскальна зміна вже відкрита";
                    return status;
                }
                // An empty dictionary is sent so the request carries a JSON "{}" body rather than
                // no content.
                Dictionary<string, object> shift = await SendAsync(client, HttpMethod.Post, "shifts", new Dictionary<string, object>(), true).ConfigureAwait(false);
                status = ToStatus(shift);
                status.Message = "Запит на відкриття фіскальної зміни прийнято";
                return status;
            }
        }

        public async Task<CheckBoxConnectionStatus> CloseShiftAsync()
        {
            using (HttpClient client = CreateClient())
            {
                await SignInAsync(client).ConfigureAwait(false);
                Dictionary<string, object> current = await GetCurrentShiftAsync(client).ConfigureAwait(false);
                CheckBoxConnectionStatus status = ToStatus(current);
                // With no open shift, no close request (Z report) is sent.
                if (!status.HasOpenShift)
                {
                    status.Message = "Відкритої фіскальної зміни немає";
                    return status;
                }
                Dictionary<string, object> shift = await SendAsync(client, HttpMethod.Post, "shifts/close", new Dictionary<string, object>(), true).ConfigureAwait(false);
                status = ToStatus(shift);
                status.Message = "Запит на закриття фіскальної зміни (Z-звіт) прийнято";
                return status;
            }
        }

        public Task<CheckBoxReceiptStatus> FiscalizeSellAsync(string receiptId, object payload)
        {
            return CreateReceiptAsync(receiptId, payload);
        }

        /// <summary>CheckBox takes a return as a sell receipt whose goods are marked is_return.</summary>
        public Task<CheckBoxReceiptStatus> FiscalizeReturnAsync(string receiptId, object payload)
        {
            // Posts to the same endpoint as a sale; only the payload tells a return apart.
            return CreateReceiptAsync(receiptId, payload);
        }

        private async Task<CheckBoxReceiptStatus> CreateReceiptAsync(string receiptId, object payload)
        {
            // Both arguments are checked before any network call is made.
            if (string.IsNullOrWhiteSpace(receiptId)) throw new ArgumentException("Не вказано ідентифікатор чека.", nameof(receiptId));
            if (payload == null) throw new ArgumentNullException(nameof(payload));
            using (HttpClient client = CreateClient())
            {
                await SignInAsync(client).ConfigureAwait(false);
                Dictionary<string, object> receipt;
                try
                {
                    receipt = await SendAsync(client, HttpMethod.Post, "receipts/sell", payload, true).ConfigureAwait(false);
                }
                catch (CheckBoxApiException ex) when (ex.StatusCode == HttpStatusCode.Conflict || ex.StatusCode == HttpStatusCode.BadRequest)
                {
                    // The same request id may already be stored by an earlier attempt whose answer
                    // was lost: its current state is the answer. Anything else is a real refusal.
                    receipt = await TryGetReceiptAsync(client, receiptId).ConfigureAwait(false);
                    // A bare throw keeps the original exception and its status code when no stored
                    // receipt is found.
                    if (receipt == null) throw;
                }
                // Fiscalization on the tax service side takes a moment; a short poll returns the
                // final state when it comes quickly, otherwise the queue asks again later.
                for (int i = 0; i < 5 && !IsFinal(receipt); i++)
                {
                    await Task.Delay(1000).ConfigureAwait(false);
                    Dictionary<string, object> latest = await TryGetReceiptAsync(client, receiptId).ConfigureAwait(false);
                    if (latest != null) receipt = latest;
                }
                return ToReceiptStatus(receipt);
            }
        }

        private async Task<Dictionary<string, object>> TryGetReceiptAsync(HttpClient client, string receiptId)
        {
            try
            {
                // The id is escaped so that characters such as '/' or '?' stay inside one path
                // segment.
                return await SendAsync(client, HttpMethod.Get, "receipts/" + Uri.EscapeDataString(receiptId), null, false).ConfigureAwait(false);
            }
            catch (CheckBoxApiException ex) when (ex.StatusCode == HttpStatusCode.NotFound)
            {
                return null;
            }
        }

        private async Task<Dictionary<string, object>> GetCurrentShiftAsync(HttpClient client)
        {
            try
            {
                // A 404 here means the cashier has no current shift, so null is returned instead
                // of an error.
                return await SendAsync(client, HttpMethod.Get, "cashier/shift", null, false).ConfigureAwait(false);
            }
            catch (CheckBoxApiException ex) when (ex.StatusCode == HttpStatusCode.NotFound)
            {
                return null;
            }
        }

        private async Task SignInAsync(HttpClient client)
        {
            // The license key is required in both modes, though only the PIN-code sign-in sends
            // it.
            if (string.IsNullOrWhiteSpace(_secrets.LicenseKey))
                throw new InvalidOperationException("Не вказано ключ ліцензії каси Checkbox (X-License-Key).");
            Dictionary<string, object> answer;
            // The PIN-code route sends the license header, while the login and password route
            // sends withLicense false.
            if (CheckBoxSettingsService.NormalizeAuthMode(_settings.AuthMode) == "PinCode")
            {
                if (string.IsNullOrWhiteSpace(_secrets.CashierPinCode))
                    throw new InvalidOperationException("Не вказано PIN-код касира Checkbox.");
                answer = await SendAsync(client, HttpMethod.Post, "cashier/signinPinCode",
                    new Dictionary<string, object> { { "pin_code", _secrets.CashierPinCode } }, true).ConfigureAwait(false);
            }
            else
            {
                if (string.IsNullOrWhiteSpace(_settings.CashierLogin) || string.IsNullOrEmpty(_secrets.CashierPassword))
                    throw new InvalidOperationException("Не вказано логін або пароль касира Checkbox.");
                answer = await SendAsync(client, HttpMethod.Post, "cashier/signin",
                    new Dictionary<string, object> { { "login", _settings.CashierLogin }, { "password", _secrets.CashierPassword } }, false).ConfigureAwait(false);
            }
            // Each sign-in replaces the token, so the newest one is used for the rest of the
            // operation.
            _accessToken = Text(answer, "access_token");
            if (string.IsNullOrWhiteSpace(_accessToken))
                throw new InvalidOperationException("Checkbox не повернув токен доступу касира.");
        }

        private HttpClient CreateClient()
        {
            var client = new HttpClient
            {
                BaseAddress = new Uri(IsProduction ? ProductionBase : TestBase),
                Timeout = TimeSpan.FromSeconds(Math.Max(5, Math.Min(120, _settings.TimeoutSeconds)))
            };
            client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            client.DefaultRequestHeaders.TryAddWithoutValidation("X-Client-Name", "OutPOSt");
            // Reports the assembly version of this class in a client header.
            client.DefaultRequestHeaders.TryAddWithoutValidation("X-Client-Version", typeof(CheckBoxApiService).Assembly.GetName().Version.ToString());
            return client;
        }

        private async Task<Dictionary<string, object>> SendAsync(HttpClient client, HttpMethod method, string path, object body, bool withLicense)
        {
            using (var request = new HttpRequestMessage(method, path))
            {
                // Headers are set per request rather than on the client, so the token obtained by
                // sign-in applies to the requests that follow it.
                if (!string.IsNullOrWhiteSpace(_accessToken))
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _accessToken);
                if (withLicense)
                    request.Headers.TryAddWithoutValidation("X-License-Key", _secrets.LicenseKey);
                if (!string.IsNullOrWhiteSpace(_secrets.AccessKey))
                    request.Headers.TryAddWithoutValidation("X-Access-Key", _secrets.AccessKey);
                if (body != null)
                    request.Content = new StringContent(_json.Serialize(body), Encoding.UTF8, "application/json");
                using (HttpResponseMessage response = await client.SendAsync(request).ConfigureAwait(false))
                {
                    string text = response.Content == null ? string.Empty : await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    // An error reads, for example, "Checkbox 409: " followed by the API's message
                    // or the reason phrase.
                    if (!response.IsSuccessStatusCode)
                        throw new CheckBoxApiException(response.StatusCode, "Checkbox " + (int)response.StatusCode + ": " + ErrorText(text, response.ReasonPhrase));
                    // An empty body or a literal null yields null; callers such as ToReceiptStatus
                    // must handle that.
                    if (string.IsNullOrWhiteSpace(text) || text.Trim() == "null") return null;
                    // A JSON array or scalar answer is rejected, because every caller reads named
                    // fields.
                    var parsed = _json.DeserializeObject(text) as Dictionary<string, object>;
                    if (parsed == null)
                        throw new InvalidOperationException("Checkbox повернув відповідь у невідомому форматі.");
                    // The unparsed answer is kept under "__raw" so ToReceiptStatus can store it as
                    // ResponseJson. A real field with that name would be overwritten.
                    parsed["__raw"] = text;
                    return parsed;
                }
            }
        }

        private string ErrorText(string body, string reason)
        {
            try
            {
                // Prefers "message", then "detail". A message longer than 300 characters is cut to
                // 300 with an ellipsis appended.
                var parsed = _json.DeserializeObject(body ?? string.Empty) as Dictionary<string, object>;
                string message = Text(parsed, "message") ?? Text(parsed, "detail");
                if (!string.IsNullOrWhiteSpace(message))
                    return message.Length > 300 ? message.Substring(0, 300) + "…" : message;
            }
            catch (Exception)
            {
            }
            // A body that does not parse is ignored, falling back to the reason phrase and then to
            // generic text.
            return reason ?? "помилка запиту";
        }

        private static bool IsFinal(Dictionary<string, object> receipt)
        {
            // Upper-casing makes "done" and "Done" count as final too; a missing status is treated
            // as not final.
            string status = (Text(receipt, "status") ?? string.Empty).ToUpperInvariant();
            return status == "DONE" || status == "ERROR";
        }

        private static CheckBoxConnectionStatus ToStatus(Dictionary<string, object> shift)
        {
            // The register object may be absent; Text returns null for a null dictionary, so the
            // fiscal number is then null.
            var register = Child(shift, "cash_register");
            return new CheckBoxConnectionStatus
            {
                Connected = true,
                ShiftId = Text(shift, "id"),
                ShiftStatus = Text(shift, "status"),
                CashRegisterFiscalNumber = Text(register, "fiscal_number")
            };
        }

        private static CheckBoxReceiptStatus ToReceiptStatus(Dictionary<string, object> receipt)
        {
            if (receipt == null) throw new InvalidOperationException("Checkbox не повернув стан створеного чека.");
            Dictionary<string, object> transaction = Child(receipt, "transaction");
            DateTime fiscalDate;
            string fiscalDateText = Text(receipt, "fiscal_date");
            return new CheckBoxReceiptStatus
            {
                Id = Text(receipt, "id"),
                Status = Text(receipt, "status"),
                FiscalCode = Text(receipt, "fiscal_code"),
                FiscalDate = DateTime.TryParse(fiscalDateText, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out fiscalDate) ? fiscalDate : (DateTime?)null,
                ShiftId = Text(Child(receipt, "shift"), "id"),
                TransactionStatus = Text(transaction, "status"),
                ErrorMessage = Text(transaction, "response_error_message") ?? Text(receipt, "error_message"),
                ResponseJson = Text(receipt, "__raw")
            };
        }

        private static Dictionary<string, object> Child(Dictionary<string, object> value, string key)
        {
            object child;
            // Returns null when the key is missing or its value is not a JSON object.
            return value != null && value.TryGetValue(key, out child) ? child as Dictionary<string, object> : null;
        }

        private static string Text(Dictionary<string, object> value, string key)
        {
            object item;
            if (value == null || !value.TryGetValue(key, out item) || item == null) return null;
            // Values are formatted invariantly, so a numeric id 42 becomes "42" whatever the
            // machine culture.
            return Convert.ToString(item, CultureInfo.InvariantCulture);
        }
    }
}
