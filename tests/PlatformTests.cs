// The driver's jobs through Platform, as the host example drives it, against the cloud
// replacement.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using SOLNOTEC.Devices;
using SOLNOTEC.SDK.HoneywellHome.Platform;
using SOLNOTEC.SDK.Platform;
using Xunit;

namespace HoneywellHome.Tests;

public class PlatformTests
{
    /// <summary>
    /// Keys of the link fields for the client id, client secret, cloud address and sign-in code,
    /// paired with their values in Account below.
    /// </summary>
    const string cId = "157ad6d92c9-5", cSecret = "157ad6d92c9-8", cCode = "157ad6d892c-2", cLocal = "157ad6d892c-2a";

    /// <summary>
    /// A platform under the driver name shown, keeping its saved settings in the given folder, so a
    /// second platform on the same folder starts from what the first saved.
    /// </summary>
    internal static Platform Start(string storage) => new Platform(new DriverControllerCreationArgs("honeywell"), new DriverImplementationResources(storage));

    /// <summary>
    /// Applies the given fields on the link step and returns its errors, keyed by field and holding
    /// a message key; an empty result means the link was accepted.
    /// </summary>
    private static Dictionary<string, string> Apply(Platform platform, params (string key, string value)[] values)
        => platform.ApplyConfigurationItems(DataDrivenConfigurationController.ApplyConfigurationAction.Apply, platform.LinkStep,
               values.ToDictionary(v => v.key, v => (DriverEntityValue?)new DriverEntityValue(v.value))).Errors;

    /// <summary>
    /// The four link fields; an empty code leaves the link to rely on a saved refresh token.
    /// </summary>
    private static (string, string)[] Account(Cloud cloud, string code = "", string id = "demo-client", string secret = "demo-secret")
        => new[] { (cId, id), (cSecret, secret), (cLocal, cloud.Url), (cCode, code) };

    /// <summary>
    /// Display state of the only paired device of type T; Single fails the test if there is none or
    /// more than one.
    /// </summary>
    private static Dictionary<string, string> State<T>(Platform platform) where T : CPLLCSDKPlatformExtension
        => platform.pairedDevices().OfType<T>().Single().Display!.snapshot();

    /// <summary>
    /// The cloud lists two devices, a thermostat and a leak detector, so linking is done once both
    /// are paired.
    /// </summary>
    private static void Linked(Platform platform) => Assert.True(Wait.For(() => platform.pairedDevices().Count == 2), "devices not paired");

    [Fact]
    public void LinksTheAccountPairsDevicesAndPassesThermostatRequests()
    {
        using var cloud = new Cloud();
        var storage = Wait.TempFolder();
        using (var platform = Start(storage))
        {
            Assert.Empty(Apply(platform, Account(cloud, cloud.Code())));
            Assert.Contains("client_id=demo-client", platform.Fields["157ad6d92c9-11"].Live);
            Linked(platform);
            // Thermostat values are shown as text: 70 degrees now, Heat mode heating to 68,
            // available.
            Assert.Equal(("70", "Heat", "68", "yes"), (State<CPLLCSDKPairedHVAC>(platform)["Temperature"], State<CPLLCSDKPairedHVAC>(platform)["Mode"], State<CPLLCSDKPairedHVAC>(platform)["Heat"], State<CPLLCSDKPairedHVAC>(platform)["Available"]));
            Assert.Equal(("dry", "87", "65.3"), (State<CPLLCSDKPairedSensor>(platform)["Water"], State<CPLLCSDKPairedSensor>(platform)["Battery"], State<CPLLCSDKPairedSensor>(platform)["Temperature"]));

            var hvac = platform.pairedDevices().OfType<CPLLCSDKPairedHVAC>().Single();
            // Requests pass as text; a cool setpoint that is not a number is refused.
            Assert.True(hvac.request("mode", "Cool"));
            Assert.True(hvac.request("cool", "72"));
            Assert.False(hvac.request("cool", "warm"));
            Assert.True(Wait.For(() => State<CPLLCSDKPairedHVAC>(platform)["Cool"] == "72" && State<CPLLCSDKPairedHVAC>(platform)["Mode"] == "Cool"));
            // The refresh token from sign-in is saved where a restarted platform on this folder
            // can read it.
            Assert.True(Wait.For(() => platform.ConfigurationController.Load("157ad6d892c-6") is { Length: > 0 }), "refresh token not saved");
        }

        // The next poll of another client sees the changes in the cloud.
        using var other = HoneywellHomeTests.Home(cloud.Url, "");
        // A second client with its own code, against the same cloud, shows the requests were
        // stored there.
        other.clientId = "second-client";
        other.clientSecret = "second-secret";
        Assert.True(other.signIn(cloud.Code("second-client")));
        other.Link();
        var thermostat = other.devices.OfType<HoneywellThermostat>().Single();
        Assert.Equal(("Cool", 72.0), (thermostat.acMode, thermostat.cool.value));

        // The saved refresh token outlives a restart: no new code is needed.
        using var restarted = Start(storage);
        // No code this time: linking runs on the token saved by the first platform in the same
        // folder.
        Assert.Empty(Apply(restarted, Account(cloud)));
        Linked(restarted);
    }

