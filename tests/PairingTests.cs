// The shared SDK pairings and the relay light, as a caller of the SDK joins them to a platform.
using System.Collections.Generic;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK.EntityModel;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Device;
using SOLNOTEC.SDK.HoneywellHome.Platform;
using SOLNOTEC.SDK.Platform;
using Xunit;

namespace HoneywellHome.Tests;

public class PairingTests
{
    /// <summary>
    /// A stub relay whose on and off only flip isOn, so tests can read what the wrapper asked for.
    /// </summary>
    class Relay : SOLNOTECRelayDevice
    {
        public override void setOn() => isOn = true;
        public override void setOff() => isOn = false;
        public override void pollingUpdate() { }
    }

    /// <summary>
    /// Each test gets its own platform over a new temporary folder.
    /// </summary>
    private static Platform Start() => PlatformTests.Start(Wait.TempFolder());

    [Fact]
    public void RelayAsLightSwitchesTheRelay()
    {
        var relay = new Relay { ID = "relay-1", Name = "Porch", isOn = true, isAvailable = true };
        var light = new SOLNOTECRelayAsLight(relay);
        // A relay that is on reads as a light at full level 1, and the light cannot dim.
        Assert.Equal((true, 1d, false), (light.isOn, light.I, light.isDimmable));

        light.setOff();
        Assert.False(relay.isOn);
        light.setOn();
        Assert.True(relay.isOn);
        // Setting a level and then calling setI switches the relay: level 0 turns it off and 0.4
        // turns it on.
        light.I = 0;
        light.setI();
        Assert.False(relay.isOn);
        light.I = 0.4;
        light.setI();
        Assert.True(relay.isOn);
    }

    [Fact]
    public void ButtonTriggerFiresItsEvent()
    {
        using var platform = Start();
        var button = new CPLLCSDKPairedButton(platform, new SOLNOTECButtonDevice { ID = "button-1", Name = "Doorbell" });
        // A trigger shows up on the button's display as a single pressed event.
        button.Trigger("user");
        Assert.Equal(new[] { "pressed" }, button.Display!.Events);
    }

    [Fact]
    public void ApplianceAlertReachesItsWrapperUntilDisposed()
    {
        using var platform = Start();
        var appliance = new CPLLCSDKPairedAppliance(platform, new SOLNOTECApplianceDevice { ID = "washer-1", Name = "washer" });
        // While the wrapper is live, alert returns true and records the alert with its text.
        Assert.True(appliance.alert("done"));
        Assert.Equal(new[] { "alert done" }, appliance.Display!.Events);

        // After Dispose the alert is no longer delivered and alert returns false.
        appliance.Dispose();
        Assert.False(appliance.alert("again"));
    }

    [Fact]
    public void BinarySensorPassesEventsAndAppliedPageShowsTheDisplay()
    {
        using var platform = Start();
        var relay = new Relay { ID = "gate-1", Name = "Gate", isOn = true };
        var sensor = new CPLLCSDKPairedBinarySensor(platform, relay);
        var applied = 0;
        sensor.onApplied = _ => applied++;
        Assert.True(sensor.deviceEvent("opened"));
        Assert.Equal(new[] { "opened" }, sensor.Display!.Events);

        var page = new Dictionary<string, DriverEntityValue?> { ["name"] = new DriverEntityValue("Back gate") };
        // Cancel leaves the name as it was and does not call onApplied.
        sensor.Display.apply(DataDrivenConfigurationController.ApplyConfigurationAction.Cancel, "page", page);
        Assert.Equal(0, applied);
        // Apply calls onApplied once and renames the relay itself; the display shows the new name
        // and the relay's on state as yes.
        sensor.Display.apply(DataDrivenConfigurationController.ApplyConfigurationAction.Apply, "page", page);
        Assert.Equal((1, "Back gate", "Back gate", "yes"), (applied, relay.Name, sensor.Display.State["Name"], sensor.Display.State["On"]));
    }

    [Fact]
    public void InterlockListReportsTheChosenMode()
    {
        using var platform = Start();
        var owner = new CPLLCSDKPairedButton(platform, new SOLNOTECButtonDevice { ID = "button-1", Name = "Modes" });
        var list = new CPLLCSDKDeviceListInterlock(owner, new SOLNOTECListButtonsDevice { ID = "list-1", Name = "Modes" }, "Mode", 3);
        // The list starts with no mode chosen, held as an empty string.
        Assert.Equal(string.Empty, list.Current);
        list.setMode("Away");
        Assert.Equal("Away", list.Current);
    }
}
