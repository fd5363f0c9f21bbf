using System.Net.NetworkInformation;
using System.Net.Sockets;
using AdbWifiInstaller.Services;
using AdbWifiInstaller.Stubs;
using Xunit;

namespace AdbWifiInstaller.Tests
{
    public class DeviceTests : StandInTest
    {
        [Fact]
        public async Task Start_ExtractsTheEmbeddedFilesFindsAdbAndLogsItsCommands()
        {
            string resources = Path.Combine(AppContext.BaseDirectory, "Resources");
            // The extracted DLL is deleted first, so its presence afterwards proves that a fresh
            // manager extracts it again on its first command.
            File.Delete(Path.Combine(resources, "AdbWinApi.dll"));

            var adb = new AdbManager();
            var log = new List<string>();
            adb.OnLog += log.Add;
            await adb.CheckConnectionAsync();

            Assert.True(File.Exists(Path.Combine(resources, "AdbWinApi.dll")));
            Assert.True(adb.AdbFound);
            Assert.Equal(Path.Combine(resources, "adb.exe"), adb.AdbPath);
            // The first command's arguments are expected in the log with an "ADB: " prefix.
            Assert.Contains("ADB: devices", log);
        }

        [Fact]
        public async Task Connect_ShowsMakerAndModel_ThenDisconnects()
        {
            var result = await Adb.ConnectAsync("127.0.0.1", 5555);

            Assert.True(result.success, result.message);
            Assert.Equal("127.0.0.1:5555", Adb.ConnectedDevice);
            Assert.Equal(("Phicomm", "R1"), await Adb.GetDeviceQuickInfoAsync());
            Assert.True(await Adb.CheckConnectionAsync());

            await Adb.DisconnectAsync();
            Assert.False(Adb.IsConnected);
            Assert.Empty(Lines("devices"));
        }

        [Fact]
        public async Task Connect_WhereNothingListens_Fails()
        {
            // Nothing listens on 5556, so adb's own error text is expected in the message.
            var result = await Adb.ConnectAsync("127.0.0.1", 5556);

            Assert.False(result.success);
            Assert.Contains("failed to connect", result.message);
            Assert.False(Adb.IsConnected);
        }

        [Fact]
        public async Task CheckConnection_ClearsTheConnectionWhenTheSpeakerIsGone()
        {
            await ConnectAsync();
            // Emptying the devices file makes the speaker vanish without a disconnect, which is
            // the case the check must notice.
            File.WriteAllText(Path.Combine(State, "devices"), "");

            Assert.False(await Adb.CheckConnectionAsync());
            Assert.False(Adb.IsConnected);
        }

        [Fact]
        public async Task Scan_FindsTheSpeakerOnTheLocalNetwork()
        {
            var networks = NetworkInterface.GetAllNetworkInterfaces()
                .Where(nic => nic.OperationalStatus == OperationalStatus.Up && nic.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .SelectMany(nic => nic.GetIPProperties().UnicastAddresses)
                .Where(addr => addr.Address.AddressFamily == AddressFamily.InterNetwork)
                .Select(addr => addr.Address.ToString())
                .Select(ip => ip.Substring(0, ip.LastIndexOf('.') + 1))
                .Distinct();
            Assert.True(networks.SequenceEqual(new[] { "10.55.0." }),
                "The scan probes every local network: run the tests only with tests/run, in its private network.");

            // A second speaker, on the scanned network, answers on TCP 5555 and is expected to be
            // the only device found.
            await using var speaker = await Speaker.StartAsync("10.55.0.2");
            var found = await Adb.ScanForAdbDevicesAsync();

            Assert.Equal(new[] { "10.55.0.2" }, found.Select(device => device.ip));
        }

        [Fact]
        public async Task OtaInfo_ReadsTheSpeakersProperties_AndItsSerialFromAdb()
        {
            await ConnectAsync();
            string props = Path.Combine(State, "props");
            // Dropping the security_patch line checks that a missing property keeps the "---"
            // placeholder.
            File.WriteAllLines(props, File.ReadAllLines(props).Where(line => !line.StartsWith("ro.build.version.security_patch=")));

            var info = await Adb.GetOtaInfoAsync();

            Assert.Equal(("Phicomm", "R1", "3166"), (info.Manufacturer, info.Model, info.FirmwareVersion));
            // The serial is expected to be the adb connection name, not a device property.
            Assert.Equal("127.0.0.1:5555", info.SerialNumber);
            Assert.Equal("---", info.SecurityPatch);
            Assert.True(Adb.IsFirmwareUpgradeNeeded(int.Parse(info.FirmwareVersion)));
        }

        /// <summary>
        /// 3447 needs an upgrade and 3448 does not; 0 is also expected not to need one, so an
        /// unknown version is not flagged.
        /// </summary>
        [Theory]
        [InlineData(3447, true)]
        [InlineData(3448, false)]
        [InlineData(3449, false)]
        [InlineData(0, false)]
        public void FirmwareUpgradeNeeded_OnlyForAVersionBelowTheTarget(int version, bool needed)
        {
            Assert.Equal(needed, Adb.IsFirmwareUpgradeNeeded(version));
        }

        [Fact]
        public async Task Reboot_RestartsTheSpeakerAndDropsTheConnection()
        {
            await ConnectAsync();

            await Adb.RebootAsync();

            // The reboot is expected to be addressed to the connected serial with -s.
            Assert.Contains("-s 127.0.0.1:5555 reboot", Lines("log"));
            Assert.Empty(Lines("devices"));
            Assert.False(Adb.IsConnected);
        }
    }
}
