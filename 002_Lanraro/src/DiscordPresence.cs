/*
 * Runs a background loop that connects to Discord's local IPC named pipe and keeps a Rich Presence
 * activity in sync with the current game. Each frame is an 8-byte little-endian header, holding
 * the opcode and then the payload length, followed by JSON. The loop sends a handshake with opcode
 * 0 and waits for a READY dispatch. It then sends SET_ACTIVITY commands with opcode 1 and waits
 * for the reply carrying the same nonce, answering pings (3) with pongs (4) along the way. Any
 * failure disposes the pipe, and the outer loop retries until Dispose cancels. VerifyTransport
 * plays the server side over a private pipe name to exercise handshake, updates, hiding, showing
 * and reconnecting.
 */
using System.Buffers.Binary;
using System.IO.Pipes;
using System.Text.Json;

namespace Lanraro;

/// <summary>
/// Optional Discord Rich Presence. The Discord application identifier and
/// artwork image are read from a local configuration file.
/// </summary>
public sealed class DiscordPresence : IDisposable
{
    /// <summary>
    /// ApplicationId must parse as a nonzero ulong, otherwise the loop waits without opening any
    /// pipe.
    /// </summary>
    public sealed class Configuration
    {
        public string ApplicationId { get; set; } = "";
        public string Image { get; set; } = "https://presence-assets.example/lanraro-presence.png";
    }

    private readonly Func<bool> enabled;
    private readonly Func<string> currentGame;
    private readonly Func<Configuration> configuration;
    /// <summary>
    /// The slot number 0 to 9 is appended to this prefix. Only the default prefix writes the log
    /// and status files, so test instances leave no files behind.
    /// </summary>
    private readonly string pipePrefix;
    /// <summary>
    /// interval is used as the retry delay, as the poll delay, and times five as the forced refresh
    /// period with a minimum of 0.2 s. For example, 3 s polls every 3 s and resends at least every
    /// 15 s.
    /// </summary>
    private readonly TimeSpan interval;
    private readonly CancellationTokenSource stop = new();
    private readonly Task worker;
    private NamedPipeClientStream? connection;
    private string game = "";
    /// <summary>
    /// started is reset whenever the visible game name changes, so the elapsed time shown counts
    /// from the switch.
    /// </summary>
    private long started = DateTimeOffset.UtcNow.ToUnixTimeSeconds();

    /// <summary>
    /// The configuration file is read again at the start of each outer loop pass, so an edit takes
    /// effect on the next connection attempt.
    /// </summary>
    public DiscordPresence(Func<string> game, Func<bool>? enabled = null)
        : this(game, () => Store.Read(Path.Combine(AppContext.BaseDirectory, "discord-presence.json"), new Configuration()),
            "discord-ipc-", TimeSpan.FromSeconds(3), enabled)
    {
    }

    internal DiscordPresence(Func<string> game, Func<Configuration> config, string prefix, TimeSpan retry,
        Func<bool>? enabled = null)
    {
        this.enabled = enabled ?? (() => true);
        currentGame = game;
        configuration = config;
        pipePrefix = prefix;
        interval = retry;
        // The loop starts inside the constructor, so every field it reads must be assigned before
        // this line.
        worker = Task.Run(Run);
    }

    /// <summary>
    /// With a blank game, details read "Lanraro" and a "state" line is added. Otherwise the large
    /// image comes from GameArtwork, falling back to the configured image. started is Unix seconds.
    /// </summary>
    internal static object Activity(string game, string image, long started)
    {
        // The small image is always the configured image, and instance is always false.
        var activity = new Dictionary<string, object?>
        {
            ["type"] = 0,
            ["status_display_type"] = 2,
            ["details"] = string.IsNullOrWhiteSpace(game) ? "Lanraro" : game + " With Lanraro",
            ["assets"] = new
            {
                large_image = !string.IsNullOrWhiteSpace(game) ? GameArtwork.PresenceImage(game) ?? image : image,
                large_text = string.IsNullOrWhiteSpace(game) ? "Lanraro" : game,
                small_image = image,
                small_text = "Lanraro"
            },
            ["timestamps"] = new { start = started },
            ["instance"] = false
        };
        if (string.IsNullOrWhiteSpace(game)) activity["state"] = "Ready to capture";
        return activity;
    }

