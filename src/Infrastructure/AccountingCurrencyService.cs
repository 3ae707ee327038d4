/*
 * Keeps the list of currencies offered for accounting and the current accounting currency code,
 * shared by the whole process. The code starts as "UAH" until Load reads the stored value from
 * app_meta and then asks LocalizationService to refresh its currency symbol. Text and Money use
 * that code to rewrite or format amounts for display.
 */
using System;
using System.Globalization;

namespace OutPOSt.Infrastructure;
/// <summary>One accepted accounting-supplier currency row.</summary>
public sealed class CurrencyChoice
{
    public string Code { get; set; }
    public string Name { get; set; }
    public string Symbol { get; set; }
    /// <summary>
    /// Shows the code, an em dash and the localized Name. For example, "USD" becomes "USD — "
    /// followed by the translated name.
    /// </summary>
    public string Label => $"{Code} — {LocalizationService.T(Name)}";
    public override string ToString() => Label;
}

/// <summary>Display and input semantics for the current accounting financial currency.</summary>
public static class AccountingCurrency
{
    public static readonly CurrencyChoice[] Choices =
    [
        Choice("UAH","гривня","₴"),Choice("USD","долар США","$"),Choice("EUR","євро","€"),
        Choice("GBP","фунт стерлінгів","£"),Choice("PLN","польський злотий","zł"),
        Choice("CHF","швейцарський франк","CHF"),Choice("CAD","канадський долар","C$"),
        Choice("AUD","австралійський долар","A$"),Choice("JPY","японська єна","¥"),
        Choice("CNY","китайський юань","CN¥"),Choice("TRY","турецька ліра","₺"),
        Choice("TMT","туркменський манат","TMT")
    ];

    static CurrencyChoice Choice(string code,string name,string symbol)
        => new(){Code=code,Name=name,Symbol=symbol};

    private static string _currentCode = "UAH";

    public static string CurrentCode => _currentCode;
    /// <summary>
    /// For UAH this is the literal "грн". Any other code is used as its own unit, so EUR gives
    /// "EUR".
    /// </summary>
    public static string Unit => CurrentCode == "UAH" ? "грн" : CurrentCode;
    /// <summary>
    /// Expects CurrentCode to match a Code in Choices, because it reads Symbol from the found
    /// entry.
    /// </summary>
    public static string Symbol => Array.Find(Choices, c => c.Code == CurrentCode).Symbol;

    /// <summary>
    /// The optional transaction lets a caller read the code inside a transaction it already has
    /// open. If there is no row, ExecuteScalar gives null and Convert.ToString turns that into an
    /// empty string before it reaches Normalize.
    /// </summary>
    public static string ReadCode(Microsoft.Data.Sqlite.SqliteConnection db,
        Microsoft.Data.Sqlite.SqliteTransaction? tx = null)
    {
        using var cmd = db.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = "SELECT value FROM app_meta WHERE key='accounting_currency_code'";
        return OutPOSt.Models.PurchaseCurrency.Normalize(Convert.ToString(
            cmd.ExecuteScalar(), CultureInfo.InvariantCulture));
    }

    public static void Load()
    {
        using (var db = Database.OpenConnection())
        {
            _currentCode = ReadCode(db);
        }
        LocalizationService.RefreshCurrencySymbol();
    }

    public static string Text(string source)
    {
        // Null, empty or UAH input comes back unchanged. Otherwise every "грн" becomes Unit and
        // every "₴" becomes Symbol, so with USD "100 грн" turns into "100 USD".
        if (string.IsNullOrEmpty(source) || CurrentCode == "UAH") return source;
        return source.Replace("грн", Unit).Replace("₴", Symbol);
    }

    /// <summary>
    /// Formats the number with the current UI culture, then adds a space and Unit. For example,
    /// 1234.5 with "N2" gives the culture's form of 1,234.50 followed by " грн" under UAH.
    /// </summary>
    public static string Money(decimal amount, string format = "N2")
        => amount.ToString(format, LocalizationService.CurrentCulture) + " " + Unit;
}