    [Fact]
    public void BadInputPutsAnErrorOnItsField()
    {
        using var cloud = new Cloud();
        using var platform = Start(Wait.TempFolder());
        var code = cloud.Code();

        // An empty id and a blank secret are each refused on their own field.
        Assert.Equal(cId, Apply(platform, Account(cloud, code, id: "")).Single().Key);
        Assert.Equal(cSecret, Apply(platform, Account(cloud, code, secret: " ")).Single().Key);
        // An unknown client id is pinned on the id field, while a wrong secret is pinned on the
        // code field and also shown on the page.
        Assert.Equal(new Dictionary<string, string> { [cId] = "157ad6d892c-15" }, Apply(platform, Account(cloud, code, id: "nobody")));
        Assert.Equal(new Dictionary<string, string> { [cCode] = "157ad6d892c-16" }, Apply(platform, Account(cloud, code, secret: "wrong")));
        Assert.Equal("157ad6d892c-16", platform.Fields["157adea7544"].Live);
        // No code and no saved token leaves the link with nothing to sign in with.
        Assert.Equal(new Dictionary<string, string> { [cCode] = "157ad6d892c-18" }, Apply(platform, Account(cloud)));
        // Even with a valid code, a polling time of 5 seconds is refused on its own key.
        Assert.Equal("pollingSeconds", Apply(platform, Account(cloud, cloud.Code()).Append(("pollingSeconds", "5")).ToArray()).Single().Key);
        // No attempt above linked, so nothing is paired.
        Assert.Empty(platform.pairedDevices());

        // A refused (already used) code leaves the account unlinked.
        using var used = Start(Wait.TempFolder());
        // Another home signs in with the code first, so the platform's use of it is a second grant
        // and is refused.
        Assert.True(HoneywellHomeTests.Home(cloud.Url, "").signIn(code));
        Assert.Equal(new Dictionary<string, string> { [cCode] = "157ad6d892c-16" }, Apply(used, Account(cloud, code)));
        // Waits half a second so a late background pairing would have time to appear.
        System.Threading.Thread.Sleep(500);
        Assert.Empty(used.pairedDevices());
    }

    [Fact]
    public void ANewClientIdSignsTheOldLinkOut()
    {
        using var cloud = new Cloud();
        using var platform = Start(Wait.TempFolder());
        Assert.Empty(Apply(platform, Account(cloud, cloud.Code())));
        Linked(platform);

        // New credentials without a code end the link made with the first client.
        var errors = Apply(platform, Account(cloud, id: "second-client", secret: "second-secret"));

        Assert.Equal("157ad6d892c-18", errors[cCode]);
        // The thermostat from the old link stays paired but shows unavailable, and the saved
        // refresh token is wiped.
        Assert.Equal("no", State<CPLLCSDKPairedHVAC>(platform)["Available"]);
        Assert.True(Wait.For(() => platform.ConfigurationController.Load("157ad6d892c-6") == ""), "old refresh token kept");
    }
}
