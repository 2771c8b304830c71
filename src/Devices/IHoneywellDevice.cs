/*
 * What refreshDevices needs of each device it keeps: its id, its base model, and apply, which
 * adopts the device's entry from the locations list.
 */
namespace SOLNOTEC.Devices;

using Newtonsoft.Json.Linq;
using SOLNOTEC.BaseClass;

public enum HoneywellKind
{
    thermostat,
    leakDetector
}

public interface IHoneywellDevice
{
    string ID { get; }

    SOLNOTECBaseDevice asBase { get; }

    void apply(JObject thing, string? address, bool command);
}
