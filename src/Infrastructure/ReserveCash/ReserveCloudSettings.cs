/*
 * Holds the service origin, store id and token, and checks their format before any network use.
 */
using System;
using System.Net.Http;
using System.Text.RegularExpressions;

namespace OutPOSt.Infrastructure.ReserveCash
{
    public sealed class ReserveCloudSettings
    {
        public string Origin { get; set; }
        public string StoreId { get; set; }
        public string Token { get; set; }
        public void Validate()
        {
            Uri uri;
            if (!Uri.TryCreate(Origin, UriKind.Absolute, out uri) || uri.Scheme != "https" || uri.UserInfo != "" || uri.AbsolutePath != "/" || uri.Query != "" || uri.Fragment != "")
                throw new ArgumentException("Вкажіть HTTPS адресу сервісу без шляху.");
            if (!Regex.IsMatch(StoreId ?? "", "^[A-Za-z0-9][A-Za-z0-9_.:-]{0,127}$")) throw new ArgumentException("Некоректний магазин.");
            if (!Regex.IsMatch(Token ?? "", "^[A-Za-z0-9_-]{32,160}$")) throw new ArgumentException("Потрібен ключ Desktop цього магазину.");
            Origin = uri.GetLeftPart(UriPartial.Authority);
        }
    }
}
