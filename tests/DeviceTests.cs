// The thermostat's capability, setpoint-clamp and hold rules and the leak detector's wet and
// availability rules, through a poll's apply and the command methods as the driver runs them.
using System;
using System.Linq;
using Newtonsoft.Json.Linq;
using SOLNOTEC.Devices;
using Xunit;
using static HoneywellHome.Tests.HoneywellHomeTests;

namespace HoneywellHome.Tests;

public class DeviceTests
{
    /// <summary>
    /// Finds the one polled device whose ID is the MAC address the test served; Single throws when
    /// none or more than one match, and the cast throws when the device is of another kind, so
    /// either fails the test.
    /// </summary>
    private static T Polled<T>(SOLNOTECHoneywellHome home, string id) => (T)home.devices.Single(d => d.ID == id);

    [Fact]
    public void ThermostatOffersWhatTheDeviceLists()
    {
        using var scripted = new ScriptedCloud();
        // Device 0 of the data file is a thermostat; TCC drops its scheduleAction and lists
        // Emergency Heat, while HEAT lists only Off and Heat, reads in Celsius and has no heat
        // limits.
        scripted.Serve(
            Device(0, "FULL"),
            Device(0, "TCC", d => { ((JObject)d["changeableValues"]!).Remove("scheduleAction"); d["allowedModes"] = new JArray("Off", "Heat", "Cool", "Emergency Heat"); }),
            Device(0, "HEAT", d => { d["allowedModes"] = new JArray("Off", "Heat"); d["units"] = "C"; d.Remove("minHeatSetpoint"); d.Remove("maxHeatSetpoint"); }));
        using var home = Home(scripted.Url, "r");
        home.Link();

        var full = Polled<HoneywellThermostat>(home, "FULL");
        // The full device's mode, fan and hold choices and its three ranges come straight from its
        // listing in the data file.
        Assert.Equal(new[] { "Off", "Heat", "Cool", "Auto" }, full.modes.Keys);
        Assert.Equal(new[] { "Auto", "On", "Circulate" }, full.fanModes.Keys);
        Assert.Equal(3, full.smartModes.Count);
        Assert.Equal((50.0, 90.0, 50.0, 99.0, 50.0, 99.0), (full.heat.min, full.heat.max, full.cool.min, full.cool.max, full.auto.min, full.auto.max));
        Assert.Equal(("Heat", 68.0, 76.0, "Schedule", "Auto"), (full.acMode, full.heat.value, full.cool.value, full.currentSmart, full.currentFanMode));
        Assert.Equal((70.0, 42.0, 38.0), (full.currentTemp, full.humidity, full.outdoorTemp));

        // A TCC device has no hold modes, and is offered Auto when it can heat and cool.
        var tcc = Polled<HoneywellThermostat>(home, "TCC");
        Assert.Empty(tcc.smartModes);
        Assert.Equal(new[] { "Off", "Heat", "Cool", "Auto", "Emergency" }, tcc.modes.Keys);

        // A Celsius heat-only device gets the default heat range, copied to cool, in half steps.
        var heat = Polled<HoneywellThermostat>(home, "HEAT");
        Assert.Equal((5.0, 32.0, 5.0, 32.0, 0.5), (heat.heat.min, heat.heat.max, heat.cool.min, heat.cool.max, heat.heat.step));
    }

    [Fact]
    public void SetpointsAreClampedToTheDeviceAndKeepTheGapInAuto()
    {
        using var scripted = new ScriptedCloud();
        // T1 keeps the data file's Heat mode with heat 68 and cool 76; AUTO runs in Auto with a
        // deadband of 3, cooling at 78 and heating at 62.
        scripted.Serve(Device(0, "T1"),
            Device(0, "AUTO", d => { d["deadband"] = 3; d["changeableValues"]!["mode"] = "Auto"; d["changeableValues"]!["coolSetpoint"] = 78; d["changeableValues"]!["heatSetpoint"] = 62; }));
        using var home = Home(scripted.Url, "r");
        home.Link();

        // Above the maximum: clamped, and a change while on schedule becomes a temporary hold.
        Polled<HoneywellThermostat>(home, "T1").setHeatTemp(95);
        // Only the heat setpoint was asked for, yet the body carries the cool setpoint and mode
        // too: 95 is cut to the 90 maximum while cool stays at 76.
        var body = scripted.LastPost(1);
        Assert.Equal((90.0, 76.0, "TemporaryHold", "Heat"), ((double)body["heatSetpoint"]!, (double)body["coolSetpoint"]!, (string)body["scheduleAction"]!, (string)body["mode"]!));

        var auto = Polled<HoneywellThermostat>(home, "AUTO");
        // In Auto the gap of 3 is kept by moving the other setpoint: heat 80 pushes cool from 78
        // up to 80 + 3 = 83.
        auto.setHeatTemp(80);
        body = scripted.LastPost(2);
        Assert.Equal((80.0, 83.0), ((double)body["heatSetpoint"]!, (double)body["coolSetpoint"]!));
        // Cool 60 then pulls heat down to 60 - 3 = 57, below its earlier 80.
        auto.setCoolTemp(60);
        body = scripted.LastPost(3);
        Assert.Equal((57.0, 60.0), ((double)body["heatSetpoint"]!, (double)body["coolSetpoint"]!));
        // After posting, the thermostat's own values follow the request, so the next setpoint math
        // starts from 57 and 60.
        Assert.True(Wait.For(() => auto.heat.value == 57 && auto.cool.value == 60));
    }

