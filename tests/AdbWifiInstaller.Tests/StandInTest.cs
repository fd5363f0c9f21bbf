using AdbWifiInstaller.Services;
using AdbWifiInstaller.Stubs;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AdbWifiInstaller.Tests
{
    /// <summary>
    /// Each test gets a fresh speaker state for the adb stand-in and its own AdbManager. The speaker
    /// stand-in on 127.0.0.1 is shared: adb's connect probes its TCP 5555.
    /// </summary>
    public abstract class StandInTest : IDisposable
    {
        protected static readonly Speaker SpeakerStandIn;
        protected readonly string State = Directory.CreateTempSubdirectory("adb-stub-").FullName;
        protected readonly AdbManager Adb;

        // A static constructor, so that the speaker is up before the first test, not at first use.
        static StandInTest()
        {
            SpeakerStandIn = Speaker.StartAsync("127.0.0.1").GetAwaiter().GetResult();
        }

        protected StandInTest()
        {
            Environment.SetEnvironmentVariable("ADB_STUB_STATE", State);
            Adb = new AdbManager();
        }

        protected async Task ConnectAsync()
        {
            var result = await Adb.ConnectAsync("127.0.0.1", 5555);
            Assert.True(result.success, result.message);
        }

        /// <summary>A file on this machine; by default an APK (a zip starts with "PK").</summary>
        protected string Local(string name, string? content = null)
        {
            string path = Path.Combine(State, "local", name);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, content ?? "PK " + name);
            return path;
        }

        protected string Remote(string path) => Path.Combine(State, "fs" + path);
        protected string Installed(string name) => Path.Combine(State, "installed", name);
        protected string[] Lines(string name) => File.Exists(Path.Combine(State, name)) ? File.ReadAllLines(Path.Combine(State, name)) : Array.Empty<string>();

        public void Dispose() => Directory.Delete(State, true);
    }
}
