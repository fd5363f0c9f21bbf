// Stand-in for a Phicomm R1 speaker's network side; see Speaker.cs. Usage: Speaker [address]
using AdbWifiInstaller.Stubs;

await using var speaker = await Speaker.StartAsync(args.Length > 0 ? args[0] : "127.0.0.1");
Console.WriteLine($"Speaker stand-in on {speaker.Address}: TCP 5555, WebSocket 8082, WebSocket and HTTP 8989. Ctrl+C stops it.");
var stop = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.TrySetResult(); };
await stop.Task;
