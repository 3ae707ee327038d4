/*
 * Decides whether sales go to the MINI-T400ME fiscal device, checks payment lists for types other
 * than Cash or Card, and maps those two types to protocol codes. EnsureSupportedPayments throws
 * before fiscalization when any unsupported payment remains. A separate helper appends timestamped
 * diagnostic lines to the device log.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using OutPOSt.Models;

namespace OutPOSt.Infrastructure
{
    public static class MiniT400FiscalizationPolicy
    {
        public static bool IsRequired(MiniT400Settings settings)
        {
            // Fiscalization is required only when all three conditions hold, so null settings mean
            // it is not required.
            return settings != null && settings.Enabled && settings.FiscalizeSales;
        }

        public static bool HasUnsupportedPayment(IEnumerable<Payment> payments)
        {
            // Null entries and amounts of 0.004 or less are ignored. For example, a 0.004 debt
            // payment passes, but a 0.01 debt payment is flagged.
            return payments != null && payments.Any(
                x => x != null && x.Amount > 0.004M && !IsSupportedPaymentType(x.PaymentType));
        }

        public static bool HasUnsupportedPayment(IEnumerable<ReturnPayment> payments)
        {
            return payments != null && payments.Any(
                x => x != null && x.Amount > 0.004M && !IsSupportedPaymentType(x.PaymentType));
        }

        public static void EnsureSupportedPayments(IEnumerable<Payment> payments)
        {
            if (HasUnsupportedPayment(payments))
                throw new InvalidOperationException("Пряма фіскалізація MINI-T400ME підтримує лише готівку, картку або їх комбінацію. Продаж у борг відкладено до погашення.");
        }

        public static int ToProtocolPaymentType(string paymentType, MiniT400Settings settings)
        {
            // Matching is case-insensitive, so "cash" maps to 0 and "CARD" maps to 2.
            if (string.Equals(paymentType, "Cash", StringComparison.OrdinalIgnoreCase))
                return 0;
            if (string.Equals(paymentType, "Card", StringComparison.OrdinalIgnoreCase))
                return 2;

            throw new InvalidOperationException("Непідтримуваний тип оплати MINI-T400ME: " + paymentType + ".");
        }

        private static bool IsSupportedPaymentType(string paymentType)
        {
            return string.Equals(paymentType, "Cash", StringComparison.OrdinalIgnoreCase)
                || string.Equals(paymentType, "Card", StringComparison.OrdinalIgnoreCase);
        }
    }

    internal static class MiniT400PaymentDiagnostics
    {
        /// <summary>
        /// The lock serializes appends from concurrent threads in this process so that log lines do
        /// not interleave.
        /// </summary>
        private static readonly object Gate = new object();

        internal static void Write(string name, string detail)
        {
            // All failures are swallowed, so a logging error never reaches the caller.
            try
            {
                lock (Gate)
                {
                    File.AppendAllText(
                        AppPaths.MiniT400LogPath,
                        DateTime.Now.ToString("O") + " [" + name + "] " + detail + Environment.NewLine);
                }
            }
            catch
            {
            }
        }
    }
}
