/*
 * What a paired device shows the host. State holds the device's properties as the host displays
 * them, refreshed from the model by update, and Events the events it raised. The apply handler
 * that establishAttributes takes runs when the host applies the device's own page.
 */
using System;
using System.Collections.Generic;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Definitions;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK.EntityModel;

namespace SOLNOTEC.SDK.Device {
    /// <summary>
    /// The pairing that owns a device wrapper.
    /// </summary>
    public interface ICPLLCOwner {
        CPLLCSDKSettings Settings { get; }
    }

    public abstract class CPLLCSDKDevice : IDisposable {
        public Action<string> onConsole;
        public Action<string, Exception> onException;

        public SortedDictionary<string, string> State { get; } = new SortedDictionary<string, string>();
        public List<string> Events { get; } = new List<string>();

        private readonly ICPLLCOwner owner;
        private readonly SOLNOTECBaseDevice model;
        private Func<DataDrivenConfigurationController.ApplyConfigurationAction, string, IDictionary<string, DriverEntityValue?>?, ConfigurationItemErrors> applyHandler;
        private volatile bool disposed;

        protected CPLLCSDKDevice(ICPLLCOwner owner, SOLNOTECBaseDevice model) {
            this.owner = owner;
            this.model = model;
        }

        public ICPLLCOwner getOwner() => owner;

        public SOLNOTECBaseDevice parent() => model;

        public void establishAttributes(Func<DataDrivenConfigurationController.ApplyConfigurationAction, string, IDictionary<string, DriverEntityValue?>?, ConfigurationItemErrors> apply) {
            applyHandler = apply;
        }

        /// <summary>
        /// The host applies the device's own page.
        /// </summary>
        public ConfigurationItemErrors apply(DataDrivenConfigurationController.ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?>? values) {
            return applyHandler?.Invoke(action, stepId, values) ?? new ConfigurationItemErrors();
        }

        public virtual void Link() {
            onConsole?.Invoke($"SDK.Device Link: {model.Name}");
            update();
        }

        public void updateUIInitialize() {
            lock (State) {
                State["Manufacturer"] = model.Manufacturer;
                State["Model"] = model.Model;
                State["Serial"] = model.SerialNumber;
            }
            update();
        }

        /// <summary>
        /// Reads the model's state; after Dispose nothing changes.
        /// </summary>
        public void update() {
            if (disposed) return;
            try {
                lock (State) {
                    State["Name"] = model.Name;
                    State["Available"] = model.isAvailable ? "yes" : "no";
                    show();
                }
            }
            catch (Exception ex) {
                onException?.Invoke($"SDK.Device update: {model.Name}", ex);
            }
        }

        public void updateUI() => update();

        /// <summary>
        /// What the host reads: the model's state as it stands now, such as a thermostat's state
        /// right after a command.
        /// </summary>
        public Dictionary<string, string> snapshot() {
            update();
            lock (State) return new Dictionary<string, string>(State);
        }

        /// <summary>
        /// Adds the model's own state; the caller holds the State lock.
        /// </summary>
        protected virtual void show() { }

        protected bool raise(string name) {
            onConsole?.Invoke($"SDK.Device event: {model.Name}, {name}");
            if (disposed) return false;
            lock (Events) Events.Add(name);
            return true;
        }

        public virtual void Dispose() {
            disposed = true;
        }
    }
}
