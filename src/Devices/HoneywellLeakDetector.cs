/*
 * Represents one leak sensor as a read-only sensor device; refreshDevices creates it once per MAC
 * address and then updates it through apply on each poll, from that device's entry in the
 * locations list.
 */
namespace SOLNOTEC.Devices;

using System;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SOLNOTEC.BaseClass;

public class HoneywellLeakDetector : SOLNOTECSensorDevice, IHoneywellDevice
{
    private string   placeName;

    public      string   location     => placeName;

    /// <summary>
    /// ID, serial number and name all start as the MAC; apply replaces Name once the service sends
    /// one, and location keeps the value given here.
    /// </summary>
    internal HoneywellLeakDetector(SOLNOTECHoneywellHome gateway, string mac, string place)
    {
        setLocation(place);
        ID              = mac;
        SerialNumber    = mac;
        Name            = mac;
        Manufacturer    = "Honeywell";
        Model           = "WLD-C2S-P1";
        isReadOnly      = true;          // monitoring only, no control
        isCelsius       = true;
    }

    //// IHoneywellDevice ////

    private void setLocation(string v)
    { placeName = v; }

    public      SOLNOTECBaseDevice asBase => this;

    public override string ToString()
    {
        // refreshDevices compares this text before and after apply, so only these fields decide
        // whether onUpdate fires.
        return $"{ID}:{Name}:{isOn}:{temperature}:{humidity}:{batteryLevel}:{isAvailable}";
    }

    /// <summary>
    /// Adopts one device's entry; command is not used here.
    /// </summary>
    public void apply(JObject contents, string address, bool command)
    {
        onConsole?.Invoke($"apply: {Name}");

        // An empty name or revision leaves the earlier value in place.
        string  label   = HoneywellJson.text(contents["name"]);
        if (label != string.Empty)
            { Name                       = label; }

        string  firmware    = HoneywellJson.text(contents["softwareRevision"]);
        if (firmware != string.Empty)
            { FirmwareVersion            = firmware; }

        // The address comes from the second argument, which refreshDevices fills from the
        // location's apiDeviceId.
        Address             = address ?? string.Empty;

        //// availability and water

        bool? silent    = HoneywellJson.flag(contents["isInCleanNormalState"]);
        // A missing clean-state flag counts as clean, and an alarm makes the device unavailable:
        // clean absent with alarm true gives false.
        isAvailable     = (silent ?? true) && !(HoneywellJson.flag(contents["isInAlarmState"]) ?? false);

        var     loads   = contents["loadSensorData"] as JArray;
        // A load sensor counts as wet when its status is 0 and its lastLoadValue reaches the
        // threshold, which defaults to 1: a value of 3 against a threshold of 2 is wet.
        bool    inLoad  = loads?.OfType<JObject>().
                          Any(x => (HoneywellJson.number(x["status"]) ?? 0) == 0 &&
                                   (HoneywellJson.number(x["lastLoadValue"]) ?? 0) >= (HoneywellJson.number(x["threshold"]) ?? 1)) ?? false;
        isOn                            = (HoneywellJson.flag(contents["isSensingWater"]) ?? false) || inLoad;

        //// the sensor's own environment

        var             sensor          = HoneywellJson.obj(contents["sensorMeasurements"]);
        // Absent readings keep the previous value and has-flag; temperature keeps one decimal, so
        // 21.46 becomes 21.5.
        var             celsius         = HoneywellJson.number(sensor?["temperatureValue"]);
        if (celsius.HasValue)   { hasTemperature  = true; temperature   = Math.Round(celsius.Value, 1); }

        var             percent         = HoneywellJson.number(sensor?["humidityValue"]);
        if (percent.HasValue)   { hasHumidity     = true; humidity      = (long) Math.Round(percent.Value); }

        var             level           = HoneywellJson.number(contents["batteryLevel"]);
        // The battery level is clamped to 0..100 before rounding, so 104.6 gives 100 and -3 gives
        // 0.
        if (level.HasValue)     { hasBatteryLevel = true; batteryLevel  = (long) Math.Round(Math.Max(0, Math.Min(100, level.Value))); }
    }
}
