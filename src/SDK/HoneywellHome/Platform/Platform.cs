/*
 * Links the building controller to a cloud thermostat account and publishes what it finds as
 * paired devices. The constructor builds the configuration page and registers applyConfiguration.
 * applyConfiguration calls buildLinkKey, which checks the credentials, creates or reuses one
 * shared client, and signs in with a new authorization code. It then links in the background and
 * starts polling. The client calls back into addDevice and beginSync/endSync. Fields guarded by
 * syncRoot are shared between configuration applies, client callbacks and Dispose, and the client
 * is signed out or disposed only after the lock is released.
 */
using System;
using SOLNOTEC.BaseClass;
using SOLNOTEC.Devices;
using SOLNOTEC.License;
using SOLNOTEC.SDK.Device;
using SOLNOTEC.SDK.Platform;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;

namespace SOLNOTEC.SDK.HoneywellHome.Platform;

/// <summary>
/// Build 5.0 Honeywell Home Platform entrypoint.
/// </summary>
///
public class Platform : CPLLCSDKPlatform
{
    // Shared BaseClass
    //
    private static readonly SOLNOTECBaseDevice baseDevice = new SOLNOTECBaseDevice
    {
        Name = "Platform",
        URL = SOLNOTECRedirect.url
    };
    public const string cRedirect = "https://solnotec.example/honeywell/";

    /// <summary>
    /// Guards activeClient, isDisposed, syncDepth, linkGeneration and signOutPending, which
    /// configuration applies and client callbacks both touch.
    /// </summary>
    private readonly object syncRoot = new object();
    private SOLNOTECHoneywellHome? activeClient;
    private volatile bool isDisposed;
    private int syncDepth;
    /// <summary>
    /// Folded into the link key, so each increment changes the key and makes the next apply relink.
    /// </summary>
    private int linkGeneration;
    /// <summary>
    /// Set under the lock by markSignOut and consumed once by signOutIfPending, so several marks in
    /// a row lead to a single SignOut call.
    /// </summary>
    private bool signOutPending;

    // Constructor
    //
    public Platform(
        DriverControllerCreationArgs args,
        DriverImplementationResources resources) : base(args, resources, baseDevice, "157ad6d92c9", "158c5212ed6")
    {
        // Setup errors are reported through onException rather than thrown, so the driver instance
        // is still created.
        try
        {
            buildConfiguration();
            useApply(applyConfiguration);
        }
        catch (Exception ex)
        {
            onException("157ad6d92c9-1", ex);
        }
    }

    public override void Dispose()
    {
        onConsole?.Invoke("157ad6d92c9-2");
        SOLNOTECHoneywellHome? device;
        // The client is detached under the lock so no callback can pick it up again, then disposed
        // outside the lock.
        lock (syncRoot)
        {
            isDisposed = true;
            device = activeClient;
            activeClient = null;
        }
        if (device != null) device.Dispose();
        base.Dispose();
    }

    protected override void handleDebug()
    {
        onConsole?.Invoke("157ad6d92c9-3");
        base.handleDebug();
        // Pushes the console delegate, which base.handleDebug may have changed, to the live
        // client.
        activeClient?.setConsole(onConsole);
    }

    // Config fields + menu page
    //
    private void buildConfiguration()
    {
        onConsole?.Invoke("157ad6d92c9-4");

        // Field registration must stay between beginPlatform and endPlatform.
        beginPlatform();

        // Add non license fields here
        //
        gfo().addString("157ad6d92c9-5", "157ad6d92c9-6", "157ad6d92c9-7");
        gfo().addString("157ad6d92c9-8", "157ad6d92c9-9", "157ad6d92c9-10");
        gfo().addURL("157ad6d92c9-11", "157ad6d92c9-12", "157ad6d92c9-13", "157ad6d92c9-14", "157ad6d892c-1", true);
        gfo().addString("157ad6d892c-2", "157ad6d892c-3", "157ad6d892c-4");
        gfo().addPollingSeconds(SOLNOTECHoneywellHome.cDefault, SOLNOTECHoneywellHome.cMinimum, 3600, "157ad6d892c-5");
        gfo().addTempScale();
        gfo().addNativeSensors();

        // Optional local API endpoint, development only.
        //
        if (SOLNOTECLicenseFiles.isDevelopment())
        {
            // The local API endpoint field exists only in development builds, which is why
            // buildLinkKey checks both isDevelopment and gfk() before reading it.
            gfo().addString("157ad6d892c-2a", "157ad6d892c-2b", "157ad6d892c-2c");
        }

        gfo().errorsOn("157adea7544", ["157ad6d892c-2"]);
        // Hidden token vault.
        //
        gfo().addSaved<string>("157ad6d892c-6");
        gfo().addSaved<string>("157ad6d892c-7");
        gfo().addSaved<string>("157ad6d892c-8");

        endPlatform();
    }

