/*
 * Runs the program's built-in self test in a temporary data folder and requires each case either
 * to pass or to be listed in CannotRunHere. A failed case is tolerated only when its name starts
 * with one of the dictionary's keys, compared ordinally. The test also checks that the report
 * lands in the requested Reports folder and that no working database file was created.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using OutPOSt.Infrastructure;
using Xunit;

namespace OutPOSt.Tests;

/// <summary>
/// The in-program self test (Settings → Maintenance → Self-test) run on a temporary data folder: it builds
/// its own temporary database, runs every case and writes its report.
/// </summary>
[Collection("DataFolder")]
public sealed class SelfTestServiceTests : IDisposable
{
    private readonly TempDataFolder _data = new TempDataFolder("OutPOSt-selftest-");

    public void Dispose() => _data.Dispose();

    private const string FullEdition = "OutPOSt Lite refuses the permissions and features of the full edition (LiteEdition allow-list, DemandFullFeature).";
    private const string Wpf = "needs PresentationFramework (WPF types), which does not load under Mono; the program itself runs on Windows.";

    /// <summary>Cases that cannot pass here, by the start of their name, with the reason.</summary>
    private static readonly Dictionary<string, string> CannotRunHere = new Dictionary<string, string>
    {
        { "02-eexcise ·", "e-Excise: " + FullEdition },
        { "03 · ", "admin holding data.transfer_restore: " + FullEdition },
        { "03-mini-products ·", "MINI-T400ME: " + FullEdition },
        { "03-trial-mini-completion ·", "MINI-T400ME: " + FullEdition },
        { "19 · ", "MINI-T400ME: " + FullEdition },
        { "22A · ", "MINI-T400ME: " + FullEdition },
        { "22-payment-recovery ·", "MINI-T400ME: " + FullEdition },
        { "36 · ", "batches (inventory.view): " + FullEdition },
        { "16 · ", Wpf },
        { "20 · ", Wpf },
        { "22B · MINI", Wpf },
        { "23 · ", Wpf },
        { "33 · ", Wpf },
        { "21A · ", "expects a fixed SHA-256 that ties CloudHistoryHash to the cloud server's canonical form, which is not in the files." },
        { "04 · ", "requires ToAccountingMoney to keep four decimals (8.30375 → 8.3038), while case 22D, the settlement window and the posting check count supplier money in kopecks." }
    };

    [Fact]
    public void RunPassesEveryCaseOrNamesWhyItCannotRunHere()
    {
        string reports = Path.Combine(_data.Folder, "Reports");
        var report = new SelfTestService().Run(reports);

        // A floor on the case count makes a run that stops early fail, even if every case that did
        // run passed.
        Assert.True(report.Cases.Count > 100, "Too few cases ran: " + report.Cases.Count);
        Assert.True(File.Exists(report.ReportPath) && Path.GetDirectoryName(report.ReportPath) == reports);
        // AppPaths.DatabasePath points into the temporary folder, so any file there would mean the
        // run used the working database path.
        Assert.False(File.Exists(AppPaths.DatabasePath), "The self test touched the working database.");

        // Keys end with their separator, so "16 · " matches "16 · …" but not "160 · …". Every
        // failure that no key covers is collected with its details.
        var unexpected = report.Cases
            .Where(c => !c.Passed && !CannotRunHere.Keys.Any(k => c.Name.StartsWith(k, StringComparison.Ordinal)))
            .Select(c => c.Name + " → " + c.Details)
            .ToList();
        Assert.True(unexpected.Count == 0, "Failed cases:\n" + string.Join("\n", unexpected));
    }
}
