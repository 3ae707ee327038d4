/*
 * Turns the dictionaries and lists produced by JavaScriptSerializer into the excise document
 * models. Callers unwrap the root with Object or Array, then map each node through Summary,
 * HistoryItem, Details or Validation. Those mappers build every field through the small typed
 * readers at the bottom of the class. Every reader signals any mismatch through Fail, so a single
 * bad field anywhere aborts the whole mapping with the same exception message. Optional readers
 * treat a missing key and a JSON null alike, while required readers reject both. The class holds
 * no mutable state; the static arrays are fixed lookup tables read in step by index.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using OutPOSt.Models;

namespace OutPOSt.Infrastructure
{
    /// <summary>
    /// Strict reader of XTrace AED (excise document) JSON as parsed by JavaScriptSerializer. A
    /// value of the wrong type, an impossible date or a negative counter rejects the whole
    /// response with XTRACE_AED_RESPONSE_INVALID; nothing is guessed or coerced. Times keep their
    /// source text, and a time without a zone stays unknown instead of becoming UTC.
    /// </summary>
    public static class EExciseAedJson
    {
        /// <summary>
        /// Exact message of every exception built by Fail, so a caller can tell a malformed
        /// response apart from other InvalidOperationExceptions by comparing the message.
        /// </summary>
        public const string Invalid = "XTRACE_AED_RESPONSE_INVALID";

        /// <summary>
        /// Groups 1–6 are the date and time digits, group 7 the fraction and group 8 the zone. The
        /// regex checks only the shape, and Date checks the ranges. \z anchors at the very end, so
        /// a trailing newline is rejected, which $ would allow.
        /// </summary>
        private static readonly Regex TimePattern = new Regex(
            @"^(\d{4})-(\d{2})-(\d{2})T(\d{2}):(\d{2}):(\d{2})(?:\.(\d{1,7}))?(Z|[+-]\d{2}:\d{2})?\z",
            RegexOptions.CultureInvariant);

        /// <summary>
        /// Parallel to ReceiptNames: Details reads both with the same index, so the two arrays must
        /// keep the same length and order.
        /// </summary>
        private static readonly string[] ReceiptRoles =
        {
            "receipt1", "receipt2", "recipientReceipt1", "recipientReceipt2",
            "custodianReceipt1", "custodianReceipt2", "senderRejectedReceipt1", "custodianDeclinedReceipt1"
        };

        private static readonly string[] ReceiptNames =
        {
            "Квитанція 1 відправника", "Квитанція 2 відправника", "Квитанція 1 отримувача", "Квитанція 2 отримувача",
            "Квитанція 1 зберігача", "Квитанція 2 зберігача", "Відмова відправника", "Відмова зберігача"
        };

        /// <summary>
        /// Parallel to ValidationFamilyNames, which Validation reads with the same index.
        /// </summary>
        private static readonly string[] ValidationFamilies =
        {
            "validationErrors", "barcodeValidationErrors", "uktzedValidationErrors", "objectValidationErrors"
        };

        private static readonly string[] ValidationFamilyNames = { "Загальні", "Штрихкоди", "УКТ ЗЕД", "Об’єкти" };

        public static Dictionary<string, object> Object(object value)
        {
            // Only a JSON object arrives as Dictionary<string, object>; null, an array or a scalar
            // all fail here.
            var result = value as Dictionary<string, object>;
            if (result == null) throw Fail();
            return result;
        }

        /// <summary>A required array of objects.</summary>
        public static List<Dictionary<string, object>> Array(Dictionary<string, object> value, string key)
        {
            object raw;
            // A missing key fails, and so does a present null, because OptionalArray returns null
            // for it and the next check rejects that.
            if (value == null || !value.TryGetValue(key, out raw)) throw Fail();
            List<Dictionary<string, object>> items = OptionalArray(raw);
            if (items == null) throw Fail();
            return items;
        }

        /// <summary>
        /// Exact ISO-8601 time with 0–7 fractional digits and an optional Z or ±hh:mm offset.
        /// optional lets a missing key or a null value mean "not provided".
        /// </summary>
        public static EExciseDocumentTime Date(Dictionary<string, object> value, string key, bool optional)
        {
            object raw = null;
            bool present = value != null && value.TryGetValue(key, out raw);
            // With optional set, a missing key and an explicit null both mean "not provided"; a
            // value of the wrong type still fails below.
            if (!present || raw == null)
            {
                if (optional) return null;
                throw Fail();
            }
            string text = raw as string;
            if (text == null) throw Fail();
            Match match = TimePattern.Match(text);
            if (!match.Success) throw Fail();
            // The regex admits only digits in these groups, so int.Parse cannot fail or overflow
            // here.
            int year = Int(match, 1), month = Int(match, 2), day = Int(match, 3), hour = Int(match, 4), minute = Int(match, 5), second = Int(match, 6);
            // Catches dates the regex lets through: 2023-02-29 fails because DaysInMonth(2023, 2)
            // is 28, year 0000 fails, and so does second 60. Lower bounds on hour, minute and
            // second are not needed because the digit groups cannot be negative.
            if (year < 1 || month < 1 || month > 12 || day < 1 || day > DateTime.DaysInMonth(year, month) || hour > 23 || minute > 59 || second > 59)
                throw Fail();
            long ticks = 0;
            // A fraction is padded to seven digits, which equals a count of 100-ns ticks: ".5"
            // becomes 5000000 ticks (0.5 s), and ".1234567" stays 1234567.
            if (match.Groups[7].Success)
                ticks = long.Parse(match.Groups[7].Value.PadRight(7, '0'), CultureInfo.InvariantCulture);
            // Wall-clock time exactly as written, with Unspecified kind, so it is never silently
            // converted.
            DateTime wall = new DateTime(year, month, day, hour, minute, second, DateTimeKind.Unspecified).AddTicks(ticks);
            if (!match.Groups[8].Success)
                return new EExciseDocumentTime(text, wall, null);
            string zone = match.Groups[8].Value;
            if (zone == "Z")
                return new EExciseDocumentTime(text, wall, DateTime.SpecifyKind(wall, DateTimeKind.Utc));
            // "-00:00" is rejected, while "+00:00" passes below as a zero offset.
            if (zone == "-00:00") throw Fail();
            int offsetHours = int.Parse(zone.Substring(1, 2), CultureInfo.InvariantCulture);
            int offsetMinutes = int.Parse(zone.Substring(4, 2), CultureInfo.InvariantCulture);
            // Offsets are limited to ±14:00: +14:30 fails and +13:45 passes.
            if (offsetHours > 14 || offsetMinutes > 59 || (offsetHours == 14 && offsetMinutes > 0)) throw Fail();
            TimeSpan offset = new TimeSpan(offsetHours, offsetMinutes, 0);
            if (zone[0] == '-') offset = -offset;
            // UTC is wall time minus the offset: "12:00+02:00" gives 10:00 UTC, and "12:00-05:00"
            // makes the offset −5 h, giving 17:00 UTC.
            DateTime utc = DateTime.SpecifyKind(wall - offset, DateTimeKind.Utc);
            return new EExciseDocumentTime(text, wall, utc);
        }

        /// <summary>
        /// Required here are id (a GUID), type id, status id and createdAt. The type id is taken
        /// from "aedTypeID" first and from "aedTypeId" only when the first key is absent or null. A
        /// null item fails on the id read.
        /// </summary>
        public static EExciseDocumentSummary Summary(Dictionary<string, object> item)
        {
            return new EExciseDocumentSummary
            {
                Id = RequiredGuid(item, "id"),
                Number = OptionalString(item, "aedNumber"),
                UserNumber = OptionalString(item, "userNumber"),
                TypeId = RequiredInt(item, "aedTypeID", "aedTypeId"),
                TypeName = OptionalString(item, "aedTypeName"),
                StatusId = RequiredInt(item, "aedStatusId"),
                StatusName = OptionalString(item, "aedStatusName"),
                CreatedAtTime = Date(item, "createdAt", false),
                UpdatedAtTime = Date(item, "updatedAt", true),
                SenderName = OptionalString(item, "senderName"),
                RecipientName = OptionalString(item, "recipientName"),
                CustodianName = OptionalString(item, "custodianName")
            };
        }

        public static EExciseDocumentStatusChange HistoryItem(Dictionary<string, object> item)
        {
            // The status name is read from "aedStatus", not from "aedStatusName" as in Summary.
            return new EExciseDocumentStatusChange
            {
                StatusId = RequiredInt(item, "aedStatusId"),
                StatusName = OptionalString(item, "aedStatus"),
                UserName = OptionalString(item, "userName"),
                ChangedAtTime = Date(item, "changeDate", false)
            };
        }

        public static EExciseDocumentDetails Details(Dictionary<string, object> value)
        {
            // Only id, documentTypeId, documentStatusId, createdAt, senderEoId and a non-negative
            // exciseStampsCount are required; every other field may be missing or null.
            if (value == null) throw Fail();
            var details = new EExciseDocumentDetails
            {
                Id = RequiredGuid(value, "id"),
                DocumentIndex = OptionalInt(value, "documentIndex"),
                Number = OptionalString(value, "number"),
                UserNumber = OptionalString(value, "userNumber"),
                TypeId = RequiredInt(value, "documentTypeId"),
                TypeName = OptionalString(value, "documentTypeName"),
                StatusId = RequiredInt(value, "documentStatusId"),
                CreatedAtTime = Date(value, "createdAt", false),
                SenderId = RequiredGuid(value, "senderEoId"),
                SenderName = OptionalString(value, "senderName"),
                SenderTaxId = OptionalString(value, "senderTaxId"),
                RecipientId = OptionalGuid(value, "recipientEoId"),
                RecipientName = OptionalString(value, "recipientName"),
                RecipientTaxId = OptionalString(value, "recipientTaxId"),
                CustodianId = OptionalGuid(value, "custodianEoId"),
                CustodianName = OptionalString(value, "custodianName"),
                CustodianTaxId = OptionalString(value, "custodianTaxId"),
                SenderObject = OptionalString(value, "senderObject"),
                RecipientObject = OptionalString(value, "recipientObject"),
                CustodianObject = OptionalString(value, "custodianObject"),
                SenderSignedAtTime = Date(value, "senderSignedAt", true),
                RecipientSignedAtTime = Date(value, "recipientSignedAt", true),
                CustodianSignedAtTime = Date(value, "custodianSignedAt", true),
                CustodianSignedDeclinedAtTime = Date(value, "custodianSignedDeclinedAt", true),
                DeclinedReason = OptionalString(value, "declinedReason"),
                AedDeclinedReason = OptionalString(value, "aedDeclinedReason"),
                StampsCount = RequiredCount(value, "exciseStampsCount")
            };
            // Always yields one receipt entry per role, in ReceiptRoles order, even when the
            // response has no such receipt. An absent receipt object leaves Id, CreatedAtTime and
            // IsApproved null, so it looks the same as a receipt object with none of those fields.
            var receipts = new List<EExciseDocumentReceipt>();
            for (int i = 0; i < ReceiptRoles.Length; i++)
            {
                Dictionary<string, object> receipt = OptionalObject(value, ReceiptRoles[i]);
                receipts.Add(new EExciseDocumentReceipt
                {
                    Participant = ReceiptRoles[i],
                    Name = ReceiptNames[i],
                    Id = receipt == null ? null : OptionalGuid(receipt, "id"),
                    CreatedAtTime = receipt == null ? null : Date(receipt, "createdAt", true),
                    IsApproved = receipt == null ? null : OptionalBool(receipt, "isApproved")
                });
            }
            details.Receipts = receipts;
            // Content is read after the header fields, so a malformed header fails before any
            // stamp rows are examined.
            details.Content = Content(value);
            return details;
        }

        /// <summary>
        /// A saved XTrace validation report. NumberMatched is left false: binding the report to
        /// the expected document number is the caller's decision.
        /// </summary>
        public static EExciseDocumentValidation Validation(Dictionary<string, object> value)
        {
            // The null check comes first because value.TryGetValue below would otherwise throw
            // NullReferenceException instead of the Invalid failure.
            if (value == null) throw Fail();
            var families = new List<EExciseValidationFamily>();
            for (int i = 0; i < ValidationFamilies.Length; i++)
            {
                object raw;
                // A missing family key and a null one both leave Groups null, while an empty array
                // gives an empty list.
                List<Dictionary<string, object>> rows = value.TryGetValue(ValidationFamilies[i], out raw) ? OptionalArray(raw) : null;
                if (raw != null && rows == null) throw Fail();
                // ToList runs the lambda immediately, so it reads the current value of the loop
                // variable i; deferring the query would make every group read i after the loop,
                // past the end of the array.
                families.Add(new EExciseValidationFamily
                {
                    Name = ValidationFamilyNames[i],
                    Groups = rows?.Select(row => ValidationGroup(row, ValidationFamilyNames[i])).ToList()
                });
            }
            // TotalErrors is only checked to be present and non-negative; it is not compared with
            // the group counts.
            return new EExciseDocumentValidation
            {
                Number = OptionalString(value, "aedNumber"),
                CreatedAtTime = Date(value, "createdAt", true),
                TotalErrors = RequiredCount(value, "totalErrors"),
                Families = families
            };
        }

        private static EExciseValidationGroup ValidationGroup(Dictionary<string, object> row, string family)
        {
            object raw;
            // Items follows the same rule as the families: missing or null gives null, and an
            // empty array gives an empty list.
            List<Dictionary<string, object>> items = row.TryGetValue("items", out raw) ? OptionalArray(raw) : null;
            if (raw != null && items == null) throw Fail();
            return new EExciseValidationGroup
            {
                Family = family,
                ErrorCode = RequiredInt(row, "errorCode"),
                ErrorTypeId = RequiredInt(row, "errorTypeId"),
                ErrorType = OptionalString(row, "errorType"),
                TotalCount = RequiredCount(row, "totalCount"),
                Items = items?.Select(item => new EExciseValidationItem
                {
                    Value = OptionalString(item, "value"),
                    Amount = OptionalCount(item, "amount")
                }).ToList()
            };
        }

        /// <summary>
        /// Each of the three arrays is optional. A missing or null array gives a null list, an
        /// empty array gives an empty list, so callers can tell "not sent" from "sent empty".
        /// </summary>
        private static EExciseDocumentContent Content(Dictionary<string, object> value)
        {
            List<Dictionary<string, object>> stamps = OptionalArrayKey(value, "exciseStamps");
            List<Dictionary<string, object>> groups = OptionalArrayKey(value, "ugis");
            List<Dictionary<string, object>> barcodes = OptionalArrayKey(value, "barcodes");
            return new EExciseDocumentContent
            {
                DirectStamps = stamps?.Select(row => new EExciseDocumentStampRow
                {
                    FormTypeId = RequiredInt(row, "formTypeId"),
                    Amount = RequiredCount(row, "amount"),
                    Serials = Serials(row),
                    Product = Product(OptionalObject(row, "productDescription"))
                }).ToList(),
                Groups = groups?.Select(row => new EExciseDocumentGroup
                {
                    Code = OptionalString(row, "ugiCode"),
                    Id = OptionalGuid(row, "ugiId"),
                    Products = OptionalArrayKey(row, "productDescriptions")?.Select(item => new EExciseDocumentGroupProduct
                    {
                        FormTypeId = RequiredInt(item, "formTypeId"),
                        Amount = RequiredCount(item, "amount"),
                        Product = Product(item)
                    }).ToList()
                }).ToList(),
                Barcodes = barcodes?.Select(row => new EExciseDocumentBarcodeRow
                {
                    Barcode = OptionalString(row, "barcode"),
                    Amount = RequiredCount(row, "amount")
                }).ToList()
            };
        }

        /// <summary>
        /// Keys are taken as they stand, and each value must be a string or null. The order follows
        /// the dictionary's enumeration.
        /// </summary>
        private static IReadOnlyList<EExciseDocumentSerial> Serials(Dictionary<string, object> row)
        {
            Dictionary<string, object> serials = OptionalObject(row, "serialNumber");
            if (serials == null) return null;
            var result = new List<EExciseDocumentSerial>();
            foreach (KeyValuePair<string, object> pair in serials)
            {
                if (pair.Value != null && !(pair.Value is string)) throw Fail();
                result.Add(new EExciseDocumentSerial { Key = pair.Key, Value = (string)pair.Value });
            }
            return result;
        }

        private static EExciseDocumentProduct Product(Dictionary<string, object> value)
        {
            // A stamp row without productDescription gives a null product. Group products pass
            // their own item, so they always get a product object.
            if (value == null) return null;
            // An absent details section leaves that section's Provided flag false, and its numeric
            // readers return null for the null dictionary. This is how "section not sent" stays
            // distinct from "section sent with null fields".
            Dictionary<string, object> alcohol = OptionalObject(value, "alcoholDetails");
            Dictionary<string, object> tobacco = OptionalObject(value, "tobaccoDetails");
            Dictionary<string, object> liquid = OptionalObject(value, "liquidDetails");
            return new EExciseDocumentProduct
            {
                Name = OptionalString(value, "productName"),
                Barcode = OptionalString(value, "barcode"),
                UktzedCode = OptionalString(value, "uktzedCode"),
                UktzedDescription = OptionalString(value, "uktzedDescription"),
                BatchSerial = OptionalString(value, "batchSerial"),
                ObjectOrCountryCode = OptionalString(value, "objectOrCountryCode"),
                TaxRegime = OptionalString(value, "taxRegime"),
                AlcoholProvided = alcohol != null,
                AlcoholVolume = OptionalNumber(alcohol, "volume"),
                AlcoholAbv = OptionalNumber(alcohol, "abv"),
                TobaccoProvided = tobacco != null,
                ItemBoxQuantity = OptionalCount(tobacco, "itemBoxQuantity"),
                TobaccoWeight = OptionalNumber(tobacco, "productWeight"),
                TobaccoMaxRetailPrice = OptionalNumber(tobacco, "maxRetailPrice"),
                LiquidProvided = liquid != null,
                CartridgeVolume = OptionalNumber(liquid, "cartridgeVolume"),
                NicotineContent = OptionalNumber(liquid, "nicotineContent"),
                NicotineUnitId = OptionalInt(liquid, "nicotineContentUnitId"),
                LiquidMaxRetailPrice = OptionalNumber(liquid, "maxRetailPrice")
            };
        }

        // ---- typed field readers (shared with the Sandbox client) ------------------------

        internal static InvalidOperationException Fail()
        {
            // Returns rather than throws, so callers write "throw Fail()" and the compiler still
            // sees the throw on every path.
            return new InvalidOperationException(Invalid);
        }

        internal static List<Dictionary<string, object>> OptionalArray(object raw)
        {
            if (raw == null) return null;
            // Any IList other than a dictionary is accepted, and each element must itself be an
            // object: [1, 2] fails on the first element, while [] gives an empty list.
            if (!(raw is IList list) || raw is string || raw is IDictionary) throw Fail();
            var result = new List<Dictionary<string, object>>();
            foreach (object item in list) result.Add(Object(item));
            return result;
        }

        private static List<Dictionary<string, object>> OptionalArrayKey(Dictionary<string, object> value, string key)
        {
            object raw;
            // A null dictionary or a missing key gives null instead of failing, which lets nested
            // optional sections chain safely.
            return value != null && value.TryGetValue(key, out raw) ? OptionalArray(raw) : null;
        }

        internal static Dictionary<string, object> OptionalObject(Dictionary<string, object> value, string key)
        {
            object raw;
            if (value == null || !value.TryGetValue(key, out raw) || raw == null) return null;
            return Object(raw);
        }

        internal static string OptionalString(Dictionary<string, object> value, string key)
        {
            object raw;
            if (value == null || !value.TryGetValue(key, out raw) || raw == null) return null;
            string text = raw as string;
            if (text == null) throw Fail();
            return text;
        }

        internal static int? OptionalInt(Dictionary<string, object> value, string key)
        {
            object raw;
            if (value == null || !value.TryGetValue(key, out raw) || raw == null) return null;
            // Only a boxed int passes. A value that arrives as long, decimal or double fails
            // instead of being converted, so 3.0 or an integer beyond int range is rejected.
            if (!(raw is int)) throw Fail();
            return (int)raw;
        }

        private static int RequiredInt(Dictionary<string, object> value, params string[] keys)
        {
            // Keys are tried in order, and the first present non-null int wins. A present value of
            // the wrong type throws at once, without trying the later keys.
            foreach (string key in keys)
            {
                int? result = OptionalInt(value, key);
                if (result.HasValue) return result.Value;
            }
            throw Fail();
        }

        private static int RequiredCount(Dictionary<string, object> value, string key)
        {
            int result = RequiredInt(value, key);
            if (result < 0) throw Fail();
            return result;
        }

        private static int? OptionalCount(Dictionary<string, object> value, string key)
        {
            int? result = OptionalInt(value, key);
            // A null comparison with 0 is false, so a missing value passes through as null and
            // only a present negative number fails.
            if (result < 0) throw Fail();
            return result;
        }

        internal static bool? OptionalBool(Dictionary<string, object> value, string key)
        {
            object raw;
            if (value == null || !value.TryGetValue(key, out raw) || raw == null) return null;
            if (!(raw is bool)) throw Fail();
            return (bool)raw;
        }

        private static double? OptionalNumber(Dictionary<string, object> value, string key)
        {
            object raw;
            if (value == null || !value.TryGetValue(key, out raw) || raw == null) return null;
            // Unlike OptionalInt, this accepts any numeric box and widens it to double; a decimal
            // may lose precision in the conversion.
            if (raw is int || raw is long || raw is decimal || raw is double)
                return Convert.ToDouble(raw, CultureInfo.InvariantCulture);
            throw Fail();
        }

        private static string RequiredGuid(Dictionary<string, object> value, string key)
        {
            string result = OptionalGuid(value, key);
            if (result == null) throw Fail();
            return result;
        }

        private static string OptionalGuid(Dictionary<string, object> value, string key)
        {
            string text = OptionalString(value, key);
            if (text == null) return null;
            Guid guid;
            // "D" demands 32 hex digits in 8-4-4-4-12 hyphenated groups, with no braces. The
            // original text is returned unchanged, so letter case is kept as sent.
            if (!Guid.TryParseExact(text, "D", out guid)) throw Fail();
            return text;
        }

        private static int Int(Match match, int group)
        {
            return int.Parse(match.Groups[group].Value, CultureInfo.InvariantCulture);
        }
    }
}
