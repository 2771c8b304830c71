/*
 * Models one cloud thermostat for the control system. apply takes each device JSON payload from
 * the home service. On its first call it works out the offered modes, fan modes, hold modes and
 * setpoint limits; on every call it copies readings and the device's changeable settings into the
 * base-class state. User requests are checked against those dictionaries, queued through the home
 * service, and built into JSON bodies that sendCommand puts to the device's thermostats path.
 * apply and sendCommand update the cached settings and the derived state under one lock, and a
 * successful put blocks non-command updates for 60 seconds.
 */
#nullable enable

using System;
using System.Collections.Generic;

using SOLNOTEC.BaseClass;
using SOLNOTEC.Support;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using static SOLNOTEC.Devices.HoneywellJson;
using System.Linq;

namespace SOLNOTEC.Devices;

public class HoneywellThermostat : CPLLCHVACDevice, IHoneywellDevice
{
    public const string cEmergency = "Emergency Heat";
    public const string cCirculate = "Circulate";

    public const string cSchedule = "Schedule";
    public const string cTemporary = "Temporary Hold";
    public const string cPermanent = "Permanent Hold";

    /// <summary>
    /// Lock shared by apply and sendCommand, so a polled payload and a command result are never
    /// merged into deviceValues at the same time.
    /// </summary>
    private readonly object deviceLock = new object();

    private readonly SOLNOTECHoneywellHome home;
    /// <summary>
    /// Last known changeable settings, as API names and values; commands fall back to these for
    /// every field they do not set.
    /// </summary>
    private JObject deviceValues = new JObject();
    /// <summary>
    /// Until this time, non-command apply calls stop before copying changeable settings, so a poll
    /// returning pre-command data cannot undo a sent change.
    /// </summary>
    private DateTime blockedUntil = DateTime.MinValue;
    /// <summary>
    /// For one second after a fan command, apply passes an empty fan mode so currentFanMode keeps
    /// its value.
    /// </summary>
    private DateTime fanBlockedUntil = DateTime.MinValue;
    /// <summary>
    /// Capabilities are computed once; a second run would re-Add existing dictionary keys and
    /// throw.
    /// </summary>
    private bool limitsComputed = false;
    private string placeName = "";
    private bool tcc = false;
    private string modelName = string.Empty;
    private double deadbandValue;
    private string equipmentStatus = string.Empty;
    private bool outdoorTempAvailable = false;
    private double outdoorTempValue;

    internal HoneywellThermostat(SOLNOTECHoneywellHome homeService, string id, string place)
    {
        setLocation(place);

        home = homeService;

        ID = id;
        SerialNumber = id;
        Name = id;

        Manufacturer = "Honeywell";
        Model = "6000";

        hasThermostat = true;
        hasSync = true;
        useSingleSetPoint = false;
        // Stays false until a payload carries indoorTemperature.
        hasCurrentTemp = false;
        currentMode = "Off";
    } //! ctor

    public string location => placeName;
    private void setLocation(string value) => placeName = value;

    public SOLNOTECBaseDevice asBase => this;

    public string deviceModel => modelName;
    private void setDeviceModel(string value) => modelName = value;

    public bool isTcc => tcc;
    private void setTcc(bool value) => tcc = value;

    public double deadband => deadbandValue;
    private void setDeadband(double value) => deadbandValue = value;

    public string equipment => equipmentStatus;
    private void setEquipment(string value) => equipmentStatus = value;

    public bool hasOutdoorTemp => outdoorTempAvailable;
    private void setHasOutdoorTemp(bool value) => outdoorTempAvailable = value;

    public double outdoorTemp => outdoorTempValue;
    private void setOutdoorTemp(double value) => outdoorTempValue = value;

    public override string ToString()
       => $"{base.ToString()} Model={deviceModel} AC={acMode} Mode={currentMode} Heat={heat.value:f1} Cool={cool.value} Fan={currentFanMode} Smart={currentSmart} Temperature={currentTemp} Humiditiy={humidity} OutdoorTemp={outdoorTemp} HVAC={equipment} IsAvailable={isAvailable}";

