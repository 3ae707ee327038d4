/*
 * Checks the arithmetic and validation of model types and static helpers in memory, with no
 * database. Covered are fiscal leg and routing totals, negative-stock filtering, oversell flags,
 * kind and unit normalisation, and purchase currency conversion and session checks.
 */
using System.Collections.Generic;
using OutPOSt.Models;
using Xunit;

namespace OutPOSt.Tests;

/// <summary>
/// Rules written in the Models classes that sales, purchases and fiscal routing rest on.
/// </summary>
public class ModelsTests
{
    [Fact]
    public void FiscalLegTotalRoundsMidpointsAwayFromZero()
    {
        // 10.003 + 0.002 sums to 10.005, a midpoint at two decimals. The expected 10.01 rules out
        // banker's rounding, which would give 10.00.
        var leg = new FiscalLegPlan
        {
            Items = new List<FiscalLegItemPlan>
            {
                new FiscalLegItemPlan { LineTotal = 10.003m },
                new FiscalLegItemPlan { LineTotal = 0.002m }
            }
        };
        // The refund leg covers the negative side: -10.005 must become -10.01, away from zero
        // rather than toward it.
        var refund = new FiscalLegPlan { Items = new List<FiscalLegItemPlan> { new FiscalLegItemPlan { LineTotal = -10.005m } } };

        Assert.Equal(10.01m, leg.TotalAmount);
        Assert.Equal(-10.01m, refund.TotalAmount);
    }

    [Fact]
    public void RoutingPlanSumsRoundedLegsAndNeedsAtLeastOneLeg()
    {
        // A plan with no legs is invalid even with no errors and a zero sale total.
        var empty = new FiscalRoutingPlan { SaleTotal = 0m };
        Assert.False(empty.IsValid);

        var plan = new FiscalRoutingPlan { SaleTotal = 20.01m };
        plan.Legs.Add(new FiscalLegPlan { Items = { new FiscalLegItemPlan { LineTotal = 10.005m } } });
        plan.Legs.Add(new FiscalLegPlan { Items = { new FiscalLegItemPlan { LineTotal = 10.005m } } });

        // IsValid stays true although PlannedTotal and SaleTotal differ. Here validity rests on
        // having legs and no errors, not on matching totals.
        Assert.True(plan.IsValid);
        Assert.True(plan.IsSplit);
        // Each leg rounds up to 10.01, so the plan is a cent above the sale total.
        Assert.Equal(20.02m, plan.PlannedTotal);

        // Any entry in Errors makes the plan invalid, even with legs present.
        plan.Errors.Add("no profile");
        Assert.False(plan.IsValid);
    }

    [Fact]
    public void NegativeStockIgnoresRoundingResidueAndExceptions()
    {
        // Row 1 projects -0.00005, which NegativeRows is expected to skip as rounding residue. Row
        // 3 is negative but marked as an exception.
        var evaluation = new NegativeStockEvaluation
        {
            Rows = new List<NegativeStockEvaluationRow>
            {
                new NegativeStockEvaluationRow { ProductId = 1, CurrentStock = 1.5m, SaleQuantity = 1.50005m, ProjectedStock = -0.00005m },
                new NegativeStockEvaluationRow { ProductId = 2, CurrentStock = 2m, SaleQuantity = 3.5m, ProjectedStock = -1.5m, UnitName = "кг" },
                new NegativeStockEvaluationRow { ProductId = 3, CurrentStock = 0m, SaleQuantity = 1m, ProjectedStock = -1m, IsException = true }
            }
        };

        Assert.Equal(new long[] { 2, 3 }, evaluation.NegativeRows.ConvertAll(x => x.ProductId));
        // NegativeRows keeps exception row 3, but RestrictedRows drops it, so only row 2 restricts
        // the sale.
        Assert.Equal(new long[] { 2 }, evaluation.RestrictedRows.ConvertAll(x => x.ProductId));
        // The transition reads current stock, an arrow, then projected stock and unit: 2, -1.5,
        // "кг".
        Assert.Equal("2 → -1.5 кг", evaluation.RestrictedRows[0].StockTransition);
    }

