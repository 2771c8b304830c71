/*
 * Stand-in for the Crestron control system console (the host can't be had here). PrintLine writes
 * to standard output. SendControlSystemCommand answers with the text of the file that the
 * CRESTRON_CONSOLE_FILE variable names, the control system's answer as the user gives it; without
 * that file there is no answer.
 */
using System;
using System.IO;

namespace Crestron.SimplSharp;

public static class CrestronConsole
{
    private static readonly object output = new object();

    public static void PrintLine(string message)
    {
        lock (output) Console.WriteLine(message);
    }

    public static bool SendControlSystemCommand(string command, ref string response)
    {
        var file = Environment.GetEnvironmentVariable("CRESTRON_CONSOLE_FILE");
        if (string.IsNullOrEmpty(file) || !File.Exists(file))
        {
            response = string.Empty;
            return false;
        }
        response = File.ReadAllText(file);
        return true;
    }
}
