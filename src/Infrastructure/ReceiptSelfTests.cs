/*
 * Self-tests for receipt printing and receipt templates, each a static Run that asserts through
 * Check and Throws. The printing test captures a receipt from an in-memory sale and drives
 * AfterSaleReceiptDispatcher with a counting print action instead of a printer. It also
 * round-trips settings through a file in a fresh temporary folder, which it deletes afterwards.
 * The template test validates presets and bad templates in memory and uses the on-disk library
 * only when the QA data directory is in effect.
 */
using System;
using System.Collections.Generic;
using System.IO;
using OutPOSt.Models;
using static OutPOSt.Infrastructure.SelfTestChecks;

namespace OutPOSt.Infrastructure
{
    /// <summary>
    /// Merchandise receipt after a sale: a frozen snapshot, the Off/Ask/Automatic modes, one print
    /// job per sale, a printer failure that leaves the receipt intact, and settings that keep only
    /// supported values.
    /// </summary>
    internal static class ReceiptPrintingSelfTest
    {
        internal static void Run()
        {
            var sale = new Sale { Id = 901, Number = "QA-901", Status = "Posted", CreatedAt = DateTime.Now, Subtotal = 20m, TotalAmount = 20m };
            sale.Items.Add(new SaleItem { ProductName = "QA receipt", Quantity = 2m, UnitPrice = 10m, LineTotal = 20m });
            sale.Payments.Add(new Payment { PaymentType = "Cash", Amount = 20m });
            // The second argument comes back as the receipt's Change, 5 here.
            var receipt = MerchandiseReceipt.Capture(sale, 5m);
            // The sale is changed after capture; the receipt must still show quantity 2 and total
            // 20.
            sale.Items[0].Quantity = 3m;
            sale.TotalAmount = 30m;
            Check(receipt.Lines[0].Quantity == 2m && receipt.Total == 20m && receipt.Change == 5m, "Receipt snapshot followed a later change of the sale.");
            Throws<InvalidOperationException>(() => MerchandiseReceipt.Capture(new Sale { Id = 902, Status = "Draft" }), "A receipt was captured from an unposted sale.");

            int printed = 0;
            // Counts print calls so each mode can be checked without a printer.
            Action<MerchandiseReceipt, ReceiptPrintSettings> print = (r, s) => printed++;
            // Off must not print even though the consent callback would answer yes.
            Check(new AfterSaleReceiptDispatcher().Dispatch(receipt, new ReceiptPrintSettings { Mode = ReceiptAfterSaleMode.Off }, r => true, print) == ReceiptDispatchResult.Off && printed == 0, "Off mode printed.");
            Check(new AfterSaleReceiptDispatcher().Dispatch(receipt, new ReceiptPrintSettings { Mode = ReceiptAfterSaleMode.Ask }, r => false, print) == ReceiptDispatchResult.Declined && printed == 0, "Ask mode printed without consent.");
            // One dispatcher instance serves both automatic dispatches: the first prints, and the
            // second for the same receipt must return AlreadyHandled and leave the count at 1.
            var automatic = new AfterSaleReceiptDispatcher();
            var auto = new ReceiptPrintSettings { Mode = ReceiptAfterSaleMode.Automatic };
            Check(automatic.Dispatch(receipt, auto, null, print) == ReceiptDispatchResult.Printed && printed == 1, "Automatic mode did not print.");
            Check(automatic.Dispatch(receipt, auto, null, print) == ReceiptDispatchResult.AlreadyHandled && printed == 1, "One sale produced a second print job.");
            // A new dispatcher is used so the receipt already handled above does not short-circuit
            // the call; the IOException from the print action must reach the caller.
            Throws<IOException>(() => new AfterSaleReceiptDispatcher().Dispatch(receipt, auto, null, (r, s) => { throw new IOException("QA printer offline"); }), "Printer failure was swallowed.");
            Check(receipt.Total == 20m && receipt.Lines.Count == 1, "Printer failure changed the receipt.");

            string folder = Path.Combine(Path.GetTempPath(), "OutPOSt-ReceiptQA-" + Guid.NewGuid().ToString("N"));
            try
            {
                string path = Path.Combine(folder, "receipt.ini");
                var service = new ReceiptPrintSettingsService(path);
                // The footer holds a line break, which must survive the save and load.
                service.Save(new ReceiptPrintSettings { Mode = ReceiptAfterSaleMode.Ask, PaperWidthMm = 58, FooterText = "QA\nfooter" });
                var loaded = service.Load();
                Check(loaded.Mode == ReceiptAfterSaleMode.Ask && loaded.PaperWidthMm == 58 && loaded.FooterText == "QA\nfooter", "Receipt settings did not survive a save.");
                // Overwrites the file with an undefined mode and a width outside the supported
                // set; Load must fall back to Off and 80 mm.
                File.WriteAllText(path, "Mode=99\nPaperWidthMm=77\n");
                loaded = service.Load();
                Check(loaded.Mode == ReceiptAfterSaleMode.Off && loaded.PaperWidthMm == 80, "Unsupported receipt settings were accepted.");
            }
            finally
            {
                // Cleanup errors are ignored so they cannot replace the result of the checks.
                try { if (Directory.Exists(folder)) Directory.Delete(folder, true); } catch (IOException) { }
            }
        }
    }

