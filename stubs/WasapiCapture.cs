// Stands in for the WASAPI capture device of NAudio.Wasapi where there is none: it plays the WAV file named by
// STUB_CAPTURE_WAV as 32-bit float at the file's rate and channels, in 10 ms buffers at real-time pace, until it ends.
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace NAudio.CoreAudioApi;

internal sealed class WasapiCapture : IDisposable
{
    private readonly WaveFileReader reader = new(Environment.GetEnvironmentVariable("STUB_CAPTURE_WAV")
        ?? throw new InvalidOperationException("Set STUB_CAPTURE_WAV to the WAV file that stands in for the capture device."));
    private readonly PeriodicTimer timer = new(TimeSpan.FromMilliseconds(10));
    private readonly IWaveProvider source;
    private Task? worker;

    public WasapiCapture() => source = new SampleToWaveProvider(reader.ToSampleProvider());

    public WaveFormat WaveFormat => source.WaveFormat;

    public event EventHandler<WaveInEventArgs>? DataAvailable;

    public void StartRecording() => worker = Task.Run(async () =>
    {
        var buffer = new byte[WaveFormat.SampleRate / 100 * WaveFormat.BlockAlign];
        int read;
        while (await timer.WaitForNextTickAsync() && (read = source.Read(buffer, 0, buffer.Length)) > 0)
            DataAvailable?.Invoke(this, new WaveInEventArgs(buffer, read));
    });

    // Disposing the timer ends the wait for the next tick, and with it the recording.
    public void StopRecording() { timer.Dispose(); worker?.Wait(); }

    public void Dispose() { StopRecording(); reader.Dispose(); }
}
