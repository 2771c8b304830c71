/*
 * Shows a climate control model to the host in the temperature scale of the platform's page, and
 * passes the host's requests (mode, fan, hold, heat, cool and auto setpoints, sync) to the model,
 * turning setpoints into the device's own scale.
 */
using System.Globalization;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Platform;

namespace SOLNOTEC.SDK.Device {
    public class CPLLCSDKDeviceHVAC : CPLLCSDKDevice {
        private readonly CPLLCHVACDevice thermostat;
        private readonly CPLLCSDKFieldOptions fields;

        public CPLLCSDKDeviceHVAC(ICPLLCOwner owner, CPLLCHVACDevice thermostat, CPLLCSDKFieldOptions fields) : base(owner, thermostat) {
            this.thermostat = thermostat;
            this.fields = fields;
        }

        protected override void show() {
            State["Scale"] = fields.isCelsius() ? "C" : "F";
            State["Mode"] = thermostat.currentMode;
            State["Modes"] = string.Join(",", thermostat.modes.Keys);
            State["Fan"] = thermostat.currentFanMode;
            State["Fans"] = string.Join(",", thermostat.fanModes.Keys);
            State["Hold"] = thermostat.currentSmart;
            State["Holds"] = string.Join(",", thermostat.smartModes.Keys);
            if (thermostat.hasCurrentTemp) State["Temperature"] = fields.shown(thermostat.currentTemp, thermostat.isCentigrade);
            if (thermostat.hasHumidity) State["Humidity"] = thermostat.humidity.ToString("0", CultureInfo.InvariantCulture);
            State["Heat"] = fields.shown(thermostat.heat.value, thermostat.isCentigrade);
            State["Cool"] = fields.shown(thermostat.cool.value, thermostat.isCentigrade);
            State["Auto"] = fields.shown(thermostat.auto.value, thermostat.isCentigrade);
        }

        /// <summary>
        /// One request from the host; false when the name or the setpoint is not understood.
        /// </summary>
        public bool request(string name, string value) {
            onConsole?.Invoke($"SDK.Device HVAC request: {thermostat.Name}, {name} = {value}");
            double temp = 0;
            bool setpoint = name == "heat" || name == "cool" || name == "auto";
            if (setpoint && !double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out temp)) return false;
            temp = CPLLCSDKFieldOptions.convert(temp, fields.isCelsius(), thermostat.isCentigrade);
            switch (name) {
                case "mode": thermostat.sendModeCommand(value); return true;
                case "fan": thermostat.sendFanCommand(value); return true;
                case "hold": thermostat.sendSmartCommand(value); return true;
                case "heat": thermostat.setHeatTemp(temp); return true;
                case "cool": thermostat.setCoolTemp(temp); return true;
                case "auto": thermostat.setAutoTemp(temp); return true;
                case "sync": thermostat.sync(); return true;
            }
            return false;
        }
    }
}
