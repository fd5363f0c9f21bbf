/*
 * Drives a speaker set-up tool from a WPF window. Most button handlers read the text boxes, await
 * one job on a single shared AdbManager, then report through the status line, the progress bar or
 * a message box. AdbManager's log events are moved onto the UI thread and appended to the log box.
 * Reading device info stores an OtaInfo that the firmware upgrade later needs, so device info has
 * to be read before an upgrade. Handlers whose job can end the connection (disconnect, check,
 * upgrade, reboot) refresh the connection label afterwards.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using AdbWifiInstaller.Models;
using AdbWifiInstaller.Services;
using Microsoft.Win32;

namespace AdbWifiInstaller
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml: each button hands the values in the window to one
    /// AdbManager job and shows its result.
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// One manager for the window's whole life, so the connected device it remembers is shared
        /// by every handler below.
        /// </summary>
        private readonly AdbManager _adbManager = new AdbManager();
        /// <summary>Set by the last device info; the firmware upgrade starts from its version.</summary>
        private OtaInfo? _lastOtaInfo;

        public MainWindow()
        {
            InitializeComponent();
            // Subscribed before any job runs, so every later AdbManager message reaches the log
            // box; the line after it is written directly, not through the event.
            _adbManager.OnLog += Log;
            Log(_adbManager.AdbFound ? $"Đã tìm thấy adb: {_adbManager.AdbPath}" : $"Không tìm thấy adb tại {_adbManager.AdbPath}");
        }

        /// <summary>
        /// AdbManager logs from thread-pool threads, so the text box is written on the UI thread.
        /// </summary>
        private void Log(string message)
        {
            // InvokeAsync queues the append without waiting, so the logging thread is not blocked.
            // Operations of the same priority run in the order they were queued, so log lines keep
            // their order.
            Dispatcher.InvokeAsync(() =>
            {
                LogTextBox.AppendText(message + Environment.NewLine);
                LogTextBox.ScrollToEnd();
            });
        }

        /// <summary>Files shipped in Resources\ beside the exe, where adb also lives.</summary>
        private static string ResourcePath(string fileName) => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Resources", fileName);

        /// <summary>Created on the UI thread, so its reports arrive there.</summary>
        private IProgress<(string message, int percent)> JobProgress()
        {
            // A new Progress is made for each job. Each report sets both the status text and the
            // bar; the percent is used as the bar's Value exactly as given.
            return new Progress<(string message, int percent)>(p =>
            {
                StatusText.Text = p.message;
                JobProgressBar.Value = p.percent;
            });
        }

        private static void ShowResult((bool success, string message) result)
        {
            // The title and the icon both follow the success flag: an information box on success,
            // an error box otherwise.
            MessageBox.Show(result.message, result.success ? "Thành công" : "Lỗi", MessageBoxButton.OK,
                result.success ? MessageBoxImage.Information : MessageBoxImage.Error);
        }

        private static void ShowWarning(string message)
        {
            MessageBox.Show(message, "Thông báo", MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        /// <summary>An empty box is told in a message, and the job is not started.</summary>
        private static bool IsFilled(TextBox box, string message)
        {
            // Text of only spaces counts as empty too.
            if (!string.IsNullOrWhiteSpace(box.Text))
                return true;
            ShowWarning(message);
            return false;
        }

        private void UpdateConnectionStatus()
        {
            // Depends only on the manager's own state, so it shows whatever the last job left
            // there.
            ConnectionStatusText.Text = _adbManager.IsConnected ? $"Đã kết nối: {_adbManager.ConnectedDevice}" : "Chưa kết nối";
        }

        private async void ConnectButton_Click(object sender, RoutedEventArgs e)
        {
            if (!IsFilled(IpTextBox, "Vui lòng nhập địa chỉ IP của loa!"))
                return;
            // Only the IP is trimmed. The port must parse as an int: "5555" gives 5555, while
            // "abc" stops here with a warning before any adb call.
            string ip = IpTextBox.Text.Trim();
            if (!int.TryParse(PortTextBox.Text.Trim(), out int port))
            {
                ShowWarning("Cổng kết nối phải là một số!");
                return;
            }

            StatusText.Text = $"Đang kết nối tới {ip}:{port}...";
            var result = await _adbManager.ConnectAsync(ip, port);
            if (result.success)
            {
                // A second adb round trip, made only after a successful connect, adds maker and
                // model to the label, for example "(Phicomm R1)".
                var (manufacturer, model) = await _adbManager.GetDeviceQuickInfoAsync();
                ConnectionStatusText.Text = $"Đã kết nối: {_adbManager.ConnectedDevice} ({manufacturer} {model})";
            }
            else
            {
                // On failure the label is rebuilt from the manager, so a device that was connected
                // before may still be shown.
                UpdateConnectionStatus();
            }
            StatusText.Text = result.message;
            ShowResult(result);
        }

        private async void DisconnectButton_Click(object sender, RoutedEventArgs e)
        {
            var result = await _adbManager.DisconnectAsync();
            UpdateConnectionStatus();
            ShowResult(result);
        }

        private async void CheckConnectionButton_Click(object sender, RoutedEventArgs e)
        {
            // The check can clear the connection when the device has gone, as the tests expect, so
            // the label is refreshed after it.
            bool found = await _adbManager.CheckConnectionAsync();
            UpdateConnectionStatus();
            StatusText.Text = found ? "Có thiết bị đang kết nối." : "Không có thiết bị nào được kết nối";
        }

        private async void ScanButton_Click(object sender, RoutedEventArgs e)
        {
            // Cleared first, so entries from an earlier scan do not remain beside the new ones.
            DevicesListBox.Items.Clear();
            var devices = await _adbManager.ScanForAdbDevicesAsync(JobProgress());
            foreach (var (ip, hostname) in devices)
            {
                DevicesListBox.Items.Add(new ListBoxItem { Content = string.IsNullOrEmpty(hostname) ? ip : $"{hostname} ({ip})", Tag = ip });
            }
        }

        private void DevicesListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The pattern also skips a null selection, which happens when the list is cleared at
            // the start of a scan.
            if (DevicesListBox.SelectedItem is ListBoxItem item)
                IpTextBox.Text = (string)item.Tag;
        }

        private async void DeviceInfoButton_Click(object sender, RoutedEventArgs e)
        {
            StatusText.Text = "Đang đọc thông tin thiết bị...";
            var info = await _adbManager.GetOtaInfoAsync();
            // Replaced on every read, even when fields are still "---"; the upgrade button reads
            // it later.
            _lastOtaInfo = info;

            string text = $"Hãng: {info.Manufacturer}\nModel: {info.Model}\nThiết bị: {info.Device}\n" +
                $"Số serial: {info.SerialNumber}\nAndroid: {info.AndroidVersion} (SDK {info.SdkVersion})\n" +
                $"Bản vá bảo mật: {info.SecurityPatch}\nBản build: {info.BuildNumber}\n" +
                $"Fingerprint: {info.BuildFingerprint}\nMô tả build: {info.BuildDescription}\nFirmware: {info.FirmwareVersion}";
            // "---" and other non-numbers do not parse, so the verdict line is left out. The tests
            // expect 3447 to need an upgrade and 3448 not to.
            if (int.TryParse(info.FirmwareVersion, out int firmware))
            {
                text += _adbManager.IsFirmwareUpgradeNeeded(firmware)
                    ? $"\n⚠️ Cần nâng cấp firmware lên {AdbManager.TargetFirmwareVersion}."
                    : $"\n✓ Không cần nâng cấp (mục tiêu {AdbManager.TargetFirmwareVersion}).";
            }
            DeviceInfoText.Text = text;
            StatusText.Text = "Đã đọc thông tin thiết bị.";
        }

        private void ChooseApkButton_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFileDialog { Filter = "APK (*.apk)|*.apk" };
            // ShowDialog returns bool?; comparing with true ignores both cancel (false) and null.
            if (dialog.ShowDialog(this) == true)
                ApkPathTextBox.Text = dialog.FileName;
        }

        private async void InstallApkButton_Click(object sender, RoutedEventArgs e)
        {
            if (!IsFilled(ApkPathTextBox, "Vui lòng chọn file APK!"))
                return;
            StatusText.Text = "Đang cài đặt APK...";
            // This job reports only a percent, so the status text set just above stays until the
            // result box appears.
            ShowResult(await _adbManager.InstallApkAsync(ApkPathTextBox.Text, new Progress<int>(p => JobProgressBar.Value = p)));
        }

        private async void InstallApkWithAiButton_Click(object sender, RoutedEventArgs e)
        {
            if (!IsFilled(ApkPathTextBox, "Vui lòng chọn file APK!"))
                return;
            // The tests show this job hiding seven apps, installing under a name with unsafe
            // characters replaced, and starting the voice bot.
            ShowResult(await _adbManager.InstallApkWithAiSetupAsync(ApkPathTextBox.Text, JobProgress()));
        }

        private async void InstallAiAssistantButton_Click(object sender, RoutedEventArgs e)
        {
            // The APK comes from the Resources folder beside the exe, not from the path box. The
            // tests expect a missing file to be refused before anything is pushed.
            ShowResult(await _adbManager.InstallAiAssistantAsync(ResourcePath("app-voicebot.apk"), JobProgress()));
        }

        private async void InstallDlnaUnisoundButton_Click(object sender, RoutedEventArgs e)
        {
            ShowResult(await _adbManager.InstallDlnaUnisoundFullAsync(ResourcePath("autodlna.apk"), ResourcePath("unisound.apk"), JobProgress()));
        }

        private async void InstallFullPackageButton_Click(object sender, RoutedEventArgs e)
        {
            // The same two APKs as the DLNA job plus the voice bot; the tests expect the result
            // message to tick all three.
            ShowResult(await _adbManager.InstallFullPackageAsync(ResourcePath("autodlna.apk"), ResourcePath("unisound.apk"),
                ResourcePath("app-voicebot.apk"), JobProgress()));
        }

        private async void InstallDomeeButton_Click(object sender, RoutedEventArgs e)
        {
            ShowResult(await _adbManager.InstallDomeePackageAsync(ResourcePath("autodlna.apk"), ResourcePath("unisound.apk"),
                ResourcePath("r1-domee.apk"), JobProgress()));
        }

        private async void UpgradeFirmwareButton_Click(object sender, RoutedEventArgs e)
        {
            // Refused when no device info has been read yet, or when its firmware field is not a
            // number, for example "---".
            if (_lastOtaInfo == null || !int.TryParse(_lastOtaInfo.FirmwareVersion, out int version))
            {
                ShowWarning("Vui lòng đọc thông tin thiết bị trước khi nâng cấp firmware!");
                return;
            }
            // For firmware "3166" the files are Resources\Firmware\3166\otaprop.txt and
            // incremental.zip. The folder name is the version text exactly as read from the
            // device.
            string firmwareDir = Path.Combine(ResourcePath("Firmware"), _lastOtaInfo.FirmwareVersion);
            ShowResult(await _adbManager.UpgradeFirmwareAsync(version, ResourcePath("EchoService.apk"),
                Path.Combine(firmwareDir, "otaprop.txt"), Path.Combine(firmwareDir, "incremental.zip"), JobProgress()));
            // The tests expect the upgrade to end with a reboot that drops the connection, so the
            // label is refreshed.
            UpdateConnectionStatus();
        }

        private async void CleanupOtaButton_Click(object sender, RoutedEventArgs e)
        {
            await _adbManager.CleanupOtaFilesAsync();
            // The message is shown whatever the cleanup did, since no result is read from it. The
            // tests expect only otaprop.txt and incremental*.zip files to be removed.
            StatusText.Text = "Đã xóa file OTA cũ trên thiết bị.";
        }

        private async void ConfigureWifiButton_Click(object sender, RoutedEventArgs e)
        {
            if (!IsFilled(SsidTextBox, "Vui lòng nhập tên WiFi (SSID)!"))
                return;
            // The speaker address comes from its own box, not from the adb IP box. Only the SSID
            // is required; SSID and password are sent untrimmed, with spaces kept as typed.
            ShowResult(await _adbManager.ConfigureWifiAsync(SpeakerIpTextBox.Text.Trim(), SsidTextBox.Text, WifiPasswordTextBox.Text));
        }

        private async void SendWifiHttpButton_Click(object sender, RoutedEventArgs e)
        {
            if (!IsFilled(SsidTextBox, "Vui lòng nhập tên WiFi (SSID)!"))
                return;
            // No address is taken from the window; the tests point the post at the speaker through
            // the SPEAKER_AP_IP environment variable.
            ShowResult(await _adbManager.SendWifiConfigHttpAsync(SsidTextBox.Text, WifiPasswordTextBox.Text));
        }

        private async void StopApButton_Click(object sender, RoutedEventArgs e)
        {
            // The speaker IP box is not checked here, so an empty box still starts the job.
            ShowResult(await _adbManager.StopApAsync(SpeakerIpTextBox.Text.Trim()));
        }

        private async void RebootButton_Click(object sender, RoutedEventArgs e)
        {
            await _adbManager.RebootAsync();
            // The tests expect a reboot to drop the connection, so the label is refreshed.
            UpdateConnectionStatus();
            StatusText.Text = "Đã gửi lệnh khởi động lại loa.";
        }
    }
}
