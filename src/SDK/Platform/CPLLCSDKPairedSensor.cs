/*
 * Pairs a sensor model, of one kind such as a water sensor, with a device wrapper that shows its
 * state to the host. Lifecycle calls are forwarded to the wrapper; applying the device's page ends
 * in pageApplied.
 */
using System.Collections.Generic;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Definitions;
using SOLNOTEC.SDK.Device;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK.EntityModel;

namespace SOLNOTEC.SDK.Platform;

/**
 * HoneywellHome/Platform/Paired Sensor
 */
public class CPLLCSDKPairedSensor : CPLLCSDKPlatformExtension
{
    private SOLNOTECSensorDevice sensor;
    private CPLLCSDKDeviceSensor deviceSensor;

    /// <summary>
    /// Base must be set to this before the wrapper is built, because the wrapper takes Base as its
    /// owner; establishAttributes hands the wrapper ApplyConfigurationItems, so the host's applies
    /// of this device's page reach applyPaired.
    /// </summary>
    public CPLLCSDKPairedSensor(CPLLCSDKPlatform owner, SOLNOTECSensorDevice device, CPLLCSDKFieldOptions fields, SOLNOTECSensorKind kind) :
        base(owner, device.ID)
    {
        Device = device;
        setSensor(device);
        Base = this;
        Entity = this;
        // The lambda reads the wrapper field when Dispose runs, not when it is built, and does
        // nothing if no wrapper is set.
        disposeWrapper = () => getDevice()?.Dispose();
        _module = "Sensor";
        UxCategory = DeviceUxCategory.Sensor;

        setDevice(new CPLLCSDKDeviceSensor(Base, device, fields, kind));
        getDevice().establishAttributes(ApplyConfigurationItems);
        Display = getDevice();
    }

    private SOLNOTECSensorDevice getSensor()
    {
        return sensor;
    }

    private void setSensor(SOLNOTECSensorDevice value)
    {
        sensor = value;
    }

    private CPLLCSDKDeviceSensor getDevice()
    {
        return deviceSensor;
    }

    private void setDevice(CPLLCSDKDeviceSensor value)
    {
        deviceSensor = value;
    }

    public override string ToString()
    {
        return "Sensor " + getSensor().Name;
    }

    public override void updateDevice(SOLNOTECBaseDevice device)
    {
        onConsole?.Invoke("Sensor updateDevice: " + getSensor().Name);
        // The platform's onUpdate calls Update right after this. A device that is not a
        // SOLNOTECSensorDevice makes the cast throw InvalidCastException.
        setSensor((SOLNOTECSensorDevice)device);
    }

    public override void Link()
    {
        onConsole?.Invoke(string.Format("{0} Link: {1} testing={2}", _module, getSensor().Name, isTesting));
        _name = getSensor().Name;
        // The wrapper's console and exception callbacks are wired before its Link runs, so
        // messages raised while it links are routed too.
        getDevice().onConsole = toConsole;
        getDevice().onException = onException;
        getDevice().Link();
    }

    protected override ConfigurationItemErrors ApplyConfigurationItems(
        DataDrivenConfigurationController.ApplyConfigurationAction action,
        string stepId,
        IDictionary<string, DriverEntityValue?>? values)
    {
        // applyPaired returns no errors. Only on Apply does it keep the values and call
        // pageApplied; Cancel changes nothing.
        return applyPaired(getSensor(), action, stepId, values, pageApplied);
    }

    public override void Update()
    {
        getDevice().update();
    }

    public override void onInitialize()
    {
        getDevice().updateUIInitialize();
    }

    public override void onUpdate()
    {
        getDevice().updateUI();
    }

    private void pageApplied()
    {
        // applyPage copies the kept values into the wrapper's State as "page <key>". A non-empty
        // "name" value renames the sensor model, and true makes the wrapper update.
        this.applyPage(getDevice(), getSensor(), true);
    }
}
