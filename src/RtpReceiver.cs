/*
 * Receives RTP audio over UDP on one port, follows one sender at a time, and feeds its payloads
 * into an RtpAudioBuffer that a caller-supplied output reads from. The constructor starts a
 * background loop that owns socket reads, stream selection and the output's lifetime. That loop
 * shares stream identity, counters and the latest error with Snapshot through one lock.
 * DisposeAsync cancels the loop and waits for it before closing the socket.
 */
using System.Net;
using System.Net.Sockets;

namespace Galvonix.RtpCrossover;

/// <summary>
/// Returned by Snapshot; Format and the Left and Right levels are filled only while packets are
/// arriving, but the counters are always filled.
/// </summary>
internal sealed record ReceiveStatus(string State, string Detail, AudioFormat? Format,
    double Left, double Right, long Received, long Ignored,
    long MissingFrames, long Late, long Duplicate);

internal sealed class RtpReceiver : IAsyncDisposable
{
    private readonly UdpClient udp;
    private readonly Task worker;
    private readonly CancellationTokenSource cancel = new();
    private readonly Func<RtpAudioBuffer, Action<string>, IDisposable> openOutput;
    private readonly int dynamicPayload;
    private readonly AudioFormat dynamicFormat;
    private readonly object gate = new();
    /// <summary>
    /// Buffer of the stream being followed, published under gate so Snapshot can read its
    /// statistics; it is replaced whenever the loop switches stream or format.
    /// </summary>
    private RtpAudioBuffer? activeBuffer;
    private string? stream;
    private AudioFormat? format;
    /// <summary>
    /// TickCount64 of the last valid packet from the active stream; 0 means none yet, which
    /// Snapshot treats as not streaming.
    /// </summary>
    private long lastPacket;
    private long received;
    private long ignored;
    /// <summary>
    /// Last output or receive failure; the output's error callback sets it, and it is cleared
    /// before each reopen.
    /// </summary>
    private string? error;

    public RtpReceiver(int port, int dynamicPayload, AudioFormat dynamicFormat,
        Func<RtpAudioBuffer, Action<string>, IDisposable> openOutput)
    {
        this.dynamicPayload = dynamicPayload;
        this.dynamicFormat = dynamicFormat;
        this.openOutput = openOutput;
        // A dual-mode IPv6 socket bound to IPv6Any accepts both IPv4 and IPv6 senders on one port;
        // on any setup failure both disposables are released before rethrowing, since no worker
        // exists yet to release them.
        udp = new UdpClient(AddressFamily.InterNetworkV6);
        try
        {
            udp.Client.DualMode = true;
            udp.Client.ExclusiveAddressUse = true;
            udp.Client.ReceiveBufferSize = 262144;
            udp.Client.Bind(new IPEndPoint(IPAddress.IPv6Any, port));
        }
        catch
        {
            udp.Dispose();
            cancel.Dispose();
            throw;
        }
        worker = Task.Run(Receive);
    }

    /// <summary>
    /// Reports the port actually bound, which differs from the constructor argument when that was 0
    /// and the system chose one.
    /// </summary>
    public int Port => ((IPEndPoint)udp.Client.LocalEndPoint!).Port;

    private AudioFormat? Decode(byte payload)
    {
        // Cases are tried in order, so dynamicPayload can never override 10 or 11, but a
        // dynamicPayload of 103 wins over the built-in 48000 Hz stereo mapping.
        return payload switch
        {
            10 => new AudioFormat(44100, 2),
            11 => new AudioFormat(44100, 1),
            _ when payload == dynamicPayload => dynamicFormat,
            103 => new AudioFormat(48000, 2),
            _ => null
        };
    }