    private void updateCapabilities(JObject thing)
    {
        onConsole?.Invoke($"HoneywellThermostat.updateCapabilities: {Name} - Calculating thermostat limits and capabilities");

        // Only "C" selects Celsius; any other or missing units value means Fahrenheit.
        isCentigrade = text(thing["units"]) == "C";

        JObject? changeableSettings = thing["changeableValues"] as JObject;
        // A missing changeableValues object or a missing scheduleAction inside it marks the device
        // as TCC, which gets no smart hold modes.
        setTcc(changeableSettings?["scheduleAction"] is null);

        // The mode list is read from the allowedModes array; if it is missing the list is empty and
        // only Off is offered.
        List<string> allowedModes = (thing["allowedModes"] as JArray)?.Select(text).ToList() ?? new List<string>();

        modes.Add("Off", "Off");
        if (allowedModes.Contains("Heat")) { modes.Add("Heat", "Heat"); }
        if (allowedModes.Contains("Cool")) { modes.Add("Cool", "Cool"); }
        // Auto is offered when listed, or on TCC devices that list both Heat and Cool.
        if (allowedModes.Contains("Auto") || isTcc && allowedModes.Contains("Heat") && allowedModes.Contains("Cool")) { modes.Add("Auto", "Auto"); }
        if (allowedModes.Contains(cEmergency)) { modes.Add("Emergency", cEmergency); }

        // Fan options come from modeLimits.data.fanModes with duplicates removed; only Circulate,
        // On and Auto are recognised and other entries are ignored.
        IEnumerable<string> fanModeNames = (obj(obj(thing["modeLimits"])?["data"])?["fanModes"] as JArray)?.Select(text).Distinct()
          ?? Enumerable.Empty<string>();
        foreach (var fan in fanModeNames)
        {
            if (fan == cCirculate && !fanModes.ContainsKey(cCirculate))
            { fanModes.Add(cCirculate, cCirculate); }
            if (fan == "On" && !fanModes.ContainsKey("On"))
            { fanModes.Add("On", "On"); }
            if (fan == "Auto" && !fanModes.ContainsKey("Auto"))
            { fanModes.Add("Auto", "Auto"); }
        }

        if (!isTcc)
        {
            // Keys are the display names, values the scheduleAction strings the API expects.
            smartModes.Add(cSchedule, "RunSchedule");
            smartModes.Add(cTemporary, "TemporaryHold");
            smartModes.Add(cPermanent, "Hold");
        } //! if not tcc add smart modes

        double tempStep = isCentigrade ? 0.5 : 1;

        // Example: a Fahrenheit heat-only device with no limits gets heat 40–90; it cannot cool,
        // so cool copies 40–90 and auto is 40–90 with step 1.
        heat.min = number(thing["minHeatSetpoint"]) ?? (isCentigrade ? 5 : 40);
        heat.max = number(thing["maxHeatSetpoint"]) ?? (isCentigrade ? 32 : 90);
        bool canHeat = modes.ContainsKey("Heat") || modes.ContainsKey("Emergency");
        bool canCool = modes.ContainsKey("Cool");
        cool.min = !canCool ? heat.min : number(thing["minCoolSetpoint"]) ?? heat.min;
        cool.max = !canCool ? heat.max : number(thing["maxCoolSetpoint"]) ?? heat.max;
        // A cool-only device takes the cool range for heat as well, so the clamps in heatCommand
        // stay within real limits.
        if (!canHeat) { heat.min = cool.min; heat.max = cool.max; }
        // Auto spans both ranges, e.g. heat 40–90 and cool 50–99 give 40–99.
        auto.min = Math.Min(heat.min, cool.min);
        auto.max = Math.Max(heat.max, cool.max);
        foreach (var range in new[] { heat, cool, auto }) range.step = tempStep;

        limitsComputed = true;
    } //! updateCapabilities(thing)

