/*
 * Shows a sensor model to the host as its kind (a water sensor reads wet or dry), with its
 * temperature, humidity and battery as native sensors when the platform's page asks for them.
 */
using System.Globalization;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Platform;

namespace SOLNOTEC.SDK.Device {
    public class CPLLCSDKDeviceSensor : CPLLCSDKDevice {
        private readonly SOLNOTECSensorDevice sensor;
        private readonly CPLLCSDKFieldOptions fields;
        private readonly SOLNOTECSensorKind kind;

        public CPLLCSDKDeviceSensor(ICPLLCOwner owner, SOLNOTECSensorDevice sensor, CPLLCSDKFieldOptions fields, SOLNOTECSensorKind kind) : base(owner, sensor) {
            this.sensor = sensor;
            this.fields = fields;
            this.kind = kind;
        }

        protected override void show() {
            State["Kind"] = kind.ToString();
            if (kind == SOLNOTECSensorKind.water) State["Water"] = sensor.isOn ? "wet" : "dry";
            if (!fields.hasNativeSensors()) return;
            if (sensor.hasTemperature)
                State["Temperature"] = fields.shown(sensor.temperature, sensor.isCelsius);
            if (sensor.hasHumidity) State["Humidity"] = sensor.humidity.ToString(CultureInfo.InvariantCulture);
            if (sensor.hasBatteryLevel) State["Battery"] = sensor.batteryLevel.ToString(CultureInfo.InvariantCulture);
        }
    }
}
