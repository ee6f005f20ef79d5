using System.Buffers.Binary;
using NAudio.Wave;

namespace Galvonix.RtpCrossover;

internal readonly record struct BufferStatus(double Left, double Right, long MissingFrames, long Late, long Duplicate);

internal sealed class RtpAudioBuffer : IWaveProvider
{
    private readonly int channels, frameBytes, capacity, prebuffer;
    private readonly short[] samples;
    private readonly bool[] held;
    private readonly object gate = new();
    private bool started, playing;
    // play is the timestamp of the next frame to play and head its slot; end is one past the latest frame held.
    private uint play, end;
    private int head;
    private double left, right;
    private long missingFrames, late, duplicate;

    public RtpAudioBuffer(AudioFormat format)
    {
        channels = format.Channels;
        frameBytes = format.FrameBytes;
        // One second of frames is held; playing waits for 50 ms of them.
        capacity = format.Rate;
        prebuffer = format.Rate / 20;
        samples = new short[capacity * channels];
        held = new bool[capacity];
        WaveFormat = new WaveFormat(format.Rate, 16, format.Channels);
    }

    public WaveFormat WaveFormat { get; }

    public bool Push(uint timestamp, ReadOnlySpan<byte> payload)
    {
        var frames = payload.Length / frameBytes;
        lock (gate)
        {
            // Timestamps wrap at 2^32, so they are compared by their signed difference.
            var packetEnd = timestamp + (uint)frames;
            if (!started || (int)(packetEnd - play) > capacity)
            {
                Array.Clear(held);
                started = true; playing = false; play = end = timestamp; head = 0;
            }
            if ((int)(packetEnd - play) <= 0) { late++; return false; }
            var stored = 0;
            double peakLeft = 0, peakRight = 0;
            for (var frame = 0; frame < frames; frame++)
            {
                var ahead = (int)(timestamp + (uint)frame - play);
                var slot = (head + ahead) % capacity;
                // Frames already played or already held are left as they are.
                var fresh = ahead >= 0 && !held[slot];
                for (var channel = 0; channel < channels; channel++)
                {
                    var sample = BinaryPrimitives.ReadInt16BigEndian(payload[((frame * channels + channel) * 2)..]);
                    var level = Math.Abs((int)sample) / 32768.0;
                    // Mono shows its one channel as both left and right.
                    if (channel == 0) peakLeft = Math.Max(peakLeft, level);
                    if (channel == Math.Min(1, channels - 1)) peakRight = Math.Max(peakRight, level);
                    if (fresh) samples[slot * channels + channel] = sample;
                }
                if (fresh) { held[slot] = true; stored++; }
            }
            if (stored == 0) { duplicate++; return false; }
            if ((int)(packetEnd - end) > 0) end = packetEnd;
            left = peakLeft; right = peakRight;
            return true;
        }
    }

    public int Read(byte[] buffer, int offset, int count)
    {
        // A playback device stops at a short read, so the whole request is always filled, with silence where
        // nothing is due.
        Array.Clear(buffer, offset, count);
        lock (gate)
        {
            for (var position = offset; position + frameBytes <= offset + count; position += frameBytes)
            {
                // With nothing held ahead the stream has paused, and playing waits for the 50 ms again.
                var ahead = (int)(end - play);
                if (!started || ahead <= 0) { playing = false; break; }
                if (!playing && ahead < prebuffer) break;
                playing = true;
                if (held[head])
                    for (var channel = 0; channel < channels; channel++)
                        BinaryPrimitives.WriteInt16LittleEndian(buffer.AsSpan(position + channel * 2),
                            samples[head * channels + channel]);
                else missingFrames++;
                held[head] = false; head = (head + 1) % capacity; play++;
            }
        }
        return count;
    }

    public BufferStatus Snapshot()
    {
        lock (gate) return new(left, right, missingFrames, late, duplicate);
    }
}