    public void apply(JObject thing, string? address, bool command)
    {
        onConsole?.Invoke($"HoneywellThermostat.updateSelf: {Name} command={command}");

        lock (deviceLock)
        {
            if (!limitsComputed) { updateCapabilities(thing); }

            string tempName = text(thing["name"]);
            if (tempName == string.Empty) tempName = text(thing["uid"]);
            // Name falls back to uid; if both are empty the id set in the constructor stays.
            if (tempName != string.Empty) Name = tempName;

            // Example: "00-d0-2d-12-ab-cd" becomes "00D02D12ABCD".
            string tempMac = text(thing["macID"]).Replace("-", string.Empty).ToUpperInvariant();
            if (tempMac != string.Empty) MAC = tempMac;

            setDeviceModel(text(thing["model"]));
            if (deviceModel != string.Empty) Model = deviceModel + " Thermostat";

            Address = address ?? string.Empty;
            // A payload without isAlive counts as available.
            isAvailable = flag(thing["isAlive"]) ?? true;
            // A missing or negative deadband is stored as 0.
            setDeadband(Math.Max(0, number(thing["deadband"]).GetValueOrDefault()));

            double? indoorTemp = number(thing["indoorTemperature"]);
            if (indoorTemp.HasValue) { hasCurrentTemp = true; currentTemp = indoorTemp.Value; }

            double? relativeHumidity = number(thing["indoorHumidity"]);
            // Humidity is accepted unless the sensor-not-fault field reads "false".
            if (relativeHumidity.HasValue && text(thing["indoorHumiditySensorNotFault"]) != "false")
            { hasHumidity = true; humidity = relativeHumidity.Value; }

            double? localOutdoorTemp = number(thing["outdoorTemperature"]);
            // Once an outdoor reading arrives, hasOutdoorTemp stays true even if later payloads
            // lack one.
            if (localOutdoorTemp.HasValue)
            {
                setHasOutdoorTemp(true);
                setOutdoorTemp(localOutdoorTemp.Value);
            } //! local temp sensor

            setEquipment(text(obj(thing["cfgEquipmentOutputStatus"])?["mode"]));

            // Readings above are still applied while blocked; only settings, mode and fan are held
            // back.
            if (!command && DateTime.UtcNow < blockedUntil)
            { onConsole?.Invoke($"HoneywellThermostat.updateSelf: {Name} changes blocked; stale a/c status."); return; }

            // Cloned so the merges in sendCommand never alter the caller's payload.
            if (thing["changeableValues"] is JObject thingChangeableValues)
            { deviceValues = (JObject)thingChangeableValues.DeepClone(); }

            // The fan mode is read from modeLimits.data.changeableValues.mode; an empty string
            // tells syncChangeableValues to leave the fan mode alone.
            string fanMode = DateTime.UtcNow < fanBlockedUntil
              ? string.Empty
              : text(obj(obj(obj(thing["modeLimits"])?["data"])?["changeableValues"])?["mode"]);
            syncChangeableValues(fanMode);
        } //! lock apply
    } //! apply(thing, address, command)

    /// <summary>
    /// Derives acMode, setpoints, the auto setpoint, fan and hold state from deviceValues; both
    /// callers hold the device lock.
    /// </summary>
    private void syncChangeableValues(string fanMode)
    {
        string deviceMode = text(deviceValues["mode"]);

        // TCC devices report changeover as setpointModified, so that flag counts as Auto when the
        // mode is not Off and Auto is offered; an empty mode leaves acMode unchanged.
        if (deviceMode == "Auto" || isTcc && flag(deviceValues["setpointModified"]).GetValueOrDefault() && deviceMode != "Off" && modes.ContainsKey("Auto"))
        { acMode = "Auto"; } //! automatic, or changeover in TCC
        else if (deviceMode == cEmergency)
        { acMode = "Emergency"; } //! emergency heat
        else if (deviceMode != string.Empty)
        { acMode = keyFor(modes, deviceMode); } //! hvac mode

        isOn = acMode != "Off";
        currentMode = acMode;

        double? changeHeatTemperature = number(deviceValues["heatSetpoint"]);
        double? changeCoolTemperature = number(deviceValues["coolSetpoint"]);
        if (changeHeatTemperature.HasValue) heat.value = changeHeatTemperature.Value;
        if (changeCoolTemperature.HasValue) cool.value = changeCoolTemperature.Value;
        // Example: Auto with heat 68 and cool 75 gives 71.5, rounded to 72 on a Fahrenheit device.
        if (acMode == "Cool") auto.value = cool.value;
        else if (acMode == "Auto") auto.value = tempRound((heat.value + cool.value) / 2);
        else auto.value = heat.value;

        if (fanMode != string.Empty)
        { currentFanMode = keyFor(fanModes, fanMode); } //! active fan mode

        if (!isTcc)
        {
            // Vacation holds map onto Temporary or Permanent; any other value leaves currentSmart
            // unchanged.
            string smartMode = text(deviceValues["scheduleAction"]);
            if (smartMode == "RunSchedule") currentSmart = cSchedule;
            else if (smartMode == "TemporaryHold" || smartMode == "VacationHold")
            { currentSmart = cTemporary; }
            else if (smartMode == "Hold" || smartMode == "ActivateVacationHold")
            { currentSmart = cPermanent; }
        } //! if not tcc
    } //! syncChangeableValues()

