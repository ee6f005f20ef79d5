using System.Buffers.Binary;

namespace Galvonix.RtpCrossover;

internal readonly record struct RtpPacket(byte PayloadType, uint Timestamp, uint Ssrc, int Offset, int Length)
{
    // Reads the RFC 3550 fixed header; CSRCs, the extension and padding are skipped, not kept.
    public static bool TryRead(byte[] data, out RtpPacket packet)
    {
        packet = default;
        if (data.Length < 12 || data[0] >> 6 != 2) return false;
        var offset = 12 + (data[0] & 0x0F) * 4;
        if ((data[0] & 0x10) != 0)
        {
            if (data.Length < offset + 4) return false;
            // The extension length counts 32-bit words after its own 4-byte header.
            offset += 4 + BinaryPrimitives.ReadUInt16BigEndian(data.AsSpan(offset + 2)) * 4;
        }
        var end = (data[0] & 0x20) != 0 ? data.Length - data[^1] : data.Length;
        if (offset > end) return false;
        packet = new((byte)(data[1] & 0x7F), BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(4)),
            BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(8)), offset, end - offset);
        return true;
    }
}
