/*
 * Data shapes for working with a serial fiscal register: connection settings and behaviour
 * switches, passwords, device status, product records read from the register, and rows comparing
 * local products with register products. It also holds results from fiscalization, reconciliation,
 * port probing, Windows driver inspection and queue history. MiniT400TaxGroups converts between
 * tax numbers 1..5 and protocol groups 0..4. Several types derive their state or text from their
 * fields. Product flags decode the weight mark and the tax group, device info picks a driver state
 * by a fixed precedence, and the inspection picks a preferred device. Status codes map to
 * localized labels and fall back to the raw code.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace OutPOSt.Models
{
    /// <summary>
    /// Tax numbers 1..5 map one-to-one onto protocol groups 0..4 by subtracting or adding one.
    /// </summary>
    public static class MiniT400TaxGroups
    {
        /// <summary>
        /// Lies inside the 1..5 range and converts to protocol group 1.
        /// </summary>
        public const int DefaultTaxNumber = 2;
        public const int MinimumTaxNumber = 1;
        public const int MaximumTaxNumber = 5;

        public static bool IsValidTaxNumber(int value) => value >= MinimumTaxNumber && value <= MaximumTaxNumber;

        /// <summary>
        /// Throws ArgumentOutOfRangeException for anything outside 1..5; for example 2 gives 1 and
        /// 5 gives 4.
        /// </summary>
        public static int ToProtocolGroup(int taxNumber)
        {
            if (!IsValidTaxNumber(taxNumber)) throw new ArgumentOutOfRangeException(nameof(taxNumber));
            return taxNumber - 1;
        }

        /// <summary>
        /// Inverse of ToProtocolGroup, accepting only 0..4; for example 0 gives 1. The literal 4
        /// equals MaximumTaxNumber minus one.
        /// </summary>
        public static int ToTaxNumber(int protocolGroup)
        {
            if (protocolGroup < 0 || protocolGroup > 4) throw new ArgumentOutOfRangeException(nameof(protocolGroup));
            return protocolGroup + 1;
        }
    }

    /// <summary>
    /// Serial connection parameters and behaviour switches. The property initializers supply the
    /// defaults for a new instance.
    /// </summary>
    public sealed class MiniT400Settings
    {
        public const int NonExcisableTaxGroup = 0;
        /// <summary>
        /// The default debt payment type sits at the bottom of the programmable range 3..7 defined
        /// just below.
        /// </summary>
        public const int DefaultDebtPaymentType = 3;
        public const int MinimumProgrammablePaymentType = 3;
        public const int MaximumProgrammablePaymentType = 7;

        public bool Enabled { get; set; }
        public string PortName { get; set; } = string.Empty;
        public int BaudRate { get; set; } = 115200;
        /// <summary>
        /// Parity is held as a name string rather than an enum value.
        /// </summary>
        public string Parity { get; set; } = "None";
        public int StopBits { get; set; } = 1;
        public int ReadTimeoutMs { get; set; } = 3000;
        public int WriteTimeoutMs { get; set; } = 3000;
        public int CashierNumber { get; set; } = 1;
        public bool FiscalizeSales { get; set; }
        public bool ShowSalesFiscalStatus { get; set; } = true;
        public bool AskXReportOnShiftOpen { get; set; }
        public bool AskZReportOnShiftClose { get; set; }
        public int TaxGroup { get; set; }
        public int Department { get; set; }
        public bool VerifyProductWrites { get; set; } = true;
        public bool AutoSyncPurchaseProducts { get; set; } = true;

        public int DebtPaymentType { get; set; } = DefaultDebtPaymentType;
        public bool DisableRroQuantityAccounting { get; set; } = true;
    }

    /// <summary>
    /// The cashier and report passwords are held as unsigned integers, kept apart from
    /// MiniT400Settings.
    /// </summary>
    public sealed class MiniT400Secrets
    {
        public uint CashierPassword { get; set; }
        public uint ReportPassword { get; set; }
    }

    public sealed class MiniT400ReportResult
    {
        /// <summary>
        /// NeedsReview and AlreadyClosed are separate flags set alongside Success rather than
        /// values of one state.
        /// </summary>
        public bool Success { get; set; }
        public bool NeedsReview { get; set; }
        public bool AlreadyClosed { get; set; }
        public string Message { get; set; }
    }

    /// <summary>
    /// A snapshot of register state together with the round-trip time and a message for display.
    /// </summary>
    public sealed class MiniT400Status
    {
        public bool Connected { get; set; }
        public string Signature { get; set; }
        public bool ShiftOpen { get; set; }
        public bool ReceiptOpen { get; set; }
        public bool ReturnReceipt { get; set; }
        /// <summary>
        /// The 23-hour and 24-hour flags are stored independently of each other.
        /// </summary>
        public bool ShiftOver23Hours { get; set; }
        public bool ShiftOver24Hours { get; set; }
        public uint ThroughShiftNumber { get; set; }
        public ushort FiscalShiftNumber { get; set; }
        public uint LastClosedReceiptNumber { get; set; }
        /// <summary>
        /// GoodsUsed and GoodsMax give the used and total product slots as unsigned 16-bit counts.
        /// </summary>
        public ushort GoodsUsed { get; set; }
        public ushort GoodsMax { get; set; }
        public byte CashierNumber { get; set; }
        public uint MonitorErrorMask { get; set; }
        public long ResponseTimeMs { get; set; }
        public string Message { get; set; }
    }

    /// <summary>
    /// A product record as stored in the register. AdditionalFlags packs the weight mark and the
    /// tax group into one byte.
    /// </summary>
    public sealed class MiniT400Product
    {
        public uint Code { get; set; }
        public byte AdditionalFlags { get; set; }
        public byte Department { get; set; }
        public uint PriceKopecks { get; set; }
        public ulong Barcode { get; set; }
        public string Name { get; set; }
        public uint Quantity1000 { get; set; }
        /// <summary>
        /// Bit 0x08 marks a weighted item; for example flags 0x0A are weighted with tax group 2.
        /// </summary>
        public bool IsWeighted => (AdditionalFlags & 0x08) != 0;
        /// <summary>
        /// The low three bits give 0..7. Only 0..4 pass MiniT400TaxGroups.ToTaxNumber, so 5..7
        /// would throw there.
        /// </summary>
        public int TaxGroup => AdditionalFlags & 0x07;
        /// <summary>
        /// Decimal division keeps the value exact; for example 12345 gives 123.45.
        /// </summary>
        public decimal PriceUah => PriceKopecks / 100m;
    }

    /// <summary>
    /// One comparison row between a local product and a register product. The nullable fields allow
    /// a row to carry data from only one side, as the MissingInRro and OnlyRro statuses require.
    /// </summary>
    public sealed class MiniT400SyncRow
    {
        public bool IsSelected { get; set; }
        public long? ProductId { get; set; }
        public string InternalCode { get; set; }
        public uint? RroCode { get; set; }
        public string ProductName { get; set; }
        public decimal? OutpostPrice { get; set; }
        public decimal? RroPrice { get; set; }
        public int? OutpostTaxNumber { get; set; }
        public int? RroTaxNumber { get; set; }
        public string RroName { get; set; }
        public string Barcode { get; set; }
        public byte? RroAdditionalFlags { get; set; }
        public byte? RroDepartment { get; set; }
        public ulong? RroBarcode { get; set; }
        public uint? RroQuantity1000 { get; set; }
        public string Status { get; set; }

        /// <summary>
        /// Maps status codes to localized labels, and combined codes name each differing aspect in
        /// the order price, weight, tax. Matching is exact and case-sensitive; an unknown code is
        /// shown as is, and null is shown as a dash.
        /// </summary>
        public string StatusDisplay => Status switch
        {
            "Match" => OutPOSt.Infrastructure.LocalizationService.T("Збігається"),
            "MissingInRro" => OutPOSt.Infrastructure.LocalizationService.T("Немає в РРО"),
            "PriceDiff" => OutPOSt.Infrastructure.LocalizationService.T("Ціна відрізняється"),
            "WeightDiff" => OutPOSt.Infrastructure.LocalizationService.T("Ознака вагового товару відрізняється"),
            "PriceWeightDiff" => OutPOSt.Infrastructure.LocalizationService.T("Ціна та ознака вагового відрізняються"),
            "TaxDiff" => OutPOSt.Infrastructure.LocalizationService.T("Податкова група відрізняється"),
            "PriceTaxDiff" => OutPOSt.Infrastructure.LocalizationService.T("Ціна та податкова група відрізняються"),
            "WeightTaxDiff" => OutPOSt.Infrastructure.LocalizationService.T("Вагова ознака та податкова група відрізняються"),
            "PriceWeightTaxDiff" => OutPOSt.Infrastructure.LocalizationService.T("Ціна, вагова ознака і податок відрізняються"),
            "DataDiff" => OutPOSt.Infrastructure.LocalizationService.T("Дані відрізняються"),
            "CodeDiff" => OutPOSt.Infrastructure.LocalizationService.T("Код РРО треба зіставити"),
            "Mapped" => OutPOSt.Infrastructure.LocalizationService.T("Код РРО зіставлено"),
            "OnlyRro" => OutPOSt.Infrastructure.LocalizationService.T("Є лише в РРО"),
            _ => Status ?? "—"
        };
    }

    public sealed class MiniT400FiscalizationResult
    {
        /// <summary>
        /// Internal, so only code in the same assembly can read or set it, unlike the other
        /// members.
        /// </summary>
        internal bool SafeAutoRetry { get; set; }
        public int AttemptCount { get; set; }
        public bool Success { get; set; }
        public bool NeedsReview { get; set; }
        public bool Blocked { get; set; }
        public MiniT400FailureScope FailureScope { get; set; }
        public long SaleId { get; set; }
        public long ReturnId { get; set; }
        /// <summary>
        /// The receipt numbers before and after are nullable, so a result can lack either one.
        /// </summary>
        public uint? ReceiptNumberBefore { get; set; }
        public uint? ReceiptNumberAfter { get; set; }
        public string Message { get; set; }
    }

    public sealed class MiniT400CommandErrorState
    {
        public byte ErrorNumber { get; set; }
        public string Message { get; set; }
        /// <summary>
        /// Carries the register's monitor error mask together with the error number and text.
        /// </summary>
        public uint MonitorErrorMask { get; set; }
        public bool ResetRequested { get; set; }
    }

    /// <summary>
    /// Counters only; nothing here relates Updated to the difference counts.
    /// </summary>
    public sealed class MiniT400PriceReconcileResult
    {
        public int Checked { get; set; }
        public int Updated { get; set; }
        public int PriceDifferences { get; set; }
        public int WeightDifferences { get; set; }
        public int TaxDifferences { get; set; }
        public int MissingInRro { get; set; }
    }

    public sealed class MiniT400PurchaseSessionSyncResult
    {
        public string SessionNumber { get; set; }
        public int Total { get; set; }
        public int Created { get; set; }
        public int Updated { get; set; }
        public int Unchanged { get; set; }
        /// <summary>
        /// Computed on read rather than stored; for example 2 created, 3 updated and 5 unchanged
        /// give 10, which can be compared with the separately set Total.
        /// </summary>
        public int Processed => Created + Updated + Unchanged;
    }

    public sealed class MiniT400PurchaseSessionPreviewResult
    {
        public string SessionNumber { get; set; }
        public int Total { get; set; }
        public int MissingInRro { get; set; }
        public int PriceDifferences { get; set; }
        public int WeightDifferences { get; set; }
        public int TaxDifferences { get; set; }
        public int Changed { get; set; }
        public int Unchanged { get; set; }
        /// <summary>
        /// Adds only MissingInRro and Changed; for example 4 missing and 6 changed give 10.
        /// Unchanged and the per-aspect difference counts are not included.
        /// </summary>
        public int Affected => MissingInRro + Changed;
    }

    public sealed class MiniT400PortProbeResult
    {
        public string PortName { get; set; }
        public int BaudRate { get; set; }
        public string Parity { get; set; }
        public int StopBits { get; set; }
        public bool Success { get; set; }
        public string Signature { get; set; }
        public uint? LastReceiptNumber { get; set; }
        public long ElapsedMs { get; set; }
        public string Error { get; set; }
        public int AttemptCount { get; set; }
        public string FailureKind { get; set; }
        /// <summary>
        /// Builds baud, parity, data bits and stop bits. A blank parity reads as None, data bits
        /// are always 8, and stop bits show 2 only when exactly 2, otherwise 1. For example 115200
        /// with null parity and 0 stop bits gives "115200 None/8/1".
        /// </summary>
        public string SerialProfile =>
            BaudRate + " " + (string.IsNullOrWhiteSpace(Parity) ? "None" : Parity) + "/8/" +
            (StopBits == 2 ? 2 : 1);
        /// <summary>
        /// On success it shows port, profile, signature and elapsed milliseconds, using a fixed
        /// model name when the signature is blank. On failure the text depends on FailureKind:
        /// "Busy" and "Protocol" get their own text, and any other value reads as no answer after
        /// AttemptCount profiles. Error is appended, or a generic unknown-error text when it is
        /// null.
        /// </summary>
        public string Display => Success
            ? $"{PortName} @ {SerialProfile} — {(string.IsNullOrWhiteSpace(Signature) ? "MINI-T400ME" : Signature)} ({ElapsedMs}{OutPOSt.Infrastructure.LocalizationService.T(" мс)")}"
            : $"{PortName} — {(FailureKind == "Busy" ? OutPOSt.Infrastructure.LocalizationService.T("порт зайнятий або недоступний") : FailureKind == "Protocol" ? OutPOSt.Infrastructure.LocalizationService.T("отримано неочікувані дані") : OutPOSt.Infrastructure.LocalizationService.T("немає відповіді після ") + AttemptCount + OutPOSt.Infrastructure.LocalizationService.T(" профілів"))}: {(Error ?? OutPOSt.Infrastructure.LocalizationService.T("невідома помилка"))}";
    }

    public sealed class MiniT400WindowsDeviceInfo
    {
        public string DeviceId { get; set; }
        public string FriendlyName { get; set; }
        public string PnpStatus { get; set; }
        public string ServiceName { get; set; }
        public string Manufacturer { get; set; }
        public uint ConfigManagerErrorCode { get; set; }
        /// <summary>
        /// Both arrays start empty rather than null.
        /// </summary>
        public string[] HardwareIds { get; set; } = new string[0];
        public string[] CompatibleIds { get; set; } = new string[0];
        public bool Present { get; set; }
        public string ComPort { get; set; }
        public bool DriverMetadataAvailable { get; set; }
        public bool IsDriverSigned { get; set; }
        public string DriverProvider { get; set; }
        public string DriverSigner { get; set; }
        public string DriverInfName { get; set; }
        public string DriverVersion { get; set; }

        /// <summary>
        /// True only when the service is usbser and the INF is usbser.inf, compared without regard
        /// to case; either match alone is not enough.
        /// </summary>
        public bool UsesInboxUsbser =>
            string.Equals(ServiceName, "usbser", StringComparison.OrdinalIgnoreCase) &&
            string.Equals(DriverInfName, "usbser.inf", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Checks run in a fixed order and the first match wins. For example, a present device with
        /// error code 0, a COM port, a non-inbox driver, available metadata and a signed driver
        /// gets UnsupportedDriver.
        /// </summary>
        public MiniT400DriverState DriverState
        {
            get
            {
                if (!Present) return MiniT400DriverState.DeviceDisconnected;
                if (ConfigManagerErrorCode != 0) return MiniT400DriverState.PnpError;
                if (string.IsNullOrWhiteSpace(ComPort)) return MiniT400DriverState.NoComPort;
                if (UsesInboxUsbser) return MiniT400DriverState.ReadyMicrosoftInboxUsbser;
                if (!DriverMetadataAvailable) return MiniT400DriverState.MetadataUnavailable;
                if (!IsDriverSigned) return MiniT400DriverState.UnsignedThirdPartyDriver;
                return MiniT400DriverState.UnsupportedDriver;
            }
        }

        /// <summary>
        /// Only the inbox usbser state counts as ready; every other state, including a signed
        /// third-party driver, does not.
        /// </summary>
        public bool DriverReady => DriverState == MiniT400DriverState.ReadyMicrosoftInboxUsbser;
    }

    public sealed class MiniT400WindowsInspection
    {
        public DateTime InspectedAt { get; set; }
        public string WindowsName { get; set; }
        public string WindowsVersion { get; set; }
        public bool IsSupportedWindows { get; set; }
        public string InboxUsbserInfPath { get; set; }
        public bool InboxUsbserInfExists { get; set; }
        public string Error { get; set; }
        public List<MiniT400WindowsDeviceInfo> Devices { get; set; } = new List<MiniT400WindowsDeviceInfo>();

        /// <summary>
        /// Puts ready devices first and then present ones. OrderBy is stable, so ties keep list
        /// order. An empty list gives null.
        /// </summary>
        public MiniT400WindowsDeviceInfo PreferredDevice => Devices
            .OrderByDescending(x => x.DriverReady)
            .ThenByDescending(x => x.Present)
            .FirstOrDefault();
    }

    public sealed class MiniT400DriverRepairResult
    {
        public bool Started { get; set; }
        public bool CanceledByUser { get; set; }
        public bool Completed { get; set; }
        public int? ExitCode { get; set; }
        public string Message { get; set; }
    }

    public sealed class MiniT400ReconcileResult
    {
        public string DocumentType { get; set; }
        public long LocalId { get; set; }
        public long? ReceiptBefore { get; set; }
        public long? ReceiptAfter { get; set; }
        public uint CurrentReceiptNumber { get; set; }
        public bool ReceiptOpen { get; set; }
        /// <summary>
        /// SafeToRetry and ConfirmedDone are independent flags, with the expected totals and
        /// fingerprint kept for payment verification.
        /// </summary>
        public bool SafeToRetry { get; set; }
        public bool ConfirmedDone { get; set; }
        public uint? ConfirmedReceiptNumber { get; set; }
        public bool RequiresPaymentVerification { get; set; }
        public uint? CandidateReceiptNumber { get; set; }
        public decimal ExpectedTotal { get; set; }
        public decimal ExpectedCash { get; set; }
        public decimal ExpectedCard { get; set; }
        public string PaymentFingerprint { get; set; }
        public string Message { get; set; }
    }

    public sealed class MiniT400ReceiptPaymentVerification
    {
        public string DocumentType { get; set; }
        public long LocalId { get; set; }
        public uint ReceiptNumber { get; set; }
        public decimal Cash { get; set; }
        public decimal Card { get; set; }
        public bool ReceiptInspected { get; set; }
        public string DocumentFingerprint { get; set; }
    }

    public sealed class MiniT400RecoverySummary
    {
        public int InterruptedSales { get; set; }
        public int InterruptedReturns { get; set; }
        public int RecoveredPreflightSales { get; set; }
        public int RecoveredPreflightReturns { get; set; }
        public int PendingSales { get; set; }
        public int PendingReturns { get; set; }
        public int NeedsReviewSales { get; set; }
        public int NeedsReviewReturns { get; set; }
        /// <summary>
        /// Both totals are computed on read from their two counters.
        /// </summary>
        public int NeedsReviewTotal => NeedsReviewSales + NeedsReviewReturns;
        public int PendingTotal => PendingSales + PendingReturns;
    }

    public sealed class MiniT400DocumentHistoryRow
    {
        public long LocalId { get; set; }
        public string DocumentType { get; set; }
        public string LocalNumber { get; set; }
        public string Status { get; set; }
        public long? ReceiptBefore { get; set; }
        public long? ReceiptAfter { get; set; }
        public string LastError { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime UpdatedAt { get; set; }

        /// <summary>
        /// Only "RETURN", compared without regard to case, is shown as a return; any other value,
        /// including null, is shown as a sale.
        /// </summary>
        public string TypeDisplay =>
            string.Equals(DocumentType, "RETURN", StringComparison.OrdinalIgnoreCase)
                ? OutPOSt.Infrastructure.LocalizationService.T("Повернення")
                : OutPOSt.Infrastructure.LocalizationService.T("Продаж");

        /// <summary>
        /// Matching is exact and case-sensitive. Done shows the receipt number when ReceiptAfter is
        /// set, an unknown status is shown as is, and a blank status is shown as a dash.
        /// </summary>
        public string StatusDisplay => Status switch
        {
            "Pending" => OutPOSt.Infrastructure.LocalizationService.T("Очікує"),
            "Sending" => OutPOSt.Infrastructure.LocalizationService.T("Передача"),
            "Done" => ReceiptAfter.HasValue ? OutPOSt.Infrastructure.LocalizationService.T("Чек №") + ReceiptAfter.Value : OutPOSt.Infrastructure.LocalizationService.T("Завершено"),
            "NeedsReview" => OutPOSt.Infrastructure.LocalizationService.T("Потрібна увага"),
            "Dismissed" => OutPOSt.Infrastructure.LocalizationService.T("Виключено з черги"),
            "Deferred" => OutPOSt.Infrastructure.LocalizationService.T("Очікує погашення"),
            "Ready" => OutPOSt.Infrastructure.LocalizationService.T("Готовий до чека"),
            "Queued" => OutPOSt.Infrastructure.LocalizationService.T("У черзі"),
            "NeedsManualFiscalization" => OutPOSt.Infrastructure.LocalizationService.T("Ручна звірка боргу"),
            _ => string.IsNullOrWhiteSpace(Status) ? "—" : Status
        };
    }
}
