/*
 * Fixes the two catalog item kinds as exact strings, checks incoming kind values against them and
 * picks a localized caption.
 */
using System;
using OutPOSt.Infrastructure;

namespace OutPOSt.Models
{
    public static class CatalogItemKinds
    {
        public const string Goods = "Goods";
        public const string Service = "Service";
        public static bool IsService(string kind) =>
            string.Equals(kind, Service, StringComparison.Ordinal);
        public static string Normalize(string kind)
        {
            // Null or empty falls back to goods, and matching is case-sensitive, so "service"
            // throws.
            if (string.IsNullOrEmpty(kind) || kind == Goods) return Goods;
            if (kind == Service) return Service;
            throw new ArgumentException("Невідомий тип позиції каталогу.");
        }
        public static string Caption(string kind) =>
            LocalizationService.T(IsService(kind) ? "Послуга" : "Товар");
    }
}