    [Fact]
    public void SaleLineFlagsOversellOfGoodsButNeverOfServices()
    {
        // Selling 1.00005 from a stock of 1 leaves only residue and is not flagged. Selling 2
        // leaves -1 and is flagged.
        var goods = new SaleItem { ItemKind = CatalogItemKinds.Goods, AvailableStock = 1m, Quantity = 1.00005m };
        Assert.False(goods.IsProjectedNegative);
        goods.Quantity = 2m;
        Assert.True(goods.IsProjectedNegative);

        var service = new SaleItem { ItemKind = CatalogItemKinds.Service, AvailableStock = 0m, Quantity = 5m };
        Assert.False(service.IsProjectedNegative);
        // A service shows a dash instead of a projected stock figure.
        Assert.Equal("—", service.ProjectedStockDisplay);
    }

    [Fact]
    public void CatalogKindAcceptsOnlyExactNames()
    {
        Assert.Equal(CatalogItemKinds.Goods, CatalogItemKinds.Normalize(null));
        Assert.Equal(CatalogItemKinds.Service, CatalogItemKinds.Normalize("Service"));
        // Only the exact casing passes, so the lower-case name throws.
        Assert.Throws<System.ArgumentException>(() => CatalogItemKinds.Normalize("service"));
    }

    [Fact]
    public void UnitsNormalizeAndOnlyPiecesAndServicesAreWholeUnits()
    {
        // Blank input falls back to "шт", and " КГ " is trimmed and lower-cased. Null and "посл."
        // count as whole units, while litres step by 0.1.
        Assert.Equal("шт", UnitRules.Normalize("  "));
        Assert.Equal("кг", UnitRules.Normalize(" КГ "));
        Assert.False(UnitRules.IsMeasuredUnit(null));
        Assert.False(UnitRules.IsMeasuredUnit("посл."));
        Assert.True(UnitRules.IsMeasuredUnit("кг"));
        Assert.Equal(0.1m, UnitRules.DefaultStep("л"));
        Assert.False(UnitRules.IsValidQuantity("шт", 0m));
    }

    [Fact]
    public void PurchaseCurrencyConvertsToBaseAtFourDecimals()
    {
        // 12.345 × 41.1234 = 507.668373, kept to four decimals as 507.6684. The code " usd " is
        // accepted after trimming and upper-casing.
        Assert.Equal(507.6684m, PurchaseCurrency.ToBase(12.345m, " usd ", 41.1234m, "UAH"));
        // A base-currency cost keeps all its decimals.
        Assert.Equal(10.00005m, PurchaseCurrency.ToBase(10.00005m, "UAH", 1m, "UAH"));
        // A seven-decimal rate is refused, as is the base currency at rate 2 and the unknown code
        // "XYZ".
        Assert.Throws<System.InvalidOperationException>(() => PurchaseCurrency.ValidateRate("USD", 41.1234567m, "UAH"));
        Assert.Throws<System.InvalidOperationException>(() => PurchaseCurrency.ValidateRate("UAH", 2m, "UAH"));
        Assert.Throws<System.InvalidOperationException>(() => PurchaseCurrency.Normalize("XYZ"));
    }

    [Fact]
    public void PurchaseSessionValidationChecksEveryForeignLine()
    {
        // A base-currency session given in lower case is repaired rather than refused: the rate
        // becomes 1 and the foreign cost is cleared.
        var baseSession = new PurchaseSession { CurrencyCode = "uah", BaseCurrencyCode = "UAH", ExchangeRate = 40m };
        baseSession.Items.Add(new PurchaseItem { UnitCost = 10m, ForeignUnitCost = 0.25m });
        PurchaseCurrency.ValidateSession(baseSession);
        Assert.Equal(1m, baseSession.ExchangeRate);
        Assert.Null(baseSession.Items[0].ForeignUnitCost);

        // 2 USD × 41.5 = 83, which matches UnitCost, so this line passes.
        var usd = new PurchaseSession { CurrencyCode = "USD", BaseCurrencyCode = "UAH", ExchangeRate = 41.5m };
        usd.Items.Add(new PurchaseItem { ForeignUnitCost = 2m, UnitCost = 83m });
        PurchaseCurrency.ValidateSession(usd);

        // 3 × 41.5 = 124.5, so a UnitCost of 124 fails. The replacement line has no foreign cost
        // at all, which also fails in a foreign session.
        usd.Items.Add(new PurchaseItem { ForeignUnitCost = 3m, UnitCost = 124m });
        Assert.Throws<System.InvalidOperationException>(() => PurchaseCurrency.ValidateSession(usd));
        usd.Items[1] = new PurchaseItem { UnitCost = 124.5m };
        Assert.Throws<System.InvalidOperationException>(() => PurchaseCurrency.ValidateSession(usd));
    }
}