    // Auth + link
    //
    private void applyConfiguration(DataDrivenConfigurationController.ApplyConfigurationAction action, string stepId)
    {
        onConsole?.Invoke(string.Format("157ad6d892c-9", "157ad6d92c9", action, stepId));

        // Only the link step is handled, and only while gfp() is empty.
        if (isLinkStep(action, stepId) && gfp().Count == 0)
        {
            var key = buildLinkKey();

            // Ensures a online UI value
            updateAuthorizeUrl();

            var pollSec = gfo().getPollingSeconds();
            // For example, 300 seconds with key "abc||2" gives "300|abc||2". An empty key or an
            // unchanged string skips relinking, so repeated applies with the same inputs do
            // nothing.
            var options = $"{pollSec}|{key}";
            if (key != string.Empty && options != linkedKey)
            {
                linkInBackground(options, () => startPolling(pollSec));
            }
        }
    }

    // Build the string key.  If same inputs give same key the engine knows nothing changed.
    //
    private string buildLinkKey()
    {
        onConsole?.Invoke("157ad6d892c-10");

        var id = (gfo().getString("157ad6d92c9-5") ?? string.Empty).Trim();
        var secret = (gfo().getString("157ad6d92c9-8") ?? string.Empty).Trim();
        // Outside development builds the local URL is always empty, so the default API base URL is
        // used.
        var localUrl = SOLNOTECLicenseFiles.isDevelopment() && gfk().ContainsKey("157ad6d892c-2a")
            ? (gfo().getString("157ad6d892c-2a") ?? string.Empty).Trim()
            : string.Empty;

        if (localUrl != string.Empty && !localUrl.EndsWith("/"))
        {
            localUrl += "/";
        }

        // The id is reported first when both fields are blank. The existing link is signed out
        // before the empty key stops linking.
        if (id == string.Empty || secret == string.Empty)
        {
            releaseLink();

            invalidOption(id == string.Empty ? "157ad6d92c9-5" : "157ad6d92c9-8", "157ad6d892c-14");
            return string.Empty;
        }

        var link = localUrl == string.Empty ? SOLNOTECHoneywellHome.cApi : localUrl;

        // A throwaway client only checks the credentials and is disposed even if checkLogin
        // throws. A null result is treated as unknown and does not block linking.
        var checker = new SOLNOTECHoneywellHome();
        checker.apiUrl = link;
        checker.redirectUri = "157ad6d92c9-14";
        checker.onException = onException;
        checker.setConsole(onConsole);

        bool? login;
        try
        {
            login = checker.checkLogin(id, secret);
        }
        finally
        {
            checker.Dispose();
        }

        if (login == false)
        {
            releaseLink();

            invalidOption("157ad6d92c9-5", "157ad6d892c-15");
            return string.Empty;
        }

        lock (syncRoot)
        {
            if (isDisposed) return string.Empty;

            // A different client id makes the stored refresh token invalid, so it is cleared and a
            // sign-out is queued before the new id is saved.
            if (getSavedValue("157ad6d892c-7") != id)
            {
                resetClient();
                storeValue("157ad6d892c-7", id);
            }

            var existingClient = activeClient;
            // A changed API URL also drops the token and queues a sign-out, and the existing
            // client is pointed at the new URL.
            if (existingClient != null && existingClient.apiUrl != link)
            {
                resetClient();
                existingClient.apiUrl = link;
            }
        }

        // Any sign-out queued above runs here, outside the lock.
        signOutIfPending();

        SOLNOTECHoneywellHome client;
        lock (syncRoot)
        {
            if (isDisposed) return string.Empty;

            if (activeClient != null)
            {
                activeClient.clientId = id;
                activeClient.clientSecret = secret;
            }

            client = ensureClient(id, secret, localUrl);

            // A new or reset client starts without a token, so it is seeded from the vault when
            // one is saved.
            if (client.refreshToken == string.Empty && savedRefreshToken() != string.Empty)
            {
                client.refreshToken = savedRefreshToken();
            }
        }

        var authCode = (gfo().getString("157ad6d892c-2") ?? string.Empty).Trim();
        // A code is only used once. It is saved before sign-in so the next apply with the same
        // text does not retry it.
        if (authCode != string.Empty && authCode != getSavedValue("157ad6d892c-8"))
        {
            storeValue("157ad6d892c-8", authCode);
            lock (syncRoot)
            {
                markSignOut();
            }

            signOutIfPending();

            // A true result means signed in, false means rejected, and null means the outcome is
            // unknown.
            var loggedIn = client.signIn(authCode);
            if (loggedIn != true)
            {
                if (loggedIn == false)
                    invalidOption("157ad6d892c-2", "157ad6d892c-16");
                else
                {
                    // After an unknown failure the saved code is cleared, so the same code can be
                    // submitted again.
                    storeValue("157ad6d892c-8", string.Empty);
                    invalidOption("157ad6d892c-2", "157ad6d892c-17");
                }

                lock (syncRoot)
                {
                    if (client.refreshToken == string.Empty && savedRefreshToken() != string.Empty)
                    {
                        client.refreshToken = savedRefreshToken();
                    }

                    // A failed sign-in still links with the previous token if one is saved in the
                    // vault.
                    return savedRefreshToken() == string.Empty ? string.Empty : $"{id}|{localUrl}|{linkGeneration}";
                }
            }

            lock (syncRoot)
            {
                // A successful sign-in changes the key, which forces a relink even when the id and
                // URL are the same.
                linkGeneration++;
            }
        }

        // Without a saved refresh token there is nothing to link with, so the user is asked for an
        // authorization code.
        if (savedRefreshToken() == string.Empty)
        {
            invalidOption("157ad6d892c-2", "157ad6d892c-18");

            return string.Empty;
        }

        lock (syncRoot)
        {
            return $"{id}|{localUrl}|{linkGeneration}";
        }
    }

