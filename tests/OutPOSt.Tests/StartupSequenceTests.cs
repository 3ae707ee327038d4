/*
 * Runs the program's start steps against a throwaway data folder, then checks that the Lite PIN
 * and settings persist. Start is called first in each test and opens a cash shift for the local
 * operator. The second test shows a manual backup bringing back a currency that was changed after
 * the backup was made.
 */
using System;
using System.Collections.Generic;
using OutPOSt.Data;
using OutPOSt.Infrastructure;
using OutPOSt.Models;
using Xunit;

namespace OutPOSt.Tests;

/// <summary>
/// The start's non-window steps in the order App_OnStartup runs them, and the Lite settings jobs,
/// on a temporary data folder.
/// </summary>
[Collection("DataFolder")]
public sealed class StartupSequenceTests : IDisposable
{
    /// <summary>
    /// The DataFolder collection keeps these tests from running in parallel while they share the
    /// data-folder environment variable.
    /// </summary>
    private readonly TempDataFolder _data = new TempDataFolder("OutPOSt-start-");

    public void Dispose() => _data.Dispose();

    private static User Start()
    {
        AppPaths.EnsureDataLayoutAndMigrateLegacy();
        Assert.True(new StartupRecoveryService().InspectPreviousSession().DatabaseWasHealthy);
        Database.Initialize();
        AccountingCurrency.Load();
        var owner = LiteEdition.LocalOperator();
        LiteEdition.EnsureLocalCashShift(owner.Id);
        return owner;
    }

    [Fact]
    public void StartOpensTheShiftThenSetsUpAndChecksThePin()
    {
        Start();
        Assert.NotNull(new CashRepository().GetOpenShift(1));
        var access = new LiteAccessService();
        Assert.True(access.NeedsSetup);
        access.Configure(null, "2468");
        Assert.False(new LiteAccessService().NeedsSetup);
        // Fresh service instances are used here, so the PIN must have been stored, not kept in
        // memory.
        Assert.True(new LiteAccessService().Verify("2468"));
        Assert.False(new LiteAccessService().Verify("1357"));
    }

    [Fact]
    public void SettingsSaveLanguageAndCurrencyAndABackupRestoresThem()
    {
        var owner = Start();
        new LanguageSettingsService().Save(new LanguageSettings { LanguageCode = "en" });
        Assert.Equal("en", new LanguageSettingsService().Load().LanguageCode);
        new PurchaseCurrencySettingsRepository().Save("EUR", new Dictionary<string, decimal?>(), owner.Id);
        // Load is called again before reading CurrentCode so the saved currency is picked up.
        AccountingCurrency.Load();
        Assert.Equal("EUR", AccountingCurrency.CurrentCode);
        LocalizationService.Initialize("en");
        // In English the " грн" suffix becomes the current code, giving "12.50 EUR"; the finally
        // block resets the locale to "uk".
        try { Assert.Equal("12.50 EUR", "12.50" + LocalizationService.T(" грн")); }
        finally { LocalizationService.Initialize("uk"); }

        var backups = new BackupService();
        var backup = backups.CreateManualBackup();
        Assert.Equal("ok", backups.VerifyBackup(backup.FilePath), ignoreCase: true);
        // Switching to UAH after the backup lets the EUR check after Restore show the backup's
        // value came back.
        new PurchaseCurrencySettingsRepository().Save("UAH", new Dictionary<string, decimal?>(), owner.Id);
        backups.Restore(backup.FilePath);
        AccountingCurrency.Load();
        Assert.Equal("EUR", AccountingCurrency.CurrentCode);
    }
}
