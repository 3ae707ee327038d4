/*
 * Groups the connection options for the CheckBox integration, the credentials kept apart from
 * them, and the status read back after connecting. Settings default to the "Test" environment with
 * PIN-code authentication, a 30-second timeout and retrying of pending sales. Auto-fiscalization
 * and shift linking are off by default.
 */
using System;

namespace OutPOSt.Models
{
    public sealed class CheckBoxSettings
    {
        public bool Enabled { get; set; }
        public string Environment { get; set; } = "Test";
        public string AuthMode { get; set; } = "PinCode";
        public string CashierLogin { get; set; } = string.Empty;
        public int TimeoutSeconds { get; set; } = 30;
        public bool AutoFiscalizeSales { get; set; }
        public bool RetryPendingSales { get; set; } = true;
        public bool LinkCashAndFiscalShifts { get; set; }
    }

    /// <summary>
    /// Credentials sit in their own class apart from the settings, and each one defaults to an
    /// empty string.
    /// </summary>
    public sealed class CheckBoxSecrets
    {
        public string CashierPassword { get; set; } = string.Empty;
        public string CashierPinCode { get; set; } = string.Empty;
        public string LicenseKey { get; set; } = string.Empty;
        public string AccessKey { get; set; } = string.Empty;
    }

    public sealed class CheckBoxConnectionStatus
    {
        public bool Connected { get; set; }
        public string Environment { get; set; }
        public string CashierId { get; set; }
        public string CashierName { get; set; }
        public string ShiftId { get; set; }
        public string ShiftStatus { get; set; }
        public string CashRegisterFiscalNumber { get; set; }
        public string Message { get; set; }
        /// <summary>
        /// A shift counts as open when its status is OPENED, CREATED or OPENING, compared without
        /// regard to case; null or any other status means no open shift.
        /// </summary>
        public bool HasOpenShift =>
            string.Equals(ShiftStatus, "OPENED", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(ShiftStatus, "CREATED", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(ShiftStatus, "OPENING", StringComparison.OrdinalIgnoreCase);
    }
}