    /// <summary>
    /// The caller must hold syncRoot. An existing client is returned unchanged, so its credentials
    /// are updated by the caller beforehand.
    /// </summary>
    private SOLNOTECHoneywellHome ensureClient(string cid, string sec, string link)
    {
        onConsole?.Invoke("157ad6d892c-19");

        if (activeClient != null)
        {
            return activeClient;
        }

        var client = new SOLNOTECHoneywellHome();
        client.apiUrl = link == string.Empty ? SOLNOTECHoneywellHome.cApi : link;
        client.clientId = cid;
        client.clientSecret = sec;
        client.redirectUri = "157ad6d92c9-14";
        client.refreshToken = savedRefreshToken();

        client.onException = onException;
        client.onError = onError;
        // An invalid-token report clears the token in memory and in the vault, so linking needs a
        // new authorization code.
        client.onInvalidToken = () => clearRefreshToken(client);
        client.onRefreshToken = saveRefreshToken;
        client.onAdd = addDevice;
        client.onUpdate = onUpdate;
        // The client brackets its device updates with beginSync and endSync, and reports each
        // device through addDevice.
        client.onBegin = beginSync;
        client.onEnd = endSync;
        client.setConsole(onConsole);

        activeClient = client;
        linkGeneration++;
        return client;
    }

    /// <summary>
    /// The caller must hold syncRoot. The actual SignOut call is left to signOutIfPending.
    /// </summary>
    private void resetClient()
    {
        onConsole?.Invoke("157ad6d892c-20");

        saveRefreshToken(string.Empty);
        markSignOut();
    }

    private void markSignOut()
    {
        onConsole?.Invoke("157ad6d892c-21");

        signOutPending = true;
        linkGeneration++;
    }

    private void signOutIfPending()
    {
        onConsole?.Invoke("157ad6d892c-22");

        SOLNOTECHoneywellHome? device;
        lock (syncRoot)
        {
            if (!signOutPending) return;

            signOutPending = false;
            device = activeClient;
        }

        device?.SignOut();
    }

    private void releaseLink()
    {
        onConsole?.Invoke("157ad6d892c-23");

        lock (syncRoot)
        {
            markSignOut();
        }

        // Marks under the lock and then signs out outside it, so this is called without holding
        // syncRoot.
        signOutIfPending();
    }

