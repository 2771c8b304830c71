/*
 * The base of a platform driver: the host creates it, applies its configuration page through
 * ApplyConfigurationItems and reads its paired devices. It keeps the page's fields (gfo), this
 * apply's field errors (gfp), the paired devices and the module's debug switch, whose changes
 * land in handleDebug: in debug mode onConsole prints to the control system console, otherwise it
 * is off. Errors and exceptions are always printed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using SOLNOTEC.BaseClass;
using SOLNOTEC.License;
using SOLNOTEC.SDK.Definitions;
using Crestron.SimplSharp;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;

namespace SOLNOTEC.SDK.Platform;

public abstract class CPLLCSDKPlatform : IDisposable
{
    public Action<string> onConsole;

    /// <summary>
    /// The key of the last link started by linkInBackground.
    /// </summary>
    protected string linkedKey = string.Empty;

    public DataDrivenConfigurationController ConfigurationController { get; }
    public SOLNOTECBaseDevice PlatformDevice { get; }
    /// <summary>
    /// The page step whose apply links the account.
    /// </summary>
    public string LinkStep { get; }
    /// <summary>
    /// The page's fields, as the host shows them.
    /// </summary>
    public Dictionary<string, CPLLCSDKField> Fields => fields.all;

    private readonly string module;
    private readonly CPLLCSDKFieldOptions fields;
    private readonly Dictionary<string, string> problems = new Dictionary<string, string>();
    private readonly Dictionary<string, CPLLCSDKPlatformExtension> paired = new Dictionary<string, CPLLCSDKPlatformExtension>();
    private readonly SOLNOTECDebugSwitch debugSwitch;
    private Action<DataDrivenConfigurationController.ApplyConfigurationAction, string> applyHandler;

    protected CPLLCSDKPlatform(DriverControllerCreationArgs args, DriverImplementationResources resources, SOLNOTECBaseDevice device, string module, string linkStep)
    {
        PlatformDevice = device;
        this.module = module;
        LinkStep = linkStep;
        ConfigurationController = new DataDrivenConfigurationController(Path.Combine(resources.StorageFolder, args.Id + ".json"));
        fields = new CPLLCSDKFieldOptions(ConfigurationController);

        debugSwitch = new SOLNOTECDebugSwitch(GetType().Assembly, module, false);
        debugSwitch.onException = onException;
        debugSwitch.onChanged = _ => handleDebug();
        debugSwitch.Start();
    }

    public void onException(string message, Exception ex)
    {
        CrestronConsole.PrintLine($"{module} {message}: {ex.Message}");
    }

    public void onError(string message)
    {
        CrestronConsole.PrintLine($"{module} {message}");
    }

    protected virtual void handleDebug()
    {
        onConsole = debugSwitch.isOn ? debugSwitch.Log : null;
        foreach (var pairing in pairedDevices()) pairing.onConsole = onConsole;
    }

    public virtual void Dispose()
    {
        debugSwitch.Dispose();
        foreach (var pairing in pairedDevices()) pairing.Dispose();
        lock (paired) paired.Clear();
    }

    //// configuration page ////

    protected CPLLCSDKFieldOptions gfo() => fields;

    /// <summary>
    /// The fields the pairings read (temperature scale, native sensors).
    /// </summary>
    protected CPLLCSDKFieldOptions gff() => fields;

    protected Dictionary<string, CPLLCSDKField> gfk() => Fields;

    /// <summary>
    /// The field errors of the apply in progress.
    /// </summary>
    protected Dictionary<string, string> gfp() => problems;

    protected void beginPlatform() => fields.setOpen(true);

    protected void endPlatform() => fields.setOpen(false);

    protected void useApply(Action<DataDrivenConfigurationController.ApplyConfigurationAction, string> handler) => applyHandler = handler;

    protected bool isLinkStep(DataDrivenConfigurationController.ApplyConfigurationAction action, string stepId)
        => action == DataDrivenConfigurationController.ApplyConfigurationAction.Apply && stepId == LinkStep;

    protected void invalidOption(string fieldKey, string messageKey)
    {
        onConsole?.Invoke($"invalidOption: {fieldKey} {messageKey}");
        problems[fieldKey] = messageKey;
        fields.setError(fieldKey, messageKey);
    }

    /// <summary>
    /// The host applies the page: the values of its settable fields are taken, a polling value out
    /// of range is refused, and the driver's apply handler runs. Returns each field's error.
    /// </summary>
    public ConfigurationItemErrors ApplyConfigurationItems(DataDrivenConfigurationController.ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?>? values)
    {
        var errors = new ConfigurationItemErrors();
        lock (problems)
        {
            problems.Clear();
            fields.clearErrors();
            foreach (var pair in values ?? new Dictionary<string, DriverEntityValue?>())
            {
                if (gfk().TryGetValue(pair.Key, out var field) && !field.ReadOnly)
                    field.Value = Convert.ToString(pair.Value?.Value, System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty;
            }
            if (gfk().TryGetValue(CPLLCSDKFieldOptions.cPolling, out var polling) && fields.getPollingSeconds() < 0)
                invalidOption(polling.Key, $"{polling.Minimum}..{polling.Maximum}");

            applyHandler?.Invoke(action, stepId);

            foreach (var problem in problems) errors.Errors[problem.Key] = problem.Value;
        }
        return errors;
    }

    /// <summary>
    /// Records key as linked and runs link off the caller's thread.
    /// </summary>
    protected void linkInBackground(string key, Action link)
    {
        linkedKey = key;
        Task.Run(() =>
        {
            try { link(); }
            catch (Exception ex) { onException("linkInBackground", ex); }
        });
    }

    //// paired devices ////

    public List<CPLLCSDKPlatformExtension> pairedDevices()
    {
        lock (paired) return paired.Values.ToList();
    }

    /// <summary>
    /// True when the device is already paired; its pairing then takes the device's new state.
    /// </summary>
    protected bool filterPairedDevice(SOLNOTECBaseDevice device)
    {
        bool known;
        lock (paired) known = paired.ContainsKey(device.ID);
        if (known) onUpdate(device);
        return known;
    }

    protected void establishPairedDevice(CPLLCSDKPlatformExtension pairing, SOLNOTECBaseDevice device, DeviceUxCategory category)
    {
        onConsole?.Invoke($"establishPairedDevice: {device.ID}, {device.Name} as {category}");
        pairing.onConsole = onConsole;
        lock (paired) paired[device.ID] = pairing;
        pairing.Link();
        pairing.onInitialize();
    }

    /// <summary>
    /// A device's state changed: its pairing takes it.
    /// </summary>
    public void onUpdate(SOLNOTECBaseDevice device)
    {
        CPLLCSDKPlatformExtension? pairing;
        lock (paired) paired.TryGetValue(device.ID, out pairing);
        if (pairing == null) return;
        pairing.updateDevice(device);
        pairing.Update();
    }

    /// <summary>
    /// A batch of changes ended: every pairing refreshes what the host shows.
    /// </summary>
    public void onEnd()
    {
        foreach (var pairing in pairedDevices()) pairing.onUpdate();
    }
}
