using Xunit;

namespace AdbWifiInstaller.Tests
{
    public class FirmwareTests : StandInTest
    {
        [Fact]
        public async Task UpgradeFirmware_InstallsEchoServicePushesTheOtaFilesAndReboots()
        {
            await ConnectAsync();

            // The OTA files get short, distinct contents, so the pushed copies can be matched to
            // their sources.
            var result = await Adb.UpgradeFirmwareAsync(3166, Local("EchoService.apk"),
                Local("Firmware/3166/otaprop.txt", "ota"), Local("Firmware/3166/incremental.zip", "zip"));

            Assert.True(result.success, result.message);
            Assert.Contains("com.phicomm.speaker.otaservice", Lines("cleared"));
            Assert.True(File.Exists(Installed("EchoService.apk")));
            Assert.Equal("zip", File.ReadAllText(Remote("/sdcard/incremental.zip")));
            Assert.Equal("ota", File.ReadAllText(Remote("/sdcard/otaprop.txt")));
            // An empty devices list shows that the upgrade ended with a reboot.
            Assert.Empty(Lines("devices"));
        }

        [Fact]
        public async Task UpgradeFirmware_RefusesAnUnsupportedVersionBeforeTouchingTheSpeaker()
        {
            await ConnectAsync();

            // 3448 is not an upgradable version, so the exact refusal is expected, with no push or
            // pm clear in the log.
            var result = await Adb.UpgradeFirmwareAsync(3448, Local("EchoService.apk"), Local("otaprop.txt", "ota"), Local("incremental.zip", "zip"));

            Assert.Equal((false, "Không hỗ trợ nâng cấp từ firmware version 3448"), result);
            Assert.DoesNotContain(Lines("log"), line => line.Contains(" push ") || line.Contains("pm clear"));
        }

        [Fact]
        public async Task CleanupOtaFiles_RemovesOtapropAndIncrementalZipsOnly()
        {
            await ConnectAsync();
            Directory.CreateDirectory(Remote("/sdcard"));
            foreach (var name in new[] { "otaprop.txt", "incremental_3166.zip", "song.mp3" })
                File.WriteAllText(Remote("/sdcard/" + name), name);

            await Adb.CleanupOtaFilesAsync();

            // Only the unrelated file survives; both the otaprop file and the numbered incremental
            // zip are removed.
            Assert.Equal(new[] { "song.mp3" }, Directory.GetFiles(Remote("/sdcard")).Select(Path.GetFileName));
        }
    }
}
