namespace Galvonix.RtpCrossover;

internal sealed record AudioFormat(int Rate, int Channels)
{
    // Every format carried here is 16-bit, so a frame is two bytes for each channel.
    public int FrameBytes => Channels * 2;
}
