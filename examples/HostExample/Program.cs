/*
 * Does the host's part for the driver, and no more: creates the Platform with the host stand-in's
 * arguments, shows its page's fields, takes typed commands to set field values and apply the page,
 * lists the paired devices with their state, sends thermostat requests through their pairing, and
 * disposes the platform on exit.
 *
 *   dotnet run --project examples/HostExample -- [STORAGE_FOLDER]
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using SOLNOTEC.SDK.HoneywellHome.Platform;
using SOLNOTEC.SDK.Platform;

var storage = args.Length > 0 ? args[0] : "host-storage";
var platform = new Platform(new DriverControllerCreationArgs("honeywell-home"), new DriverImplementationResources(storage));
var page = new Dictionary<string, DriverEntityValue?>();

Console.WriteLine("commands: fields | set KEY [VALUE] | apply | devices | request DEVICE NAME [VALUE] | quit");
string? line;
while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
{
    var words = line.Trim().Split(' ', 4, StringSplitOptions.RemoveEmptyEntries);
    switch (words.FirstOrDefault())
    {
        case "fields":
            // The page's fields as the platform holds them: kind, value, live value and error; the
            // saved fields are hidden.
            foreach (var field in platform.Fields.Values.Where(f => f.Kind != "saved"))
                Console.WriteLine($"{field.Key} [{field.Kind}] value='{field.Value}' live='{field.Live}' error='{field.Error}'");
            break;
        case "set" when words.Length >= 2:
            page[words[1]] = new DriverEntityValue(words.Length > 2 ? string.Join(' ', words.Skip(2)) : string.Empty);
            break;
        case "apply":
            var errors = platform.ApplyConfigurationItems(DataDrivenConfigurationController.ApplyConfigurationAction.Apply, platform.LinkStep, page);
            Console.WriteLine(errors.Errors.Count == 0 ? "applied" : string.Join(Environment.NewLine, errors.Errors.Select(e => $"error on {e.Key}: {e.Value}")));
            break;
        case "devices":
            foreach (var pairing in platform.pairedDevices())
            {
                var state = pairing.Display?.snapshot() ?? new Dictionary<string, string>();
                Console.WriteLine($"{pairing.ID} {pairing.UxCategory}: " + string.Join(", ", state.Select(s => $"{s.Key}={s.Value}")));
            }
            break;
        case "request" when words.Length >= 3:
            var target = platform.pairedDevices().OfType<CPLLCSDKPairedHVAC>().FirstOrDefault(p => p.ID == words[1] || p.Device.Name == words[1]);
            Console.WriteLine(target == null ? "no such thermostat"
                : target.request(words[2], words.Length > 3 ? words[3] : string.Empty) ? "sent" : "not understood");
            break;
        default:
            Console.WriteLine("?");
            break;
    }
}
platform.Dispose();
