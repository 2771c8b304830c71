/*
 * Stand-in for the Crestron driver SDK (the host can't be had here): what the host hands a
 * platform driver when it creates it, the configuration controller that keeps the driver's saved
 * values in a JSON file so they outlive a restart, and the page's values and errors.
 */
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json.Linq;

namespace Crestron.DeviceDrivers.SDK
{
    public class DriverControllerCreationArgs
    {
        public string Id { get; }

        public DriverControllerCreationArgs(string id) { Id = id; }
    }

    public class DriverImplementationResources
    {
        /// <summary>
        /// Folder where the host keeps the driver's saved values.
        /// </summary>
        public string StorageFolder { get; }

        public DriverImplementationResources(string storageFolder) { StorageFolder = storageFolder; }
    }
}

namespace Crestron.DeviceDrivers.SDK.EntityModel
{
    public class DataDrivenConfigurationController
    {
        public enum ApplyConfigurationAction { Apply, Cancel }

        private readonly string file;
        private readonly object syncRoot = new object();

        public DataDrivenConfigurationController(string file) { this.file = file; }

        public string? Load(string key)
        {
            lock (syncRoot) return (string?)read()[key];
        }

        public void Store(string key, string value)
        {
            lock (syncRoot)
            {
                var saved = read();
                saved[key] = value;
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(file))!);
                File.WriteAllText(file, saved.ToString());
            }
        }

        private JObject read() => File.Exists(file) ? JObject.Parse(File.ReadAllText(file)) : new JObject();
    }

    public class ConfigurationItemErrors
    {
        /// <summary>
        /// Message key for each field whose value was refused.
        /// </summary>
        public Dictionary<string, string> Errors { get; } = new Dictionary<string, string>();
    }
}

namespace Crestron.DeviceDrivers.EntityModel.Data
{
    public class DriverEntityValue
    {
        public object? Value { get; }

        public DriverEntityValue(object? value) { Value = value; }
    }
}