    [Fact]
    public void ModeFanAndHoldRequestsAreCheckedAgainstWhatIsOffered()
    {
        using var scripted = new ScriptedCloud();
        scripted.Serve(Device(0, "T1"), Device(0, "VAC", d => d["changeableValues"]!["scheduleAction"] = "VacationHold"));
        using var home = Home(scripted.Url, "r");
        home.Link();
        var thermostat = Polled<HoneywellThermostat>(home, "T1");

        // Dry and Sideways are not among the offered modes or fan modes, so the first post the
        // cloud sees is the hold.
        thermostat.sendModeCommand("Dry");       // not offered: nothing is sent
        thermostat.sendFanCommand("Sideways");
        thermostat.sendSmartCommand("Permanent Hold");
        // Permanent Hold goes out as the cloud's Hold action, with the current Heat mode sent
        // alongside.
        var body = scripted.LastPost(1);
        Assert.Equal(("Hold", "Heat"), ((string)body["scheduleAction"]!, (string)body["mode"]!));
        Assert.True(Wait.For(() => thermostat.currentSmart == "Permanent Hold"));

        thermostat.sendFanCommand("On");
        // A fan change posts only the fan object, with no setpoints or mode.
        Assert.Equal("{\"fan\":{\"mode\":\"On\"}}", scripted.LastPost(2).ToString(Newtonsoft.Json.Formatting.None));

        thermostat.sendModeCommand("Cool");
        Assert.Equal("Cool", (string)scripted.LastPost(3)["mode"]!);

        // A vacation hold without its seconds is sent as a temporary hold.
        Polled<HoneywellThermostat>(home, "VAC").sendModeCommand("Off");
        Assert.Equal("TemporaryHold", (string)scripted.LastPost(4)["scheduleAction"]!);
        // The count shows the refused mode and fan requests posted nothing: four accepted
        // commands, four posts.
        lock (scripted.Posts) Assert.Equal(4, scripted.Posts.Count);
    }

    [Fact]
    public void LeakDetectorIsWetFromWaterOrLoadAndUnavailableInAlarm()
    {
        using var scripted = new ScriptedCloud();
        // Builds a one-entry load list with a threshold of 2; the status and last load value are
        // the test's to vary.
        JArray load(int status, int value) => new JArray(new JObject { ["status"] = status, ["lastLoadValue"] = value, ["threshold"] = 2 });
        // Device 1 of the data file is a leak detector; each copy changes one input to the wet or
        // availability rules.
        scripted.Serve(
            Device(1, "DRY", d => { d["batteryLevel"] = 104.6; d["sensorMeasurements"]!["temperatureValue"] = 21.46; }),
            Device(1, "WET", d => d["isSensingWater"] = true),
            Device(1, "LOAD", d => d["loadSensorData"] = load(0, 3)),
            Device(1, "FAULT", d => d["loadSensorData"] = load(1, 3)),
            Device(1, "ALARM", d => { d.Remove("isInCleanNormalState"); d["isInAlarmState"] = true; }),
            Device(1, "BARE", d => { d.Remove("isInCleanNormalState"); d.Remove("batteryLevel"); }));
        using var home = Home(scripted.Url, "r");
        home.Link();
        HoneywellLeakDetector sensor(string id) => Polled<HoneywellLeakDetector>(home, id);

        // Water sensed makes WET wet; LOAD is wet because its load of 3 passes the threshold of 2
        // under status 0, while FAULT, with the same load under status 1, stays dry.
        Assert.Equal((false, true, true, false), (sensor("DRY").isOn, sensor("WET").isOn, sensor("LOAD").isOn, sensor("FAULT").isOn));
        // A battery reading of 104.6 is reported as 100, and 21.46 degrees is rounded to one
        // place, 21.5.
        Assert.Equal((100L, 21.5, 55L), (sensor("DRY").batteryLevel, sensor("DRY").temperature, sensor("DRY").humidity));
        // ALARM, without its clean-state flag and in alarm, is unavailable; BARE, without that
        // flag but not in alarm, stays available.
        Assert.Equal((true, false, true), (sensor("DRY").isAvailable, sensor("ALARM").isAvailable, sensor("BARE").isAvailable));
        // With no batteryLevel in its listing, BARE reports having no battery level at all.
        Assert.False(sensor("BARE").hasBatteryLevel);
    }
}
