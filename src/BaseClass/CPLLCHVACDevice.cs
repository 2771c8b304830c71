/*
 * The climate control model: readings, the offered modes, fan modes and hold (smart) modes as
 * display name to device value, the heat, cool and auto setpoint ranges, and the current state.
 * The commands are carried out by the driver's thermostat class.
 */
namespace SOLNOTEC.BaseClass;

using System.Collections.Generic;

public class CPLLCHVACRange
{
    public double min   { get; set; }
    public double max   { get; set; }
    public double step  { get; set; }
    public double value { get; set; }
}

public abstract class CPLLCHVACDevice : SOLNOTECBaseDevice
{
    public bool     hasThermostat       { get; set; }
    public bool     hasSync             { get; set; }
    public bool     useSingleSetPoint   { get; set; }
    public bool     hasCurrentTemp      { get; set; }
    public double   currentTemp         { get; set; }
    public bool     hasHumidity         { get; set; }
    public double   humidity            { get; set; }
    public bool     isCentigrade        { get; set; }
    public bool     isOn                { get; set; }
    public string   MAC                 { get; set; } = string.Empty;

    public Dictionary<string, string> modes      { get; } = new Dictionary<string, string>();
    public Dictionary<string, string> fanModes   { get; } = new Dictionary<string, string>();
    public Dictionary<string, string> smartModes { get; } = new Dictionary<string, string>();

    public CPLLCHVACRange heat { get; } = new CPLLCHVACRange();
    public CPLLCHVACRange cool { get; } = new CPLLCHVACRange();
    public CPLLCHVACRange auto { get; } = new CPLLCHVACRange();

    public string   acMode              { get; set; } = "Off";
    public string   currentMode         { get; set; } = string.Empty;
    public string   currentFanMode      { get; set; } = string.Empty;
    public string   currentSmart        { get; set; } = string.Empty;

    public abstract void sendModeCommand(string mode);
    public abstract void sendFanCommand(string command);
    public abstract void sendSmartCommand(string command);
    public abstract void setHeatTemp(double temp);
    public abstract void setCoolTemp(double temp);
    public abstract void setAutoTemp(double temp);
    public abstract void sync();
}