    // Poll loop
    //
    private void startPolling(int seconds)
    {
        onConsole?.Invoke(string.Format("157ad6d892c-24", "157ad6d92c9", seconds));

        try
        {
            // activeClient is read without the lock. The local copy keeps a concurrent Dispose
            // from nulling it between the check and the calls.
            var device = activeClient;
            if (device == null || isDisposed) return;

            device.pollingSeconds = seconds;

            device.Link();
        }
        catch (Exception ex)
        {
            onException("157ad6d892c-25", ex);
        }
    }

    private void beginSync()
    {
        lock (syncRoot)
        {
            syncDepth++;
        }
    }

    private void endSync()
    {
        onConsole?.Invoke("157ad6d892c-26");

        lock (syncRoot)
        {
            // The depth never goes below zero, and onEnd runs at every endSync whatever the
            // remaining depth.
            if (syncDepth > 0) syncDepth--;
            onEnd();
        }
    }

    private void updateAuthorizeUrl()
    {
        onConsole?.Invoke("157ad6d892c-27");

        try
        {
            var id = (gfo().getString("157ad6d92c9-5") ?? string.Empty).Trim();
            var link = activeClient?.apiUrl ?? SOLNOTECHoneywellHome.cApi;
            // Without a client id the field shows a fixed value. Otherwise the authorize URL is
            // built from the id and the current client's API URL, or the default base URL.
            gfo().setLive("157ad6d92c9-11", id == string.Empty ? "157ad6d92c9-14" : SOLNOTECHoneywellHome.authorizeUrl(id, "157ad6d92c9-14", "157ad6d892c-28", link));
        }
        catch (Exception ex)
        {
            onException("157ad6d892c-27", ex);
        }
    }

    private void clearRefreshToken(SOLNOTECHoneywellHome client)
    {
        onConsole?.Invoke("157ad6d892c-30");

        client.refreshToken = string.Empty;
        saveRefreshToken(string.Empty);
    }

    // Token vault
    //
    private void saveRefreshToken(string protectedToken)
    {
        onConsole?.Invoke("157ad6d892c-31");

        // Stored with storeSavedLater, and savedRefreshToken reads it back through getSavedNewest.
        gfo().storeSavedLater("157ad6d892c-6", protectedToken, ConfigurationController);
    }

    private string savedRefreshToken()
    {
        return gfo().getSavedNewest("157ad6d892c-6");
    }

    private string getSavedValue(string key)
    {
        return gfo().getSaved<string>(key) ?? string.Empty;
    }

    private void storeValue(string key, string value)
    {
        onConsole?.Invoke("157ad6d892c-32" + key);

        try
        {
            // A null value is stored as an empty string. Storage errors are reported, not thrown,
            // so a failed save does not stop linking.
            gfo().storeSaved(key, value ?? string.Empty, ConfigurationController);
        }
        catch (Exception ex)
        {
            onException("157ad6d892c-32" + key, ex);
        }
    }

    // Device discovery
    //
    private void addDevice(SOLNOTECBaseDevice device)
    {
        onConsole?.Invoke("157ad6d892c-33" + device.ID + ", " + device.Name);

        try
        {
            lock (syncRoot)
            {
                // Devices that filterPairedDevice reports as already handled are skipped.
                if (filterPairedDevice(device)) return;

                CPLLCSDKPlatformExtension pairedDevice;
                switch (device)
                {
                    case HoneywellThermostat thermostat:
                        pairedDevice = new CPLLCSDKPairedHVAC(this, thermostat, gff());
                        break;
                    case HoneywellLeakDetector leakDetector:
                        pairedDevice = new CPLLCSDKPairedSensor(this, leakDetector, gff(), SOLNOTECSensorKind.water);
                        break;
                    // Only thermostats (climate control) and leak detectors (water sensors) are
                    // paired. Other device types are ignored.
                    default:
                        return;
                }

                establishPairedDevice(pairedDevice, device, pairedDevice.UxCategory);

                // Inside a sync batch the publish is deferred to endSync. For example, beginSync,
                // two addDevice calls and endSync give one onEnd instead of three.
                if (syncDepth == 0) onEnd();
            }
        }
        catch (Exception ex)
        {
            onException("157ad6d892c-34", ex);
        }
    }
}
