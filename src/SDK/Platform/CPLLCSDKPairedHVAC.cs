/*
 * Pairs a climate control model with a device wrapper that shows its state to the host and passes
 * the host's thermostat requests to it. Lifecycle calls are forwarded to the wrapper; applying the
 * device's page ends in pageApplied.
 */
using System.Collections.Generic;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Definitions;
using SOLNOTEC.SDK.Device;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK.EntityModel;

namespace SOLNOTEC.SDK.Platform;

/**
 * HoneywellHome/Platform/Paired HVAC
 */
public class CPLLCSDKPairedHVAC : CPLLCSDKPlatformExtension
{
    /// <summary>
    /// updateDevice replaces this model, but the wrapper keeps the model it was built with.
    /// </summary>
    private CPLLCHVACDevice thermostat;
    private CPLLCSDKDeviceHVAC deviceHVAC;

    public CPLLCSDKPairedHVAC(CPLLCSDKPlatform owner, CPLLCHVACDevice device, CPLLCSDKFieldOptions fields) :
        base(owner, device.ID)
    {
        Device = device;
        setThermostat(device);
        Base = this;
        Entity = this;
        // Reads the wrapper when disposal runs, not when the lambda is made; the null check covers
        // disposal before setDevice.
        disposeWrapper = () => getDevice()?.Dispose();
        _module = "HVAC";
        UxCategory = DeviceUxCategory.Thermostat;

        // The wrapper must exist before establishAttributes and Display; its apply then routes the
        // device's page into this pairing's ApplyConfigurationItems.
        setDevice(new CPLLCSDKDeviceHVAC(Base, device, fields));
        getDevice().establishAttributes(ApplyConfigurationItems);
        Display = getDevice();
    }

    private CPLLCHVACDevice getThermostat()
    {
        return thermostat;
    }

    private void setThermostat(CPLLCHVACDevice value)
    {
        thermostat = value;
    }

    private CPLLCSDKDeviceHVAC getDevice()
    {
        return deviceHVAC;
    }

    private void setDevice(CPLLCSDKDeviceHVAC value)
    {
        deviceHVAC = value;
    }

    public override string ToString()
    {
        return "HVAC " + getThermostat().Name;
    }

    public override void updateDevice(SOLNOTECBaseDevice device)
    {
        onConsole?.Invoke("HVAC updateDevice: " + getThermostat().Name);
        // Throws InvalidCastException when the device is not a climate control model.
        setThermostat((CPLLCHVACDevice)device);
    }

    public override void Link()
    {
        onConsole?.Invoke(string.Format("{0} Link: {1} testing={2}", _module, getThermostat().Name, isTesting));
        _name = getThermostat().Name;
        // Both callbacks are set before the wrapper's Link, whose log line and update report
        // through them.
        getDevice().onConsole = toConsole;
        getDevice().onException = onException;
        getDevice().Link();
    }

    protected override ConfigurationItemErrors ApplyConfigurationItems(
        DataDrivenConfigurationController.ApplyConfigurationAction action,
        string stepId,
        IDictionary<string, DriverEntityValue?>? values)
    {
        // Uses the thermostat held now and hands pageApplied to applyPaired.
        return applyPaired(getThermostat(), action, stepId, values, pageApplied);
    }

    public override void Update()
    {
        getDevice().update();
    }

    public override void onInitialize()
    {
        // Adds Manufacturer, Model and Serial to State, then refreshes the rest.
        getDevice().updateUIInitialize();
    }

    public override void onUpdate()
    {
        getDevice().updateUI();
    }

    /// <summary>
    /// A thermostat request from the host: mode, fan, hold, heat, cool, auto or sync.
    /// </summary>
    public bool request(string name, string value)
    {
        // False for an unknown name or an unreadable setpoint; a setpoint is in the page's scale,
        // so "heat 68" on a Fahrenheit page reaches a Celsius device as 20.
        return getDevice().request(name, value);
    }

    private void pageApplied()
    {
        this.applyPage(getDevice(), getThermostat(), true);
    }
}
