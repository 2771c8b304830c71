// The cloud link's rules and error paths, through SOLNOTECHoneywellHome and the support classes
// it joins.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Newtonsoft.Json.Linq;
using SOLNOTEC.Devices;
using SOLNOTEC.Support;
using Xunit;

namespace HoneywellHome.Tests;

public class HoneywellHomeTests
{
    /// <summary>
    /// Builds an unlinked home with fixed demo credentials; an empty refresh token needs a sign-in
    /// code first, while the scripted tests pass "r" and link at once.
    /// </summary>
    internal static SOLNOTECHoneywellHome Home(string url, string refresh, List<string>? errors = null)
    {
        var home = new SOLNOTECHoneywellHome { apiUrl = url, clientId = "demo-client", clientSecret = "demo-secret", refreshToken = refresh };
        // Errors may be reported off the test's thread, so the list is only touched under its
        // lock; with no list given the messages are dropped.
        home.onError = message => { if (errors != null) lock (errors) errors.Add(message); };
        return home;
    }

    /// <summary>
    /// A device of the replacement's data file, with the test's changes.
    /// </summary>
    internal static JObject Device(int index, string mac, Action<JObject>? change = null)
    {
        // The file is read again on every call, so each device is a fresh copy and one call's
        // changes never reach another.
        var data = JObject.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "cloud.json")));
        // In these tests index 0 is used as a thermostat and index 1 as a leak detector.
        var device = (JObject)data["locations"]![0]!["devices"]![index]!;
        // The MAC address becomes the device's ID, which is how tests pick polled devices and how
        // blank IDs are made.
        device["deviceMacAddress"] = mac;
        change?.Invoke(device);
        return device;
    }

    [Fact]
    public void TokenIsRenewedAfterItExpires()
    {
        // A one-second token life lets the test outwait it with the 1.5-second sleep below.
        using var cloud = new Cloud(data => data["tokenSeconds"] = 1);
        var tokens = new List<string>();
        using var home = Home(cloud.Url, "");
        home.onRefreshToken = token => { lock (tokens) tokens.Add(token); };
        // Signing in with a fresh code hands the first token to onRefreshToken; the refresh after
        // expiry must hand over a second.
        Assert.True(home.signIn(cloud.Code()));
        home.Link();
        Assert.Equal(2, home.devices.Count);

        Thread.Sleep(1500);
        home.Refresh();

        Assert.True(Wait.For(() => { lock (tokens) return tokens.Count == 2; }));
        Assert.True(home.isOnline);
        // Renewing the token during a poll must not cost the devices their availability.
        Assert.All(home.devices, device => Assert.True(device.asBase.isAvailable));
    }

    [Fact]
    public void RefusedGrantsAreReported()
    {
        using var cloud = new Cloud();
        // A code is good for one grant: the second home to present it is refused, as is a fresh
        // code with the wrong secret.
        var code = cloud.Code();
        using var first = Home(cloud.Url, "");
        Assert.True(first.signIn(code));
        using var reused = Home(cloud.Url, "");
        Assert.False(reused.signIn(code));
        using var wrongSecret = Home(cloud.Url, "");
        wrongSecret.clientSecret = "wrong";
        Assert.False(wrongSecret.signIn(cloud.Code()));

        // A refused refresh token ends the session and asks the host for a new sign-in.
        int invalid = 0;
        var errors = new List<string>();
        using var stale = Home(cloud.Url, "unknown", errors);
        // The stale token is refused while linking, so the count is already 1 when Link returns.
        stale.onInvalidToken = () => invalid++;
        stale.Link();
        Assert.Equal(1, invalid);
        Assert.False(stale.isOnline);
        Assert.Empty(stale.devices);
        Assert.Contains(errors, e => e.Contains("refused"));
    }

    [Fact]
    public void NoAnswerMarksDevicesUnavailableOnTheSecondFailure()
    {
        // Not in a using block, because the cloud is shut down mid-test to make every later call
        // fail.
        var scripted = new ScriptedCloud();
        scripted.Serve(Device(0, "T1"), Device(1, "L1"));
        using var home = Home(scripted.Url, "r");
        home.Link();
        Assert.True(home.isOnline);
        scripted.Dispose();

        // One failed poll marks the home offline but leaves devices available; only the second
        // failure in a row marks them unavailable.
        home.Refresh();
        Assert.True(Wait.For(() => !home.isOnline));
        Assert.All(home.devices, device => Assert.True(device.asBase.isAvailable));

        home.Refresh();
        Assert.True(Wait.For(() => home.devices.All(device => !device.asBase.isAvailable)));
    }

    [Fact]
    public void RateLimitPausesRefreshesAndCommands()
    {
        using var scripted = new ScriptedCloud();
        scripted.Serve(Device(0, "T1"));
        var errors = new List<string>();
        using var home = Home(scripted.Url, "r", errors);
        home.Link();
        var thermostat = (HoneywellThermostat)home.devices.Single();

        scripted.Status = 429;
        // A 429 answer with a Retry-After of 120 seconds is reported as about 2 minutes.
        scripted.RetryAfter = "120";
        home.Refresh();
        Assert.True(Wait.For(() => { lock (errors) return errors.Any(e => e.Contains("about 2 minutes")); }));

        // While paused, neither a refresh nor a command may reach the cloud; the half-second sleep
        // gives queued work time to show up if it were sent.
        int calls = scripted.LocationCalls;
        home.Refresh();
        thermostat.sendModeCommand("Cool");
        Thread.Sleep(500);
        Assert.Equal(calls, scripted.LocationCalls);
        Assert.Empty(scripted.Posts);
    }

    [Fact]
    public void DevicesFollowTheListing()
    {
        using var scripted = new ScriptedCloud();
        var camera = new JObject { ["deviceClass"] = "Camera", ["deviceMacAddress"] = "C1" };
        // A camera and a device with an empty MAC are both left out, so only T1 and L1 are added,
        // in listing order.
        scripted.Serve(Device(0, "T1"), Device(1, "L1"), camera, Device(1, ""));
        var added = new List<string>();
        using var home = Home(scripted.Url, "r");
        home.onAdd = device => added.Add(device.ID);
        home.Link();
        Assert.Equal(new[] { "T1", "L1" }, added);

        // A device no longer listed becomes unavailable; the others stay.
        scripted.Serve(Device(0, "T1"));
        home.Refresh();
        // The device dropped from the listing is kept in the list but marked unavailable, not
        // removed.
        Assert.True(Wait.For(() => !home.devices.Single(d => d.ID == "L1").asBase.isAvailable));
        Assert.True(home.devices.Single(d => d.ID == "T1").asBase.isAvailable);
    }

    [Fact]
    public void QueueRunsInOrderAndRefusesWhenFullOrDisposed()
    {
        var gate = new ManualResetEventSlim();
        var started = new ManualResetEventSlim();
        var done = new List<int>();
        // A capacity of 1 lets one item wait while another is being handled.
        var queue = new PCQueue<int>("test", ThreadPriority.Normal, 1);
        queue.onDequeued = item => { started.Set(); gate.Wait(); lock (done) done.Add(item); };

        Assert.True(queue.TryEnqueue(1));
        // Waiting until item 1 is inside the handler makes sure it has left the queue, so 2 takes
        // the single slot and 3 is refused.
        started.Wait();
        Assert.True(queue.TryEnqueue(2));
        Assert.False(queue.TryEnqueue(3));
        gate.Set();
        Assert.True(Wait.For(() => { lock (done) return done.Count == 2; }));
        Assert.Equal(new[] { 1, 2 }, done);

        // Once disposed, the queue takes nothing more.
        queue.Dispose();
        Assert.False(queue.TryEnqueue(4));
    }

    [Fact]
    public void PollingBacksOffAfterFailureAndReturnsAfterSuccess()
    {
        var times = new List<double>();
        var clock = Stopwatch.StartNew();
        // With a 1-second minimum and a 2-second backoff cap, a failure pushes the next poll out
        // to 2 seconds and a success brings it back to 1.
        using var polling = new SOLNOTECPolling { minimum = 1, backoffMaximum = 2, lowPriority = false };
        polling.onTimedout = () =>
        {
            lock (times) times.Add(clock.Elapsed.TotalSeconds);
            // The first poll fails and the second succeeds; the second also throws, which must
            // reach onException without stopping the third poll.
            if (times.Count == 1) polling.Failed(); else polling.Succeeded();
            if (times.Count == 2) throw new InvalidOperationException("goes to onException");
        };
        int exceptions = 0;
        polling.onException = (_, _) => exceptions++;
        // Start(0) asks for no interval, so the gap after a success is the 1-second minimum;
        // PollNow fires the first poll at once.
        polling.Start(0);
        polling.PollNow();

        Assert.True(Wait.For(() => { lock (times) return times.Count >= 3; }));
        Assert.True(times[0] < 0.5);              // at once
        Assert.InRange(times[1] - times[0], 1.8, 2.6); // backed off to the maximum
        Assert.InRange(times[2] - times[1], 0.8, 1.6); // back to the interval, never below minimum
        Assert.Equal(1, exceptions);
    }
}
