/*
 * Exercises RtpSender and RtpReceiver end to end over loopback UDP. A sender's packets are checked
 * byte by byte, sent audio is read back out of the receiver's buffer, and the status text is
 * checked for an unknown payload type and for an unresolvable host. Every test uses one shared
 * destination Id and gives the destination dynamic payload type 96. Tests poll snapshots for up to
 * five seconds rather than sleeping.
 */
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;

namespace Galvonix.RtpCrossover.Tests;

public sealed class JobTests
{
    private static readonly Guid Id = Guid.NewGuid();

    private static Destination To(string host, int port, bool dualMono = false) => new(Id, host, port, true, 96, dualMono);

    /// <summary>
    /// Audio is written only after the destination reports Ready, at 48 kHz.
    /// </summary>
    private static RtpSender Sender(int channels, Destination destination)
    {
        var sender = new RtpSender(48000, channels);
        sender.Configure([destination]);
        Assert.True(SpinWait.SpinUntil(() => sender.Snapshot(Id).Status == "Ready", 5000));
        return sender;
    }

    // Every sample is a whole 16-bit step, so it survives the float to 16-bit scaling exactly.
    private static float[] Audio(int samples) => Enumerable.Range(0, samples).Select(index => (index % 2000 - 1000) / 32768f).ToArray();

    [Fact]
    public void SendsRtpL16ToADestination()
    {
        using var socket = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        socket.Client.ReceiveTimeout = 5000;
        using var sender = Sender(2, To("127.0.0.1", ((IPEndPoint)socket.Client.LocalEndPoint!).Port));
        var audio = Audio(480);
        // 1.0 scales to 32768, one past the 16-bit range, so the first sample is expected clamped
        // to short.MaxValue.
        audio[0] = 1f;
        sender.Write(audio);
        sender.Write(audio);
        IPEndPoint? from = null;
        var first = socket.Receive(ref from);
        var second = socket.Receive(ref from);
        // 480 floats are 240 stereo frames, one packet: a 12-byte header plus 240 × 2 channels × 2
        // bytes = 972.
        Assert.Equal(972, first.Length);
        // 0x80 is version 2 with no padding, extension or CSRCs.
        Assert.Equal(0x80, first[0]);
        Assert.Equal(103, first[1]);
        Assert.Equal(short.MaxValue, BinaryPrimitives.ReadInt16BigEndian(first.AsSpan(12)));
        // Sample 479 is (479 % 2000 − 1000) / 32768, which comes back as −521.
        Assert.Equal(-521, BinaryPrimitives.ReadInt16BigEndian(first.AsSpan(12 + 479 * 2)));
        Assert.Equal((ushort)(BinaryPrimitives.ReadUInt16BigEndian(first.AsSpan(2)) + 1), BinaryPrimitives.ReadUInt16BigEndian(second.AsSpan(2)));
        // Consecutive packets advance the sequence number by one and the timestamp by the 240
        // frames each packet holds.
        Assert.Equal(BinaryPrimitives.ReadUInt32BigEndian(first.AsSpan(4)) + 240, BinaryPrimitives.ReadUInt32BigEndian(second.AsSpan(4)));
        Assert.True(SpinWait.SpinUntil(() => sender.Snapshot(Id) == ("Sending", 2, "", 0), 5000));
    }

    private static async Task<(ReceiveStatus Status, short[] Played)> Receive(int channels, bool dualMono, float[] audio)
    {
        RtpAudioBuffer? output = null;
        // Port 0 lets the system pick the port, which is read back through receiver.Port. The
        // factory keeps the buffer and returns a MemoryStream in place of a device, so the test
        // reads the buffer itself.
        await using var receiver = new RtpReceiver(0, 96, new AudioFormat(48000, 1), (buffer, _) => { output = buffer; return new MemoryStream(); });
        using var sender = Sender(channels, To("127.0.0.1", receiver.Port, dualMono));
        sender.Write(audio);
        var packets = audio.Length / channels / 240;
        Assert.True(SpinWait.SpinUntil(() => receiver.Snapshot().Received == packets, 5000));
        var status = receiver.Snapshot();
        // Twelve packets are 2880 frames, above the 2400-frame (50 ms) prebuffer at 48 kHz, so
        // this one read returns all of them rather than silence.
        var bytes = new byte[packets * 240 * status.Format!.FrameBytes];
        output!.Read(bytes, 0, bytes.Length);
        return (status, Enumerable.Range(0, bytes.Length / 2).Select(index => BinaryPrimitives.ReadInt16LittleEndian(bytes.AsSpan(index * 2))).ToArray());
    }

    [Fact]
    public async Task PlaysWhatASenderSends()
    {
        var audio = Audio(12 * 480);
        var (status, played) = await Receive(2, false, audio);
        Assert.Equal(audio.Select(sample => (short)(sample * 32768)), played);
        Assert.Equal(("Receiving", new AudioFormat(48000, 2), 12L, 0L), (status.State, status.Format, status.Received, status.Ignored));
        Assert.EndsWith("· PT 103", status.Detail);
    }

    [Fact]
    public async Task SendsDualMonoAsStereoWithEqualChannels()
    {
        var audio = Audio(12 * 240);
        var (status, played) = await Receive(1, true, audio);
        Assert.Equal(new AudioFormat(48000, 2), status.Format);
        Assert.EndsWith("· PT 103", status.Detail);
        Assert.Equal(audio.SelectMany(sample => new[] { (short)(sample * 32768), (short)(sample * 32768) }), played);
    }

    [Fact]
    public async Task CountsAnUnknownPayloadTypeAsIgnored()
    {
        await using var receiver = new RtpReceiver(0, 96, new AudioFormat(48000, 1), (_, _) => new MemoryStream());
        using var socket = new UdpClient();
        // A 16-byte version 2 packet with payload type 0, which is neither 103 nor the configured
        // 96.
        socket.Send(new byte[] { 0x80, 0, 0, 1, 0, 0, 0, 0, 0, 0, 0, 1, 0, 0, 0, 0 }, 16, new IPEndPoint(IPAddress.Loopback, receiver.Port));
        Assert.True(SpinWait.SpinUntil(() => receiver.Snapshot().Ignored == 1, 5000));
        Assert.Equal(("Waiting for RTP", "UDP received. Check the RTP payload type and format.", 0L),
            (receiver.Snapshot().State, receiver.Snapshot().Detail, receiver.Snapshot().Received));
    }

    [Fact]
    public void ReportsAHostWithoutAnIPv4Address()
    {
        // "::1" is an IPv6 literal, so resolving it yields no IPv4 address.
        using var sender = new RtpSender(48000, 2);
        sender.Configure([To("::1", 5004)]);
        Assert.True(SpinWait.SpinUntil(() => sender.Snapshot(Id).Status == "Resolution failed", 5000));
        Assert.Equal("No IPv4 address found.", sender.Snapshot(Id).Error);
    }

    [Fact]
    public void ResolvesWhenReconfiguredUnchangedWhileResolving()
    {
        using var sender = new RtpSender(48000, 2);
        sender.Configure([To("localhost", 5004)]);
        // The second call keeps the Id, host and port and changes only dual mono, made immediately
        // after the first; the destination must still end up Ready.
        sender.Configure([To("localhost", 5004, true)]);
        Assert.True(SpinWait.SpinUntil(() => sender.Snapshot(Id).Status == "Ready", 5000));
    }
}
