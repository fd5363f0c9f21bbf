// Stand-in for a Phicomm R1 speaker's network side (not its firmware), for the tests and for trying
// the program without a speaker. On one address it serves TCP 5555 (accepts and closes, as the ADB
// port does for a scan or a connect), WebSocket 8082 (wifi_connect), and on 8989 the WebSocket
// command wifi_stop_ap and HTTP POST /api/configwifi. What it stores is read through its properties.
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;

namespace AdbWifiInstaller.Stubs
{
    public sealed class Speaker : IAsyncDisposable
    {
        private readonly TcpListener _adbPort;
        private readonly WebApplication _web;

        public string Address { get; }
        public string? Ssid { get; private set; }
        public string? Password { get; private set; }
        public string? Auth { get; private set; }
        public bool ApMode { get; private set; } = true;

        private Speaker(string address)
        {
            Address = address;
            _adbPort = new TcpListener(IPAddress.Parse(address), 5555);
            var builder = WebApplication.CreateSlimBuilder();
            builder.Logging.ClearProviders();
            builder.WebHost.UseUrls($"http://{address}:8082", $"http://{address}:8989");
            _web = builder.Build();
            _web.UseWebSockets();
            _web.Use(async (context, next) =>
            {
                if (context.WebSockets.IsWebSocketRequest)
                    await ServeWebSocketAsync(context);
                else
                    await next(context);
            });
            _web.MapPost("/api/configwifi", ConfigWifiAsync).RequireHost("*:8989");
        }

        public static async Task<Speaker> StartAsync(string address = "127.0.0.1")
        {
            var speaker = new Speaker(address);
            speaker._adbPort.Start();
            _ = speaker.AcceptAdbAsync();
            await speaker._web.StartAsync();
            return speaker;
        }

        private async Task AcceptAdbAsync()
        {
            try
            {
                while (true)
                {
                    // The client is disposed at once with no ADB handshake, so only a bare TCP
                    // probe succeeds here. A real adbd on 5555 speaks the ADB protocol.
                    using var client = await _adbPort.AcceptTcpClientAsync();
                }
            }
            catch (ObjectDisposedException)
            {
            }
            catch (SocketException)
            {
            }
        }

        private async Task<IResult> ConfigWifiAsync(HttpRequest request)
        {
            // The program sends JSON under a form content type, so the body is read as it is.
            string body = await new StreamReader(request.Body).ReadToEndAsync();
            try
            {
                var json = JsonDocument.Parse(body).RootElement;
                Store(json.GetProperty("ssid").GetString(), json.GetProperty("password").GetString(), json.GetProperty("auth").GetString());
                return Results.Ok();
            }
            catch (Exception ex) when (ex is JsonException || ex is KeyNotFoundException || ex is InvalidOperationException)
            {
                return Results.BadRequest();
            }
        }

        private void Store(string? ssid, string? password, string? auth)
        {
            Ssid = ssid;
            Password = password;
            Auth = auth;
        }

        private async Task ServeWebSocketAsync(HttpContext context)
        {
            int port = context.Connection.LocalPort;
            using var ws = await context.WebSockets.AcceptWebSocketAsync();
            var buffer = new byte[4096];
            while (true)
            {
                int count = 0;
                WebSocketReceiveResult result;
                do
                {
                    result = await ws.ReceiveAsync(new ArraySegment<byte>(buffer, count, buffer.Length - count), CancellationToken.None);
                    count += result.Count;
                } while (!result.EndOfMessage && count < buffer.Length);

                if (result.MessageType == WebSocketMessageType.Close)
                {
                    await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "Done", CancellationToken.None);
                    return;
                }

                var command = JsonDocument.Parse(Encoding.UTF8.GetString(buffer, 0, count)).RootElement;
                string? action = command.GetProperty("action").GetString();
                if (port == 8082 && action == "wifi_connect")
                {
                    Store(command.GetProperty("ssid").GetString(), command.GetProperty("password").GetString(), command.GetProperty("auth").GetString());
                    string reply = JsonSerializer.Serialize(new { result = "ok", ssid = Ssid, password = Password, auth = Auth });
                    await ws.SendAsync(Encoding.UTF8.GetBytes(reply), WebSocketMessageType.Text, true, CancellationToken.None);
                }
                else if (port == 8989 && action == "wifi_stop_ap")
                {
                    ApMode = false;
                }
            }
        }

        public async ValueTask DisposeAsync()
        {
            _adbPort.Stop();
            await _web.StopAsync();
            await _web.DisposeAsync();
        }
    }
}
