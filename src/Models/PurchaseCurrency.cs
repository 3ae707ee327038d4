/*
 * Checks purchase currency codes and exchange rates and converts supplier unit prices into the
 * base accounting currency. Codes are read from AccountingCurrency.Choices on every access.
 * Normalize turns blank input into "UAH", trims and uppercases the code, then rejects codes that
 * are not in that list. ValidateSession normalizes a session in place, fixes the rate for
 * base-currency sessions, and recomputes each item's base cost through ToBase to compare it with
 * the stored UnitCost.
 */
using System;
using System.Linq;
using OutPOSt.Infrastructure;

namespace OutPOSt.Models
{
    public static class PurchaseCurrency
    {
        public static string[] Codes
        {
            // A new array is built on each access, so each Normalize call re-reads the current
            // choices.
            get { return AccountingCurrency.Choices.Select(c => c.Code).ToArray(); }
        }

        public static string Normalize(string code)
        {
            // Blank input becomes "UAH" and " usd " becomes "USD". The result must still appear in
            // Codes, so blank input also throws if "UAH" is not one of the choices.
            code = string.IsNullOrWhiteSpace(code) ? "UAH" : code.Trim().ToUpperInvariant();
            if (Array.IndexOf(Codes, code) < 0)
            {
                throw new InvalidOperationException("Оберіть валюту зі списку.");
            }

            return code;
        }

        public static string Label(string code)
        {
            // Normalize runs inside the predicate for each choice compared, and an unknown code
            // throws before any label is read.
            return Array.Find(AccountingCurrency.Choices, c => c.Code == Normalize(code)).Label;
        }
        public static void ValidateRate(string code, decimal rate)
        {
            // Uses the current accounting currency as the base.
            ValidateRate(code, rate, AccountingCurrency.CurrentCode);
        }

        public static void ValidateRate(string code, decimal rate, string baseCurrency)
        {
            code = Normalize(code);
            // A base-currency rate must be exactly 1. This is checked before the range, so a rate
            // of 0 for the base currency fails with this message.
            if (code == Normalize(baseCurrency) && rate != 1.0m)
            {
                throw new InvalidOperationException("Курс базової валюти завжди дорівнює 1.");
            }
            // The rate must be greater than 0, at most 1,000,000, and have no more than 6
            // decimals. 41.123456 passes, while 41.1234567 fails because rounding to 6 places
            // changes it.
            if (rate <= 0m || rate > 1000000m || decimal.Round(rate, 6) != rate)
            {
                throw new InvalidOperationException("Вкажіть додатний курс у базовій валюті за 1 одиницю валюти закупівлі, до 6 знаків після коми.");
            }
        }

        public static decimal ToUah(decimal foreignUnitCost, string code, decimal rate)
        {
            // Fixes the base to "UAH" instead of the current accounting currency.
            return ToBase(foreignUnitCost, code, rate, "UAH");
        }

        public static decimal ToBase(decimal foreignUnitCost, string code, decimal rate, string baseCurrency)
        {
            ValidateRate(code, rate, baseCurrency);
            if (foreignUnitCost < 0m)
            {
                throw new InvalidOperationException("Закупівельна ціна не може бути від’ємною.");
            }
            // A purchase in the base currency returns the price unchanged, with no rounding.
            if (Normalize(code) == Normalize(baseCurrency))
            {
                return foreignUnitCost;
            }
            try
            {
                // Stored product cost is always a local-accounting value.
                return decimal.Round(foreignUnitCost * rate, 4, MidpointRounding.AwayFromZero);
            }
            catch (OverflowException)
            {
                // The rate is capped at 1,000,000, so only a very large unit price can overflow
                // the decimal multiply. That overflow is rethrown as InvalidOperationException.
                throw new InvalidOperationException("Завелика валютна ціна або курс.");
            }
        }

        /// <summary>
        /// Changes the session as it runs: it normalizes both codes, forces the rate to 1 when the
        /// codes match, and clears ForeignUnitCost on items of base-currency sessions. A throw
        /// partway through leaves the earlier items already changed.
        /// </summary>
        public static void ValidateSession(PurchaseSession session)
        {
            session.CurrencyCode = Normalize(session.CurrencyCode);
            session.BaseCurrencyCode = Normalize(session.BaseCurrencyCode);
            if (session.CurrencyCode == session.BaseCurrencyCode)
            {
                session.ExchangeRate = 1m;
            }

            // Draft with no rows may store a zero rate, but once a currency is
            // specified the basis remains explicit. New non-base sessions must
            // have a positive rate before they can be confirmed.
            if (session.Items == null || session.Items.Count == 0)
            {
                if (session.ExchangeRate != 0m)
                {
                    ValidateRate(session.CurrencyCode, session.ExchangeRate, session.BaseCurrencyCode);
                }
                return;
            }

            // Once the session has items, a zero rate no longer passes, because ValidateRate
            // rejects non-positive values.
            ValidateRate(session.CurrencyCode, session.ExchangeRate, session.BaseCurrencyCode);
            foreach (PurchaseItem item in session.Items)
            {
                if (session.CurrencyCode == session.BaseCurrencyCode)
                {
                    item.ForeignUnitCost = null;
                    continue;
                }

                if (!item.ForeignUnitCost.HasValue)
                {
                    throw new InvalidOperationException("Для валютної сесії вкажіть ціну постачальника у кожній позиції.");
                }
                // The stored UnitCost must equal the recomputed base cost exactly. Decimal
                // equality ignores scale, so with rate 41.5 a foreign price of 10 gives 415, which
                // matches 415.0000 but not 415.01.
                if (ToBase(item.ForeignUnitCost.Value, session.CurrencyCode, session.ExchangeRate, session.BaseCurrencyCode) != item.UnitCost)
                {
                    throw new InvalidOperationException("Валютна ціна не відповідає собівартості в базовій валюті. Відкрийте позицію та перевірте курс.");
                }
            }
        }
    }
}
