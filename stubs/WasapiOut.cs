// Stands in for the WASAPI output device of NAudio.Wasapi where there is none: every 10 ms it reads 10 ms from its
// provider, as a device does, and writes what it read to the WAV file named by STUB_OUTPUT_WAV.
namespace NAudio.Wave;

internal sealed class WasapiOut : IDisposable
{
    private readonly PeriodicTimer timer = new(TimeSpan.FromMilliseconds(10));
    private IWaveProvider? source;
    private WaveFileWriter? writer;
    private Task? worker;

    public event EventHandler<StoppedEventArgs>? PlaybackStopped;

    public void Init(IWaveProvider provider)
    {
        source = provider;
        writer = new(Environment.GetEnvironmentVariable("STUB_OUTPUT_WAV")
            ?? throw new InvalidOperationException("Set STUB_OUTPUT_WAV to the WAV file that stands in for the output device."),
            provider.WaveFormat);
    }

    public void Play() => worker = Task.Run(async () =>
    {
        var buffer = new byte[source!.WaveFormat.SampleRate / 100 * source.WaveFormat.BlockAlign];
        try
        {
            while (await timer.WaitForNextTickAsync())
                writer!.Write(buffer, 0, source.Read(buffer, 0, buffer.Length));
        }
        catch (IOException ex) { PlaybackStopped?.Invoke(this, new StoppedEventArgs(ex)); }
    });

    // Disposing the timer ends the wait for the next tick, so the file is closed only after the last write.
    public void Dispose() { timer.Dispose(); worker?.Wait(); writer?.Dispose(); }
}
