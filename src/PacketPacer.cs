using System.Diagnostics;

namespace Galvonix.RtpCrossover;

internal sealed class PacketPacer : IDisposable
{
    private readonly Queue<byte[]> queue = new();
    private readonly Action<byte[]> send;
    private readonly double period;
    private readonly Thread thread;
    private bool disposed;

    public PacketPacer(int framesPerPacket, int rate, Action<byte[]> send)
    {
        this.send = send;
        period = (double)Stopwatch.Frequency * framesPerPacket / rate;
        thread = new Thread(Run) { IsBackground = true, Name = "RTP pacer" };
        thread.Start();
    }

    public void Enqueue(byte[] data)
    {
        lock (queue) { if (disposed) return; queue.Enqueue(data); Monitor.Pulse(queue); }
    }

    private void Run()
    {
        long start = 0, index = 0;
        while (true)
        {
            byte[] data;
            lock (queue)
            {
                // A queue that ran empty ends the schedule: the next packet goes out at once and starts a new one.
                if (queue.Count == 0) index = 0;
                while (!disposed && queue.Count == 0) Monitor.Wait(queue);
                if (index == 0) start = Stopwatch.GetTimestamp();
                // Each packet is due at its place from the schedule's start, so a thread that fell behind sends
                // without waiting until it has caught up. The wait is rounded up, not spun.
                TimeSpan wait;
                while (!disposed && (wait = Stopwatch.GetElapsedTime(Stopwatch.GetTimestamp(), start + (long)(index * period)))
                    > TimeSpan.Zero) Monitor.Wait(queue, (int)Math.Ceiling(wait.TotalMilliseconds));
                if (disposed) return;
                data = queue.Dequeue();
            }
            send(data);
            index++;
        }
    }

    public void Dispose()
    {
        lock (queue) { disposed = true; queue.Clear(); Monitor.Pulse(queue); }
        thread.Join();
    }
}
