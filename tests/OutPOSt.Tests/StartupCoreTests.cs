/*
 * Covers PIN access for the lite edition, moving a legacy database file, salted password hashing,
 * the login lockout guard and Ukrainian localization. Each LiteAccessService test calls
 * EnsureDataLayoutAndMigrateLegacy first, before the service reads or writes lite-access.json in
 * AppPaths.DataDirectory. New service instances read the stored state back, which shows that a
 * change persisted.
 */
using System;
using System.IO;
using System.Linq;
using OutPOSt.Infrastructure;
using OutPOSt.Models;
using OutPOSt.Security;
using Xunit;

namespace OutPOSt.Tests;

/// <summary>
/// Start-up core on a temporary data folder, set the way the program allows it: the
/// OUTPOST_QA_DATA_DIRECTORY variable that AppPaths reads.
/// </summary>
[Collection("DataFolder")]
public sealed class StartupCoreTests : IDisposable
{
    private readonly TempDataFolder _data = new TempDataFolder("OutPOSt-core-");

    public void Dispose() => _data.Dispose();

    [Fact]
    public void PinIsSetUpCheckedAndChangedThroughLiteAccess()
    {
        AppPaths.EnsureDataLayoutAndMigrateLegacy();
        var access = new LiteAccessService();
        Assert.True(access.NeedsSetup);

        // First setup passes null as the current PIN. A later change must give the current PIN, so
        // "0000" is refused while "4821" is accepted.
        access.Configure(null, "4821");
        Assert.False(access.NeedsSetup);
        Assert.True(access.Enabled);
        Assert.True(access.Verify("4821"));
        Assert.False(access.Verify("1111"));
        // The stored file must not contain the PIN as plain text.
        Assert.DoesNotContain("4821", File.ReadAllText(Path.Combine(AppPaths.DataDirectory, "lite-access.json")));

        Assert.Throws<InvalidOperationException>(() => access.Configure("0000", "5555"));
        access.Configure("4821", "735190");
        Assert.False(new LiteAccessService().Verify("4821"));
        Assert.True(new LiteAccessService().Verify("735190"));
    }

    [Fact]
    public void FifthWrongPinLocksEvenTheRightOne()
    {
        AppPaths.EnsureDataLayoutAndMigrateLegacy();
        var access = new LiteAccessService();
        access.Configure(null, "2468");
        // Five wrong PINs in a row lock access, and the correct PIN is then refused as well.
        for (int i = 0; i < 5; i++) Assert.False(access.Verify("0000"));
        Assert.False(access.Verify("2468"));
    }

    [Fact]
    public void PinOutsideFourToTwelveDigitsIsRefused()
    {
        AppPaths.EnsureDataLayoutAndMigrateLegacy();
        var access = new LiteAccessService();
        // Refused for two reasons: "123" is too short and "12a4" has a non-digit. NeedsSetup
        // remaining true shows nothing was stored.
        Assert.Throws<InvalidOperationException>(() => access.Configure(null, "123"));
        Assert.Throws<InvalidOperationException>(() => access.Configure(null, "12a4"));
        Assert.True(access.NeedsSetup);
    }

    [Fact]
    public void LegacyDatabaseInDataFolderMovesIntoDatabaseFolder()
    {
        // The legacy location is the data folder root. The migration moves the file into the
        // database folder and keeps its content.
        string legacy = Path.Combine(_data.Folder, AppPaths.DatabaseFileName);
        File.WriteAllText(legacy, "legacy");
        AppPaths.EnsureDataLayoutAndMigrateLegacy();
        Assert.False(File.Exists(legacy));
        Assert.Equal("legacy", File.ReadAllText(AppPaths.DatabasePath));

        // A working database is never overwritten by a leftover legacy file.
        File.WriteAllText(legacy, "stale");
        // A second stale file at the legacy path does not replace the database already in place.
        AppPaths.EnsureDataLayoutAndMigrateLegacy();
        Assert.Equal("legacy", File.ReadAllText(AppPaths.DatabasePath));
    }

    [Fact]
    public void PasswordHashIsSaltedAndVerifiesOnlyTheSamePin()
    {
        // Two hashes of the same PIN differ because each is salted, yet both verify. A malformed
        // hash returns false rather than throwing.
        string first = PasswordHasher.Hash("0000");
        Assert.NotEqual(first, PasswordHasher.Hash("0000"));
        Assert.True(PasswordHasher.Verify("0000", first));
        Assert.False(PasswordHasher.Verify("0001", first));
        Assert.False(PasswordHasher.Verify("0000", "not-a-hash"));
    }

    [Fact]
    public void LoginGuardLocksAfterFiveFailures()
    {
        // A unique login keeps this test's failure count apart from any other state the guard
        // holds. Four failures leave it unlocked, the fifth locks it with a positive wait, and
        // Reset clears the lock.
        string login = "guard-" + Guid.NewGuid().ToString("N");
        for (int i = 0; i < 4; i++) Assert.False(LoginAttemptGuard.RecordFailure(login).IsLocked);
        Assert.True(LoginAttemptGuard.RecordFailure(login).IsLocked);
        Assert.False(LoginAttemptGuard.CanAttempt(login, out var wait));
        Assert.True(wait > TimeSpan.Zero);
        LoginAttemptGuard.Reset(login);
        Assert.True(LoginAttemptGuard.CanAttempt(login, out _));
    }

    [Fact]
    public void UkrainianKeysAreReturnedAsTheyAre()
    {
        // With "uk", keys come back unchanged, Format still fills placeholders, and the native
        // name of en-GB is "English".
        LocalizationService.Initialize("uk");
        Assert.Equal("Продаж", LocalizationService.T("Продаж"));
        Assert.Equal("Разом: 5", LocalizationService.Format("Разом: {0}", 5));
        Assert.Equal("English", LocalizationService.LanguageNativeName("en-GB"));
    }
}
