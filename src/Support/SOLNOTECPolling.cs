/*
 * Calls onTimedout on its own thread every interval from Start, never below minimum. Failed()
 * doubles the wait up to backoffMaximum, Succeeded() returns it to the interval, PollNow() runs
 * the next call at once, and Dispose stops the thread. An exception in onTimedout goes to
 * onException and the polling goes on.
 */
namespace SOLNOTEC.Support;

using System;
using System.Threading;

public class SOLNOTECPolling : IDisposable
{
    public Action<string>            onConsole;
    public Action<string, Exception> onException;
    public Action                    onTimedout;
    /// <summary>Seconds.</summary>
    public int                       minimum;
    /// <summary>Seconds.</summary>
    public int                       backoffMaximum;
    public bool                      lowPriority    = true;

    private readonly AutoResetEvent  wake           = new AutoResetEvent(false);
    private volatile bool            disposed;
    private volatile int             interval;
    private volatile int             current;

    public void Start(int seconds)
    {
        interval    = Math.Max(seconds, minimum);
        current     = interval;
        onConsole?.Invoke($"SOLNOTECPolling.Start: every {interval} seconds");
        new Thread(run) { IsBackground = true, Name = "SOLNOTECPolling",
                          Priority = lowPriority ? ThreadPriority.BelowNormal : ThreadPriority.Normal }.Start();
    }

    public void Failed()
    {
        current     = Math.Min(Math.Max(current * 2, interval), Math.Max(backoffMaximum, interval));
        onConsole?.Invoke($"SOLNOTECPolling.Failed: next in {current} seconds");
    }

    public void Succeeded()
    {
        current     = interval;
    }

    public void PollNow()
    {
        wake.Set();
    }

    public void Dispose()
    {
        disposed    = true;
        wake.Set();
    }

    private void run()
    {
        while (true) {
            wake.WaitOne(TimeSpan.FromSeconds(current));
            if (disposed)
                { return; }
            try                 { onTimedout?.Invoke(); }
            catch (Exception ex)
                { onException?.Invoke("SOLNOTECPolling", ex); } }
    }
}
