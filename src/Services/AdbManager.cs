/*
 * Drives the adb command-line tool as a child process to list devices, connect over TCP, push and
 * install APK files, hide or unhide packages, start components, reboot, and stage firmware upgrade
 * files. It also probes local /24-style subnets for an open TCP port 5555 and sends WiFi settings
 * to a speaker over WebSocket or HTTP. The constructor first copies embedded adb binaries next to
 * the app and then picks an adb path. Every adb operation then goes through RunAdbCommandAsync,
 * which logs each command and output line through OnLog. Most device helpers re-run
 * GetDevicesAsync and target its first serial with -s, so the recorded connected device does not
 * choose the target. The multi-step install flows chain those helpers in a fixed order and map
 * each step to a progress percentage.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using AdbWifiInstaller.Models;

namespace AdbWifiInstaller.Services
{
    /// <summary>
    /// Keeps two pieces of mutable state: the adb executable path, fixed in the constructor, and
    /// the "ip:port" target that ConnectAsync last recorded. No locks guard either field, and the
    /// async methods read and write them directly.
    /// </summary>
    public class AdbManager
    {
        /// <summary>
        /// Set once by FindAdbPath during construction and never changed afterwards. It can name a
        /// file that does not exist, which AdbFound reports.
        /// </summary>
        private string _adbPath;
        /// <summary>
        /// Holds the "ip:port" string stored by ConnectAsync on success, and null otherwise. It is
        /// cleared by DisconnectAsync, RebootAsync, and CheckConnectionAsync when adb lists no
        /// devices.
        /// </summary>
        private string _connectedDevice;

        /// <summary>
        /// Reads only the recorded field and never queries adb. It can therefore stay true after
        /// the device drops, until CheckConnectionAsync, DisconnectAsync or RebootAsync clears the
        /// field.
        /// </summary>
        public bool IsConnected => !string.IsNullOrEmpty(_connectedDevice);
        public string ConnectedDevice => _connectedDevice;

        public AdbManager()
        {
            // Extraction must come before the path search. On a first launch, Resources\adb.exe
            // only exists once it has been copied out, and FindAdbPath checks that location first.
            ExtractAdbResources();
            _adbPath = FindAdbPath();
        }

        /// <summary>
        /// Copies adb.exe and its two DLLs from the assembly's manifest resources into a Resources
        /// folder beside the executable. Files already on disk are left as they are, so a different
        /// embedded copy never replaces them. A missing resource is skipped, and any IO or
        /// permission exception is absorbed by the empty catch. Callers learn of a failed
        /// extraction only through AdbFound being false.
        /// </summary>
        private void ExtractAdbResources()
        {
            try
            {
                string baseDir = AppDomain.CurrentDomain.BaseDirectory;
                string resourcesDir = Path.Combine(baseDir, "Resources");
                // CreateDirectory must run before the FileStream below, which cannot create
                // missing parent folders.
                if (!Directory.Exists(resourcesDir))
                {
                    Directory.CreateDirectory(resourcesDir);
                }

                // Each name is joined to the prefix to form the resource name. For example,
                // "adb.exe" becomes "AdbWifiInstaller.Resources.adb.exe", so the embedded resource
                // names must follow that pattern exactly.
                string[] files = { "adb.exe", "AdbWinApi.dll", "AdbWinUsbApi.dll" };
                var assembly = Assembly.GetExecutingAssembly();
                string resourcePrefix = "AdbWifiInstaller"; // Namespace

                foreach (var fileName in files)
                {
                    string targetPath = Path.Combine(resourcesDir, fileName);
                    // Only absent files are written. A later run therefore does nothing for files
                    // that already exist, even if their contents differ from the embedded ones.
                    if (!File.Exists(targetPath))
                    {
                        string resourceName = $"{resourcePrefix}.Resources.{fileName}";
                        // GetManifestResourceStream returns null when no resource has that name,
                        // which is why the null check below is needed before copying.
                        using (var stream = assembly.GetManifestResourceStream(resourceName))
                        {
                            if (stream != null)
                            {
                                // FileMode.Create creates the file here. It is reached only when
                                // the file was absent a moment earlier, so normally nothing is
                                // truncated.
                                using (var fileStream = new FileStream(targetPath, FileMode.Create))
                                {
                                    stream.CopyTo(fileStream);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Checks the disk on every read, so it reflects files deleted or added after construction.
        /// </summary>
        public bool AdbFound => File.Exists(_adbPath);
        public string AdbPath => _adbPath;

        /// <summary>
        /// Searches in this order: Resources\adb.exe beside the app, the app folder itself, a
        /// platform-tools subfolder, then three fixed drive paths. The first path that exists wins.
        /// If none exists, the Resources path is still returned, so _adbPath is never null and a
        /// missing adb surfaces later as a process-start exception inside RunAdbCommandAsync.
        /// </summary>
        private string FindAdbPath()
        {
            // Check Resources folder in beside app
            string baseDir = AppDomain.CurrentDomain.BaseDirectory;
            string resPath = Path.Combine(baseDir, "Resources", "adb.exe");
            if (File.Exists(resPath)) return resPath;

            // Check common locations
            string[] paths = new[]
            {
                Path.Combine(baseDir, "adb.exe"),
                Path.Combine(baseDir, "platform-tools", "adb.exe"),
                @"C:\platform-tools\adb.exe",
                @"C:\adb\adb.exe",
                @"C:\Android\platform-tools\adb.exe"
            };

            foreach (var path in paths)
            {
                if (File.Exists(path)) return path;
            }

            return resPath;
        }

        /// <summary>
        /// Subscribers receive every command line and every output line. Output lines arrive from
        /// the process event handlers, which can run on thread-pool threads, so a UI subscriber has
        /// to marshal updates itself.
        /// </summary>
        public event Action<string> OnLog;

        private void RaiseLog(string message)
        {
            OnLog?.Invoke(message);
        }

        /// <summary>
        /// Returns true when adb lists at least one device in the "device" state, whichever device
        /// that is. The method only ever clears _connectedDevice, and only when the list is empty.
        /// A failed "adb devices" run also produces an empty list and so clears it.
        /// </summary>
        public async Task<bool> CheckConnectionAsync()
        {
            var devices = await GetDevicesAsync();
            bool found = devices.Length > 0;
            
            // If we are not actively connected to a device but there are devices, 
            // we can optionally log or handle it here, but we don't automatically switch _connectedDevice 
            // unless the user explicitly clicks Connect or we auto-connect.
            if (!found && !string.IsNullOrEmpty(_connectedDevice))
            {
                _connectedDevice = null;
            }
            
            return found;
        }

        /// <summary>
        /// Starts adb with the given argument string and collects stdout and stderr line by line
        /// through async events. Each line is echoed to OnLog, prefixed with "  &gt;" for stdout or
        /// "  !" for stderr. Success means exit code 0; callers that need more examine the returned
        /// text. After timeoutMs, 60 s by default, the process is killed and (false, "", "Command
        /// timeout") is returned. Any other exception, such as a missing adb.exe, becomes (false,
        /// "", message) instead of propagating. Arguments are a single string, so callers must
        /// quote paths that contain spaces.
        /// </summary>
        private async Task<(bool success, string output, string error)> RunAdbCommandAsync(string arguments, int timeoutMs = 60000)
        {
            try
            {
                RaiseLog($"ADB: {arguments}");
                
                // UseShellExecute must be false for RedirectStandardOutput and
                // RedirectStandardError to be allowed. UTF-8 decoding keeps non-ASCII device
                // output and file names readable in the log.
                var psi = new ProcessStartInfo
                {
                    FileName = _adbPath,
                    Arguments = arguments,
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true,
                    StandardOutputEncoding = Encoding.UTF8,
                    StandardErrorEncoding = Encoding.UTF8
                };

                using (var process = new Process { StartInfo = psi })
                {
                    var output = new StringBuilder();
                    var error = new StringBuilder();

                    // The handlers are attached before Start so no line is missed. A null Data
                    // value marks the end of that stream and is not appended.
                    process.OutputDataReceived += (s, e) => 
                    { 
                        if (e.Data != null)
                        {
                            output.AppendLine(e.Data);
                            RaiseLog($"  > {e.Data}");
                        }
                    };
                    process.ErrorDataReceived += (s, e) => 
                    { 
                        if (e.Data != null)
                        {
                            error.AppendLine(e.Data);
                            RaiseLog($"  ! {e.Data}");
                        }
                    };

                    // Both streams are read asynchronously right after Start. This keeps adb from
                    // blocking on a full pipe when it writes a lot to one stream while the other
                    // is being read.
                    process.Start();
                    process.BeginOutputReadLine();
                    process.BeginErrorReadLine();

                    // The token source cancels itself after timeoutMs. When that happens,
                    // WaitForExitAsync throws OperationCanceledException, which is caught just
                    // below.
                    using (var cts = new CancellationTokenSource(timeoutMs))
                    {
                        try
                        {
                            await process.WaitForExitAsync(cts.Token);
                        }
                        catch (OperationCanceledException)
                        {
                            // The adb process is ended and whatever output was gathered so far is
                            // discarded. The caller sees only the timeout text in the error slot.
                            process.Kill();
                            RaiseLog("  ! Command timeout!");
                            return (false, "", "Command timeout");
                        }
                    }

                    // Both texts are trimmed, so leading and trailing blank lines vanish and an
                    // empty stream yields "". Callers test emptiness with Length or
                    // IsNullOrWhiteSpace on these values.
                    return (process.ExitCode == 0, output.ToString().Trim(), error.ToString().Trim());
                }
            }
            catch (Exception ex)
            {
                RaiseLog($"  ! Exception: {ex.Message}");
                return (false, "", ex.Message);
            }
        }

        /// <summary>
        /// Runs "adb connect host:port"; for example, host h and port 5555 give the target
        /// "h:5555". It counts as connected only when the exit code is 0 and the output contains
        /// "connected" or "already", so the exit code alone is not relied on. Only on that success
        /// is the target stored as _connectedDevice.
        /// </summary>
        public async Task<(bool success, string message)> ConnectAsync(string ipAddress, int port)
        {
            string target = $"{ipAddress}:{port}";
            var result = await RunAdbCommandAsync($"connect {target}");
            
            if (result.success && (result.output.Contains("connected") || result.output.Contains("already")))
            {
                _connectedDevice = target;
                return (true, $"Đã kết nối thành công với {target}");
            }
            
            // On failure, stderr text is preferred; when stderr is empty, whatever adb printed to
            // stdout becomes the message.
            return (false, result.error.Length > 0 ? result.error : result.output);
        }

        /// <summary>
        /// Returns success without running adb when nothing is recorded. Otherwise it runs "adb
        /// disconnect" for the recorded target and clears the field whatever adb reports, so it
        /// always returns true.
        /// </summary>
        public async Task<(bool success, string message)> DisconnectAsync()
        {
            if (string.IsNullOrEmpty(_connectedDevice))
                return (true, "Không có thiết bị nào đang kết nối");

            await RunAdbCommandAsync($"disconnect {_connectedDevice}");
            _connectedDevice = null;
            return (true, "Đã ngắt kết nối");
        }

        /// <summary>
        /// Parses "adb devices" output and keeps only the serials whose state column is exactly
        /// "device", so entries marked offline or unauthorized are dropped. The header line
        /// starting with "List" is skipped. A failed command yields an empty array, and the order
        /// follows adb's listing; most callers use element 0 as their target.
        /// </summary>
        public async Task<string[]> GetDevicesAsync()
        {
            var result = await RunAdbCommandAsync("devices");
            if (!result.success) return Array.Empty<string>();

            // Splitting on '\n' alone leaves a trailing '\r' on Windows line endings. The Trim on
            // each column removes it, so "serial\tdevice\r" still matches "device".
            var lines = result.output.Split('\n', StringSplitOptions.RemoveEmptyEntries);
            var devices = new List<string>();
            
            foreach (var line in lines)
            {
                if (!line.StartsWith("List") && !string.IsNullOrWhiteSpace(line))
                {
                    // Lines without a tab, such as daemon start-up notices, produce a single part
                    // and fail the length check.
                    var parts = line.Split('\t');
                    if (parts.Length >= 2 && parts[1].Trim() == "device")
                    {
                        devices.Add(parts[0].Trim());
                    }
                }
            }
            
            return devices.ToArray();
        }

        /// <summary>
        /// Installs from the host with "adb install -r" on the first listed device; -r allows
        /// replacing an app that is already installed. Progress goes 10 after the file check, 30
        /// after the device check, 90 after the install, then 100. Success requires both exit code
        /// 0 and "Success" in stdout. A missing local file or no device returns early without any
        /// 100 report.
        /// </summary>
        public async Task<(bool success, string message)> InstallApkAsync(string apkPath, IProgress<int>? progress = null)
        {
            if (!File.Exists(apkPath))
                return (false, "File APK không tồn tại");

            progress?.Report(10);

            var devices = await GetDevicesAsync();
            if (devices.Length == 0)
                return (false, "Không có thiết bị nào được kết nối");

            progress?.Report(30);

            // The APK path is quoted so paths with spaces reach adb as one argument.
            var result = await RunAdbCommandAsync($"-s {devices[0]} install -r \"{apkPath}\"");
            
            progress?.Report(90);

            if (result.success && result.output.Contains("Success"))
            {
                progress?.Report(100);
                return (true, "Cài đặt APK thành công!");
            }
            
            progress?.Report(100);
            return (false, result.error.Length > 0 ? result.error : result.output);
        }

        /// <summary>
        /// Cài đặt APK chỉ cung cấp AI Trợ lý ảo (skip Unisound + AutoDLNA)
        /// Full flow: Hide apps → Show required apps → Allow unknown → Send APK → Install → Remove tmp → Start app
        /// </summary>
        public async Task<(bool success, string message)> InstallApkWithAiSetupAsync(string apkPath, IProgress<(string message, int percent)>? progress = null)
        {
            // The local file is checked before any adb call, so a bad path costs no device round
            // trip.
            if (!File.Exists(apkPath))
                return (false, "File APK không tồn tại");

            var devices = await GetDevicesAsync();
            if (devices.Length == 0)
                return (false, "Không có thiết bị nào được kết nối");

            try
            {
                // Step 1: Hide unnecessary packages
                progress?.Report(("Tắt các ứng dụng không cần thiết...", 5));
                // Each helper step re-runs "adb devices" and ignores its own command result. Only
                // installResult decides the outcome, so a failed hide, unhide or push appears only
                // as an install failure.
                await HideUnnecessaryPackagesAsync();

                // Step 2: Unhide required packages (ijetty, netctl)
                progress?.Report(("Bật các ứng dụng cần thiết...", 15));
                await UnhideRequiredPackagesAsync();

                // Step 3: Allow unknown sources
                progress?.Report(("Cho phép cài đặt từ nguồn không xác định...", 25));
                await AllowUnknownSourcesAsync();

                // Step 4: Push APK to temp directory
                var apkFileName = Regex.Replace(Path.GetFileName(apkPath), @"[^A-Za-z0-9._-]", "_");
                var remotePath = $"/data/local/tmp/{apkFileName}";
                progress?.Report(("Đang tải APK lên thiết bị...", 35));
                await PushFileAsync(apkPath, remotePath);

                // Step 5: Install APK using pm install
                progress?.Report(("Đang cài đặt APK...", 55));
                var installResult = await InstallApkFromDeviceAsync(remotePath);

                // Step 6: Clean up temp file
                progress?.Report(("Xóa file tạm...", 70));
                // The temporary file is deleted before the install result is checked, so it is
                // removed on failure as well as on success.
                await DeleteRemoteFileAsync(remotePath);

                if (!installResult.success)
                    return (false, "Cài đặt thất bại: " + installResult.message);

                // Step 7: Start the app
                progress?.Report(("Khởi động AI Trợ lý ảo...", 85));
                // The "-n" flag travels inside the component string because StartActivityAsync
                // appends its argument directly after "am start".
                await StartActivityAsync("-n info.dourok.voicebot/.java.activities.MainActivity");

                progress?.Report(("Đang chuẩn bị hoàn tất (chờ 5s)...", 95));
                // A fixed 5 s pause runs before the final report. Its result is not checked
                // against anything on the device.
                await Task.Delay(5000);

                progress?.Report(("Hoàn tất! Truy cập Xiaozhi.me hoặc xiaozhi.vietdev.vn để cấu hình AI.", 100));
                return (true, "Cài đặt APK thành công!\nTruy cập Xiaozhi.me hoặc xiaozhi.vietdev.vn để nhập mã 6 số.");
            }
            catch (Exception ex)
            {
                return (false, "Lỗi: " + ex.Message);
            }
        }
        /// <summary>
        /// Fills an OtaInfo by running one "getprop" per listed property on the first device, which
        /// is eleven separate adb processes run one after another. Failed or empty reads leave that
        /// property as OtaInfo already had it. With no device, a fresh OtaInfo is returned
        /// untouched.
        /// </summary>
        public async Task<OtaInfo> GetOtaInfoAsync()
        {
            var info = new OtaInfo();

            var devices = await GetDevicesAsync();
            if (devices.Length == 0)
                return info;

            var device = devices[0];

            // Get device details using getprop
            var props = new (string, Action<string>)[]
            {
                ("ro.product.manufacturer", v => info.Manufacturer = v),
                ("ro.product.model", v => info.Model = v),
                ("ro.product.device", v => info.Device = v),
                ("ro.serialno", v => info.SerialNumber = v),
                ("ro.build.version.release", v => info.AndroidVersion = v),
                ("ro.build.version.sdk", v => info.SdkVersion = v),
                ("ro.build.version.security_patch", v => info.SecurityPatch = v),
                ("ro.build.display.id", v => info.BuildNumber = v),
                ("ro.build.fingerprint", v => info.BuildFingerprint = v),
                ("ro.build.description", v => info.BuildDescription = v),
                ("ro.build.version.incremental", v => info.FirmwareVersion = v)
            };

            // Each tuple pairs a property name with a setter closing over info, so one loop fills
            // every field in list order.
            foreach (var (prop, setter) in props)
            {
                var result = await RunAdbCommandAsync($"-s {device} shell getprop {prop}");
                if (result.success && !string.IsNullOrWhiteSpace(result.output))
                {
                    setter(result.output.Trim());
                }
            }

            // Get serial number from adb
            if (info.SerialNumber == "---")
            {
                // Runs only when SerialNumber still equals "---", meaning the ro.serialno read did
                // not replace that value. In that case, the serial that adb itself reports is used
                // instead.
                var serialResult = await RunAdbCommandAsync($"-s {device} get-serialno");
                if (serialResult.success && !string.IsNullOrWhiteSpace(serialResult.output))
                {
                    info.SerialNumber = serialResult.output.Trim();
                }
            }

            return info;
        }

        /// <summary>
        /// Reads the manufacturer and model with two getprop calls on the first device. Only the
        /// success flag is checked, so a successful call that prints nothing yields "" rather than
        /// "---". "---" comes only from no device or a failed command.
        /// </summary>
        public async Task<(string Manufacturer, string Model)> GetDeviceQuickInfoAsync()
        {
            var devices = await GetDevicesAsync();
            if (devices.Length == 0)
                return ("---", "---");

            var device = devices[0];
            
            var resultMan = await RunAdbCommandAsync($"-s {device} shell getprop ro.product.manufacturer");
            var resultModel = await RunAdbCommandAsync($"-s {device} shell getprop ro.product.model");

            string man = resultMan.success ? resultMan.output.Trim() : "---";
            string mod = resultModel.success ? resultModel.output.Trim() : "---";

            return (man, mod);
        }

        /// <summary>
        /// Allow installation of apps from unknown sources
        /// ADB: adb shell settings put secure install_non_market_apps 1
        /// </summary>
        public async Task AllowUnknownSourcesAsync()
        {
            // The settings write result is discarded, so this step never signals failure to
            // callers.
            var devices = await GetDevicesAsync();
            if (devices.Length == 0) return;

            // install_non_market_apps is written to the secure settings table as 1.
            await RunAdbCommandAsync($"-s {devices[0]} shell settings put secure install_non_market_apps 1");
        }

        /// <summary>
        /// Push file to device: adb push localPath remotePath
        /// </summary>
        public async Task<(bool success, string message)> PushFileAsync(string localPath, string remotePath)
        {
            var devices = await GetDevicesAsync();
            if (devices.Length == 0)
                return (false, "Không có thiết bị nào được kết nối");

            // The local path is quoted, but the remote path is not, so the remote path must not
            // contain spaces. On failure the message is stderr text, which can be empty.
            var result = await RunAdbCommandAsync($"-s {devices[0]} push \"{localPath}\" {remotePath}");
            return (result.success, result.success ? "Push thành công" : result.error);
        }

        /// <summary>
        /// Install APK from device path using pm
        /// Command: adb shell /system/bin/pm install -r /data/local/tmp/app.apk
        /// </summary>
        public async Task<(bool success, string message)> InstallApkFromDeviceAsync(string remoteApkPath)
        {
            var devices = await GetDevicesAsync();
            if (devices.Length == 0)
                return (false, "Không có thiết bị nào được kết nối");

            // "pm install -r" runs inside the device shell on a file already pushed there, instead
            // of adb streaming the APK from the host.
            var result = await RunAdbCommandAsync($"-s {devices[0]} shell /system/bin/pm install -r {remoteApkPath}");
            
            // "Success" in output means success
            return (result.success || result.output.Contains("Success"), result.output.Contains("Success") ? "Cài đặt thành công" : result.output);
        }

        /// <summary>
        /// Delete file on device
        /// </summary>
        public async Task DeleteRemoteFileAsync(string remotePath)
        {
            var devices = await GetDevicesAsync();
            if (devices.Length == 0) return;

            // The path is passed unquoted and the rm result is ignored, so a missing file produces
            // no error for callers.
            await RunAdbCommandAsync($"-s {devices[0]} shell rm {remotePath}");
        }

        /// <summary>
        /// Start a service: adb shell am startservice NAME
        /// </summary>
        public async Task StartServiceAsync(string serviceComponent)
        {
            var devices = await GetDevicesAsync();
            if (devices.Length == 0) return;

            // serviceComponent is inserted verbatim after "am startservice", so callers may
            // include extra am flags in it.
            await RunAdbCommandAsync($"-s {devices[0]} shell am startservice {serviceComponent}");
        }

        /// <summary>
        /// Start an Activity using am start
        /// </summary>
        public async Task StartActivityAsync(string activityComponent)
        {
            var devices = await GetDevicesAsync();
            if (devices.Length == 0) return;

            // activityComponent is inserted verbatim, which is how callers pass "-n
            // package/activity" in a single string.
            await RunAdbCommandAsync($"-s {devices[0]} shell am start {activityComponent}");
        }

        /// <summary>
        /// Reboot the device
        /// </summary>
        public async Task RebootAsync()
        {
            var devices = await GetDevicesAsync();
            if (devices.Length == 0) return;

            await RunAdbCommandAsync($"-s {devices[0]} reboot");
            // The recorded connection is cleared whatever adb reported for the reboot command.
            _connectedDevice = null;
        }

        /// <summary>
        /// Hide/Disable a package
        /// </summary>
        public async Task HidePackageAsync(string packageName)
        {
            var devices = await GetDevicesAsync();
            if (devices.Length == 0) return;

            // Uses "pm hide" as the summary says, and ignores the result; a package that is absent
            // or already hidden does not stop the calling loops.
            await RunAdbCommandAsync($"-s {devices[0]} shell /system/bin/pm hide {packageName}");
        }

        /// <summary>
        /// Unhide/Enable a package
        /// </summary>
        public async Task UnhidePackageAsync(string packageName)
        {
            var devices = await GetDevicesAsync();
            if (devices.Length == 0) return;

            // Mirrors HidePackageAsync with "pm unhide", and the result is likewise ignored.
            await RunAdbCommandAsync($"-s {devices[0]} shell /system/bin/pm unhide {packageName}");
        }

        /// <summary>
        /// Install Unisound + AutoDLNA, start EchoService, then reboot the device.
        /// </summary>
        public async Task<(bool success, string message)> InstallDlnaUnisoundFullAsync(string autodlnaPath, string unisoundPath, IProgress<(string message, int percent)>? progress = null)
        {
            // Each APK is handled only if its local file exists; the push, install and delete
            // sequence for one runs before the other starts. Missing files are skipped silently
            // and count as not installed.
            var devices = await GetDevicesAsync();
            if (devices.Length == 0)
                return (false, "Không có thiết bị nào được kết nối");

            try
            {
                // Step 1: Allow unknown sources
                progress?.Report(("Cho phép cài đặt từ nguồn không xác định...", 5));
                await AllowUnknownSourcesAsync();

                bool unisoundSuccess = false;
                bool autodlnaSuccess = false;

                // Step 2: Push and install Unisound (if exists)
                if (File.Exists(unisoundPath))
                {
                    progress?.Report(("Đang tải Unisound lên loa...", 15));
                    // The fixed remote names mean a concurrent call on the same device would
                    // collide on these temporary files.
                    await PushFileAsync(unisoundPath, "/data/local/tmp/unisound.apk");

                    progress?.Report(("Đang cài đặt Unisound...", 30));
                    var unisoundResult = await InstallApkFromDeviceAsync("/data/local/tmp/unisound.apk");
                    unisoundSuccess = unisoundResult.success;

                    progress?.Report(("Xóa file tạm Unisound...", 40));
                    await DeleteRemoteFileAsync("/data/local/tmp/unisound.apk");
                }

                // Step 3: Push and install AutoDLNA (if exists)
                if (File.Exists(autodlnaPath))
                {
                    progress?.Report(("Đang tải AutoDLNA lên loa...", 50));
                    await PushFileAsync(autodlnaPath, "/data/local/tmp/autodlna.apk");

                    progress?.Report(("Đang cài đặt AutoDLNA...", 65));
                    var autodlnaResult = await InstallApkFromDeviceAsync("/data/local/tmp/autodlna.apk");
                    autodlnaSuccess = autodlnaResult.success;

                    progress?.Report(("Xóa file tạm AutoDLNA...", 75));
                    await DeleteRemoteFileAsync("/data/local/tmp/autodlna.apk");
                }

                // Step 4: Start EchoService and the device main activity
                progress?.Report(("Khởi động dịch vụ...", 85));
                // The service and activity are started before the reboot; whether they are still
                // running after the device comes back is not checked here.
                await StartServiceAsync("com.phicomm.speaker.player/.EchoService");
                await StartActivityAsync("com.phicomm.speaker.device/.ui.MainActivity");

                // Step 5: Reboot device
                progress?.Report(("Đang khởi động lại loa...", 95));
                // RebootAsync also clears _connectedDevice, so IsConnected is false once this
                // returns.
                await RebootAsync();

                progress?.Report(("Hoàn tất!", 100));

                // Both installs succeeding gives the full success message, and exactly one gives
                // the partial message with success still true. Neither gives false. The service
                // start and reboot results play no part, and if one local file is missing, the
                // partial message is the best possible outcome.
                if (unisoundSuccess && autodlnaSuccess)
                    return (true, "Cài đặt AutoDLNA + Unisound thành công! Loa đang khởi động lại.");
                else if (unisoundSuccess || autodlnaSuccess)
                    return (true, "Một số cài đặt thành công. Loa đang khởi động lại.");
                else
                    return (false, "Cài đặt thất bại!");
            }
            catch (Exception ex)
            {
                return (false, "Lỗi: " + ex.Message);
            }
        }

        /// <summary>
        /// Hide unnecessary system packages:
        /// airskill, exceptionreporter, systemtool, device, otaservice, productiontest, bugreport.
        /// Uses pm hide instead of pm disable to keep APKs visible.
        /// </summary>
        public async Task HideUnnecessaryPackagesAsync(IProgress<string>? progress = null)
        {
            // Seven packages are hidden one by one. Each call costs an "adb devices" run plus a
            // "pm hide" run, so 14 adb processes in total.
            string[] packages = {
                "com.phicomm.speaker.airskill",
                "com.phicomm.speaker.exceptionreporter", // 📊 telemetry
                "com.phicomm.speaker.systemtool",       // 🔧 system tools
                "com.phicomm.speaker.device",
                "com.phicomm.speaker.otaservice",       // ⚠️ disabling blocks OTA updates
                "com.phicomm.speaker.productiontest",   // 🧪 testing
                "com.phicomm.speaker.bugreport"         // 🐛 bug reporting
            };

            foreach (var pkg in packages)
            {
                progress?.Report($"Tắt {pkg}...");
                await HidePackageAsync(pkg);
            }
        }

        /// <summary>
        /// Unhide required packages that AI needs: ijetty (JVM) and netctl
        /// </summary>
        public async Task UnhideRequiredPackagesAsync(IProgress<string>? progress = null)
        {
             // These two names also appear in HidePhicommAppsForDomeeAsync. Run after
             // HideUnnecessaryPackagesAsync, this step never touches them in that flow, because
             // the seven-package list does not include them.
             string[] packages = {
                 "com.phicomm.speaker.ijetty",
                 "com.phicomm.speaker.netctl"
             };

            foreach (var pkg in packages)
            {
                progress?.Report($"Bật {pkg}...");
                await UnhidePackageAsync(pkg);
            }
        }

        /// <summary>
        /// Hide all Phicomm Android apps except Domee AI and settings AI
        /// Used for Domee installation after Unisound/AutoDLNA install
        /// </summary>
        public async Task HidePhicommAppsForDomeeAsync(IProgress<string>? progress = null)
        {
            // Ten packages are hidden, including the two that UnhideRequiredPackagesAsync turns
            // back on. The list matches RestorePhicommAppsForDomeeAsync entry for entry, so a
            // restore undoes exactly this set.
            string[] packages = {
                "com.phicomm.speaker.player",
                "com.phicomm.speaker.device",
                "com.phicomm.speaker.airskill",
                "com.phicomm.speaker.exceptionreporter",
                "com.phicomm.speaker.ijetty",
                "com.phicomm.speaker.netctl",
                "com.phicomm.speaker.otaservice",
                "com.phicomm.speaker.systemtool",
                "com.phicomm.speaker.productiontest",
                "com.phicomm.speaker.bugreport"
            };

            foreach (var pkg in packages)
            {
                progress?.Report($"Tắt {pkg}...");
                await HidePackageAsync(pkg);
            }
        }

        /// <summary>
        /// Restore all Phicomm Android apps when Domee installation fails
        /// </summary>
        public async Task RestorePhicommAppsForDomeeAsync(IProgress<string>? progress = null)
        {
            // Unhides the same ten names that HidePhicommAppsForDomeeAsync hides. It runs whether
            // or not each one was actually hidden, since unhide results are ignored.
            string[] packages = {
                "com.phicomm.speaker.player",
                "com.phicomm.speaker.device",
                "com.phicomm.speaker.airskill",
                "com.phicomm.speaker.exceptionreporter",
                "com.phicomm.speaker.ijetty",
                "com.phicomm.speaker.netctl",
                "com.phicomm.speaker.otaservice",
                "com.phicomm.speaker.systemtool",
                "com.phicomm.speaker.productiontest",
                "com.phicomm.speaker.bugreport"
            };

            foreach (var pkg in packages)
            {
                progress?.Report($"Khôi phục {pkg}...");
                await UnhidePackageAsync(pkg);
            }
        }

        /// <summary>
        /// Install AI Trợ lý ảo only (app-voicebot.apk)
        /// </summary>
        public async Task<(bool success, string message)> InstallAiAssistantAsync(string voicebotApkPath, IProgress<(string message, int percent)>? progress = null)
        {
            // Runs the same sequence as InstallApkWithAiSetupAsync but with a fixed remote name.
            // The local file check comes only after the hide, unhide and unknown-sources steps, so
            // a missing APK still leaves those device changes in place.
            var devices = await GetDevicesAsync();
            if (devices.Length == 0)
                return (false, "Không có thiết bị nào được kết nối");

            try
            {
                // Hide unnecessary packages first (including device and airskill for AI install)
                progress?.Report(("Tắt các ứng dụng không cần thiết...", 10));
                await HideUnnecessaryPackagesAsync();

                // Unhide required packages
                progress?.Report(("Bật các ứng dụng cần thiết...", 20));
                await UnhideRequiredPackagesAsync();

                // Allow unknown sources
                progress?.Report(("Cho phép cài đặt từ nguồn không xác định...", 25));
                await AllowUnknownSourcesAsync();

                if (!File.Exists(voicebotApkPath))
                    return (false, "Không tìm thấy file app-voicebot.apk!");

                progress?.Report(("Đang tải phần mềm lên loa...", 35));
                await PushFileAsync(voicebotApkPath, "/data/local/tmp/app-voicebot.apk");

                progress?.Report(("Đang cài đặt AI Trợ lý ảo...", 55));
                var installResult = await InstallApkFromDeviceAsync("/data/local/tmp/app-voicebot.apk");

                progress?.Report(("Xóa file tạm...", 70));
                await DeleteRemoteFileAsync("/data/local/tmp/app-voicebot.apk");

                if (!installResult.success)
                    return (false, "Cài đặt thất bại: " + installResult.message);

                // Start the app
                progress?.Report(("Khởi động AI Trợ lý ảo...", 80));
                await StartActivityAsync("-n info.dourok.voicebot/.java.activities.MainActivity");

                // Waits 5 s after launching the activity, without a progress report, before the
                // final 100 % report.
                await Task.Delay(5000);

                progress?.Report(("Hoàn tất! Vui lòng truy cập Xiaozhi.me để cấu hình AI.", 100));
                return (true, "Cài đặt AI Trợ lý ảo thành công! Truy cập Xiaozhi.me để nhập mã 6 số và cấu hình AI.");
            }
            catch (Exception ex)
            {
                return (false, "Lỗi: " + ex.Message);
            }
        }

        /// <summary>
        /// Full package: AutoDLNA + Unisound + AI (Voice Bot or Domee)
        /// Strategy: Install DLNA/Unisound and start EchoService first, then hide unnecessary apps (Voice Bot only) and install AI
        /// </summary>
        public async Task<(bool success, string message)> InstallFullPackageAsync(
            string autodlnaPath, string unisoundPath, string targetApkPath,
            IProgress<(string message, int percent)>? progress = null,
            bool isDomee = false)
        {
            // Phase one installs whichever of the unisoundPath and autodlnaPath files exist and
            // starts EchoService. Phase two installs targetApkPath; the package hiding runs only
            // when isDomee is false. Success is true when any of the three installs succeeded, and
            // it is only "full" when all three did.
            var devices = await GetDevicesAsync();
            if (devices.Length == 0)
                return (false, "Không có thiết bị nào được kết nối");

            try
            {
                // ==========================================
                // PHASE 1: Install AutoDLNA + Unisound
                // ==========================================
                progress?.Report(("=== BƯỚC 1: Cài đặt AutoDLNA + Unisound ===", 0));

                // Allow unknown sources
                progress?.Report(("Cho phép cài đặt từ nguồn không xác định...", 2));
                await AllowUnknownSourcesAsync();

                bool unisoundSuccess = false;
                bool autodlnaSuccess = false;

                // Install Unisound
                if (File.Exists(unisoundPath))
                {
                    progress?.Report(("Đang tải Unisound lên loa...", 5));
                    await PushFileAsync(unisoundPath, "/data/local/tmp/unisound.apk");

                    progress?.Report(("Đang cài đặt Unisound...", 10));
                    var unisoundResult = await InstallApkFromDeviceAsync("/data/local/tmp/unisound.apk");
                    unisoundSuccess = unisoundResult.success;

                    progress?.Report(("Xóa file tạm Unisound...", 15));
                    await DeleteRemoteFileAsync("/data/local/tmp/unisound.apk");
                }

                // Install AutoDLNA
                if (File.Exists(autodlnaPath))
                {
                    progress?.Report(("Đang tải AutoDLNA lên loa...", 20));
                    await PushFileAsync(autodlnaPath, "/data/local/tmp/autodlna.apk");

                    progress?.Report(("Đang cài đặt AutoDLNA...", 25));
                    var autodlnaResult = await InstallApkFromDeviceAsync("/data/local/tmp/autodlna.apk");
                    autodlnaSuccess = autodlnaResult.success;

                    progress?.Report(("Xóa file tạm AutoDLNA...", 30));
                    await DeleteRemoteFileAsync("/data/local/tmp/autodlna.apk");
                }

                // Start EchoService
                progress?.Report(("Khởi động dịch vụ EchoService...", 35));
                await StartServiceAsync("com.phicomm.speaker.player/.EchoService");

                // ==========================================
                // PHASE 2: Install AI (Voice Bot or Domee)
                // ==========================================
                string aiName = isDomee ? "Domee" : "AI Trợ lý ảo";
                // Two different remote names are used, chosen by isDomee, so the temporary file
                // matches the flow being run.
                string remoteTempPath = isDomee ? "/data/local/tmp/r1-domee.apk" : "/data/local/tmp/app-voicebot.apk";

                progress?.Report(($"=== BƯỚC 2: Cài đặt {aiName} ===", 40));

                // When isDomee is true, no packages are hidden or unhidden here. That flow leaves
                // the device's package visibility as it was before this call.
                if (!isDomee)
                {
                    progress?.Report(("Tắt các ứng dụng không cần thiết...", 45));
                    await HideUnnecessaryPackagesAsync();
                    progress?.Report(("Bật các ứng dụng cần thiết...", 55));
                    await UnhideRequiredPackagesAsync();
                }

                // Install AI app
                bool targetApkSuccess = false;
                // If targetApkPath does not exist, phase two is skipped silently and
                // targetApkSuccess stays false. The result then falls to the partial or failed
                // branch below.
                if (File.Exists(targetApkPath))
                {
                    progress?.Report(($"Đang tải {aiName} lên loa...", 60));
                    await PushFileAsync(targetApkPath, remoteTempPath);

                    progress?.Report(($"Đang cài đặt {aiName}...", 70));
                    var targetResult = await InstallApkFromDeviceAsync(remoteTempPath);
                    targetApkSuccess = targetResult.success;

                    progress?.Report(($"Xóa file tạm {aiName}...", 80));
                    await DeleteRemoteFileAsync(remoteTempPath);

                    // Start Voice Bot app after install (not for Domee)
                    if (targetApkSuccess && !isDomee)
                    {
                        progress?.Report(("Khởi động AI Trợ lý ảo...", 85));
                        // When isDomee is false and the install succeeded, the activity is
                        // launched here after install and, after the 3 s pause and the later 5 s
                        // pause, launched once more at 98 %.
                        await StartActivityAsync("-n info.dourok.voicebot/.java.activities.MainActivity");
                        await Task.Delay(3000);
                    }
                }

                // ==========================================
                // PHASE 3: Finish
                // ==========================================
                progress?.Report(("=== CÀI ĐẶT HOÀN TẤT! ===", 90));

                progress?.Report(("Đang chuẩn bị hoàn tất (chờ 5s)...", 95));
                await Task.Delay(5000);

                if (targetApkSuccess && !isDomee)
                {
                    progress?.Report(("Khởi động AI Trợ lý ảo...", 98));
                    await StartActivityAsync("-n info.dourok.voicebot/.java.activities.MainActivity");
                }

                progress?.Report(("Hoàn tất quy trình cài đặt!", 100));

                // Each successful part appends a check mark and its name plus a space. For
                // example, if only the unisound and target installs succeed, resultMsg holds those
                // two entries followed by a trailing space.
                string resultMsg = "";
                if (unisoundSuccess) resultMsg += "✓ Unisound ";
                if (autodlnaSuccess) resultMsg += "✓ AutoDLNA ";
                if (targetApkSuccess) resultMsg += $"✓ {aiName} ";

                string finalMessage = isDomee
                    ? $"Cài đặt thành công: {resultMsg}\nBản Domee đã sẵn sàng sử dụng."
                    : $"Cài đặt thành công: {resultMsg}\nTruy cập Xiaozhi.me / xiaozhi.vietdev.vn để cấu hình AI.";

                // All three must succeed for the full message; any one success returns true with
                // the partial text, and none returns false.
                if (unisoundSuccess && autodlnaSuccess && targetApkSuccess)
                    return (true, finalMessage);

                if (unisoundSuccess || autodlnaSuccess || targetApkSuccess)
                    return (true, $"Một số cài đặt thành công: {resultMsg}");

                return (false, "Cài đặt thất bại!");
            }
            catch (Exception ex)
            {
                return (false, "Lỗi: " + ex.Message);
            }
        }
        /// <summary>
        /// Reinstalls the two base APKs, ignoring their results, and starts EchoService. It then
        /// hides ten packages, force-stops and uninstalls three package names, and pushes and
        /// installs domeeApkPath. If the install fails, or if anything throws, the ten packages are
        /// unhidden again. After a successful install it grants fifteen permissions, deletes the
        /// temporary file, enables a boot receiver, starts the main activity, and sets
        /// accessibility_enabled. The direct RunAdbCommandAsync calls here pass no -s serial, so
        /// they rely on adb picking the single attached device.
        /// </summary>
        public async Task<(bool success, string message)> InstallDomeePackageAsync(
            string autodlnaPath, string unisoundPath, string domeeApkPath,
            IProgress<(string message, int percent)>? progress = null)
        {
            var devices = await GetDevicesAsync();
            if (devices.Length == 0) return (false, "Không có thiết bị nào được kết nối");

            string domeePkg = "com.phicomm.r1.domeebox";
            string storagePath = "/data/local/tmp/xiaozhi.apk";

            try
            {
                // BƯỚC 1: AutoDLNA + Unisound + EchoService (Giống hệt quy trình Full)
                progress?.Report(("=== BƯỚC 1: Cài đặt AutoDLNA + Unisound ===", 0));
                await AllowUnknownSourcesAsync();

                if (File.Exists(unisoundPath))
                {
                    progress?.Report(("Đang tải Unisound...", 5));
                    await PushFileAsync(unisoundPath, "/data/local/tmp/unisound.apk");
                    progress?.Report(("Đang cài đặt Unisound...", 10));
                    await InstallApkFromDeviceAsync("/data/local/tmp/unisound.apk");
                    await DeleteRemoteFileAsync("/data/local/tmp/unisound.apk");
                }

                if (File.Exists(autodlnaPath))
                {
                    progress?.Report(("Đang tải AutoDLNA...", 15));
                    await PushFileAsync(autodlnaPath, "/data/local/tmp/autodlna.apk");
                    progress?.Report(("Đang cài đặt AutoDLNA...", 20));
                    await InstallApkFromDeviceAsync("/data/local/tmp/autodlna.apk");
                    await DeleteRemoteFileAsync("/data/local/tmp/autodlna.apk");
                }

                progress?.Report(("Khởi động dịch vụ EchoService...", 25));
                await StartServiceAsync("com.phicomm.speaker.player/.EchoService");

                // BƯỚC 2: Chuẩn bị môi trường Domee
                progress?.Report(("=== BƯỚC 2: Quy trình Domee (BAT) ===", 30));

                // Tắt toàn bộ ứng dụng Phicomm để giải phóng hệ thống và giao diện
                progress?.Report(("[2/11] Đang tắt các ứng dụng Phicomm hệ thống...", 35));
                await HidePhicommAppsForDomeeAsync();

                // Dừng và Unregister kịch bản cũ
                progress?.Report(("[3/11] Đang dừng phiên bản cũ...", 40));
                // force-stop runs before the uninstalls so the old process is not running while
                // its package is removed.
                await RunAdbCommandAsync($"shell am force-stop {domeePkg}");
                progress?.Report(("[4/11] Đang gỡ bỏ các phiên bản cũ...", 45));
                // Ensure old apps from AI voicebot are removed to avoid conflict
                await RunAdbCommandAsync("shell /system/bin/pm uninstall com.phicomm.r1.xiaozhi");
                // Uninstalling a package that is not present just returns a failure result, which
                // is ignored, so this step is harmless on a clean device.
                await RunAdbCommandAsync("shell /system/bin/pm uninstall info.dourok.voicebot");
                await RunAdbCommandAsync($"shell /system/bin/pm uninstall {domeePkg}");

                // Tải APK mới vào bộ nhớ
                progress?.Report(("[5/11] Đang tải bản Domee lên loa...", 55));
                // The push result is not checked. A failed push shows up as the install failure
                // handled just below.
                await PushFileAsync(domeeApkPath, storagePath);

                // Cài đặt từ đường dẫn nội bộ
                progress?.Report(("[6/11] Đang cài đặt bản Domee...", 65));
                // On failure the hidden packages are restored and the method returns before any
                // permission grant or cleanup. This leaves the temporary APK on the device.
                var installResult = await InstallApkFromDeviceAsync(storagePath);
                if (!installResult.success)
                {
                    progress?.Report(("Lỗi cài đặt! Đang khôi phục hệ thống...", 70));
                    await RestorePhicommAppsForDomeeAsync();
                    return (false, $"Cài đặt Domee thất bại: {installResult.message}");
                }

                // Cấp quyền (Grant required permissions)
                progress?.Report(("[7/11] Đang cấp quyền hệ thống cho Domee...", 75));
                string[] requiredPerms = {
                    "android.permission.RECORD_AUDIO",
                    "android.permission.WRITE_EXTERNAL_STORAGE",
                    "android.permission.READ_EXTERNAL_STORAGE",
                    "android.permission.ACCESS_FINE_LOCATION",
                    "android.permission.ACCESS_COARSE_LOCATION",
                    "android.permission.READ_PRIVILEGED_PHONE_STATE",
                    "android.permission.MODIFY_AUDIO_SETTINGS",
                    "android.permission.WAKE_LOCK",
                    "android.permission.ACCESS_NETWORK_STATE",
                    "android.permission.CHANGE_NETWORK_STATE",
                    "android.permission.ACCESS_WIFI_STATE",
                    "android.permission.CHANGE_WIFI_STATE",
                    "android.permission.REQUEST_IGNORE_BATTERY_OPTIMIZATIONS",
                    "android.permission.RECEIVE_BOOT_COMPLETED",
                    "android.permission.WRITE_SETTINGS"
                };
                // Grants run one at a time and their results are ignored. A permission the package
                // does not declare simply fails without stopping the loop.
                foreach (var perm in requiredPerms)
                {
                    await RunAdbCommandAsync($"shell /system/bin/pm grant {domeePkg} {perm}");
                }

                // Dọn dẹp file tạm
                progress?.Report(("[8/11] Đang dọn dẹp file tạm...", 85));
                await DeleteRemoteFileAsync(storagePath);

                // Execute Service Initialization & Run
                progress?.Report(("[9/11] Đang khởi động ứng dụng Domee...", 90));
                // The receiver is enabled as package/class, with the class name relative to the
                // package given by the leading dot.
                await RunAdbCommandAsync($"shell /system/bin/pm enable {domeePkg}/.feature.boot.BootReceiver");
                await RunAdbCommandAsync($"shell am start -n {domeePkg}/.MainActivity");
                await RunAdbCommandAsync("shell settings put secure accessibility_enabled 1");

                progress?.Report(("=== CÀI ĐẶT DOME HOÀN TẤT! ===", 100));
                return (true, "Cài đặt bản Domee thành công! Bản Domee đã sẵn sàng sử dụng.");
            }
            catch (Exception ex)
            {
                // RunAdbCommandAsync already converts its own exceptions into results, so this
                // catch mainly covers the helper and File calls. It unhides the packages before
                // reporting.
                await RestorePhicommAppsForDomeeAsync();
                return (false, "Lỗi nghiêm trọng: " + ex.Message);
            }
        }

        /// <summary>
        /// Scans for ADB devices on all active local subnets concurrently.
        /// </summary>
        /// <param name="progress">Progress reporter</param>
        public async Task<List<(string ip, string hostname)>> ScanForAdbDevicesAsync(IProgress<(string status, int percent)>? progress = null)
        {
            // Builds one probe per host address .1 to .254 for every active subnet prefix; two
            // prefixes give 508 probes. Each probe starts running as soon as CheckAdbPortAsync is
            // called in the loop, so all probes are already in flight. The buckets of 100 only
            // decide when results are gathered and progress is reported.
            var foundDevices = new List<(string ip, string hostname)>();
            var subnets = GetActiveSubnets();

            if (subnets.Count == 0)
            {
                progress?.Report(("Không tìm thấy card mạng nào đang hoạt động!", 100));
                return foundDevices;
            }

            // Each prefix is shown with "0/24" appended, so "a.b.c." appears in the log as
            // "a.b.c.0/24".
            RaiseLog($"Phát hiện {subnets.Count} dải mạng: {string.Join(", ", subnets.Select(s => s + "0/24"))}");

            // Create tasks for all IP addresses in all subnets (254 IPs per subnet)
            var tasks = new List<Task<(string ip, bool isOpen, string hostname)>>();

            foreach (var subnet in subnets)
            {
                for (int i = 1; i <= 254; i++)
                {
                    string ip = subnet + i.ToString();
                    tasks.Add(CheckAdbPortAsync(ip));
                }
            }

            int total = tasks.Count;
            int completed = 0;

            // Execute tasks in parallel
            var allBuckets = SplitIntoBuckets(tasks, 100).ToList();
            
            foreach (var bucket in allBuckets)
            {
                var results = await Task.WhenAll(bucket);
                foreach (var res in results)
                {
                    if (res.isOpen)
                    {
                        foundDevices.Add((res.ip, res.hostname));
                        string displayName = string.IsNullOrEmpty(res.hostname) ? res.ip : $"{res.hostname} ({res.ip})";
                        // The percentage uses completed before this bucket is added. Found-device
                        // reports therefore lag the bucket they came from.
                        progress?.Report(($"Tìm thấy thiết bị: {displayName}", completed * 100 / total));
                    }
                }
                completed += bucket.Count;
                // Integer percent; with 508 probes, after the first bucket it is 100*100/508 = 19.
                progress?.Report(($"Đang quét trên {subnets.Count} dải mạng... ({completed}/{total})", completed * 100 / total));
            }

            progress?.Report(($"Hoàn tất quét đa mạng. Tìm thấy {foundDevices.Count} thiết bị.", 100));
            return foundDevices;
        }

        /// <summary>
        /// Checks if TCP port (default 5555) is open on the target IP.
        /// Also attempts to resolve hostname / device identifier.
        /// </summary>
        private async Task<(string ip, bool isOpen, string hostname)> CheckAdbPortAsync(string ip, int port = 5555, int timeoutMs = 400)
        {
            // Races the TCP connect against a 400 ms delay with Task.WhenAny. If the delay wins,
            // the port counts as closed and disposing the client abandons the pending connect. The
            // reverse DNS lookup runs only for open ports and is not bounded by the timeout. Any
            // exception, such as a refused connection, maps to closed with an empty hostname.
            try
            {
                using (var client = new TcpClient())
                {
                    var connectTask = client.ConnectAsync(ip, port);
                    var timeoutTask = Task.Delay(timeoutMs);

                    var completedTask = await Task.WhenAny(connectTask, timeoutTask);
                    if (completedTask == connectTask)
                    {
                        // Connection successful
                        await connectTask; // Trigger exceptions if any occurred
                        
                        // Try to resolve hostname via DNS reverse lookup
                        string hostname = "";
                        try
                        {
                            var entry = await Dns.GetHostEntryAsync(ip);
                            // On failure the hostname stays "", which the scan treats as "show the
                            // IP only".
                            hostname = entry.HostName;
                        }
                        catch
                        {
                            // Hostname resolution failed, keep hostname blank
                        }

                        return (ip, true, hostname);
                    }
                    else
                    {
                        return (ip, false, "");
                    }
                }
            }
            catch
            {
                return (ip, false, "");
            }
        }

        /// <summary>
        /// Gets list of active local IPv4 subnet prefixes (e.g. "192.168.1.")
        /// </summary>
        private List<string> GetActiveSubnets()
        {
            // For every interface that is up and not loopback, takes each IPv4 address and cuts it
            // after the last dot to form a prefix. For example, a.b.c.d becomes "a.b.c.". The real
            // subnet mask is ignored, so a wider network is still probed only over those 254
            // addresses. Duplicate prefixes and link-local 169.254. addresses are skipped, and an
            // enumeration failure returns whatever was collected so far.
            var subnets = new List<string>();
            try
            {
                foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (nic.OperationalStatus == OperationalStatus.Up && nic.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                    {
                        var ipProps = nic.GetIPProperties();
                        foreach (var addr in ipProps.UnicastAddresses)
                        {
                            if (addr.Address.AddressFamily == AddressFamily.InterNetwork)
                            {
                                string ip = addr.Address.ToString();
                                int lastDot = ip.LastIndexOf('.');
                                if (lastDot > 0)
                                {
                                    string prefix = ip.Substring(0, lastDot + 1);
                                    // Avoid duplicate subnets and APIPA unassigned addresses (169.254.x.x)
                                    if (!subnets.Contains(prefix) && !prefix.StartsWith("169.254."))
                                    {
                                        subnets.Add(prefix);
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch
            {
                // Ignore errors enumerating network interfaces
            }

            return subnets;
        }

        /// <summary>
        /// Helper to split list into chunks of size bucketSize
        /// </summary>
        private IEnumerable<List<T>> SplitIntoBuckets<T>(List<T> source, int bucketSize)
        {
            // Yields consecutive slices. For example, 508 items with bucketSize 100 give five
            // slices of 100 and one of 8. GetRange copies each slice into a new list, so changing
            // source afterwards does not affect yielded buckets.
            for (int i = 0; i < source.Count; i += bucketSize)
            {
                yield return source.GetRange(i, Math.Min(bucketSize, source.Count - i));
            }
        }

        /// <summary>
        /// Sends WiFi configuration to the speaker listening on TCP 8082 using WebSocket.
        /// </summary>
        public async Task<(bool success, string message)> ConfigureWifiAsync(string targetIp, string ssid, string password, string security = "wpa")
        {
            // One 5 s token covers connecting to port 8082, sending the JSON and the first
            // receive. The JSON fields are action "wifi_connect", ssid, password and auth. Any
            // frame that arrives counts as success; a text frame versus any other type only
            // changes the message, and the contents are never read. A connect failure, timeout or
            // socket error returns false through the inner catch, while the outer finally still
            // closes an open socket and disposes it.
            ClientWebSocket? ws = null;
            try
            {
                // Thiết lập WebSocket trỏ tới cổng 8082 của loa
                try
                {
                    ws = new ClientWebSocket();
                    // The keep-alive interval only affects pings while the socket stays open. Here
                    // the socket lives for at most one exchange.
                    ws.Options.KeepAliveInterval = TimeSpan.FromSeconds(5);

                    using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5)))
                    {
                        string uri = $"ws://{targetIp}:8082";
                        await ws.ConnectAsync(new Uri(uri), cts.Token);
                        
                        // Phát lệnh cài đặt WiFi
                        var configCmd = new
                        {
                            action = "wifi_connect",
                            ssid = ssid,
                            password = password,
                            auth = security
                        };
                        
                        // An anonymous object serializes with its property names as the JSON keys,
                        // so the lowercase names here are exactly what the device receives.
                        string jsonPayload = System.Text.Json.JsonSerializer.Serialize(configCmd);
                        byte[] dataBytes = Encoding.UTF8.GetBytes(jsonPayload);
                        
                        await ws.SendAsync(new ArraySegment<byte>(dataBytes), WebSocketMessageType.Text, true, cts.Token);
                        
                        // Chờ nhận phản hồi
                        var buffer = new byte[1024];
                        // Reads at most 1024 bytes of the first message. If the server replies
                        // with a close frame, MessageType is Close and the second success message
                        // is returned.
                        var result = await ws.ReceiveAsync(new ArraySegment<byte>(buffer), cts.Token);
                        if (result.MessageType == WebSocketMessageType.Text)
                        {
                            return (true, "Đã gửi yêu cầu cài đặt WiFi thành công qua cổng 8082!");
                        }
                        
                        return (true, "Yêu cầu kết nối WiFi đã được gửi đi qua cổng 8082.");
                    }
                }
                catch (Exception ex)
                {
                    return (false, $"Lỗi kết nối cổng 8082: {ex.Message}. Hãy kiểm tra IP và cổng kết nối!");
                }
            }
            finally
            {
                if (ws != null)
                {
                    if (ws.State == WebSocketState.Open)
                    {
                        // The close handshake is attempted only while the socket is still open.
                        // Dispose runs in every case, including after a failed connect.
                        await ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "Done", CancellationToken.None);
                    }
                    ws.Dispose();
                }
            }
        }

        /// <summary>
        /// Sends command to stop Softap Access Point mode on device, using the same WebSocket structure.
        /// </summary>
        public async Task<(bool success, string message)> StopApAsync(string targetIp)
        {
            // Connects to port 8989, sends {"action":"wifi_stop_ap"} as one text frame, and does
            // not wait for a reply. Success means only that the send finished within the 5 s
            // token.
            ClientWebSocket? ws = null;
            try
            {
                ws = new ClientWebSocket();
                using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5)))
                {
                    string uri = $"ws://{targetIp}:8989";
                    await ws.ConnectAsync(new Uri(uri), cts.Token);
                    
                    var command = new { action = "wifi_stop_ap" };
                    string jsonPayload = System.Text.Json.JsonSerializer.Serialize(command);
                    byte[] dataBytes = Encoding.UTF8.GetBytes(jsonPayload);
                    
                    await ws.SendAsync(new ArraySegment<byte>(dataBytes), WebSocketMessageType.Text, true, cts.Token);
                    
                    return (true, "Đã gửi lệnh tắt AP Mode.");
                }
            }
            catch (Exception ex)
            {
                return (false, $"Lỗi: {ex.Message}");
            }
            finally
            {
                if (ws != null)
                {
                    if (ws.State == WebSocketState.Open)
                    {
                        await ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "Done", CancellationToken.None);
                    }
                    ws.Dispose();
                }
            }
        }

        #region Firmware Upgrade

        /// <summary>
        /// Supported firmware versions for upgrade
        /// </summary>
        private static readonly int[] SupportedFirmwareVersions = { 3119, 3166, 3174, 3318, 3331, 3415 };

        /// <summary>
        /// Target firmware version that triggers upgrade
        /// </summary>
        public const int TargetFirmwareVersion = 3448;

        /// <summary>
        /// Check if firmware upgrade is needed based on current version
        /// </summary>
        public bool IsFirmwareUpgradeNeeded(int firmwareVersion)
        {
            // Zero or negative values are treated as unknown and never need an upgrade. For
            // example, 3415 gives true, 3448 gives false, and 0 gives false.
            return firmwareVersion > 0 && firmwareVersion < TargetFirmwareVersion;
        }

        /// <summary>
        /// Check if current firmware version is supported for upgrade
        /// </summary>
        public bool IsFirmwareUpgradeSupported(int firmwareVersion)
        {
            // Requires an exact match against the six listed versions. A value below the target
            // but not in the list, such as 3200, needs an upgrade by IsFirmwareUpgradeNeeded yet
            // is rejected here.
            return SupportedFirmwareVersions.Contains(firmwareVersion);
        }

        /// <summary>
        /// Clear OTA cache
        /// ADB: pm clear com.phicomm.speaker.otaservice
        /// </summary>
        public async Task ClearOtaCacheAsync()
        {
            var devices = await GetDevicesAsync();
            if (devices.Length == 0) return;
            RaiseLog("Xóa cache OTA service...");
            // "pm clear" removes the package's data and cache on the device; the result is
            // ignored.
            await RunAdbCommandAsync($"-s {devices[0]} shell /system/bin/pm clear com.phicomm.speaker.otaservice");
        }

        /// <summary>
        /// Cleanup OTA files on device (otaprop.txt, incremental*.zip)
        /// </summary>
        public async Task CleanupOtaFilesAsync()
        {
            var devices = await GetDevicesAsync();
            if (devices.Length == 0) return;
            RaiseLog("Xóa file OTA cũ trên thiết bị...");
            await RunAdbCommandAsync($"-s {devices[0]} shell rm /sdcard/otaprop.txt");
            // adb passes the wildcard to the device shell, which expands it. A failing rm, such as
            // when no file matches, is ignored.
            await RunAdbCommandAsync($"-s {devices[0]} shell rm /sdcard/incremental*.zip");
        }

        /// <summary>
        /// Upgrade firmware towards the 3448 target
        /// ADB:
        /// 1. pm clear com.phicomm.speaker.otaservice (clear OTA cache)
        /// 2. push EchoService.apk /data/local/tmp/EchoService.apk
        /// 3. pm install -r /data/local/tmp/EchoService.apk (install upgrade)
        /// 4. push firmware-package.zip /sdcard/
        /// 5. push otaprop.txt /sdcard/ (OTA config)
        /// 6. reboot
        /// </summary>
        public async Task<(bool success, string message)> UpgradeFirmwareAsync(
            int currentVersion,
            string echoServiceApkPath,
            string otaConfigPath,
            string otaZipPath,
            IProgress<(string message, int percent)>? progress = null)
        {
            // Validation happens step by step rather than all up front. A missing OTA zip or
            // config file is found only after the EchoService APK has already been pushed and
            // installed, so an early return can leave the device partly changed. The EchoService
            // install result is not checked; only the two pushes and the file checks can stop the
            // flow.
            var devices = await GetDevicesAsync();
            if (devices.Length == 0)
                return (false, "Không có thiết bị nào được kết nối");

            // The support check runs before any device command, so an unlisted version changes
            // nothing on the device.
            if (!IsFirmwareUpgradeSupported(currentVersion))
                return (false, $"Không hỗ trợ nâng cấp từ firmware version {currentVersion}");

            try
            {
                var device = devices[0];

                // Step 1: Clear OTA cache
                progress?.Report(("Xóa cache dịch vụ OTA...", 5));
                await ClearOtaCacheAsync();

                // Step 2: Push EchoService APK (functional upgrade)
                if (!File.Exists(echoServiceApkPath))
                {
                    return (false, $"Không tìm thấy file EchoService: {echoServiceApkPath}");
                }

                progress?.Report(("Đang tải EchoService lên thiết bị...", 10));
                var pushEcho = await PushFileAsync(echoServiceApkPath, "/data/local/tmp/EchoService.apk");
                if (!pushEcho.success)
                    return (false, $"Không thể tải EchoService lên thiết bị: {pushEcho.message}");

                // Step 3: Install EchoService (upgrade server)
                progress?.Report(("Đang cài đặt EchoService (upgrade server)...", 25));
                await InstallApkFromDeviceAsync("/data/local/tmp/EchoService.apk");

                // Step 4: Cleanup temp EchoService file
                progress?.Report(("Xóa file tạm EchoService...", 30));
                await DeleteRemoteFileAsync("/data/local/tmp/EchoService.apk");

                // Step 5: Push firmware OTA zip file
                if (!File.Exists(otaZipPath))
                {
                    return (false, $"Không tìm thấy file OTA: {otaZipPath}");
                }

                var zipFileName = Path.GetFileName(otaZipPath);
                progress?.Report(($"Đang tải file firmware ({zipFileName})...", 40));
                // Pushing to the /sdcard/ folder keeps the local file name. The 300000 ms timeout
                // replaces the 60 s default because the zip can take minutes to transfer.
                var pushZip = await RunAdbCommandAsync($"-s {device} push \"{otaZipPath}\" /sdcard/", 300000); // 5 min timeout
                // A push counts as done when the exit code is 0 or stdout mentions "pushed". On
                // failure the reported text is stderr, which can be empty.
                if (!pushZip.success && !pushZip.output.Contains("pushed"))
                    return (false, $"Không thể tải file OTA lên thiết bị: {pushZip.error}");

                // Step 6: Push OTA config file (otaprop.txt)
                if (!File.Exists(otaConfigPath))
                {
                    return (false, $"Không tìm thấy file cấu hình OTA: {otaConfigPath}");
                }

                progress?.Report(("Đang tải cấu hình OTA...", 80));
                // The config is always stored as otaprop.txt on /sdcard, whatever the local file
                // is named; CleanupOtaFilesAsync removes that same name.
                var pushConfig = await RunAdbCommandAsync($"-s {device} push \"{otaConfigPath}\" /sdcard/otaprop.txt");
                if (!pushConfig.success && !pushConfig.output.Contains("pushed"))
                    return (false, $"Không thể tải cấu hình OTA lên thiết bị: {pushConfig.error}");

                // Step 7: Reboot device to install OTA
                progress?.Report(("Đang khởi động lại thiết bị để nâng cấp...", 95));
                // The final reboot's result is not checked, and RebootAsync clears
                // _connectedDevice.
                await RebootAsync();

                progress?.Report(("Hoàn tất! Thiết bị đang khởi động lại và nâng cấp firmware.", 100));
                return (true, "Đã gửi lệnh nâng cấp firmware thành công!\n\n" +
                    "⏳ Thiết bị sẽ tự động khởi động lại và nâng cấp.\n" +
                    "⚠️ Sau khi nâng cấp xong, bạn cần cấu hình lại WiFi cho loa.\n\n" +
                    "Nhấn giữ nút trên đỉnh loa 5 giây để vào chế độ cấu hình WiFi.");
            }
            catch (Exception ex)
            {
                return (false, "Lỗi khi nâng cấp firmware: " + ex.Message);
            }
        }

        #endregion

        /// <summary>
        /// Sends HTTP POST to http://192.168.43.1:8989/api/configwifi with JSON body (SPEAKER_AP_IP overrides the host).
        /// </summary>
        public async Task<(bool success, string message)> SendWifiConfigHttpAsync(string ssid, string password, string security = "WPA")
        {
            // POSTs a JSON body with ssid, auth, password and an empty key_id to port 8989 at
            // /api/configwifi. The host comes from the SPEAKER_AP_IP environment variable, or the
            // built-in default when it is unset. The response status is never examined, so any
            // completed POST returns true. A 5 s timeout, which surfaces as TaskCanceledException,
            // also returns true with a hedged message, and other exceptions return false.
            try
            {
                using (var httpClient = new System.Net.Http.HttpClient())
                {
                    httpClient.Timeout = TimeSpan.FromSeconds(5);
                    var jsonPayload = new { ssid = ssid, auth = security, password = password, key_id = "" };
                    var jsonStr = System.Text.Json.JsonSerializer.Serialize(jsonPayload);
                    
                    // The body is JSON text, but the declared content type is form-urlencoded; the
                    // device receives exactly this header and body.
                    var content = new System.Net.Http.StringContent(jsonStr, Encoding.UTF8, "application/x-www-form-urlencoded");
                    string url = $"http://{Environment.GetEnvironmentVariable("SPEAKER_AP_IP") ?? "192.168.43.1"}:8989/api/configwifi";
                    
                    RaiseLog($"Gửi cấu hình WiFi (HTTP POST) tới {url}...");
                    
                    // Accept headers are cleared and rebuilt on a client created for this call
                    // only, so nothing carries over between calls.
                    httpClient.DefaultRequestHeaders.Accept.Clear();
                    httpClient.DefaultRequestHeaders.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
                    httpClient.DefaultRequestHeaders.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("text/javascript"));
                    httpClient.DefaultRequestHeaders.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("*/*"));
                    
                    await httpClient.PostAsync(url, content);
                    
                    return (true, "Đã gửi cấu hình WiFi tới loa. Hãy chờ loa thông báo 'Kết nối thành công'.");
                }
            }
            catch (TaskCanceledException)
            {
                return (true, "Đã gửi cấu hình WiFi (timeout - có thể vẫn thành công). Hãy chờ loa thông báo.");
            }
            catch (Exception ex)
            {
                return (false, "Lỗi gửi cấu hình WiFi: " + ex.Message);
            }
        }
    }
}
