/*
 * Models negative stock handling: the policy settings, a seller's authorization to sell past
 * stock, an evaluation of sale lines against stock, exceptions by product or category, and logged
 * incidents. The evaluation picks out rows that go below zero and, of those, the ones no exception
 * covers. An incident turns its stored details text into a shorter display form.
 */
namespace OutPOSt.Models;
public sealed class NegativeStockSettings { public NegativeStockPolicy Policy { get; set; } public bool ShowCartForecast { get; set; } = true; public DateTime? UpdatedAt { get; set; } public string UpdatedByName { get; set; } }
public sealed class NegativeStockAuthorization { public bool SellerConfirmedWarning { get; set; } public long? ApprovedByUserId { get; set; } }
/// <summary>
/// Stock counts as negative only below -0.0001, so a rounding leftover such as -0.00005 is ignored;
/// each read builds a new list with FindAll.
/// </summary>
public sealed class NegativeStockEvaluation { public NegativeStockSettings Settings { get; set; } = new(); public List<NegativeStockEvaluationRow> Rows { get; set; } = []; public List<NegativeStockEvaluationRow> NegativeRows => Rows.FindAll(x => x.ProjectedStock < -0.0001m); public List<NegativeStockEvaluationRow> RestrictedRows => Rows.FindAll(x => x.ProjectedStock < -0.0001m && !x.IsException); }
/// <summary>
/// StockTransition formats with 0.### in the current culture, e.g. stock 5 and projected -1.5 with
/// unit pcs show as "5 → -1.5 pcs"; a null unit leaves only a trailing space.
/// </summary>
public sealed class NegativeStockEvaluationRow { public long ProductId { get; set; } public long? CategoryId { get; set; } public string InternalCode { get; set; } public string ProductName { get; set; } public string UnitName { get; set; } public decimal CurrentStock { get; set; } public decimal SaleQuantity { get; set; } public decimal ProjectedStock { get; set; } public bool IsException { get; set; } public string ExceptionSource { get; set; } public string StockTransition => CurrentStock.ToString("0.###")+" → "+ProjectedStock.ToString("0.###")+" "+(UnitName??string.Empty); }
/// <summary>
/// ScopeType is compared ignoring case, and any value other than Category, null included, is shown
/// as a product scope.
/// </summary>
public sealed class NegativeStockException { public long Id { get; set; } public string ScopeType { get; set; } public long? ProductId { get; set; } public long? CategoryId { get; set; } public string TargetName { get; set; } public string Reason { get; set; } public bool IsActive { get; set; } public string CreatedByName { get; set; } public DateTime CreatedAt { get; set; } public string ScopeDisplay => Infrastructure.LocalizationService.T(string.Equals(ScopeType, "Category", StringComparison.OrdinalIgnoreCase)?"Група":"Товар"); public string ActiveDisplay => Infrastructure.LocalizationService.T(IsActive?"Діє":"Вимкнено"); }
/// <summary>
/// Text not starting with Режим= is returned trimmed as is. Otherwise everything up to the first
/// semicolon is dropped, and the rest is split at the positions marker. For "Режим=X; продавець
/// підтвердив; позиції: A" the tail is "продавець підтвердив; позиції: A" and the marker sits at
/// index 20. The decision part becomes the confirmed-by-seller text, and the products start at
/// 20+2+9=31, giving that text, "; ", the Позиції label and "A".
/// </summary>
public sealed class NegativeStockIncident { public long Id { get; set; } public long? SaleId { get; set; } public string SaleNumber { get; set; } public string UserName { get; set; } public string Details { get; set; } public DateTime CreatedAt { get; set; } public string DisplayDetails { get { var source=(Details??string.Empty).Trim(); if(!source.StartsWith("Режим=",StringComparison.OrdinalIgnoreCase)) return source; var separator=source.IndexOf(';'); if(separator<0) return Infrastructure.LocalizationService.T("Продаж проведено понад залишок"); var tail=source.Substring(separator+1).TrimStart(); const string marker="позиції: "; var productsMarker=tail.StartsWith(marker,StringComparison.Ordinal)?0:tail.IndexOf("; "+marker,StringComparison.Ordinal); if(productsMarker<0) return FormatDecision(tail); var decision=productsMarker==0?string.Empty:FormatDecision(tail.Substring(0,productsMarker)); var productsIndex=productsMarker==0?marker.Length:productsMarker+2+marker.Length; return (decision.Length==0?string.Empty:decision+"; ")+Infrastructure.LocalizationService.T("Позиції: ")+tail.Substring(productsIndex); } }
    /// <summary>
    /// Splits on semicolons, trims each part and swaps the two known decision phrases for localized
    /// texts. It drops empty parts and returns the generic over-stock message when nothing is left.
    /// </summary>
    private static string FormatDecision(string text){var parts=new List<string>();foreach(var source in text.Split(';')){var clean=source.Trim();if(clean=="продавець підтвердив")clean=Infrastructure.LocalizationService.T("Підтверджено продавцем"); else if(clean.StartsWith("підтвердив користувач #",StringComparison.Ordinal))clean=Infrastructure.LocalizationService.T("Підтверджено уповноваженим користувачем");if(clean.Length>0)parts.Add(clean);}return parts.Count==0?Infrastructure.LocalizationService.T("Продаж проведено понад залишок"):string.Join("; ",parts);}
}
