/*
 * Holds one snapshot of a speaker's properties as text, each starting at the placeholder until a
 * read fills it. The window shows all of them and keeps the latest snapshot for the firmware
 * upgrade.
 */
namespace AdbWifiInstaller.Models
{
    /// <summary>
    /// Device and firmware properties read by AdbManager.GetOtaInfoAsync. "---" means not read.
    /// </summary>
    public class OtaInfo
    {
        public string Manufacturer { get; set; } = "---";
        public string Model { get; set; } = "---";
        public string Device { get; set; } = "---";
        public string SerialNumber { get; set; } = "---";
        public string AndroidVersion { get; set; } = "---";
        public string SdkVersion { get; set; } = "---";
        public string SecurityPatch { get; set; } = "---";
        public string BuildNumber { get; set; } = "---";
        public string BuildFingerprint { get; set; } = "---";
        public string BuildDescription { get; set; } = "---";
        /// <summary>
        /// Kept as text. The window parses it as an int, so the placeholder or any non-number gives
        /// no upgrade verdict and blocks the upgrade.
        /// </summary>
        public string FirmwareVersion { get; set; } = "---";
    }
}