    private async Task Run()
    {
        while (!stop.IsCancellationRequested)
        {
            try
            {
                var config = configuration();
                // A missing, non-numeric or zero identifier makes the loop poll again every five
                // seconds.
                if (!ulong.TryParse(config.ApplicationId, out var applicationId) || applicationId == 0)
                {
                    await Task.Delay(TimeSpan.FromSeconds(5), stop.Token);
                    continue;
                }
                // Tries pipe slots 0 through 9 with a 150 ms connect timeout each. The first one
                // that connects is kept, and failed candidates are disposed.
                for (var slot = 0; slot < 10 && !stop.IsCancellationRequested; slot++)
                {
                    var candidate = new NamedPipeClientStream(".", pipePrefix + slot,
                        PipeDirection.InOut, PipeOptions.Asynchronous);
                    try
                    {
                        await candidate.ConnectAsync(150, stop.Token);
                        connection = candidate;
                        break;
                    }
                    catch { candidate.Dispose(); }
                }
                if (connection == null)
                {
                    await Task.Delay(interval, stop.Token);
                    continue;
                }

                // The handshake and the READY read share one five-second limit, which is also
                // cancelled by Dispose.
                using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(stop.Token))
                {
                    timeout.CancelAfter(TimeSpan.FromSeconds(5));
                    await Write(connection, 0, new { v = 1, client_id = config.ApplicationId }, timeout.Token);
                    var ready = await Read(connection, timeout.Token);
                    using (var json = JsonDocument.Parse(ready.Data))
                        if (ready.Op != 1 || !json.RootElement.TryGetProperty("evt", out var evt) ||
                            evt.GetString() != "READY")
                            throw new IOException("Discord presence handshake was not accepted.");
                }

                // sent starts as null, so the first pass always sends an update.
                string? sent = null;
                var lastSent = DateTime.MinValue;
                while (!stop.IsCancellationRequested && connection.IsConnected)
                {
                    var visible = enabled();
                    // Hidden state uses a sentinel value so that it compares differently from a
                    // blank game. The activity name used for display becomes empty while hidden.
                    var desired = visible ? currentGame() : "__hidden__";
                    if (visible && !string.IsNullOrWhiteSpace(desired)) GameArtwork.FetchArtwork(desired);
                    var name = visible ? currentGame() : "";
                    if (name != game)
                    {
                        game = name;
                        started = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                    }
                    // An update is sent when the desired state changes or when the refresh period
                    // has passed since the last send.
                    if (sent != desired || DateTime.UtcNow - lastSent >
                        TimeSpan.FromSeconds(Math.Max(.2, interval.TotalSeconds * 5)))
                    {
                        var nonce = Guid.NewGuid().ToString("N");
                        await Write(connection, 1, new
                        {
                            cmd = "SET_ACTIVITY",
                            args = new
                            {
                                pid = Environment.ProcessId,
                                activity = visible ? Activity(game, config.Image, started) : null
                            },
                            nonce
                        }, stop.Token);
                        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(stop.Token);
                        timeout.CancelAfter(TimeSpan.FromSeconds(5));
                        // Frames are read until the reply with this nonce arrives. A ping is
                        // answered with a pong echoing its payload, a close frame (2) throws, and
                        // unrelated frames are skipped. An ERROR event on the matching reply
                        // throws with its message, and the whole wait is bounded to five seconds.
                        while (true)
                        {
                            var frame = await Read(connection, timeout.Token);
                            if (frame.Op == 3) await WriteRaw(connection, 4, frame.Data, timeout.Token);
                            else if (frame.Op == 2)
                                throw new IOException("Discord disconnected.");
                            else
                            {
                                using var json = JsonDocument.Parse(frame.Data);
                                if (json.RootElement.TryGetProperty("nonce", out var response) &&
                                    response.GetString() == nonce)
                                {
                                    if (json.RootElement.TryGetProperty("evt", out var evt) &&
                                        evt.GetString() == "ERROR")
                                    {
                                        var message = json.RootElement.TryGetProperty("data", out var data) &&
                                            data.TryGetProperty("message", out var detail) ? detail.GetString() : "Unknown error";
                                        throw new IOException("Discord did not accept the presence update: " + message);
                                    }
                                    break;
                                }
                            }
                        }
                        sent = desired;
                        lastSent = DateTime.UtcNow;
                        // The status file is written only for the real Discord pipe prefix.
                        if (pipePrefix == "discord-ipc-")
                            Store.Write(Path.Combine(Store.Root, "discord-presence-status.json"),
                                new { active = true, enabled = visible, application = config.ApplicationId, game, image = config.Image, at = lastSent });
                    }
                    await Task.Delay(interval, stop.Token);
                }
            }
            catch (OperationCanceledException) when (stop.IsCancellationRequested) { return; }
            catch (Exception ex)
            {
                if (pipePrefix == "discord-ipc-")
                {
                    Store.Log("Discord presence: " + ex.Message);
                    Store.Write(Path.Combine(Store.Root, "discord-presence-status.json"),
                        new { active = false, error = ex.Message });
                }
            }
            finally
            {
                // The pipe is disposed after every pass, so each new attempt rescans the slots
                // from the start.
                connection?.Dispose();
                connection = null;
            }
            // This delay runs after an error or after the connection drops. The continue paths
            // skip it because they already waited.
            try { await Task.Delay(interval, stop.Token); }
            catch (OperationCanceledException) { return; }
        }
    }

    internal static Task Write(Stream stream, int opcode, object data, CancellationToken token) =>
        WriteRaw(stream, opcode, JsonSerializer.SerializeToUtf8Bytes(data), token);

    /// <summary>
    /// Worked example: a 20-byte payload with opcode 1 gets the header bytes 01 00 00 00 14 00 00
    /// 00 before the payload is written.
    /// </summary>
    internal static async Task WriteRaw(Stream stream, int opcode, byte[] data, CancellationToken token)
    {
        var header = new byte[8];
        BinaryPrimitives.WriteInt32LittleEndian(header, opcode);
        BinaryPrimitives.WriteInt32LittleEndian(header.AsSpan(4), data.Length);
        await stream.WriteAsync(header, token);
        await stream.WriteAsync(data, token);
        await stream.FlushAsync(token);
    }

    internal static async Task<(int Op, byte[] Data)> Read(Stream stream, CancellationToken token)
    {
        var header = new byte[8];
        await stream.ReadExactlyAsync(header, token);
        var length = BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(4));
        // Lengths are capped at 1 MiB, so a corrupt header is rejected before the buffer is
        // allocated.
        if (length < 0 || length > 1024 * 1024) throw new IOException("Invalid Discord frame size.");
        var data = new byte[length];
        await stream.ReadExactlyAsync(data, token);
        return (BinaryPrimitives.ReadInt32LittleEndian(header), data);
    }

    public void Dispose()
    {
        // Cancelling stop ends the worker's delays and reads that use stop.Token, and the current
        // pipe is then disposed.
        stop.Cancel();
        connection?.Dispose();
    }

    /// <summary>
    /// Runs the client against an in-process pipe server with a unique name, a 40 ms interval and a
    /// 12-second overall limit. After checking each update, the server echoes its nonce back so the
    /// client moves on to the next step.
    /// </summary>
    internal static async Task<object> VerifyTransport()
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(12));
        var pipe = "lanraro-presence-test-" + Guid.NewGuid().ToString("N") + "-";
        string game = "Rocket League";
        var enabled = true;
        var config = new Configuration { ApplicationId = "123456789012345678" };
        await using var server = new NamedPipeServerStream(pipe + "0", PipeDirection.InOut, 1,
            PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        // The client scans slots in order, so it reaches the server on slot 0 of the unique
        // prefix.
        using var presence = new DiscordPresence(() => game, () => config, pipe, TimeSpan.FromMilliseconds(40), () => enabled);
        await server.WaitForConnectionAsync(timeout.Token);
        var handshake = await Read(server, timeout.Token);
        using (var json = JsonDocument.Parse(handshake.Data))
            if (handshake.Op != 0 || json.RootElement.GetProperty("client_id").GetString() != config.ApplicationId)
                throw new IOException("Incorrect handshake.");
        await Write(server, 1, new { cmd = "DISPATCH", evt = "READY", data = new { v = 1 } }, timeout.Token);
        var update = await Read(server, timeout.Token);
        using (var json = JsonDocument.Parse(update.Data))
        {
            var activity = json.RootElement.GetProperty("args").GetProperty("activity");
            // For a non-blank game, the update must have the combined details text, the configured
            // small image, status type 2 and no state line.
            if (activity.GetProperty("details").GetString() != "Rocket League With Lanraro" ||
                activity.GetProperty("assets").GetProperty("small_image").GetString() != config.Image ||
                activity.TryGetProperty("state", out _) ||
                activity.GetProperty("status_display_type").GetInt32() != 2)
                throw new IOException("Wrong presence content.");
            // A ping is sent before the reply, so the client must send a pong (4) while it is
            // still waiting for its nonce.
            await Write(server, 3, new { ok = true }, timeout.Token);
            if ((await Read(server, timeout.Token)).Op != 4) throw new IOException("Missing pong.");
            await Write(server, 1, new { cmd = "SET_ACTIVITY", nonce = json.RootElement.GetProperty("nonce").GetString(), data = new { }, evt = (string?)null }, timeout.Token);
        }

        // Changing the captured variable alters currentGame(), so the client's next poll sees a
        // new desired value and sends again.
        game = "Overwatch 2";
        var moved = await Read(server, timeout.Token);
        using (var json = JsonDocument.Parse(moved.Data))
        {
            if (json.RootElement.GetProperty("args").GetProperty("activity").GetProperty("details").GetString() !=
                "Overwatch 2 With Lanraro") throw new IOException("Game did not change.");
            await Write(server, 1, new { cmd = "SET_ACTIVITY", nonce = json.RootElement.GetProperty("nonce").GetString(), data = new { }, evt = (string?)null }, timeout.Token);
        }

        // Disabling presence must produce an update whose activity is JSON null.
        enabled = false;
        var hidden = await Read(server, timeout.Token);
        using (var json = JsonDocument.Parse(hidden.Data))
        {
            if (json.RootElement.GetProperty("args").GetProperty("activity").ValueKind != JsonValueKind.Null)
                throw new IOException("Disabled presence not cleared.");
            await Write(server, 1, new { cmd = "SET_ACTIVITY", nonce = json.RootElement.GetProperty("nonce").GetString(), data = new { }, evt = (string?)null }, timeout.Token);
        }
        enabled = true;
        var visible = await Read(server, timeout.Token);
        using (var json = JsonDocument.Parse(visible.Data))
        {
            if (json.RootElement.GetProperty("args").GetProperty("activity").ValueKind != JsonValueKind.Object)
                throw new IOException("Enabled presence not restored.");
            await Write(server, 1, new { cmd = "SET_ACTIVITY", nonce = json.RootElement.GetProperty("nonce").GetString(), data = new { }, evt = (string?)null }, timeout.Token);
        }

        // After the disconnect, the client's next write or connection check fails, and it then
        // scans the slots again. The server waits for that reconnection and expects a fresh
        // handshake with opcode 0.
        server.Disconnect();
        await server.WaitForConnectionAsync(timeout.Token);
        if ((await Read(server, timeout.Token)).Op != 0) throw new IOException("No reconnect.");
        return new
        {
            tested = true,
            established = true,
            presence = true,
            ping = true,
            lifecycle = true,
            clear = true,
            reconnect = true,
            transport = "Isolated named-pipe protocol test, not live Discord"
        };
    }
}
