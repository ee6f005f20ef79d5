/*
 * Turns a float sample stream into 5 ms RTP packets of big-endian 16-bit audio and sends each one
 * to a changing set of UDP destinations. Write fills and stamps a reusable packet and hands a copy
 * to a pacer. The pacer's callback, Send, fans the copy out to every target that has a resolved
 * socket. Configure keeps the targets in step with the destination list and starts asynchronous
 * IPv4 lookups. Their results are applied under the same lock that Send and Snapshot take.
 */
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;

namespace Galvonix.RtpCrossover;

internal sealed class RtpSender : IDisposable
{
    private readonly int channels, sampleRate, framesPerPacket;
    private readonly byte[] packet;
    /// <summary>
    /// Used only for 48000 Hz mono input: targets that ask for it get each sample duplicated into a
    /// two-channel packet.
    /// </summary>
    private readonly byte[]? dualMonoPacket;
    /// <summary>
    /// SSRC, starting timestamp and starting sequence number are random for each sender.
    /// </summary>
    private readonly uint ssrc = RandomWord();
    private readonly PacketPacer pacer;
    private readonly object gate = new();
    private readonly Dictionary<Guid, Target> targets = [];
    private uint timestamp = RandomWord();
    private ushort sequence = (ushort)RandomWord();
    /// <summary>
    /// Count of samples already written into packet; it persists across Write calls, so several
    /// calls may fill one packet.
    /// </summary>
    private int samples;
    private bool disposed;

    public RtpSender(int rate, int channels)
    {
        this.channels = channels;
        sampleRate = rate;
        // rate / 200 frames is 5 ms per packet; at 48000 Hz stereo that is 240 frames, so 12 + 240
        // × 2 × 2 = 972 bytes.
        framesPerPacket = rate / 200;
        packet = new byte[12 + framesPerPacket * channels * 2];
        if (rate == 48000 && channels == 1)
            dualMonoPacket = new byte[12 + framesPerPacket * 4];
        // 0x80 is RTP version 2 with no padding, extension or CSRCs; Send fills byte 1, the
        // payload type, for each target.
        packet[0] = 0x80;
        BinaryPrimitives.WriteUInt32BigEndian(packet.AsSpan(8), ssrc);
        pacer = new PacketPacer(framesPerPacket, rate, Send);
    }

    public void Configure(IEnumerable<Destination> destinations)
    {
        lock (gate)
        {
            if (disposed) return;
            // ToDictionary throws on two destinations with the same Id before any target is
            // touched, leaving the current set unchanged.
            var desired = destinations.ToDictionary(item => item.Id);
            foreach (var id in targets.Keys.Except(desired.Keys).ToArray())
            {
                targets[id].Dispose();
                targets.Remove(id);
            }
            foreach (var item in desired.Values)
            {
                if (!targets.TryGetValue(item.Id, out var target)) targets.Add(item.Id, target = new());
                // When the host, port and enabled state are unchanged, the existing socket and
                // counters are kept and only the configuration is swapped.
                if (target.Configuration is { } current && current.Host == item.Host && current.Port == item.Port
                    && current.Enabled == item.Enabled) { target.Configuration = item; continue; }
                // Otherwise the old lookup is cancelled and the socket closed; the packet and
                // error counters carry over.
                target.Dispose(); target.Configuration = item;
                target.Status = item.Enabled ? "Resolving" : "Disabled"; target.Error = "";
                // The lookup runs unawaited, and ResolveAsync records its own failures on the
                // target.
                if (item.Enabled) { target.Resolution = new(); _ = ResolveAsync(target, item, target.Resolution.Token); }
            }
        }
    }

    private async Task ResolveAsync(Target target, Destination item, CancellationToken cancellation)
    {
        try
        {
            var addresses = await Dns.GetHostAddressesAsync(item.Host, cancellation).ConfigureAwait(false);
            // Only IPv4 addresses are used, so an IPv6-only host ends as a resolution failure.
            var address = addresses.FirstOrDefault(value => value.AddressFamily == AddressFamily.InterNetwork);
            if (cancellation.IsCancellationRequested) return;
            // The socket is created outside the lock and disposed again if the lookup turns out to
            // be stale.
            var replacement = address is null ? null : new Socket(address.AddressFamily, SocketType.Dgram, ProtocolType.Udp)
            { DontFragment = true };
            lock (gate)
            {
                // A resolution is discarded if the target's host, port or enabled state changed, or
                // it was removed, while DNS was pending: both cancel it.
                if (cancellation.IsCancellationRequested)
                { replacement?.Dispose(); return; }
                if (address is null) { target.Status = "Resolution failed"; target.Error = "No IPv4 address found."; return; }
                target.Socket = replacement;
                target.Endpoint = new(address, item.Port);
                target.Status = "Ready";
            }
        }
        catch (Exception ex) when (!cancellation.IsCancellationRequested)
        {
            // Exceptions raised after cancellation are dropped; the second check under the lock
            // covers a cancel that races the filter.
            lock (gate)
                if (!cancellation.IsCancellationRequested) { target.Status = "Resolution failed"; target.Error = ex.Message; }
        }
    }

