/*
 * Runs the crossover: RTP arriving on the receive port is played through an output device, and
 * captured audio is sent as RTP to the configured destinations. Settings come from the path in the
 * first argument, or from settings.json beside the executable. Captured float buffers go straight
 * to the sender, which is configured before recording starts. A once-a-second loop reloads the
 * settings when the file's write time changes and prints the receiver's status and each
 * destination's status. Ctrl+C ends the loop, and then capture, sender and receiver are shut down
 * in that order.
 */
using System.Runtime.InteropServices;
using System.Text.Json;
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace Galvonix.RtpCrossover;

internal sealed record Settings(int ReceivePort, int DynamicPayload, AudioFormat DynamicFormat, Destination[] Destinations)
{
    /// <summary>
    /// An unreadable or malformed file throws here; the reload loop below catches the IO and JSON
    /// errors and reports them.
    /// </summary>
    public static Settings Read(string path) => JsonSerializer.Deserialize<Settings>(File.ReadAllText(path))!;
}

internal static class Program
{
    private static async Task<int> Main(string[] args)
    {
        var path = args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "settings.json");
        var settings = Settings.Read(path);
        var written = File.GetLastWriteTimeUtc(path);
        var receiver = new RtpReceiver(settings.ReceivePort, settings.DynamicPayload, settings.DynamicFormat, OpenOutput);
        using var capture = new WasapiCapture();
        using var sender = new RtpSender(capture.WaveFormat.SampleRate, capture.WaveFormat.Channels);
        // WASAPI's shared-mode format is 32-bit float.
        capture.DataAvailable += (_, data) => sender.Write(MemoryMarshal.Cast<byte, float>(data.Buffer.AsSpan(0, data.BytesRecorded)));
        sender.Configure(settings.Destinations);
        capture.StartRecording();
        using var stop = new CancellationTokenSource();
        // Cancelling the key press keeps the process alive, so the loop ends through the token and
        // the shutdown below still runs.
        Console.CancelKeyPress += (_, press) => { press.Cancel = true; stop.Cancel(); };
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(1));
        try
        {
            while (await timer.WaitForNextTickAsync(stop.Token))
            {
                // A changed settings file reconfigures the destinations; a destination kept by Id keeps its socket.
                if (File.GetLastWriteTimeUtc(path) is var time && time != written)
                {
                    // The write time is taken before the read, so a file that fails to parse is
                    // not retried every second, only after it changes again.
                    written = time;
                    try { settings = Settings.Read(path); sender.Configure(settings.Destinations); }
                    catch (Exception ex) when (ex is IOException or JsonException) { Console.WriteLine($"Settings not read: {ex.Message}"); }
                }
                Console.WriteLine(receiver.Snapshot());
                // If a reload failed, settings still holds the last good read, so the printed list
                // matches what the sender was last given.
                foreach (var destination in settings.Destinations)
                    Console.WriteLine($"  {destination.Host}:{destination.Port} {sender.Snapshot(destination.Id)}");
            }
        }
        catch (OperationCanceledException) { }
        // Capture is stopped before the sender it feeds is disposed.
        capture.StopRecording();
        sender.Dispose();
        await receiver.DisposeAsync();
        return 0;
    }

    /// <summary>
    /// Given to the receiver as its output factory: it plays the buffer on a WASAPI device and
    /// returns the device as the handle to dispose, and a stop that carries an exception is passed
    /// to error.
    /// </summary>
    private static IDisposable OpenOutput(RtpAudioBuffer buffer, Action<string> error)
    {
        var output = new WasapiOut();
        output.PlaybackStopped += (_, stopped) => { if (stopped.Exception is { } ex) error(ex.Message); };
        output.Init(buffer);
        output.Play();
        return output;
    }
}
