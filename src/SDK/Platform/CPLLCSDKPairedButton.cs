/*
 * Pairs a button model with a button device wrapper and exposes it as a sensor tile. The
 * constructor sets the pairing up as its own base and entity and fills in the settings. It then
 * creates the wrapper and sets up its attributes, with ApplyConfigurationItems as the apply
 * handler, followed by its properties. Link, Trigger and the user interface calls are forwarded to
 * that wrapper, and disposeDevice releases it.
 */
using System.Collections.Generic;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Definitions;
using SOLNOTEC.SDK.Device;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK.EntityModel;

namespace SOLNOTEC.SDK.Platform;

/**
 * Platform/Paired Buttons
 */
public class CPLLCSDKPairedButton : CPLLCSDKPlatformExtension
{
    private SOLNOTECButtonDevice button;
    private CPLLCSDKDeviceButton deviceButton;

    public CPLLCSDKPairedButton(CPLLCSDKPlatform owner, SOLNOTECButtonDevice device, bool testing = false) :
        base(owner, device.ID)
    {
        Device = device;
        setButton(device);
        // The pairing is its own Base and Entity. Base is later passed to the device wrapper.
        Base = this;
        Entity = this;
        // Registered so that disposing the pairing also disposes the button wrapper.
        disposeWrapper = disposeDevice;

        _module = "28b31500fff";
        isTesting = testing;
        Settings.isTesting = testing;
        UxCategory = DeviceUxCategory.Sensor;

        Settings.ui = "18e32a44b0e";
        Settings.isDevice = true;
        // Keeps a cover type that is already set and falls back to the module default only when it
        // is null or empty. The close text always follows the resulting cover type.
        Settings.coverType = string.IsNullOrEmpty(Settings.coverType) ? "18e32a44b0e" : Settings.coverType;
        Settings.textClose = Settings.coverType;

        // Of the prompts, only the screen prompt is shown.
        Settings.promptScreen = true;
        Settings.promptClick = false;
        Settings.promptFields = false;
        Settings.promptPin = false;
        Settings.promptAuto = false;
        Settings.promptFeedback = false;
        Settings.promptTileOnly = false;
        Settings.promptPolling = false;
        Settings.promptIcons = false;

        Settings.defClick = true;
        Settings.defFeedback = false;
        Settings.defHome = false;
        Settings.defRoom = true;
        Settings.defTileOnly = true;
        // Default automation label.
        Settings.defAuto = "HONEYWELL HOME";
        Settings.hasActions = true;
        Settings.hasEvents = true;
        Settings.hasClick = true;
        Settings.hasTileOnly = true;
        Settings.hasPin = false;

        // The settings above are in place before the wrapper is created from Base. Attributes are
        // set up before properties, and the apply handler is wired to this pairing.
        setDevice(new CPLLCSDKDeviceButton(Base, getButton()));
        getDevice().establishAttributes(ApplyConfigurationItems);
        getDevice().establishProperties();
        Display = getDevice();
    }

    private SOLNOTECButtonDevice getButton()
    {
        return button;
    }

    private void setButton(SOLNOTECButtonDevice value)
    {
        button = value;
    }

    private CPLLCSDKDeviceButton getDevice()
    {
        return deviceButton;
    }

    private void setDevice(CPLLCSDKDeviceButton value)
    {
        deviceButton = value;
    }

    public override string ToString()
    {
        return "18e32a44b0e-1" + getButton().Name;
    }

    public override void updateDevice(SOLNOTECBaseDevice device)
    {
        onConsole?.Invoke("18e32a44b0e-2" + getButton().Name + "9a3a411d7c4-4");
        // Replaces only the button model. The wrapper built in the constructor is kept.
        setButton((SOLNOTECButtonDevice)device);
    }

    public override void Link()
    {
        onConsole?.Invoke(string.Format("65a9c37bdf2-1", "28b31500fff", getButton().Name, isTesting));
        _name = getButton().Name;
        getDevice().onConsole = toConsole;
        getDevice().onException = onException;
        getDevice().Link();
    }

    public override void Trigger(string user)
    {
        onConsole?.Invoke("18e32a44b0e-2" + getButton().Name + "'," + user);
        // The user value is only logged. Every trigger fires the same event on the wrapper.
        getDevice().triggerEvent();
    }

    protected override ConfigurationItemErrors ApplyConfigurationItems(
        DataDrivenConfigurationController.ApplyConfigurationAction action,
        string stepId,
        IDictionary<string, DriverEntityValue?>? values)
    {
        return applyPaired(getButton(), action, stepId, values, pageApplied);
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

    private void disposeDevice()
    {
        // Null-safe, so disposing works even if construction failed before the wrapper was set.
        getDevice()?.Dispose();
    }

    private void pageApplied()
    {
        // Passes the button and false, and has no onApplied step, unlike the appliance and binary
        // sensor pairings.
        this.applyPage(getDevice(), getButton(), false);
    }
}