    public (string Status, long Packets, string Error, long SendErrors) Snapshot(Guid id)
    {
        // An unknown id yields an empty status and zero counts rather than an error.
        lock (gate) return targets.TryGetValue(id, out var target)
            ? (target.Status, target.Packets, target.Error, target.SendErrors) : ("", 0, "", 0);
    }

    public void Write(ReadOnlySpan<float> audio)
    {
        foreach (var sample in audio)
        {
            // Scales by 32768 and clamps, so 1.0 becomes 32767 and -1.0 becomes -32768.
            var value = (short)Math.Clamp(MathF.Round(sample * 32768), short.MinValue, short.MaxValue);
            BinaryPrimitives.WriteInt16BigEndian(packet.AsSpan(12 + samples++ * 2), value);
            if (samples != framesPerPacket * channels) continue;
            // The packet is cloned after stamping because the next samples overwrite the shared
            // buffer immediately.
            samples = 0; Stamp(packet);
            // The WASAPI callback only copies the packet; the pacer sends it off the audio thread.
            pacer.Enqueue((byte[])packet.Clone());
        }
    }

    private void Stamp(byte[] data)
    {
        // Sequence and timestamp wrap silently on overflow; the timestamp advances by frames, not
        // bytes.
        BinaryPrimitives.WriteUInt16BigEndian(data.AsSpan(2), sequence++);
        BinaryPrimitives.WriteUInt32BigEndian(data.AsSpan(4), timestamp);
        timestamp += (uint)framesPerPacket;
    }

    private void Send(byte[] data)
    {
        // The dual-mono packet is built at most once per Send and reused for every target that
        // wants it.
        var dualMonoReady = false;
        lock (gate)
        foreach (var target in targets.Values)
        {
            var socket = target.Socket;
            if (socket is null) continue;
            try
            {
                var configuration = target.Configuration!;
                var outgoing = data;
                if (dualMonoPacket is not null && configuration.SendsDualMono(sampleRate, channels))
                {
                    if (!dualMonoReady)
                    {
                        data.AsSpan(0, 12).CopyTo(dualMonoPacket);
                        for (var index = 0; index < framesPerPacket; index++)
                        {
                            var sample = data.AsSpan(12 + index * 2, 2);
                            var offset = 12 + index * 4;
                            sample.CopyTo(dualMonoPacket.AsSpan(offset, 2));
                            sample.CopyTo(dualMonoPacket.AsSpan(offset + 2, 2));
                        }
                        dualMonoReady = true;
                    }
                    outgoing = dualMonoPacket;
                }
                // Byte 1 is rewritten for each target because targets may ask for different
                // payload types for the same audio.
                outgoing[1] = configuration.PayloadType(sampleRate, channels);
                socket.SendTo(outgoing, SocketFlags.None, target.Endpoint!);
                target.Packets++; target.Status = "Sending"; target.Error = "";
            }
            catch (SocketException ex)
            {
                // A socket error marks only this target; the loop carries on with the others, and
                // a later successful send clears the status.
                target.SendErrors++; target.Status = "Send error"; target.Error = ex.SocketErrorCode.ToString();
            }
        }
    }

    public void Dispose()
    {
        // The pacer is shut down before the targets are released; disposed turns any later
        // Configure into a no-op.
        pacer.Dispose();
        lock (gate) { disposed = true; foreach (var target in targets.Values) target.Dispose(); targets.Clear(); }
    }

    private static uint RandomWord() => BinaryPrimitives.ReadUInt32BigEndian(RandomNumberGenerator.GetBytes(4));

    /// <summary>
    /// Per-destination state, always accessed under the sender's gate; Dispose releases the lookup
    /// and socket but keeps the status and counters.
    /// </summary>
    private sealed class Target : IDisposable
    {
        public Destination? Configuration;
        public CancellationTokenSource? Resolution;
        public Socket? Socket;
        public IPEndPoint? Endpoint;
        public long Packets, SendErrors;
        public string Status = "", Error = "";
        public void Dispose()
        {
            Resolution?.Cancel(); Resolution?.Dispose(); Resolution = null;
            Socket?.Dispose(); Socket = null; Endpoint = null;
        }
    }
}
