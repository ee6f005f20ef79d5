namespace Galvonix.RtpCrossover;

internal sealed record Destination(Guid Id, string Host, int Port, bool Enabled, byte DynamicPayload, bool DualMono)
{
    // RtpSender builds the dual-mono buffer for 48 kHz mono alone, so no other format can go out as dual mono.
    public bool SendsDualMono(int rate, int channels) => DualMono && rate == 48000 && channels == 1;

    // Mirrors RtpReceiver.Decode for the format that actually goes out: dual mono leaves as stereo.
    public byte PayloadType(int rate, int channels) => (rate, SendsDualMono(rate, channels) ? 2 : channels) switch
    {
        (44100, 2) => 10,
        (44100, 1) => 11,
        (48000, 2) => 103,
        _ => DynamicPayload
    };
}
