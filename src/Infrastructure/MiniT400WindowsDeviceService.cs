/*
 * Reads Windows and USB device state through WMI and can rerun PnPUtil with elevation to reapply
 * the usbser.inf from the Windows INF folder. Inspect fills one MiniT400WindowsInspection: it
 * probes the INF file, reads the OS caption and version, then lists matching Plug and Play
 * entities, and ReadDriver adds signed-driver details to each one. Each WMI query sits in its own
 * try block, so one failing query leaves the rest of the inspection filled in, and every failure
 * is appended to a shared error list. RepairWithWindowsInboxDriver reports every outcome as a
 * result object with a message instead of throwing, and logs through MiniT400PaymentDiagnostics.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Text.RegularExpressions;
using OutPOSt.Models;

namespace OutPOSt.Infrastructure
{
    /// <summary>
    /// Finds the MINI-T400ME among the Windows USB devices (WMI), reports its driver and COM port,
    /// and can re-apply the signed Microsoft usbser.inf that ships with Windows. No third-party
    /// driver is ever installed.
    /// </summary>
    public sealed class MiniT400WindowsDeviceService
    {
        /// <summary>
        /// Hardware ID prefixes that IsSupportedHardwareId matches. Instance suffixes such as
        /// "&amp;REV_..." still match because the comparison is StartsWith.
        /// </summary>
        private static readonly string[] SupportedHardwareIds = { "USB\\VID_FFFF&PID_0033", "USB\\VID_FFFF&PID_0005" };
        /// <summary>
        /// Captures "COM" plus digits inside parentheses. In "USB Serial Device (COM6)" group 1 is
        /// "COM6".
        /// </summary>
        private static readonly Regex ComPortPattern = new Regex(@"\((COM\d+)\)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        public static bool IsSupportedHardwareId(string hardwareId)
        {
            // Null or blank input is rejected before Trim runs. Case is ignored, so
            // "usb\vid_ffff&pid_0033&rev_0100" matches.
            return !string.IsNullOrWhiteSpace(hardwareId)
                   && SupportedHardwareIds.Any(x => hardwareId.Trim().StartsWith(x, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>"USB Serial Device (COM6)" gives "COM6"; a name without a port gives null.</summary>
        public static string ExtractComPort(string friendlyName)
        {
            if (string.IsNullOrWhiteSpace(friendlyName)) return null;
            Match match = ComPortPattern.Match(friendlyName);
            // Upper-casing makes "(com3)" come back as "COM3".
            return match.Success ? match.Groups[1].Value.ToUpperInvariant() : null;
        }

        /// <summary>Only the exact Windows inbox identity: service usbser with usbser.inf.</summary>
        public static bool IsTrustedInboxDriver(string serviceName, string infName)
        {
            // Only the file name part of infName counts, so a full path ending in usbser.inf
            // matches. A null infName becomes empty and fails the check.
            return string.Equals(serviceName, "usbser", StringComparison.OrdinalIgnoreCase)
                   && string.Equals(Path.GetFileName(infName ?? string.Empty), "usbser.inf", StringComparison.OrdinalIgnoreCase);
        }

        private static string InboxUsbserInfPath
        {
            get
            {
                string windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
                // Empty when Windows reports no Windows folder. Inspect and
                // RepairWithWindowsInboxDriver both treat empty as "file absent".
                return string.IsNullOrWhiteSpace(windows) ? string.Empty : Path.Combine(windows, "INF", "usbser.inf");
            }
        }

        public MiniT400WindowsInspection Inspect()
        {
            // Starts from Environment.OSVersion. The WMI query below overwrites the name and
            // version when it returns them.
            var inspection = new MiniT400WindowsInspection
            {
                InspectedAt = DateTime.Now,
                WindowsVersion = Environment.OSVersion.Version.ToString(),
                InboxUsbserInfPath = InboxUsbserInfPath
            };
            var errors = new List<string>();
            // An I/O exception here becomes an error entry, and InboxUsbserInfExists stays at its
            // default.
            try { inspection.InboxUsbserInfExists = !string.IsNullOrWhiteSpace(inspection.InboxUsbserInfPath) && File.Exists(inspection.InboxUsbserInfPath); }
            catch (Exception ex) { errors.Add("usbser.inf: " + ex.Message); }
            // Provisional value. It is replaced below whenever the WMI version string parses.
            inspection.IsSupportedWindows = Environment.OSVersion.Platform == PlatformID.Win32NT && Environment.OSVersion.Version.Major >= 10;
            try
            {
                using (var searcher = new ManagementObjectSearcher("SELECT Caption, Version FROM Win32_OperatingSystem"))
                using (ManagementObjectCollection results = searcher.Get())
                {
                    // If several rows come back, the last one wins for the name, version and
                    // support flag.
                    foreach (ManagementBaseObject os in results)
                    {
                        inspection.WindowsName = Convert.ToString(os["Caption"])?.Trim();
                        string version = Convert.ToString(os["Version"]);
                        if (!string.IsNullOrWhiteSpace(version)) inspection.WindowsVersion = version;
                        Version parsed;
                        if (Version.TryParse(version, out parsed)) inspection.IsSupportedWindows = parsed.Major >= 10;
                    }
                }
            }
            catch (Exception ex) { errors.Add("Win32_OperatingSystem: " + ex.Message); }

            try
            {
                // In C# the pattern text is USB\\VID_FFFF%. WQL LIKE needs the doubled backslash
                // to match a single backslash, so this narrows results to that vendor before the
                // exact check below.
                using (var searcher = new ManagementObjectSearcher("SELECT * FROM Win32_PnPEntity WHERE PNPDeviceID LIKE 'USB\\\\VID_FFFF%'"))
                using (ManagementObjectCollection results = searcher.Get())
                {
                    foreach (ManagementBaseObject entity in results)
                    {
                        // Falls back to the DeviceID property when PNPDeviceID is null.
                        string deviceId = Convert.ToString(entity["PNPDeviceID"]) ?? Convert.ToString(entity["DeviceID"]);
                        string[] hardwareIds = Strings(entity, "HardwareID");
                        // Keeps an entity if its own ID or any one of its hardware IDs has a
                        // supported prefix. Other products from the same vendor are skipped.
                        if (!IsSupportedHardwareId(deviceId) && !hardwareIds.Any(IsSupportedHardwareId)) continue;
                        string name = Convert.ToString(entity["Name"]);
                        var device = new MiniT400WindowsDeviceInfo
                        {
                            DeviceId = deviceId,
                            FriendlyName = name,
                            PnpStatus = Convert.ToString(entity["Status"]),
                            ServiceName = Convert.ToString(entity["Service"]),
                            Manufacturer = Convert.ToString(entity["Manufacturer"]),
                            ConfigManagerErrorCode = ToUInt(entity["ConfigManagerErrorCode"]),
                            HardwareIds = hardwareIds,
                            CompatibleIds = Strings(entity, "CompatibleID"),
                            Present = PresentOf(entity),
                            ComPort = ExtractComPort(name)
                        };
                        // Driver lookup failures go into the same error list, and the device is
                        // still added.
                        ReadDriver(device, errors);
                        inspection.Devices.Add(device);
                    }
                }
            }
            catch (Exception ex) { errors.Add("Win32_PnPEntity: " + ex.Message); }

            // All errors are joined with "; ". Null means every query succeeded.
            inspection.Error = errors.Count == 0 ? null : string.Join("; ", errors);
            return inspection;
        }

        /// <summary>
        /// Runs the Windows PnPUtil elevated to re-apply the inbox usbser.inf to the connected
        /// device. The administrator prompt may be declined.
        /// </summary>
        public MiniT400DriverRepairResult RepairWithWindowsInboxDriver()
        {
            string inf = InboxUsbserInfPath;
            // Without the file there is nothing to apply, so no process is started.
            if (string.IsNullOrWhiteSpace(inf) || !File.Exists(inf))
                return new MiniT400DriverRepairResult { Message = "У Windows не знайдено системний usbser.inf. Відновлення драйвера неможливе." };
            // Uses the System folder copy when it exists, and otherwise relies on a PATH lookup of
            // the bare name.
            string pnputil = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "pnputil.exe");
            // Verb "runas" only works with UseShellExecute true, and it brings up the elevation
            // prompt. The INF path is quoted in case it contains spaces.
            var start = new ProcessStartInfo(File.Exists(pnputil) ? pnputil : "pnputil.exe", "/add-driver \"" + inf + "\" /install")
            {
                UseShellExecute = true,
                Verb = "runas",
                WindowStyle = ProcessWindowStyle.Hidden
            };
            try
            {
                using (Process process = Process.Start(start))
                {
                    if (process == null)
                        return new MiniT400DriverRepairResult { Message = "Windows не запустив PnPUtil." };
                    // Waits 180000 ms, which is 3 minutes. On timeout it returns Started with
                    // Completed false, and the process keeps running.
                    if (!process.WaitForExit(180000))
                        return new MiniT400DriverRepairResult { Started = true, Message = "PnPUtil не завершився за 3 хвилини. Перевірте пристрій у Диспетчері пристроїв." };
                    int code = process.ExitCode;
                    // Exit codes 0, 3010 and 259 all count as completed. Only 3010 adds the
                    // restart note to the message.
                    bool done = code == 0 || code == 3010 || code == 259;
                    Log("driver-repair", "exit=" + code);
                    return new MiniT400DriverRepairResult
                    {
                        Started = true,
                        Completed = done,
                        ExitCode = code,
                        Message = done
                            ? "Системний драйвер usbser застосовано" + (code == 3010 ? "; Windows просить перезавантаження." : ".")
                            : "PnPUtil завершився з кодом " + code + ". Драйвер не змінено."
                    };
                }
            }
            catch (Win32Exception ex) when (ex.NativeErrorCode == 1223)
            {
                // Native error 1223 is how this code recognises a declined elevation prompt. It is
                // reported as CanceledByUser rather than as a failure.
                return new MiniT400DriverRepairResult { CanceledByUser = true, Message = "Запит прав адміністратора скасовано. Драйвер не змінювався." };
            }
            catch (Exception ex)
            {
                // Any other launch failure is logged and returned as a message. The exception is
                // not rethrown.
                Log("driver-repair-error", ex.Message);
                return new MiniT400DriverRepairResult { Message = "Не вдалося запустити PnPUtil: " + ex.Message };
            }
        }

        /// <summary>
        /// Builds one diagnostic line and tolerates a null inspection or device. Missing values
        /// print as "?" or "—", and the error part appears only when one exists.
        /// </summary>
        public static void LogWizardState(MiniT400WindowsInspection inspection, MiniT400WindowsDeviceInfo device, string state)
        {
            Log("connection-wizard", "state=" + state
                + "; windows=" + (inspection?.WindowsName ?? "?") + " " + (inspection?.WindowsVersion ?? "?")
                + "; devices=" + (inspection?.Devices.Count ?? 0)
                + "; device=" + (device?.DeviceId ?? "—")
                + "; port=" + (device?.ComPort ?? "—")
                + "; service=" + (device?.ServiceName ?? "—")
                + "; inf=" + (device?.DriverInfName ?? "—")
                + "; pnp=" + (device == null ? "—" : device.ConfigManagerErrorCode.ToString())
                + (string.IsNullOrWhiteSpace(inspection?.Error) ? string.Empty : "; error=" + inspection.Error));
        }

        private static void ReadDriver(MiniT400WindowsDeviceInfo device, List<string> errors)
        {
            try
            {
                // Escapes backslashes and single quotes so the device ID can sit inside a quoted
                // WQL string literal.
                string id = (device.DeviceId ?? string.Empty).Replace("\\", "\\\\").Replace("'", "\\'");
                using (var searcher = new ManagementObjectSearcher("SELECT * FROM Win32_PnPSignedDriver WHERE DeviceID='" + id + "'"))
                using (ManagementObjectCollection results = searcher.Get())
                {
                    foreach (ManagementBaseObject driver in results)
                    {
                        // Only the first matching driver row is used, because of the break below.
                        // If no row comes back, none of these fields is set here.
                        device.DriverMetadataAvailable = true;
                        // True only for an actual boolean true. Null or other types give false.
                        device.IsDriverSigned = driver["IsSigned"] is bool signed && signed;
                        device.DriverProvider = Convert.ToString(driver["DriverProviderName"]);
                        device.DriverSigner = Convert.ToString(driver["Signer"]);
                        device.DriverInfName = Convert.ToString(driver["InfName"]);
                        device.DriverVersion = Convert.ToString(driver["DriverVersion"]);
                        break;
                    }
                }
            }
            catch (Exception ex) { errors.Add("Win32_PnPSignedDriver: " + ex.Message); }
        }

        private static bool PresentOf(ManagementBaseObject entity)
        {
            try
            {
                object value = entity["Present"];
                // A missing property, which throws ManagementException, or a non-boolean value
                // counts as present. Only an explicit false marks the device absent.
                return !(value is bool present) || present;
            }
            catch (ManagementException)
            {
                return true;
            }
        }

        private static string[] Strings(ManagementBaseObject entity, string property)
        {
            // A missing property or a non-array value both give an empty array, so callers can use
            // Any without a null check.
            try { return (entity[property] as string[]) ?? new string[0]; }
            catch (ManagementException) { return new string[0]; }
        }

        private static uint ToUInt(object value)
        {
            // Null or an unconvertible value gives 0, so a failed read cannot be told apart from a
            // real code 0.
            try { return value == null ? 0u : Convert.ToUInt32(value); }
            catch (Exception) { return 0u; }
        }

        private static void Log(string eventName, string message)
        {
            MiniT400PaymentDiagnostics.Write(eventName, message);
        }
    }
}
