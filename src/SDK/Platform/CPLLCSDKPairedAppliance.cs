/*
 * Pairs an appliance model with a device wrapper that owns its entity and user interface. Link,
 * Update, onInitialize, onUpdate and alert are all forwarded to that wrapper. Configuration
 * applies go through applyPaired with pageApplied as the completion step, and pageApplied then
 * notifies onApplied subscribers.
 */
using System.Collections.Generic;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Device;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK.EntityModel;

namespace SOLNOTEC.SDK.Platform;

/**
 * HoneywellHome/Platform/Paired Appliance
 */
public class CPLLCSDKPairedAppliance : CPLLCSDKPlatformExtension
{
    private SOLNOTECApplianceDevice appliance;
    private CPLLCSDKDeviceAppliance deviceAppliance;
    /// <summary>
    /// Called with this pairing at the end of pageApplied, after the page has been applied to the
    /// device wrapper.
    /// </summary>
    public System.Action<CPLLCSDKPairedAppliance>? onApplied;

    public CPLLCSDKPairedAppliance(CPLLCSDKPlatform owner, SOLNOTECApplianceDevice device) :
        base(owner, device.ID)
    {
        Device = device;
        setAppliance(device);
        Base = this;
        Entity = this;
        disposeWrapper = () => getDevice()?.Dispose();
        setDevice(new CPLLCSDKDeviceAppliance(Base, device));
        getDevice().establishAttributes(ApplyConfigurationItems);
        Display = getDevice();
    }

    private SOLNOTECApplianceDevice getAppliance()
    {
        return appliance;
    }

    private void setAppliance(SOLNOTECApplianceDevice value)
    {
        appliance = value;
    }

    private CPLLCSDKDeviceAppliance getDevice()
    {
        return deviceAppliance;
    }

    private void setDevice(CPLLCSDKDeviceAppliance value)
    {
        deviceAppliance = value;
    }

    public override string ToString()
    {
        return "9f1917b5760-1" + this.getAppliance().Name;
    }

    private static void resolveType(string name, out string type, out string feature)
    {
        var n = (name ?? string.Empty).ToLowerInvariant().Replace("passport onyx supro", string.Empty);
        switch (n)
        {
            case "washer":
                type = "ua74bd13571-3";
                feature = "ua74bd13571-4";
                return;
            case "vented":
            case "freezerblock":
                type = "ua74bd13571-6";
                feature = "ua74bd13571-5";
                return;
            case "dryer":
                type = "DryerVented";
                feature = "Dryer";
                return;
            case "range":
            case "oven":
                type = "ua74bd13571";
                feature = "ua74bd13571-2";
                return;
            case "ductlesswd":
            case "ventlesswd":
                type = "WasherDryerDuctless";
                feature = "WasherDryer";
                return;
            case "fridge":
                type = "VanitumFreezer";
                feature = "Freezer";
                return;
            case "vanfridge":
            case "dishwasher":
                type = "ua74bd13571-1";
                feature = "ua74bd13571-9";
                return;
            case "washerdryer":
                type = "ua74bd137573";
                feature = "ua74bd137571";
                return;
            case "fridgeblock":
                type = "ua74bd13571-8";
                feature = "ua74bd13571-7";
                return;
        }

        type = "12f7549f626";
        feature = "12f7549f626";
    }

    public override void updateDevice(SOLNOTECBaseDevice device)
    {
        onConsole?.Invoke("9f1917b5760-2" + this.getAppliance().Name + "9a3a411d7c4-4");
        // Replaces only the appliance model. The device wrapper is kept as it is.
        this.setAppliance((SOLNOTECApplianceDevice)device);
    }

    public override void Link()
    {
        onConsole?.Invoke(string.Format("65a9c37bdf2-1", "9f1917b5760", this.getAppliance().Name, isTesting));
        // The cached name is taken from the appliance at link time. A later rename appears only
        // after the next Link.
        _name = this.getAppliance().Name;
        // Console output and exceptions from the wrapper are routed through this pairing before
        // the wrapper links.
        getDevice().onConsole = toConsole;
        getDevice().onException = onException;
        getDevice().Link();
    }

    protected override ConfigurationItemErrors ApplyConfigurationItems(
        DataDrivenConfigurationController.ApplyConfigurationAction action,
        string stepId,
        IDictionary<string, DriverEntityValue?>? values)
    {
        // Passes the current appliance model and pageApplied, so applyPaired can call pageApplied
        // once the page is applied.
        return applyPaired(this.getAppliance(), action, stepId, values, pageApplied);
    }

    public override void Update()
    {
        getDevice().update();
    }

    /// <summary>
    /// User Interface construction
    /// </summary>
    public override void onInitialize()
    {
        getDevice().updateUIInitialize();
    }

    public override void onUpdate()
    {
        getDevice().updateUI();
    }

    public bool alert(string name)
    {
        onConsole?.Invoke("9f1917b5760-2" + this.getAppliance().Name + "'," + name);
        // Returns the wrapper's result for the named alert, after logging the appliance name and
        // the alert name.
        return getDevice().alert(name);
    }

    private void pageApplied()
    {
        // Applied with a null model and false as the final flag, unlike the binary sensor, which
        // passes its relay and true.
        this.applyPage(getDevice(), null, false);

        onApplied?.Invoke(this);
    }
}