    /// <summary>
    /// Receipt templates: the schema validation guards every protected field, only administrators
    /// manage the library, and (in a QA data folder only) a save keeps the earlier version for
    /// undo, archiving hides a template and an import never overwrites one.
    /// </summary>
    internal static class ReceiptTemplateSelfTest
    {
        internal static void Run()
        {
            var preset = ReceiptTemplateSchema.Preset(58);
            ReceiptTemplateSchema.Validate(preset);
            Check(preset.PaperWidthMm == 58 && preset.Fields.Count > 0, "58 mm preset is not a valid template.");
            // The id "../evil" is not a 32-digit GUID string and must be rejected.
            Throws<InvalidDataException>(() => ReceiptTemplateSchema.Validate(new ReceiptTemplate { Id = "../evil", Name = "QA", Fields = preset.Fields }), "A template id outside the schema was accepted.");
            Throws<InvalidDataException>(() => ReceiptTemplateSchema.Validate(new ReceiptTemplate { Name = "QA", PaperWidthMm = 81, Fields = preset.Fields }), "An unsupported paper width was accepted.");
            // Nine bytes that start with neither the PNG nor the JPEG signature.
            Throws<InvalidDataException>(() => ReceiptTemplateSchema.Validate(new ReceiptTemplate { Name = "QA", Fields = preset.Fields, LogoBase64 = Convert.ToBase64String(new byte[] { 1, 2, 3, 4, 5, 6, 7, 8, 9 }) }), "A logo that is neither PNG nor JPEG was accepted.");
            var cashier = new User { Id = 7, RoleCode = "Cashier", IsActive = true };
            Throws<UnauthorizedAccessException>(() => new ReceiptTemplateLibrary().Save(preset, cashier), "A cashier saved a receipt template.");

            // The steps below write templates, history and an export file into the data directory,
            // so they run only with a QA data folder.
            if (!AppPaths.IsQaDataDirectoryOverridden) return;
            var admin = new User { Id = 1, RoleCode = "Admin", IsActive = true };
            var library = new ReceiptTemplateLibrary();
            library.Save(preset, admin);
            preset.Name = "QA змінений";
            // Saving the same id a second time under a new name must leave one history copy that
            // still holds the old name.
            library.Save(preset, admin);
            Check(library.History(preset.Id).Count == 1 && library.LoadHistory(preset.Id, library.History(preset.Id)[0]).Name != preset.Name, "The earlier template version was not kept for undo.");
            string exported = Path.Combine(Path.GetTempPath(), "OutPOSt-ReceiptTemplate-" + Guid.NewGuid().ToString("N") + ".json");
            try
            {
                library.Export(preset.Id, exported, admin);
                // Importing the exported copy must create a new id and leave the original template
                // with its changed name.
                var imported = library.Import(exported, admin);
                Check(imported.Id != preset.Id && library.Load(preset.Id).Name == "QA змінений", "Import overwrote an existing template.");
            }
            finally
            {
                File.Delete(exported);
            }
            library.Archive(preset.Id, admin);
            Check(!library.List(false).Exists(x => x.Id == preset.Id) && library.List(true).Exists(x => x.Id == preset.Id), "Archived template stayed in the main list.");
        }
    }
}