    /// <summary>
    /// Reverse lookup from API value to display key; with no match FirstOrDefault yields a null
    /// key, so the API value itself is returned.
    /// </summary>
    private static string keyFor(Dictionary<string, string> choices, string value)
      => choices.FirstOrDefault(pair => pair.Value == value).Key ?? value;

    ///! round to device limits
    private double tempRound(double temp)
    {
        // Example: 21.3 °C gives 42.6 steps, rounds to 43, then 21.5; a midpoint such as 71.5 °F
        // goes away from zero to 72.
        double tempStep = isCentigrade ? 0.5 : 1;
        return Math.Round(temp / tempStep, MidpointRounding.AwayFromZero) * tempStep;
    } //! tempRound(temp)

    /// <summary>
    /// Builds a full settings body; each field takes the explicit argument, then the cached device
    /// value, then the base-class value.
    /// </summary>
    private JObject changeCommand(string? newMode, double? setHeatF, double? setCoolF, bool? setPermanent, string? setSmartMode)
    {
        JObject command = new JObject();

        string changeMode = newMode ?? text(deviceValues["mode"]);

        command["mode"] = changeMode;
        command["heatSetpoint"] = commandNumber(setHeatF ?? number(deviceValues["heatSetpoint"]) ?? heat.value);
        command["coolSetpoint"] = commandNumber(setCoolF ?? number(deviceValues["coolSetpoint"]) ?? cool.value);

        // setpointModified is sent only when given or already known from the device.
        if (setPermanent is not null)
        { command["setpointModified"] = setPermanent.Value; }
        else if (deviceValues["setpointModified"] is not null)
        { command["setpointModified"] = flag(deviceValues["setpointModified"]).GetValueOrDefault(); }

        if (!isTcc)
        {
            string changeSmartMode = setSmartMode ?? text(deviceValues["scheduleAction"]);
            // A setpoint change while the device runs its schedule becomes a temporary hold unless
            // a hold mode was asked for explicitly.
            if (setSmartMode is null && changeSmartMode == "RunSchedule") // override schedule
            {
                if (setHeatF is not null || setCoolF is not null)
                {
                    changeSmartMode = "TemporaryHold";
                }
            } //! migrating from schedule
            if (changeSmartMode == "ActivateVacationHold" && setSmartMode is null) changeSmartMode = "Hold";
            string vacationSeconds = text(deviceValues["vacationHoldSeconds"]);
            // A vacation hold is kept only when its seconds are known, and those seconds are then
            // sent back unchanged.
            if (changeSmartMode == "VacationHold" && vacationSeconds == string.Empty)
            { changeSmartMode = "TemporaryHold"; } //! not enough data for vacation
            // An empty hold action is left out of the body.
            if (changeSmartMode != string.Empty) command["scheduleAction"] = changeSmartMode;
            if (changeSmartMode == "VacationHold") command["vacationHoldSeconds"] = vacationSeconds;
        } //! permanence and schedule in non-TCC

        return command;
    } //! changeCommand(newMode, setHeatF, setCoolF, setPermanent, setSmartMode)

    ///! whole command values are sent as integers
    private static JToken commandNumber(double num)
      => num == Math.Floor(num) ? new JValue((long)num) : new JValue(num);

    ///! create command network message
    private bool sendCommand(JObject newThing)
    {
        onConsole?.Invoke($"HoneywellThermostat.sendCommand: {Name} - command={newThing.ToString(Formatting.None)}");

        // A failed put returns before the lock, so cached settings and the block time stay as they
        // were.
        if (!home.putCommand($"v2/devices/thermostats/{Uri.EscapeDataString(ID)}", location, newThing))
        { return false; }

        lock (deviceLock)
        {
            // The sent values become the cached state right away rather than waiting for the next
            // poll.
            foreach (JProperty jp in newThing.Properties())
            { deviceValues[jp.Name] = jp.Value.DeepClone(); }

            blockedUntil = DateTime.UtcNow.AddSeconds(SOLNOTECHoneywellHome.cHoldSeconds);

            // An empty fan mode keeps currentFanMode as it is during this resync.
            syncChangeableValues(string.Empty);
        } //! deviceLock

        return true;
    } //! sendCommand(newCommand)

    /// <summary>
    /// Commands run later from the home service's queue, so acMode and deviceValues are read when
    /// the queued action runs, not when the request was made.
    /// </summary>
    private void enqueue(Action completion) => home.enqueue(this, completion);

