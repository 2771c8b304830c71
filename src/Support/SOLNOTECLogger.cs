/*
 * Passes a module's debug messages to displayMessage between Start and Stop; outside that they
 * are dropped.
 */
namespace SOLNOTEC.Support;

using System;

public class SOLNOTECLogger
{
    public Action<string> displayMessage;

    private volatile bool started;

    public void Start()
    {
        started = true;
    }

    public void Stop()
    {
        started = false;
    }

    public void Log(string message)
    {
        if (started)
            { displayMessage?.Invoke(message); }
    }
}
