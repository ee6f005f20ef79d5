using System.Buffers.Binary;
using System.Diagnostics;

namespace Galvonix.RtpCrossover.Tests;

public sealed class RuleTests
{
    [Fact]
    public void RtpPacketSkipsCsrcsExtensionAndPadding()
    {
        // Two CSRCs, an extension of one word, 6 payload bytes and 3 of padding; the marker bit is set.
        var data = Convert.FromHexString("B2E0000101020304A1B2C3D4" + "0000000100000002" + "BEDE0001FFFFFFFF" + "112233445566" + "000003");
        Assert.True(RtpPacket.TryRead(data, out var packet));
        Assert.Equal(new RtpPacket(96, 0x01020304, 0xA1B2C3D4, 28, 6), packet);
    }

    [Theory]
    [InlineData("8060000100000000000000")] // shorter than the fixed header
    [InlineData("4060000100000000000000010000")] // version 1
    [InlineData("8160000100000000000000010000")] // a CSRC past the end
    [InlineData("9060000100000000000000010000")] // an extension header past the end
    [InlineData("906000010000000000000001BEDE0001")] // extension words past the end
    [InlineData("A060000100000000000000010005")] // more padding than payload
    public void RtpPacketRefusesWhatDoesNotFit(string hex) => Assert.False(RtpPacket.TryRead(Convert.FromHexString(hex), out _));

    // At 1 kHz a frame is a millisecond: the buffer holds 1000 frames and plays once 50 lie ahead.
    private static readonly AudioFormat Mono = new(1000, 1);

    private static bool Push(RtpAudioBuffer buffer, uint timestamp, params short[] samples)
    {
        var payload = new byte[samples.Length * 2];
        for (var index = 0; index < samples.Length; index++) BinaryPrimitives.WriteInt16BigEndian(payload.AsSpan(index * 2), samples[index]);
        return buffer.Push(timestamp, payload);
    }

    private static short[] Frames(int count, int first = 1) => Enumerable.Range(first, count).Select(value => (short)value).ToArray();

    private static short[] Read(RtpAudioBuffer buffer, int frames)
    {
        var bytes = new byte[frames * 2];
        Assert.Equal(bytes.Length, buffer.Read(bytes, 0, bytes.Length));
        return Enumerable.Range(0, frames).Select(index => BinaryPrimitives.ReadInt16LittleEndian(bytes.AsSpan(index * 2))).ToArray();
    }

    [Fact]
    public void BufferPlaysFramesInOrderAcrossTheTimestampWrap()
    {
        var buffer = new RtpAudioBuffer(Mono);
        Assert.True(Push(buffer, uint.MaxValue - 29, Frames(30)));
        Assert.True(Push(buffer, 0, Frames(30, 31)));
        Assert.Equal(Frames(60), Read(buffer, 60));
    }

    [Fact]
    public void BufferRefusesRepeatedAndLatePackets()
    {
        var buffer = new RtpAudioBuffer(Mono);
        Assert.True(Push(buffer, 100, Frames(50)));
        Assert.False(Push(buffer, 100, Frames(50)));
        Read(buffer, 50);
        Assert.False(Push(buffer, 100, Frames(50)));
        Assert.Equal(new BufferStatus(50 / 32768.0, 50 / 32768.0, 0, 1, 1), buffer.Snapshot());
    }

    [Fact]
    public void BufferPlaysSilenceForAGapButCountsNothingForAPause()
    {
        var buffer = new RtpAudioBuffer(Mono);
        Push(buffer, 0, Frames(50));
        Push(buffer, 60, Frames(10, 61));
        Assert.Equal([.. Frames(50), .. new short[10], .. Frames(10, 61), .. new short[10]], Read(buffer, 80));
        Assert.Equal(10, buffer.Snapshot().MissingFrames);
        // After the pause, playing waits for 50 frames again.
        Push(buffer, 70, Frames(40, 71));
        Assert.Equal(new short[10], Read(buffer, 10));
        Push(buffer, 110, Frames(10, 111));
        Assert.Equal(Frames(50, 71), Read(buffer, 50));
        Assert.Equal(10, buffer.Snapshot().MissingFrames);
    }

    [Fact]
    public void BufferRestartsAtAPacketMoreThanASecondAhead()
    {
        var buffer = new RtpAudioBuffer(Mono);
        Push(buffer, 0, Frames(50));
        Assert.True(Push(buffer, 1000, Frames(50, 101)));
        Assert.Equal(Frames(50, 101), Read(buffer, 50));
        Assert.Equal(0, buffer.Snapshot().MissingFrames);
    }

    [Fact]
    public void BufferShowsThePeakOfEachChannel()
    {
        var stereo = new RtpAudioBuffer(new AudioFormat(1000, 2));
        Push(stereo, 0, 100, -16384, 8192, 200);
        Assert.Equal((0.25, 0.5), (stereo.Snapshot().Left, stereo.Snapshot().Right));
        var mono = new RtpAudioBuffer(Mono);
        Push(mono, 0, 100, short.MinValue);
        Assert.Equal((1.0, 1.0), (mono.Snapshot().Left, mono.Snapshot().Right));
    }

    [Fact]
    public void PacerSendsInOrderOffTheCallersThreadAtItsPace()
    {
        var sent = new List<(byte Packet, int Thread, TimeSpan At)>();
        // The first send waits until all are queued, so the queue never runs empty and restarts the schedule.
        using var queued = new ManualResetEventSlim();
        var clock = Stopwatch.StartNew();
        using var pacer = new PacketPacer(240, 48000, data =>
        {
            queued.Wait();
            lock (sent) sent.Add((data[0], Environment.CurrentManagedThreadId, clock.Elapsed));
        });
        for (byte packet = 0; packet < 5; packet++) pacer.Enqueue([packet]);
        queued.Set();
        Assert.True(SpinWait.SpinUntil(() => { lock (sent) return sent.Count == 5; }, 5000));
        Assert.Equal([0, 1, 2, 3, 4], sent.Select(item => item.Packet));
        Assert.DoesNotContain(Environment.CurrentManagedThreadId, sent.Select(item => item.Thread));
        // The schedule starts after the clock, and the fifth packet is due 20 ms after it.
        Assert.True(sent[4].At >= TimeSpan.FromMilliseconds(20));
    }
}