    public override void sendModeCommand(string mode)
    {
        onConsole?.Invoke($"HoneywellThermostat.sendModeCommand: {Name} to {mode}");
        // Unknown or null keys are ignored; the sent value is the mapped API string, e.g.
        // "Emergency" becomes "Emergency Heat".
        if (mode is null || !modes.TryGetValue(mode, out string? offeredMode))
        { return; }

        enqueue(() => sendCommand(changeCommand(offeredMode, null, null, null, null)));
    } //! set settings.mode

    public override void sendFanCommand(string command)
    {
        onConsole?.Invoke($"HoneywellThermostat.sendFanCommand: {Name} to {command}");
        if (command is null || !fanModes.TryGetValue(command, out string? offeredMode))
        { return; }

        enqueue(() =>
        {
            // Set before the put so a payload arriving meanwhile does not overwrite the fan mode
            // just chosen.
            fanBlockedUntil = DateTime.UtcNow.AddSeconds(1.0);
            // The fan body carries only fan.mode, not the full settings from changeCommand.
            sendCommand(new JObject { { "fan", new JObject { { "mode", offeredMode } } } });
        });
    } //! sendFanCommand(command)

    public override void sendSmartCommand(string command)
    {
        onConsole?.Invoke($"HoneywellThermostat.sendSmartCommand: {Name} to {command}");
        if (command is null || !smartModes.TryGetValue(command, out string? offeredMode))
        { return; }

        enqueue(() => sendCommand(changeCommand(null, null, null, null, offeredMode)));
    } //! sendSmartCommand(command)

    public override void setHeatTemp(double temp)
    {
        onConsole?.Invoke($"HoneywellThermostat.setHeatTemp: {Name} to {temp}");
        enqueue(() => sendCommand(heatCommand(temp)));
    } //! setHeatTemp(temp)

    public override void setCoolTemp(double temp)
    {
        onConsole?.Invoke($"HoneywellThermostat.setCoolTemp: {Name} to {temp}");
        enqueue(() => sendCommand(coolCommand(temp)));
    } //! setCoolTemp(temp)

    public override void setAutoTemp(double temp)
    {
        onConsole?.Invoke($"HoneywellThermostat.setAutoTemp: {Name} to {temp}");
        // In Cool mode the cool setpoint moves; in every other mode, Auto included, the heat
        // setpoint moves.
        enqueue(() => sendCommand(acMode == "Cool" ? coolCommand(temp) : heatCommand(temp)));
    } //! setAutoTemp(temp)

    private JObject heatCommand(double tempF)
    {
        // Example: Auto, Fahrenheit, gap 3, cool.max 99 and cool setpoint 78; a request of 80 sets
        // heat 80 and raises cool to min(99, 83) = 83.
        double heatLimit = acMode == "Auto" ? Math.Min(heat.max, cool.max - minimumGap) : heat.max;
        double heatSetpoint = tempRound(Math.Max(heat.min, Math.Min(heatLimit, tempF)));
        double coolSetpoint = number(deviceValues["coolSetpoint"]) ?? cool.value;
        if (acMode == "Auto" && coolSetpoint < heatSetpoint + minimumGap)
        { coolSetpoint = Math.Min(cool.max, heatSetpoint + minimumGap); }

        return changeCommand(null, heatSetpoint, coolSetpoint, null, null);
    } //! heatCommand(tempF)

    private JObject coolCommand(double tempF)
    {
        // Example: Auto, heat.min 40, gap 3 and heat setpoint 62; a request of 60 sets cool 60 and
        // lowers heat to max(40, 57) = 57.
        double coolLimit = acMode == "Auto" ? Math.Max(cool.min, heat.min + minimumGap) : cool.min;
        double coolSetpoint = tempRound(Math.Max(coolLimit, Math.Min(cool.max, tempF)));
        double heatSetpoint = number(deviceValues["heatSetpoint"]) ?? heat.value;
        if (acMode == "Auto" && heatSetpoint > coolSetpoint - minimumGap)
        { heatSetpoint = Math.Max(heat.min, coolSetpoint - minimumGap); }

        return changeCommand(null, heatSetpoint, coolSetpoint, null, null);
    } //! coolCommand(tempF)

    /// <summary>
    /// Example: deadband 0 gives 1 °F or 0.5 °C; a deadband of 3 gives 3.
    /// </summary>
    private double minimumGap => Math.Max(deadband, isCentigrade ? 0.5 : 1.0);

    public override void sync()
    {
        onConsole?.Invoke($"HoneywellThermostat.syncChangeableValues: {Name}");
        // No state changes here; new values arrive when the home service next calls apply.
        home.Refresh();
    } //! sync()

}
