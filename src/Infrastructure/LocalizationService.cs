using System;
using System.Collections.Generic;
using System.Globalization;

namespace OutPOSt.Infrastructure
{
    /// <summary>
    /// Interface texts are written in Ukrainian, and the Ukrainian text is the lookup key. For
    /// Ukrainian T returns the key itself; for English and Russian it returns the translation from
    /// the language table, or the key when the table has none. The language is chosen once at start
    /// (Initialize) from the saved language settings.
    /// </summary>
    public static partial class LocalizationService
    {
        private const string Ukrainian = "uk";
        private const string English = "en";
        private const string Russian = "ru";

        private static readonly object Gate = new object();
        private static string _language = Ukrainian;
        private static CultureInfo _culture = BuildCulture(Ukrainian);

        public static string CurrentLanguage => _language;

        /// <summary>
        /// Formatting culture of the chosen language, with the currency symbol of the accounting
        /// currency. The process-wide thread culture is left as the machine has it.
        /// </summary>
        public static CultureInfo CurrentCulture => _culture;

        public static void Initialize(string languageCode)
        {
            lock (Gate)
            {
                _language = Normalize(languageCode);
                _culture = BuildCulture(_language);
            }
        }

        /// <summary>Rebuilds the culture so it carries the symbol of the current accounting currency.</summary>
        public static void RefreshCurrencySymbol()
        {
            lock (Gate) _culture = BuildCulture(_language);
        }

        public static string T(string text)
        {
            return Translate(text, _language);
        }

        public static string Format(string text, params object[] args)
        {
            string pattern = T(text);
            if (args == null || args.Length == 0) return pattern;
            return string.Format(CurrentCulture, pattern, args);
        }

        /// <summary>The text in the given language, whatever language is current.</summary>
        public static string ExactForLanguage(string text, string languageCode)
        {
            return Translate(text, Normalize(languageCode));
        }

        public static string LanguageNativeName(string languageCode)
        {
            switch (Normalize(languageCode))
            {
                case English: return "English";
                case Russian: return "Русский";
                default: return "Українська";
            }
        }

        private static string Translate(string text, string language)
        {
            if (string.IsNullOrEmpty(text)) return text ?? string.Empty;
            // The currency goes in first, so a translated "грн" cannot hide another currency.
            text = ApplyCurrency(text);
            string result = text;
            Dictionary<string, string> table = language == English ? EnglishTexts : language == Russian ? RussianTexts : null;
            if (table != null)
            {
                string translated;
                if (table.TryGetValue(text, out translated)) result = translated;
                else
                {
                    // Fragments keep their surrounding spaces and punctuation: look the bare text
                    // up and put the surroundings back.
                    string trimmed = text.Trim();
                    if (trimmed.Length != text.Length && trimmed.Length > 0 && table.TryGetValue(trimmed, out translated))
                    {
                        int start = text.IndexOf(trimmed, StringComparison.Ordinal);
                        result = text.Substring(0, start) + translated + text.Substring(start + trimmed.Length);
                    }
                }
            }
            return result;
        }

        private static string Normalize(string value)
        {
            string code = (value ?? string.Empty).Trim().ToLowerInvariant();
            if (code == English || code.StartsWith("en-", StringComparison.Ordinal)) return English;
            if (code == Russian || code.StartsWith("ru-", StringComparison.Ordinal)) return Russian;
            return Ukrainian;
        }

        private static CultureInfo BuildCulture(string language)
        {
            string name = language == English ? "en-US" : language == Russian ? "ru-RU" : "uk-UA";
            CultureInfo culture;
            try { culture = (CultureInfo)CultureInfo.GetCultureInfo(name).Clone(); }
            catch (CultureNotFoundException) { culture = (CultureInfo)CultureInfo.InvariantCulture.Clone(); }
            string symbol = CurrencySymbol();
            if (!string.IsNullOrEmpty(symbol)) culture.NumberFormat.CurrencySymbol = symbol;
            return culture;
        }

        private static string CurrencySymbol()
        {
            var choice = Array.Find(AccountingCurrency.Choices, c => c.Code == AccountingCurrency.CurrentCode);
            return choice == null ? null : choice.Symbol;
        }

        /// <summary>Texts written with "грн" or "₴" show the unit of the accounting currency.</summary>
        private static string ApplyCurrency(string text)
        {
            return AccountingCurrency.Text(text);
        }
    }
}
