using Xunit;

namespace AdbWifiInstaller.Tests
{
    public class WifiTests : StandInTest
    {
        [Fact]
        public async Task ConfigureWifi_SendsTheSettingsOverWebSocket()
        {
            // Sent over WebSocket to port 8082, with auth expected as lowercase "wpa".
            var result = await Adb.ConfigureWifiAsync("127.0.0.1", "Home", "secret");

            Assert.Equal((true, "Đã gửi yêu cầu cài đặt WiFi thành công qua cổng 8082!"), result);
            Assert.Equal(("Home", "secret", "wpa"), (SpeakerStandIn.Ssid, SpeakerStandIn.Password, SpeakerStandIn.Auth));
        }

        [Fact]
        public async Task ConfigureWifi_WhereNothingListens_Fails()
        {
            var result = await Adb.ConfigureWifiAsync("127.0.0.2", "Home", "secret");

            Assert.False(result.success);
            Assert.StartsWith("Lỗi kết nối cổng 8082", result.message);
        }

        [Fact]
        public async Task StopAp_TurnsOffTheApMode()
        {
            Assert.True(SpeakerStandIn.ApMode);

            var result = await Adb.StopApAsync("127.0.0.1");

            Assert.True(result.success, result.message);
            Assert.False(SpeakerStandIn.ApMode);
        }

        [Fact]
        public async Task SendWifiConfigHttp_PostsTheSettingsToTheSpeakerAp()
        {
            // The HTTP job reads its target from this variable. It posts to 8989 with auth
            // expected as uppercase "WPA".
            Environment.SetEnvironmentVariable("SPEAKER_AP_IP", "127.0.0.1");

            var result = await Adb.SendWifiConfigHttpAsync("Office", "pass2");

            Assert.True(result.success, result.message);
            Assert.Equal(("Office", "pass2", "WPA"), (SpeakerStandIn.Ssid, SpeakerStandIn.Password, SpeakerStandIn.Auth));
        }
    }
}
