/*
 * Holds signing-key profile settings: each PrroKepProfileSettings entry describes one profile, and
 * PrroKepProfilesDocument wraps a list of them under a schema version that defaults to 1, with an
 * empty list.
 */
namespace OutPOSt.Models
{
    public sealed class PrroKepProfileSettings
    {
        public bool Enabled { get; set; }
        public string Key { get; set; } = string.Empty;
        public string DisplayName { get; set; } = string.Empty;
        /// <summary>
        /// A new profile starts with adapter type "Unconfigured" and with RequireTimeStampOnline
        /// true until a caller sets otherwise.
        /// </summary>
        public string AdapterType { get; set; } = "Unconfigured";
        public string PublicKeyId { get; set; } = string.Empty;
        public string CertificateSerial { get; set; } = string.Empty;
        public bool RequireTimeStampOnline { get; set; } = true;
    }

    public sealed class PrroKepProfilesDocument
    {
        public int SchemaVersion { get; set; } = 1;
        public System.Collections.Generic.List<PrroKepProfileSettings> Profiles { get; set; } = new System.Collections.Generic.List<PrroKepProfileSettings>();
    }
}
