/*
 * The fields of a platform's configuration page. Fields are registered between beginPlatform and
 * endPlatform; the host sets their values, the driver shows live values and errors on them, and
 * saved fields keep values in the host's configuration controller so they outlive a restart.
 * storeSavedLater hands the write to a worker, and getSavedNewest sees it before it lands.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Crestron.DeviceDrivers.SDK.EntityModel;

namespace SOLNOTEC.SDK.Platform;

public class CPLLCSDKField
{
    public string Key { get; }
    public string Label { get; }
    public string Help { get; }
    /// <summary>
    /// string, url, polling, scale, switch, errors or saved.
    /// </summary>
    public string Kind { get; }
    public string Value { get; set; }
    public string Live { get; set; } = string.Empty;
    public string Error { get; set; } = string.Empty;
    public bool ReadOnly { get; init; }
    public int Minimum { get; init; }
    public int Maximum { get; init; }
    /// <summary>
    /// For an errors field, the fields whose errors it shows.
    /// </summary>
    public string[] Sources { get; init; } = [];

    public CPLLCSDKField(string key, string label, string help, string kind, string value)
    {
        Key = key;
        Label = label;
        Help = help;
        Kind = kind;
        Value = value;
    }
}

public class CPLLCSDKFieldOptions
{
    public const string cPolling = "pollingSeconds";
    public const string cTempScale = "tempScale";
    public const string cNativeSensors = "nativeSensors";

    private readonly Dictionary<string, CPLLCSDKField> fields = new Dictionary<string, CPLLCSDKField>();
    private readonly Dictionary<string, string> pending = new Dictionary<string, string>();
    private readonly DataDrivenConfigurationController controller;
    private bool open;

    public CPLLCSDKFieldOptions(DataDrivenConfigurationController controller)
    {
        this.controller = controller;
    }

    public Dictionary<string, CPLLCSDKField> all => fields;

    internal void setOpen(bool value) => open = value;

    private void add(CPLLCSDKField field)
    {
        if (!open) throw new InvalidOperationException($"field {field.Key} is registered outside beginPlatform and endPlatform");
        fields[field.Key] = field;
    }

    public void addString(string key, string label, string help)
        => add(new CPLLCSDKField(key, label, help, "string", string.Empty));

    /// <summary>
    /// A link: its Value is the link's text and its Live value the address, address until setLive.
    /// </summary>
    public void addURL(string key, string label, string help, string address, string linkText, bool readOnly)
        => add(new CPLLCSDKField(key, label, help, "url", linkText) { Live = address, ReadOnly = readOnly });

    public void addPollingSeconds(int seconds, int minimum, int maximum, string help)
        => add(new CPLLCSDKField(cPolling, cPolling, help, "polling", seconds.ToString(CultureInfo.InvariantCulture)) { Minimum = minimum, Maximum = maximum });

    public void addTempScale() => add(new CPLLCSDKField(cTempScale, cTempScale, "F or C", "scale", "F"));

    public void addNativeSensors() => add(new CPLLCSDKField(cNativeSensors, cNativeSensors, "true or false", "switch", "true"));

    public void errorsOn(string key, string[] sources)
        => add(new CPLLCSDKField(key, key, key, "errors", string.Empty) { ReadOnly = true, Sources = sources });

    public void addSaved<T>(string key) => add(new CPLLCSDKField(key, key, typeof(T).Name, "saved", string.Empty) { ReadOnly = true });

    public string? getString(string key) => fields.TryGetValue(key, out var field) ? field.Value : null;

    /// <summary>
    /// The polling field's seconds; a value that is not a whole number within its range gives -1.
    /// </summary>
    public int getPollingSeconds()
    {
        var field = fields[cPolling];
        return int.TryParse(field.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int seconds)
            && seconds >= field.Minimum && seconds <= field.Maximum ? seconds : -1;
    }

    public bool isCelsius() => getString(cTempScale) == "C";

    public bool hasNativeSensors() => getString(cNativeSensors) != "false";

    public static double convert(double temp, bool fromCelsius, bool toCelsius)
        => fromCelsius == toCelsius ? temp : toCelsius ? (temp - 32) * 5 / 9 : temp * 9 / 5 + 32;

    /// <summary>
    /// A device's temperature as the page's scale shows it.
    /// </summary>
    public string shown(double temp, bool deviceCelsius)
        => convert(temp, deviceCelsius, isCelsius()).ToString("0.#", CultureInfo.InvariantCulture);

    public void setLive(string key, string value) => fields[key].Live = value;

    /// <summary>
    /// Shows the error on its field and on every errors field that lists it.
    /// </summary>
    internal void setError(string key, string message)
    {
        if (fields.TryGetValue(key, out var field)) field.Error = message;
        foreach (var errors in fields.Values.Where(f => f.Sources.Contains(key))) errors.Live = message;
    }

    internal void clearErrors()
    {
        foreach (var field in fields.Values)
        {
            field.Error = string.Empty;
            if (field.Kind == "errors") field.Live = string.Empty;
        }
    }

    public T? getSaved<T>(string key)
    {
        var text = controller.Load(key);
        return text == null ? default : (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
    }

    public void storeSaved(string key, string value, DataDrivenConfigurationController target)
    {
        lock (pending) pending.Remove(key);
        target.Store(key, value);
    }

    public void storeSavedLater(string key, string value, DataDrivenConfigurationController target)
    {
        lock (pending) pending[key] = value;
        Task.Run(() =>
        {
            lock (pending)
            {
                if (pending.Remove(key, out var newest)) target.Store(key, newest);
            }
        });
    }

    public string getSavedNewest(string key)
    {
        lock (pending)
        {
            if (pending.TryGetValue(key, out var newest)) return newest;
        }
        return getSaved<string>(key) ?? string.Empty;
    }
}
