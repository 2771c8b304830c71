/*
 * A flag that is set while a file is present. The folder is written as on the control system
 * ("\\DIGITALOUT"): its backslashes become this platform's separator, under the working
 * directory as the control system's root. Start reads the flag and checks it every second after;
 * each change is raised through onChanged.
 */
namespace SOLNOTEC.Support;

using System;
using System.IO;
using System.Threading;

public class SOLNOTECFileFlag : IDisposable
{
    public Action<bool>              onChanged;
    public Action<string, Exception> onException;

    public bool isSet { get; private set; }

    private readonly string  path;
    private readonly object  syncRoot   = new object();
    private Timer            timer;

    public SOLNOTECFileFlag(string folder, string name)
    {
        string local    = folder.Replace('\\', Path.DirectorySeparatorChar).TrimStart(Path.DirectorySeparatorChar);
        path            = Path.Combine(Directory.GetCurrentDirectory(), local, name);
    }

    public void Start()
    {
        check();
        timer   = new Timer(_ => check(), null, 1000, 1000);
    }

    private void check()
    {
        try {
            lock (syncRoot) {
                bool present = File.Exists(path);
                if (present == isSet)
                    { return; }
                isSet   = present;
                onChanged?.Invoke(present); } }
        catch (Exception ex)
            { onException?.Invoke("SOLNOTECFileFlag " + path, ex); }
    }

    public void Dispose()
    {
        timer?.Dispose();
    }
}
