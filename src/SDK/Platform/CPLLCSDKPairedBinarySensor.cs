/*
 * Pairs a relay model, exposed as Sensor, with a device wrapper that owns its entity and user
 * interface. Lifecycle calls and named events are forwarded to the wrapper. Applying the
 * configuration page ends in pageApplied, which applies the page, shows the display and then
 * notifies onApplied subscribers.
 */
using System.Collections.Generic;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Device;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK.EntityModel;

namespace SOLNOTEC.SDK.Platform;

/**
 * HoneywellHome/Platform/Paired Binary Sensor
 */
public class CPLLCSDKPairedBinarySensor : CPLLCSDKPlatformExtension
{
    private SOLNOTECRelayDevice relay;
    private CPLLCSDKDeviceRelay deviceRelay;
    public System.Action<CPLLCSDKPairedBinarySensor>? onApplied;

    public CPLLCSDKPairedBinarySensor(CPLLCSDKPlatform owner, SOLNOTECRelayDevice device) :
        base(owner, device.ID)
    {
        Device = device;
        setRelay(device);
        Base = this;
        Entity = this;
        disposeWrapper = () => getDevice()?.Dispose();
        setDevice(new CPLLCSDKDeviceRelay(Base, device));
        getDevice().establishAttributes(ApplyConfigurationItems);
        Display = getDevice();
    }

    private SOLNOTECRelayDevice getRelay()
    {
        return relay;
    }

    private void setRelay(SOLNOTECRelayDevice value)
    {
        relay = value;
    }

    private CPLLCSDKDeviceRelay getDevice()
    {
        return deviceRelay;
    }

    private void setDevice(CPLLCSDKDeviceRelay value)
    {
        deviceRelay = value;
    }

    public SOLNOTECRelayDevice Sensor => getRelay();

    public override string ToString()
    {
        return "4c2d9162d91-1" + getRelay().Name;
    }

    public override void updateDevice(SOLNOTECBaseDevice device)
    {
        onConsole?.Invoke("4c2d9162d91-2" + getRelay().Name + "9a3a411d7c4-4");
        // Replaces only the relay model. The wrapper keeps whatever it was built with.
        setRelay((SOLNOTECRelayDevice)device);
    }

    public override void Link()
    {
        onConsole?.Invoke(string.Format("65a9c37bdf2-1", "4c2d9162d91", getRelay().Name, isTesting));
        _name = getRelay().Name;
        getDevice().onConsole = toConsole;
        getDevice().onException = onException;
        getDevice().Link();
    }

    protected override ConfigurationItemErrors ApplyConfigurationItems(
        DataDrivenConfigurationController.ApplyConfigurationAction action,
        string stepId,
        IDictionary<string, DriverEntityValue?>? values)
    {
        // Hands the relay model and pageApplied to applyPaired, which calls pageApplied as the
        // completion step.
        return applyPaired(getRelay(), action, stepId, values, pageApplied);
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

    public bool deviceEvent(string name)
    {
        onConsole?.Invoke("4c2d9162d91-2" + getRelay().Name + "'," + name);
        // Returns false when there is no wrapper, instead of throwing.
        return getDevice()?.deviceEvent(name) ?? false;
    }

    private void pageApplied()
    {
        // Passes the relay and true. showDisplay runs only after the page has been applied, and
        // subscribers are notified last.
        this.applyPage(getDevice(), getRelay(), true);
        showDisplay();

        onApplied?.Invoke(this);
    }
}
