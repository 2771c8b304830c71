/*
 * The base of a pairing: one device of the platform as the host sees it. A pairing is its own
 * owner (Base) and entity, holds its device model and a device wrapper, and takes the host's
 * applies of the device's own page through ApplyConfigurationItems, which hands them to
 * applyPaired; the completion step then applies the page to the wrapper with applyPage.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Definitions;
using SOLNOTEC.SDK.Device;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK.EntityModel;

namespace SOLNOTEC.SDK.Platform;

public abstract class CPLLCSDKPlatformExtension : ICPLLCOwner, IDisposable
{
    public Action<string> onConsole;

    public string ID { get; }
    public SOLNOTECBaseDevice Device { get; protected set; }
    public ICPLLCOwner Base { get; protected set; }
    public object Entity { get; protected set; }
    /// <summary>
    /// The wrapper whose state the host shows.
    /// </summary>
    public CPLLCSDKDevice? Display { get; protected set; }
    public CPLLCSDKSettings Settings { get; } = new CPLLCSDKSettings();
    public DeviceUxCategory UxCategory { get; protected set; }
    public bool isTesting { get; protected set; }

    protected Action disposeWrapper;
    protected string _module = string.Empty;
    protected string _name = string.Empty;

    private readonly CPLLCSDKPlatform owner;
    /// <summary>
    /// The values of the device's own page as last applied.
    /// </summary>
    private readonly Dictionary<string, string> page = new Dictionary<string, string>();

    protected CPLLCSDKPlatformExtension(CPLLCSDKPlatform owner, string id)
    {
        this.owner = owner;
        ID = id;
        onConsole = owner.onConsole;
    }

    public void toConsole(string message) => onConsole?.Invoke(message);

    public void onException(string message, Exception ex) => owner.onException(message, ex);

    public abstract void updateDevice(SOLNOTECBaseDevice device);

    public abstract void Link();

    public abstract void onInitialize();

    public abstract void onUpdate();

    public virtual void Update() => onUpdate();

    public virtual void Trigger(string user) => onConsole?.Invoke($"{_name} has nothing to trigger for {user}");

    protected abstract ConfigurationItemErrors ApplyConfigurationItems(
        DataDrivenConfigurationController.ApplyConfigurationAction action,
        string stepId,
        IDictionary<string, DriverEntityValue?>? values);

    /// <summary>
    /// Keeps the applied page's values and, on Apply, runs pageApplied.
    /// </summary>
    protected ConfigurationItemErrors applyPaired(SOLNOTECBaseDevice? model,
        DataDrivenConfigurationController.ApplyConfigurationAction action,
        string stepId,
        IDictionary<string, DriverEntityValue?>? values,
        Action pageApplied)
    {
        onConsole?.Invoke($"applyPaired: {model?.Name}, {action}, {stepId}");
        if (action != DataDrivenConfigurationController.ApplyConfigurationAction.Apply) return new ConfigurationItemErrors();

        lock (page)
        {
            foreach (var pair in values ?? new Dictionary<string, DriverEntityValue?>())
                page[pair.Key] = Convert.ToString(pair.Value?.Value, CultureInfo.InvariantCulture) ?? string.Empty;
        }
        pageApplied();
        return new ConfigurationItemErrors();
    }

    /// <summary>
    /// Shows the page's values on the wrapper; a page name renames the model when one is given, and
    /// refresh makes the wrapper read the model again.
    /// </summary>
    protected void applyPage(CPLLCSDKDevice wrapper, SOLNOTECBaseDevice? model, bool refresh)
    {
        lock (page)
        {
            lock (wrapper.State)
                foreach (var pair in page) wrapper.State["page " + pair.Key] = pair.Value;
            if (model != null && page.TryGetValue("name", out var name) && name != string.Empty) model.Name = name;
        }
        if (refresh) wrapper.update();
    }

    protected void showDisplay() => onUpdate();

    public void Dispose() => disposeWrapper?.Invoke();
}
