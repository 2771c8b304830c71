/*
 * What a pairing tells the host about how its device is shown: the category of its tile, and the
 * settings that decide its prompts, defaults and abilities on the device's page.
 */
namespace SOLNOTEC.SDK.Definitions;

public enum DeviceUxCategory
{
    Sensor,
    Thermostat
}

public class CPLLCSDKSettings
{
    public bool     isTesting;
    public string   ui              = string.Empty;
    public bool     isDevice;
    public string   coverType       = string.Empty;
    public string   textClose       = string.Empty;

    public bool     promptScreen;
    public bool     promptClick;
    public bool     promptFields;
    public bool     promptPin;
    public bool     promptAuto;
    public bool     promptFeedback;
    public bool     promptTileOnly;
    public bool     promptPolling;
    public bool     promptIcons;

    public bool     defClick;
    public bool     defFeedback;
    public bool     defHome;
    public bool     defRoom;
    public bool     defTileOnly;
    public string   defAuto         = string.Empty;

    public bool     hasActions;
    public bool     hasEvents;
    public bool     hasClick;
    public bool     hasTileOnly;
    public bool     hasPin;
}
