using Xunit;

namespace AdbWifiInstaller.Tests
{
    public class InstallTests : StandInTest
    {
        /// <summary>
        /// The start command line the voice bot jobs are expected to leave in the started list.
        /// </summary>
        private const string VoiceBot = "start info.dourok.voicebot/.java.activities.MainActivity";

        [Fact]
        public async Task InstallApk_InstallsTheChosenFile()
        {
            await ConnectAsync();

            var result = await Adb.InstallApkAsync(Local("music.apk"));

            Assert.True(result.success, result.message);
            // The content is the default that Local writes, "PK " plus the name.
            Assert.Equal("PK music.apk", File.ReadAllText(Installed("music.apk")));
        }

        [Fact]
        public async Task InstallApk_RefusesAFileThatIsNotAnApk()
        {
            await ConnectAsync();

            // Content not starting with "PK" is expected to be refused with the package manager's
            // not-an-APK error.
            var result = await Adb.InstallApkAsync(Local("broken.apk", "not a zip"));

            Assert.False(result.success);
            Assert.Contains("INSTALL_PARSE_FAILED_NOT_APK", result.message);
            Assert.False(File.Exists(Installed("broken.apk")));
        }

        [Fact]
        public async Task InstallApkWithAiSetup_HidesAppsInstallsUnderASafeNameAndStartsTheBot()
        {
            await ConnectAsync();

            var result = await Adb.InstallApkWithAiSetupAsync(Local("my bot (1).apk"));

            Assert.True(result.success, result.message);
            // "my bot (1).apk" becomes "my_bot__1_.apk": the space and both parentheses each turn
            // into an underscore.
            Assert.Equal("PK my bot (1).apk", File.ReadAllText(Installed("my_bot__1_.apk")));
            // The temporary copy pushed to /data/local/tmp is expected to be removed after
            // installing.
            Assert.False(File.Exists(Remote("/data/local/tmp/my_bot__1_.apk")));
            Assert.Contains("secure install_non_market_apps 1", Lines("settings"));
            // Seven apps are expected in the hidden list.
            Assert.Equal(7, Lines("hidden").Length);
            Assert.Contains(VoiceBot, Lines("started"));
        }

        [Fact]
        public async Task InstallAiAssistant_InstallsTheVoiceBotAndStartsIt()
        {
            await ConnectAsync();

            var result = await Adb.InstallAiAssistantAsync(Local("app-voicebot.apk"));

            Assert.True(result.success, result.message);
            Assert.True(File.Exists(Installed("app-voicebot.apk")));
            Assert.Contains(VoiceBot, Lines("started"));
        }

        [Fact]
        public async Task InstallAiAssistant_WithoutTheApk_PushesNothing()
        {
            await ConnectAsync();

            // The path is in the state folder, where nothing was written, so the file is missing.
            var result = await Adb.InstallAiAssistantAsync(Path.Combine(State, "app-voicebot.apk"));

            Assert.Equal((false, "Không tìm thấy file app-voicebot.apk!"), result);
            Assert.DoesNotContain(Lines("log"), line => line.Contains(" push "));
        }

        [Fact]
        public async Task InstallDlnaUnisound_InstallsBothStartsEchoServiceAndReboots()
        {
            await ConnectAsync();

            // The APKs sit in different subfolders and are expected to be installed under their
            // own file names.
            var result = await Adb.InstallDlnaUnisoundFullAsync(Local("dlna/autodlna.apk", "PK dlna"), Local("uni/unisound.apk", "PK uni"));

            Assert.True(result.success, result.message);
            Assert.Equal("PK dlna", File.ReadAllText(Installed("autodlna.apk")));
            Assert.Equal("PK uni", File.ReadAllText(Installed("unisound.apk")));
            Assert.Contains("startservice com.phicomm.speaker.player/.EchoService", Lines("started"));
            // An empty devices list shows that the job ended with a reboot.
            Assert.Empty(Lines("devices"));
        }

        [Fact]
        public async Task InstallFullPackage_InstallsAllThreeAndStartsTheBot()
        {
            await ConnectAsync();

            var result = await Adb.InstallFullPackageAsync(Local("autodlna.apk"), Local("unisound.apk"), Local("app-voicebot.apk"));

            Assert.True(result.success, result.message);
            Assert.Contains("✓ Unisound ✓ AutoDLNA ✓ AI Trợ lý ảo", result.message);
            Assert.True(File.Exists(Installed("app-voicebot.apk")));
            Assert.Equal(7, Lines("hidden").Length);
            Assert.Contains(VoiceBot, Lines("started"));
        }

        [Fact]
        public async Task InstallDomee_InstallsGrantsAndStartsDomee()
        {
            await ConnectAsync();

            var result = await Adb.InstallDomeePackageAsync(Local("autodlna.apk"), Local("unisound.apk"), Local("r1-domee.apk"));

            Assert.True(result.success, result.message);
            // The Domee APK is expected to be installed as xiaozhi.apk.
            Assert.Equal("PK r1-domee.apk", File.ReadAllText(Installed("xiaozhi.apk")));
            // Fifteen Android permissions are expected to be granted to the Domee package.
            Assert.Equal(15, Lines("granted").Count(line => line.StartsWith("com.phicomm.r1.domeebox android.permission.")));
            Assert.Contains("com.phicomm.r1.domeebox/.feature.boot.BootReceiver", Lines("enabled"));
            Assert.Contains("start com.phicomm.r1.domeebox/.MainActivity", Lines("started"));
            // This job hides ten apps, three more than the voice bot jobs.
            Assert.Equal(10, Lines("hidden").Length);
        }

        [Fact]
        public async Task InstallDomee_WhenTheInstallFails_UnhidesEveryHiddenApp()
        {
            await ConnectAsync();

            // Only the Domee APK is broken, so the failure comes after the apps have been hidden.
            var result = await Adb.InstallDomeePackageAsync(Local("autodlna.apk"), Local("unisound.apk"), Local("r1-domee.apk", "not a zip"));

            Assert.False(result.success);
            Assert.Equal(10, Lines("log").Count(line => line.Contains("pm hide ")));
            // All ten hide commands ran, yet the hidden list ends empty, so a failed install
            // unhides every app.
            Assert.Empty(Lines("hidden"));
        }
    }
}
