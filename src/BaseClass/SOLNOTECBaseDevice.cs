/*
 * The device models that drivers fill and pairings show: the identity and availability every
 * device has, and the state of a sensor, a relay, a light, a button, an appliance and a list of
 * buttons. A model's commands are abstract: the driver's device class carries them out.
 */
namespace SOLNOTEC.BaseClass;

using System;

public class SOLNOTECBaseDevice
{
    public string   ID              { get; set; } = string.Empty;
    public string   Name            { get; set; } = string.Empty;
    public string   SerialNumber    { get; set; } = string.Empty;
    public string   Manufacturer    { get; set; } = string.Empty;
    public string   Model           { get; set; } = string.Empty;
    public string   Address         { get; set; } = string.Empty;
    public string   FirmwareVersion { get; set; } = string.Empty;
    public string   URL             { get; set; } = string.Empty;
    public bool     isAvailable     { get; set; }
    public bool     isInitialized   { get; set; }
    public bool     hasPolling      { get; set; }
    public int      pollingSeconds  { get; set; }
    public int      pollingMin      { get; set; }
    public int      pollingMax      { get; set; }

    public Action<string>            onConsole;
    public Action<string, Exception> onException;
}

public enum SOLNOTECSensorKind
{
    water
}

public class SOLNOTECSensorDevice : SOLNOTECBaseDevice
{
    public bool     isReadOnly      { get; set; }
    public bool     isCelsius       { get; set; }
    /// <summary>The sensed state, such as water present.</summary>
    public bool     isOn            { get; set; }
    public double   temperature     { get; set; }
    public long     humidity        { get; set; }
    public long     batteryLevel    { get; set; }
    public bool     hasTemperature  { get; set; }
    public bool     hasHumidity     { get; set; }
    public bool     hasBatteryLevel { get; set; }
}

public abstract class SOLNOTECRelayDevice : SOLNOTECBaseDevice
{
    public bool     isOn            { get; set; }

    public abstract void setOn();
    public abstract void setOff();
    public abstract void pollingUpdate();
}

public abstract class SOLNOTECLightDevice : SOLNOTECBaseDevice
{
    public bool     isOn            { get; set; }
    /// <summary>Level, 0 to 1.</summary>
    public double   I               { get; set; }
    public bool     isDimmable      { get; set; }

    public abstract void setOn();
    public abstract void setOff();
    public abstract void setI();
    public abstract void pollingUpdate();
}

public class SOLNOTECButtonDevice : SOLNOTECBaseDevice
{
}

public class SOLNOTECApplianceDevice : SOLNOTECBaseDevice
{
}

public class SOLNOTECListButtonsDevice : SOLNOTECBaseDevice
{
    public string   coverType       { get; set; } = string.Empty;
}