    private async Task Receive()
    {
        // Stream identity, format, buffer and output are local to the loop; Snapshot sees only
        // what is copied into fields under gate.
        IPEndPoint? endpoint = null;
        uint ssrc = 0;
        AudioFormat? current = null;
        RtpAudioBuffer? buffer = null;
        IDisposable? output = null;
        long lastValid = 0, retryAt = 0;
        try
        {
            while (!cancel.IsCancellationRequested)
            {
                var packet = await udp.ReceiveAsync(cancel.Token).ConfigureAwait(false);
                // Rejects packets that fail to parse, use an unknown payload type, carry a partial
                // frame, or hold more than a tenth of a second of audio, e.g. over 4800 frames at
                // 48000 Hz.
                if (!RtpPacket.TryRead(packet.Buffer, out var rtp) || Decode(rtp.PayloadType) is not { } format
                    || rtp.Length % format.FrameBytes != 0
                    || rtp.Length / format.FrameBytes > format.Rate / 10)
                { lock (gate) { ignored++; } continue; }
                var now = Environment.TickCount64;
                var silent = now - lastValid > 1800;
                bool activeStream = Equals(endpoint, packet.RemoteEndPoint) && ssrc == rtp.Ssrc;
                // A different stream replaces the active one only after the active one
                // has been silent for 1.8 seconds.
                if (!activeStream && endpoint is not null && !silent) { lock (gate) { ignored++; } continue; }
                // A new sender, a changed format on the same stream, or a return after silence all
                // start from a fresh buffer; retryAt is reset so the new output opens on this very
                // packet.
                if (!activeStream || current != format || silent)
                {
                    output?.Dispose(); output = null;
                    endpoint = packet.RemoteEndPoint; ssrc = rtp.Ssrc; current = format;
                    buffer = new RtpAudioBuffer(format); retryAt = 0;
                    lock (gate)
                    {
                        activeBuffer = buffer;
                        this.format = format;
                        stream = $"{endpoint} · PT {rtp.PayloadType}";
                        error = null;
                    }
                }
                lastValid = now;
                // Packets the buffer refuses still refresh lastPacket but are not counted as
                // received.
                var accepted = buffer!.Push(rtp.Timestamp, packet.Buffer.AsSpan(rtp.Offset, rtp.Length));
                bool reportError;
                lock (gate) { lastPacket = now; if (accepted) received++; reportError = error is not null; }
                // The output is opened again when it is missing or has reported an error, at most
                // once per second; retryAt is set before the attempt, so a throwing openOutput
                // also waits a second.
                if ((output is null || reportError) && now >= retryAt)
                {
                    output?.Dispose(); output = null;
                    retryAt = now + 1000;
                    try { lock (gate) error = null;
                        // The callback lets the output report later failures, which trigger a
                        // reopen on a following packet.
                        output = openOutput(buffer, message => { lock (gate) error = message; });
                    }
                    catch (Exception ex) { lock (gate) error = ex.Message; }
                }
            }
        }
        catch (OperationCanceledException) when (cancel.IsCancellationRequested) { }
        catch (Exception ex) { lock (gate) error = ex.Message; }
        finally { output?.Dispose(); }
    }

    public ReceiveStatus Snapshot()
    {
        lock (gate)
        {
            var status = activeBuffer?.Snapshot() ?? new();
            // A packet within the last 750 ms counts as streaming.
            bool streaming = lastPacket is not 0 && Environment.TickCount64 - lastPacket < 750;
            var state = error is not null ? "Error" : streaming ? "Receiving" : "Waiting for RTP";
            // An error outranks everything else; otherwise a receiver that is not streaming but
            // has ignored packets hints at a payload type or format mismatch.
            var detail = error ?? (streaming ? stream ?? "" : ignored > 0
                ? "UDP received. Check the RTP payload type and format."
                : "No supported RTP audio received yet.");
            return new(state, detail, streaming ? format : null,
                streaming ? status.Left : 0, streaming ? status.Right : 0, received, ignored,
                status.MissingFrames, status.Late, status.Duplicate);
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Cancelling first ends the pending ReceiveAsync; the socket and token source are disposed
        // only after the loop has finished with them.
        cancel.Cancel();
        try { await worker.ConfigureAwait(false); }
        finally { udp.Dispose(); cancel.Dispose(); }
    }
}
