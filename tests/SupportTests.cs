// The debug switch's combined state and the control system version, through their own calls.
using System;
using System.IO;
using System.Reflection;
using SOLNOTEC.License;
using Xunit;

namespace HoneywellHome.Tests;

public class SupportTests
{
    [Fact]
    public void DebugModeIsOnWhileAnySourceSaysSo()
    {
        // A flag file named for this test assembly in a DIGITALOUT folder under the working
        // directory; deleting it first makes the switch start off.
        var flag = Path.Combine(Directory.GetCurrentDirectory(), "DIGITALOUT", Assembly.GetExecutingAssembly().GetName().Name!);
        Directory.CreateDirectory(Path.GetDirectoryName(flag)!);
        File.Delete(flag);
        using var debug = new SOLNOTECDebugSwitch(Assembly.GetExecutingAssembly(), "test", false) { alsoOn = () => false };
        debug.Start();
        Assert.False(debug.isOn);

        // Writing the flag turns the running switch on, and deleting it turns the switch off
        // again, each seen within the wait's limit.
        File.WriteAllText(flag, "");
        Assert.True(Wait.For(() => debug.isOn, 3));
        File.Delete(flag);
        Assert.True(Wait.For(() => !debug.isOn, 3));

        // alsoOn answering true keeps the switch on with no flag file present.
        using var alsoOn = new SOLNOTECDebugSwitch(Assembly.GetExecutingAssembly(), "test", false) { alsoOn = () => true };
        alsoOn.Start();
        Assert.True(alsoOn.isOn);

        // Passing true to the constructor turns the switch on from the start.
        using var atStart = new SOLNOTECDebugSwitch(Assembly.GetExecutingAssembly(), "test", true);
        atStart.Start();
        Assert.True(atStart.isOn);
    }

    [Fact]
    public void ControlSystemVersionIsReadFromTheConsoleAnswer()
    {
        var answer = Path.GetTempFileName();
        // Only the version number is taken from the answer line, without the tag in brackets,
        // giving 2.8.1234.
        File.WriteAllText(answer, "processOSversion=2.8.1234 (Tag=release)\n");
        Environment.SetEnvironmentVariable("CRESTRON_CONSOLE_FILE", answer);

        Assert.Equal("2.8.1234", SOLNOTECHomeVersion.version());
        // Version 2.8 is at least 2.7 but below 2.9.
        Assert.True(SOLNOTECHomeVersion.atLeast(2, 7));
        Assert.False(SOLNOTECHomeVersion.atLeast(2, 9));
    }
}
