/*
 * Turns one sale, loosely typed as JavaScriptSerializer.DeserializeObject produces it, into typed,
 * normalized fields. It writes that sale back as JSON and hashes the result. Parse builds on the
 * shared helpers Object, Keys, Text, Number, Id and Moment, which also back ImportEnvelope and
 * CreatePairing. Because Parse rewrites total, price and quantity to fixed formats, the same
 * amounts written differently hash alike. Text fields, ids and times keep their written form, so
 * they must match exactly.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace OutPOSt.Infrastructure.ReserveCash
{
    /// <summary>
    /// One sale recorded by a phone while the shop worked in reserve mode. Parse checks the
    /// shape and normalises it, Json writes it in one canonical form (fixed key order, normalised
    /// numbers) and Digest is the SHA-256 of that form, so the same sale always has the same
    /// digest and any change of content gives another.
    /// </summary>
    public sealed class ReserveRecord
    {
        /// <summary>
        /// Parse demands all RequiredKeys and allows only those OptionalKeys that are present; a
        /// line with "kind" must carry all seven ServiceLineKeys.
        /// </summary>
        private static readonly string[] RequiredKeys = { "id", "storeId", "createdAt", "paymentMethod", "total", "lines" };
        private static readonly string[] OptionalKeys = { "deviceId", "currencyCode", "fiscalNumber" };
        private static readonly string[] LineKeys = { "productId", "code", "name", "price", "quantity" };
        private static readonly string[] ServiceLineKeys = { "productId", "code", "name", "price", "quantity", "kind", "unit" };

        public string id { get; set; }
        public string storeId { get; set; }
        public string deviceId { get; set; }
        public string createdAt { get; set; }
        public string paymentMethod { get; set; }
        public string total { get; set; }
        public string currencyCode { get; set; }
        public string fiscalNumber { get; set; }
        /// <summary>
        /// Starts empty; Parse appends each validated line.
        /// </summary>
        public List<ReserveLine> lines { get; set; } = new List<ReserveLine>();

        /// <summary>
        /// A new serializer on every call, capped at 16 MiB of JSON and 16 levels of nesting; used
        /// for parsing replies and envelopes and for escaping strings in Quote.
        /// </summary>
        public static JavaScriptSerializer Serializer() { return new JavaScriptSerializer { MaxJsonLength = 16 * 1024 * 1024, RecursionLimit = 16 }; }

        /// <summary>
        /// Trimmed text of at most max characters. A required value must not be empty; an
        /// optional missing value becomes "". Control characters are refused.
        /// </summary>
        public static string Text(string value, int max, bool required)
        {
            // Trims first, so length and emptiness are judged on the trimmed text. Example: "  ab
            // " becomes "ab". char.IsControl also catches tab and newline.
            var text = (value ?? "").Trim();
            if (required && text.Length == 0) throw new FormatException("Відсутнє обов'язкове текстове поле.");
            if (text.Length > max) throw new FormatException("Текстове поле задовге (понад " + max + " символів).");
            if (text.Any(char.IsControl)) throw new FormatException("Текстове поле містить керівні символи.");
            return text;
        }

        /// <summary>
        /// A plain decimal in invariant form ("12.5"): at most the given decimals, not above max,
        /// never negative; positive demands a value above zero.
        /// </summary>
        public static decimal Number(string value, int decimals, decimal max, bool positive)
        {
            var text = (value ?? "").Trim();
            // 1–12 integer digits and an optional fraction of 1 to decimals digits. A sign,
            // exponent or group separator never matches, so negatives are refused here. Example:
            // "12.345" with 2 decimals fails, "007.5" passes as 7.5.
            if (!Regex.IsMatch(text, "^[0-9]{1,12}(\\.[0-9]{1," + decimals + "})?$") && !(decimals == 0 && Regex.IsMatch(text, "^[0-9]{1,12}$")))
                throw new FormatException("Некоректне число: «" + (text.Length > 20 ? text.Substring(0, 20) : text) + "».");
            // The pattern already fixed the shape, and 12 integer digits fit a decimal, so this
            // parse does not fail.
            var number = decimal.Parse(text, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture);
            if (number > max) throw new FormatException("Число перевищує допустиму межу.");
            // positive refuses zero as well; without it 0 is accepted.
            if (positive && number <= 0m) throw new FormatException("Число має бути більшим за нуль.");
            return number;
        }

        public static Dictionary<string, object> Object(object value)
        {
            // Arrays, strings, numbers and JSON null all fail here with one message.
            return value as Dictionary<string, object> ?? throw new InvalidDataException("Очікувався JSON-об'єкт.");
        }

        /// <summary>The object must hold exactly these keys: none missing and no other.</summary>
        public static void Keys(Dictionary<string, object> value, string[] keys)
        {
            // Equal count plus every expected key present means exactly the same set. The message
            // lists the keys actually found, ordinally sorted.
            if (value.Count != keys.Length || keys.Any(k => !value.ContainsKey(k)))
                throw new InvalidDataException("Неочікуваний набір полів: " + string.Join(",", value.Keys.OrderBy(x => x, StringComparer.Ordinal)) + ".");
        }

        /// <summary>
        /// Reads a record of the given shop from a deserialized JSON object. A record of another
        /// shop, an unknown field or an invalid value is refused.
        /// </summary>
        public static ReserveRecord Parse(object value, string shop)
        {
            var o = Object(value);
            // The expected set grows only by optional keys already present, so any unknown key
            // makes the counts differ and Keys throws.
            var keys = RequiredKeys.Concat(OptionalKeys.Where(o.ContainsKey)).ToArray();
            Keys(o, keys);
            // String refuses JSON numbers, so amounts must arrive as text. total is rewritten as
            // "0.00", e.g. "5" becomes "5.00" and "12.5" becomes "12.50".
            var record = new ReserveRecord
            {
                id = Id(String(o, "id"), "ID запису"),
                storeId = Text(String(o, "storeId"), 128, true),
                createdAt = Moment(String(o, "createdAt")),
                paymentMethod = String(o, "paymentMethod"),
                total = Number(String(o, "total"), 2, 100000000m, false).ToString("0.00", CultureInfo.InvariantCulture)
            };
            // Compared after trimming, and ordinally; an empty expected shop refuses every record.
            if (string.IsNullOrEmpty(shop) || record.storeId != shop) throw new InvalidDataException("Запис належить іншому магазину.");
            // Compared untrimmed and case-sensitively: only "Cash" or "Card" pass.
            if (record.paymentMethod != "Cash" && record.paymentMethod != "Card") throw new InvalidDataException("Невідомий спосіб оплати резервного запису.");
            // Absent optional fields stay null, which Json relies on to leave them out.
            if (o.ContainsKey("deviceId")) record.deviceId = Id(String(o, "deviceId"), "ID телефона");
            if (o.ContainsKey("currencyCode")) { record.currencyCode = String(o, "currencyCode"); if (!Regex.IsMatch(record.currencyCode, "^[A-Z]{3}$")) throw new InvalidDataException("Некоректний код валюти."); }
            if (o.ContainsKey("fiscalNumber")) record.fiscalNumber = Text(String(o, "fiscalNumber"), 64, true);
            // The lines value must be an array of 1 to 500 entries; each must be an object.
            if (!(o["lines"] is object[] items) || items.Length < 1 || items.Length > 500) throw new InvalidDataException("Запис має містити від 1 до 500 рядків.");
            foreach (var item in items)
            {
                var line = Object(item);
                // The presence of "kind" alone selects the seven-key set, so a service line
                // without unit is refused.
                Keys(line, line.ContainsKey("kind") ? ServiceLineKeys : LineKeys);
                var parsed = new ReserveLine
                {
                    productId = Text(String(line, "productId"), 128, true),
                    code = Text(String(line, "code"), 120, false),
                    name = Text(String(line, "name"), 500, true),
                    price = Number(String(line, "price"), 4, 100000000m, false).ToString("0.####", CultureInfo.InvariantCulture),
                    quantity = Number(String(line, "quantity"), 3, 1000000m, true).ToString("0.###", CultureInfo.InvariantCulture)
                };
                if (line.ContainsKey("kind"))
                {
                    // kind must be exactly "Service"; unit is then required, trimmed, 1–30
                    // characters.
                    if (String(line, "kind") != "Service") throw new InvalidDataException("Невідомий тип рядка.");
                    parsed.kind = "Service"; parsed.unit = Text(String(line, "unit"), 30, true);
                }
                record.lines.Add(parsed);
            }
            return record;
        }

        /// <summary>Canonical JSON: fixed key order; optional fields only when present.</summary>
        public string Json()
        {
            // Keys are written in a fixed order no matter how the input was ordered, with no
            // whitespace.
            var text = new StringBuilder("{");
            text.Append("\"id\":").Append(Quote(id));
            text.Append(",\"storeId\":").Append(Quote(storeId));
            if (deviceId != null) text.Append(",\"deviceId\":").Append(Quote(deviceId));
            text.Append(",\"createdAt\":").Append(Quote(createdAt));
            text.Append(",\"paymentMethod\":").Append(Quote(paymentMethod));
            text.Append(",\"total\":").Append(Quote(total));
            if (currencyCode != null) text.Append(",\"currencyCode\":").Append(Quote(currencyCode));
            if (fiscalNumber != null) text.Append(",\"fiscalNumber\":").Append(Quote(fiscalNumber));
            text.Append(",\"lines\":[");
            for (var i = 0; i < lines.Count; i++)
            {
                var line = lines[i];
                if (i > 0) text.Append(',');
                // A null code is written as "", so a missing and an empty code give the same text.
                text.Append("{\"productId\":").Append(Quote(line.productId)).Append(",\"code\":").Append(Quote(line.code ?? ""))
                    .Append(",\"name\":").Append(Quote(line.name)).Append(",\"price\":").Append(Quote(line.price))
                    .Append(",\"quantity\":").Append(Quote(line.quantity));
                // kind and unit appear only on service lines, matching the key sets Parse accepts.
                if (line.kind == "Service") text.Append(",\"kind\":\"Service\",\"unit\":").Append(Quote(line.unit));
                text.Append('}');
            }
            return text.Append("]}").ToString();
        }

        public string Digest()
        {
            // SHA-256 of the strict UTF-8 bytes of Json, written as 64 lowercase hex characters.
            using (var sha = System.Security.Cryptography.SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(new UTF8Encoding(false, true).GetBytes(Json()))).Replace("-", "").ToLowerInvariant();
        }

        /// <summary>
        /// Escapes through the serializer, so quotes and non-ASCII characters follow its rules;
        /// null becomes "".
        /// </summary>
        private static string Quote(string value) { return Serializer().Serialize(value ?? ""); }

        private static string String(Dictionary<string, object> o, string key)
        {
            // Parse calls Keys first, so the key exists here; a JSON null or non-text value
            // throws.
            return o[key] as string ?? throw new InvalidDataException("Поле «" + key + "» має бути текстом.");
        }

        private static string Id(string value, string what)
        {
            // Not trimmed: a space before or after the id fails the pattern.
            if (!Regex.IsMatch(value ?? "", "^[A-Za-z0-9][A-Za-z0-9_.:-]{0,127}$")) throw new InvalidDataException("Некоректний " + what + ".");
            return value;
        }

        /// <summary>An ISO 8601 moment with an offset; kept as written once it parses.</summary>
        private static string Moment(string value)
        {
            // At most 40 characters; seconds and an explicit Z or ±hh:mm offset are required;
            // TryParse then refuses impossible dates such as month 13. The value is kept as
            // written, so two spellings of one instant give different digests.
            if (value.Length > 40 || !Regex.IsMatch(value, "^\\d{4}-\\d{2}-\\d{2}T\\d{2}:\\d{2}:\\d{2}(\\.\\d{1,7})?(Z|[+-]\\d{2}:\\d{2})$")
                || !DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.None, out _))
                throw new InvalidDataException("Некоректний час запису.");
            return value;
        }
    }
}
