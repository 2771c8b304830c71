/*
 * Keeps a local list of the account's devices in step with the cloud service by way of OAuth
 * tokens and periodic polling. Link builds the shared HTTP client, a work queue and a poller whose
 * timer calls refreshDevices. Each refresh first ensures a token, renewing it through a separate
 * sign-in client when it is empty or expired. It then fetches the locations list, creates or
 * updates a thermostat or leak-detector object for each device entry, and marks absent ones
 * unavailable. Sign-in, refreshes, command sends and SignOut all serialize on the connect lock,
 * while the device list itself is guarded by locker. A 429 answer sets a resume time that makes
 * refreshes and sends return early until it passes.
 */
namespace SOLNOTEC.Devices;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SOLNOTEC.Support;

public class SOLNOTECHoneywellHome : SOLNOTEC.BaseClass.SOLNOTECBaseActions
{
    public const string      cApi                   = "https://api.honeywellhome.com/";
    /// <summary>
    /// Floor in seconds for the poller's interval and for a token's lifetime, and also the margin
    /// subtracted from each token's expires_in.
    /// </summary>
    public const int         cMinimum               = 60;
    /// <summary>
    /// Starting polling interval in seconds, and the least pause after a 429 that carries no usable
    /// Retry-After.
    /// </summary>
    public const int         cDefault               = 300;
    public const int         cHoldSeconds           = 60;
    /// <summary>
    /// Timeout given to the api and signin clients; checkLogin links its own client with 8.
    /// </summary>
    public const int         cTimeout               = 20;
    //
    private SOLNOTECHttp        api                    = null;
    /// <summary>
    /// Client for the token endpoint only; it carries basic authentication and is rebuilt whenever
    /// clientId, clientSecret or apiURL change.
    /// </summary>
    private SOLNOTECHttp        signin                 = null;
    private SOLNOTECPolling     poll                   = null;
    /// <summary>
    /// Worker queue created by Link; enqueue hands device actions to it.
    /// </summary>
    private PCQueue<Action>  queue                  = null;
    //
    private volatile bool    final                  = false;
    /// <summary>
    /// True after the token endpoint refused the client credentials, so that error is raised once
    /// until a grant succeeds again.
    /// </summary>
    private bool             credentialsRefused     = false;
    /// <summary>
    /// True during a run of refused grants or tokens, so the refusal error is raised once per run;
    /// any later non-refused device answer clears it.
    /// </summary>
    private bool             rejected               = false;
    // SignOut() generation.
    private volatile int     signOutGeneration      = 0;
    // Consecutive refreshes that failed for a reason other than a refused token.
    private int              strikes                = 0;
    //
    private readonly object  locker                 = new object();
    /// <summary>
    /// Serializes Link calls with each other.
    /// </summary>
    private readonly object  binder                 = new object();
    /// <summary>
    /// Serializes every request through api or signin, together with SignOut and Dispose's teardown
    /// of those clients.
    /// </summary>
    private readonly object  connect                = new object();
    //
    public  Action<string>   onRefreshToken         = null;
    //
    private readonly List<IHoneywellDevice> items   = new List<IHoneywellDevice>();
    //
    private string           credentialsTag         = string.Empty;
    private string           token                  = string.Empty;
    private DateTime         tokenExpiry            = DateTime.MinValue;
    /// <summary>
    /// Time before which isPaused holds all requests; MinValue means no pause.
    /// </summary>
    private DateTime         resumeAt               = DateTime.MinValue;
    // The body of the last token response.
    private string           tokenResponse          = string.Empty;
    //
    // Device-app consumer credentials.
    private string           consumerId             = string.Empty;
    private string           consumerSecret         = string.Empty;
    private string           callbackUrl            = string.Empty;
    private string           accountToken           = string.Empty;
    private string           apiURL                 = cApi;
    //
    public              string     clientId         { get { return consumerId;     } set { consumerId     = value; } }
    public              string     clientSecret     { get { return consumerSecret; } set { consumerSecret = value; } }
    public              string     redirectUri      { get { return callbackUrl;    } set { callbackUrl    = value; } }
    /// <summary>
    /// The stored grant: tokenRequest replaces it when the server returns a different one, and
    /// SignOut clears it.
    /// </summary>
    public              string     refreshToken     { get { return accountToken;   } set { accountToken   = value; } }
    public              string     apiUrl           { get { return apiURL;         } set { apiURL         = value; } }
    //
    public              List<IHoneywellDevice> devices { get { lock (locker) return items.ToList(); } }

    public SOLNOTECHoneywellHome()
    {
        // Polling uses cDefault seconds unless the host changes pollingSeconds before Link.
        pollingSeconds  = cDefault;
    }

    public override string ToString()
    {
        return $"{devices.Count} device(s)";
    }

    public void setConsole(Action<string> console)
    {
        // Pushes the callback to every existing device, client and queue; objects created later
        // receive onConsole when they are built.
        this.onConsole  = console;
        lock (locker)
            foreach (var d in items)    d.asBase.onConsole = console;
        if (api    != null)  api.onConsole    = console;
        if (signin != null)  signin.onConsole = console;
        if (queue  != null)  queue.onConsole  = console;
    }

    //// helpers ////

    public static string authorizeUrl(string clientId, string redirectUri, string state, string api = cApi)
    {
        // Each value is escaped and a null becomes empty, so state "x y" is sent as state=x%20y.
        return api + "v2/oauth2/authorize?response_type=code"
             + "&client_id="    + Uri.EscapeDataString(clientId        ?? string.Empty)
             + "&redirect_uri=" + Uri.EscapeDataString(redirectUri     ?? string.Empty)
             + "&state="        + Uri.EscapeDataString(state           ?? string.Empty);
    }

    /// <summary>
    /// True if the code earned a token; false if it was refused;
    /// null if no usable answer came.
    /// </summary>
    public bool? signIn(string code)
    {
        onConsole?.Invoke("signIn");

        // Holding connect keeps the code exchange from overlapping a refresh or command that could
        // also rewrite token; the code is trimmed of surrounding whitespace.
        lock (connect)
            return tokenRequest(SOLNOTECHttp.form(
                    "grant_type",   "authorization_code",
                    "code",         (code ?? string.Empty).Trim(),
                    "redirect_uri", redirectUri));
    }

    /// <summary>
    /// Tries a consumer credential pair at the authorize endpoint.
    /// True if accepted; false if rejected with 401 or 403; null if
    /// unreachable or if the answer decides nothing.
    /// </summary>
    public bool? checkLogin(string clientId, string clientSecret)
    {
        onConsole?.Invoke($"checkLogin: '{clientId}'");

        try
        {
            // A short-lived client with an 8-second timeout, so the test leaves signin and its
            // cached credentials untouched; only clientId goes into the request.
            using (var h = new SOLNOTECHttp(false, true)) {
                h.onConsole   = onConsole;
                h.onException = onException;
                h.Link(apiURL, 8, LINK_ASYNCHRONOUS);

                // When no redirectUri is configured a fixed one is substituted, so the URL is
                // still complete.
                string url = authorizeUrl(clientId,
                                          string.IsNullOrEmpty(redirectUri) ? "https://example.com/callback" : redirectUri,
                                          "provisioning",
                                          apiURL);
                // authorizeUrl returns an absolute URL, so the apiURL prefix is cut off because
                // the client is already linked to that base.
                h.getString(url.Substring(apiURL.Length), 1);

                // No answer at all, such as a timeout, gives null.
                if (!h.Answered)                return null;
                if (h.Status == 401 || h.Status == 403)
                    return false;
                // Any other error status earns no verdict either way.
                return h.Status < 400 ? true : null;
            }
        }
        catch (Exception ex)
            { onException?.Invoke("checkLogin", ex); }

        return null;
    }

    //// provisioning ////

    private bool? refreshGrant()
    {
        onConsole?.Invoke("signIn: refreshToken");

        // With no stored grant there is nothing to exchange, and ensureToken treats that as a
        // refusal.
        if (string.IsNullOrEmpty(refreshToken))
            { return false; }

        bool? status = tokenRequest(SOLNOTECHttp.form(
                "grant_type",    "refresh_token",
                "refresh_token", refreshToken));

        // A refusal caused by the client credentials (401, 403 or invalid_client in the body) is
        // turned into null, so ensureToken counts a failed refresh and keeps the grant instead of
        // ending the session.
        if (status == false && signin != null && signin.Answered) {
            if (signin.Status == 401 || signin.Status == 403 || tokenResponse.Contains("invalid_client"))
                { if (!credentialsRefused)
                      onError?.Invoke(string.Format("token request refused ({0}): confirm the clientId, clientSecret and redirectUri credentials", signin.Status));
                  credentialsRefused = true;
                  return null; }
        }

        // A granted token ends the credential refusal, so a later refusal is reported again.
        if (status == true)
            { credentialsRefused = false; }

        return status;
    }

    private bool? tokenRequest(string body)
    {
        onConsole?.Invoke("tokenRequest");

        try {
            if (final)
                { return null; }

            // Tag of the values signin was built with; a change in any one of them forces a new
            // client with new basic authentication.
            string credentials = clientId   + ":"
                               + clientSecret + ":"
                               + apiURL;

            if (signin == null || credentialsTag != credentials) {
                signin?.Dispose();
                signin = new SOLNOTECHttp(false, true);
                signin.onConsole   = onConsole;
                signin.onException = onException;
                signin.Link(apiURL, cTimeout, LINK_ASYNCHRONOUS);
                signin.AddBasicAuthentication(clientId   ?? string.Empty,
                                              clientSecret ?? string.Empty);
                credentialsTag = credentials; }

            string reply = signin.postString("v2/oauth2/token", body, null, LINK_ASYNCHRONOUS);
            // Kept so refreshGrant can look for invalid_client in the body of a failed answer.
            tokenResponse   = reply ?? string.Empty;

            if (!signin.Answered)
                { return null; }

            if (!signin.Succeeded) {
                onConsole?.Invoke($"Token request failed ({signin.Status}): {reply}");
                // An outcome of Later gives null, the same as no answer; any other failure returns
                // false.
                return (signin.Outcome == HttpOutcome.Later) ? null : false; }

            // A body that is not JSON throws here and ends in the catch, which returns null.
            JObject contents    = JObject.Parse(reply);
            string  fresh       = HoneywellJson.text(contents["access_token"]);

            if (fresh == string.Empty)
                { return false; }

            // expires_in 1800 makes the token valid for 1740 seconds, 90 gives 60 because of the
            // floor, and an absent value is taken as 1799.
            int     seconds     = (int) (HoneywellJson.number(contents["expires_in"]) ?? 1799);
            token               = fresh;
            tokenExpiry         = DateTime.UtcNow.AddSeconds(Math.Max(cMinimum, seconds - cMinimum));

            string  refresh     = HoneywellJson.text(contents["refresh_token"]);

            // Only a changed refresh token is stored and passed to onRefreshToken, so the host
            // sees each new grant once.
            if (refresh != string.Empty && refresh != refreshToken) {
                refreshToken    = refresh;
                onRefreshToken?.Invoke(refresh); }

            // Before Link there is no api client; Link then applies the stored token when it
            // creates one.
            api?.AddBearerAuthentication(token);

            return true; }
        catch (Exception ex)
            { onException?.Invoke("tokenRequest", ex); }

        return null;
    }

    private bool ensureToken()
    {
        onConsole?.Invoke("ensureToken");

        // A cached token is reused until tokenExpiry, which already holds the cMinimum margin.
        if (token != string.Empty && DateTime.UtcNow < tokenExpiry)
            { return true; }

        bool? status = refreshGrant();

        // false means the grant was missing or refused: the session is ended, devices are marked
        // unavailable, and onInvalidToken asks the host for a new sign-in.
        if (status == false) {
            token   = string.Empty;
            isOnline = false;
            poll?.Failed();
            if (!rejected)
                { onError?.Invoke("token refresh refused: session ended — requesting re-sign-in"); }
            rejected    = true;
            markAvailable(false);
            onInvalidToken?.Invoke(); }
        else if (!status.HasValue) {
            failed("no token response" + (signin != null && signin.Answered ? $" ({signin.Status})" : "") + " — will retry"); }

        return status == true;
    }

    ///// life-cycle /////

    /// <summary>
    /// Starts the link: the devices are read at once and polled after;
    /// without a refresh token, onInvalidToken is called instead.
    /// </summary>
    public void Link()
    {
        onConsole?.Invoke("Link");

        if (final)
            { return; }

        lock (binder) {
            onBegin?.Invoke();

            try {
                // Relinking replaces the poller; api and queue are built only when absent, so
                // after SignOut nulls api the next Link builds a fresh one.
                poll?.Dispose();
                poll    = null;

                if (api == null) {
                    var h           = new SOLNOTECHttp(false, true);
                    h.onConsole     = this.onConsole;
                    h.onException   = this.onException;
                    h.Link(apiURL, cTimeout, LINK_ASYNCHRONOUS);
                    if (token != string.Empty)
                        { h.AddBearerAuthentication(token); }
                    api             = h; }

                if (queue == null) {
                    var q           = new PCQueue<Action>("honeywellhome", ThreadPriority.Normal, 100);
                    q.onConsole     = this.onConsole;
                    q.onException   = this.onException;
                    // Each queued item is run as it comes off the queue.
                    q.onDequeued    = a => a();
                    queue           = q; }

                // Without a grant no devices are read and isLinked is not set, but the poller
                // still starts; its refreshes return at once until a refresh token is supplied.
                if (string.IsNullOrEmpty(refreshToken))
                    { onError?.Invoke("Refresh Token is not provided — deliver one obtained from the token-request simpl through the refreshToken property, then call Link() again");
                      onInvalidToken?.Invoke(); }
                else {
                    try                 { refreshDevices(); }
                    catch (Exception ex)
                        { onException?.Invoke("Refresh", ex); }
                    isLinked    = true; }

                var polling         = new SOLNOTECPolling();
                polling.onConsole   = this.onConsole;
                polling.onException = this.onException;
                polling.onTimedout  = refreshDevices;
                polling.minimum     = cMinimum;
                polling.backoffMaximum = 1800;
                poll                = polling;
                polling.Start(pollingSeconds);

                // If Dispose ran while this poller was being built, it may have missed it, so the
                // poller is stopped here and does not outlive the driver.
                if (final)
                    { polling.Dispose();
                      poll  = null; }
            }
            catch (Exception ex)
                { onException?.Invoke("Link", ex); }

            onEnd?.Invoke();
        }
    }

    /// <summary>
    /// True while all requests are paused after a rate limit.
    /// </summary>
    private bool isPaused()
    {
        if (DateTime.UtcNow >= resumeAt)
            { return false; }

        onConsole?.Invoke($"isPaused: {resumeAt}");
        return true;
    }

    /// <summary>
    /// After a 429, pauses all requests for the server's Retry-After, or
    /// else the polling interval, at most an hour.
    /// </summary>
    private void noteRateLimit()
    {
        try {
            // Only a 429 received on api sets a pause; answers on signin are not examined.
            if (api == null || !api.Answered || api.Status != 429)
                { return; }

            // A Retry-After in seconds is used first, then a Retry-After date converted to seconds
            // from now.
            double  seconds       = api.Response?.Headers.RetryAfter?.Delta?.TotalSeconds ?? 0;

            if (seconds <= 0
            &&  api.Response?.Headers.RetryAfter?.Date is DateTimeOffset later)
                { seconds = (later.UtcDateTime - DateTime.UtcNow).TotalSeconds; }

            // With no usable header the pause is the polling interval, but at least cDefault:
            // pollingSeconds 120 gives 300 seconds.
            if (seconds <= 0)
                { seconds = Math.Max(cDefault, pollingSeconds); }

            // Capped at an hour, so a Retry-After of 7200 pauses for 3600 seconds.
            seconds       = Math.Min(seconds, 3600);
            resumeAt     = DateTime.UtcNow.AddSeconds(seconds);
            // Rounding up means a 90-second pause is reported as 2 minutes.
            onError?.Invoke(string.Format("honeywellhome: rate limit reached — pausing all requests for about {0:0} minutes",
                                          Math.Ceiling(seconds / 60.0))); }
        catch (Exception ex)
            { onException?.Invoke("honeywellhome rate", ex); }
    }

    /// <summary>
    /// The consumer key, escaped for use in a URL.
    /// </summary>
    private string consumerKey()
    { return Uri.EscapeDataString(consumerId ?? string.Empty); }

    /// <summary>
    /// Fetches the devices and applies their readings; a device no longer
    /// listed is marked unavailable.
    /// </summary>
    private void refreshDevices()
    {
        onConsole?.Invoke("Refresh");

        if (final || string.IsNullOrEmpty(refreshToken))
            { return; }

        // Serialized with sign-in, sign-out and commands.
        int generation = signOutGeneration;
        JArray? list    = null;
        lock (connect) {
            if (final || api == null)
                { return; }

            string  text    = string.Empty;

            // At most two passes: a Refused answer clears the token so the second pass's
            // ensureToken fetches a fresh grant; a pause or a missing token ends the refresh with
            // no change.
            for (int pass = 0; pass < 2; pass++) {
                if (isPaused() || !ensureToken())
                    { return; }

                text    = api.getString("v2/locations?apikey=" + consumerKey(), 1);

                // Checked after each response so that a 429 pauses the calls that follow.
                noteRateLimit();

                if (api.Outcome != HttpOutcome.Refused)
                    { break; }

                // The token was refused: only a fresh grant may try again.
                token   = string.Empty; }

            // Still refused, even with a freshly granted token: this is handled like a refused
            // grant, with a once-only error, devices marked unavailable and the host asked to sign
            // in again.
            if (api.Outcome == HttpOutcome.Refused) {
                isOnline    = false;
                poll?.Failed();
                if (!rejected)
                    { onError?.Invoke($"device refresh refused ({api.Status}): confirm the clientId, clientSecret and redirectUri credentials"); }
                rejected    = true;
                markAvailable(false);
                onInvalidToken?.Invoke();
                return; }

            rejected        = false;

            // Other failures count as strikes through failed; NoAnswerReason supplies the reason
            // when no status came back.
            if (!api.Succeeded)
                { failed(api.Answered ? api.Status.ToString() : api.NoAnswerReason);
                  return; }

            try {
                list        = JArray.Parse(text); }
            catch (Exception ex) {
                // A parse failure is only logged: list stays null, so nothing is applied, no
                // strike is counted and isOnline is left unchanged.
                onConsole?.Invoke($"Unreadable device list — this refresh applied nothing: {ex.Message} — will retry"); } }

        // A sign-out since the lock was released leaves the list unapplied.
        if (list == null || generation != signOutGeneration)
            { return; }

        // Reaching here counts as success, so isOnline is set and strikes are reset.
        isOnline            = true;
        strikes             = 0;
        poll?.Succeeded();

        // IDs seen in this listing; any stored device that is not among them is marked unavailable
        // below.
        var present     = new HashSet<string>();

        foreach (var entry in list.OfType<JObject>()) {
            // place and address come from the location entry and are shared by all of its devices;
            // address is passed to apply as its second argument.
            string  place   = HoneywellJson.text(entry["geoLocationRasterUri"]);
            string  address = HoneywellJson.text(entry["apiDeviceId"]);
            var     locationDevices = entry["devices"] as JArray;
            foreach (var each in locationDevices?.OfType<JObject>() ?? Enumerable.Empty<JObject>()) {
                string  mac     = HoneywellJson.text(each["deviceMacAddress"]);
                // Entries without a deviceMacAddress, or of a class kindOf does not know, are
                // skipped and not counted as present, so a stored device listed that way is swept
                // as missing.
                if (mac == string.Empty)
                    {continue;}

                var     kind    = HoneywellJson.kindOf(each);
                if (kind == null)
                    {continue;} // not a kind this driver controls

                present.Add(mac);

                bool        created = false;
                IHoneywellDevice?   unit;
                // Lookup and insert happen under locker, while apply and the callbacks run outside
                // it.
                lock (locker) {
                    unit = items.FirstOrDefault(x => x.ID == mac);
                    if (unit == null) {
                        // The kind picks the class only on creation; later entries with the same
                        // MAC are applied to the existing object whatever their kind.
                        unit = kind == HoneywellKind.thermostat
                             ? new HoneywellThermostat(this, mac, place)
                             : new HoneywellLeakDetector(this, mac, place);
                        unit.asBase.onConsole   = onConsole;
                        unit.asBase.onException = onException;
                        items.Add(unit);
                        created     = true; } }

                try {
                    // ToString serves as a change signature, so onUpdate fires only when apply
                    // changed a field it includes; a new device gets onAdd instead.
                    string  signature   = unit.ToString();
                    unit.apply(each, address, false);
                    if (created)
                        { onAdd?.Invoke(unit.asBase);    }
                    else if (unit.ToString() != signature)                  // only real updates are reported
                        { onUpdate?.Invoke(unit.asBase); } }
                catch (Exception ex)
                    { onException?.Invoke("device " + mac, ex); } } }

        // Missing devices are taken from a snapshot, and each one is set unavailable and reported
        // on every refresh in which it is absent.
        List<IHoneywellDevice>   gone    = devices.Where(x => !present.Contains(x.ID)).ToList();

        foreach (var each in gone) {
                each.asBase.isAvailable = false;
                onUpdate?.Invoke(each.asBase); }

        // signOutGeneration differs from the value read before the lock when SignOut ran after the
        // lock was released, so whatever apply set is overridden: the driver is offline and the
        // devices are marked unavailable.
        if (generation != signOutGeneration)
            { isOnline = false; markAvailable(false); } // signed out mid-flight
    }

    /// <summary>
    /// Notes a refresh that failed for a reason other than a refused token.
    /// </summary>
    private void failed(string reason)
    {
        onConsole?.Invoke(reason);

        isOnline    = false;
        poll?.Failed();

        // The count is reset by a successful listing and by SignOut, so only two failures with no
        // success between them reach this.
        if (++strikes == 2)
            { markAvailable(false); }  // a second failure in a row marks the devices unavailable
    }

    private void markAvailable(bool available)
    {
        onConsole?.Invoke($"markAvailable: {available}");

        // Only devices whose availability differs are changed and reported, so repeated calls
        // raise no duplicate updates.
        foreach (var each in devices.Where(x => x.asBase.isAvailable != available)) {
                each.asBase.isAvailable    = available;
                onUpdate?.Invoke(each.asBase); }
    }

    /// <summary>
    /// Forgets the grant and the token; the devices are marked unavailable.
    /// </summary>
    public void SignOut()
    {
        onConsole?.Invoke("SignOut");
        lock (connect) {
            // Bumping the generation lets a refresh that is still applying its list notice the
            // sign-out.
            signOutGeneration++;
            refreshToken      = string.Empty;
            token             = string.Empty;
            isOnline          = false;
            strikes           = 0;
            rejected          = false;
            // api is dropped and disposed so no later request uses the signed-out client, while
            // signin is kept; the next Link builds a new api.
            SOLNOTECHttp?   spent = api;
            api               = null;
            try { spent?.Dispose(); }
            catch (Exception ex)
                { onException?.Invoke("SignOut", ex); } }
        markAvailable(false);
    }

    /// <summary>
    /// Polls at once.
    /// </summary>
    public void Refresh()
    {
        onConsole?.Invoke("Refresh");
        // Asks the poller for an immediate run; before Link there is no poller and nothing
        // happens.
        poll?.PollNow();
    }

    /// <summary>
    /// Runs the finish on the polling worker thread.
    /// </summary>
    internal void enqueue(IHoneywellDevice unit, Action finish)
    {
        onConsole?.Invoke($"Refresh: {unit.ID}");

        // queue is read once into q; when it is absent (before Link or after Dispose) or
        // TryEnqueue refuses, the action is dropped with a console note and is not retried.
        var q = queue;
        if (q == null || !q.TryEnqueue(finish))
        { onConsole?.Invoke("Refresh: device discarded — polling worker not available"); }
    }

    /// <summary>
    /// Sends one command; returns whether the device accepted it.
    /// </summary>
    internal bool putCommand(string path, string id, JObject body)
    {
        onConsole?.Invoke($"Send: {path} -> {body?.ToString(Formatting.None)}");

        lock (connect) {
            // Uses the same two-pass refusal handling as refreshDevices; after SignOut api is null
            // and the send returns false.
            for (int pass = 0; pass < 2; pass++) {
                if (api == null || isPaused() || !ensureToken())
                    { return false; }

                api.postString(path + "?apikey=" + consumerKey() + "&locationId=" + Uri.EscapeDataString(id ?? string.Empty), body.ToString(Formatting.None), null, LINK_ASYNCHRONOUS);

                noteRateLimit();

                if (api.Succeeded)
                    { return true; }

                // as a poll: a refused token gets one more pass with a fresh grant
                if (api.Outcome != HttpOutcome.Refused)
                    { break; }

                token    = string.Empty; }

            // A 429 was already reported by noteRateLimit, so only other answered failures raise
            // an error, and a missing answer stays silent.
            if (api.Answered && api.Status != 429)
                { onError?.Invoke($"Send {path} refused ({api.Status}): {api.getContentString()}"); }

            return false; }
    }

    public override void Dispose()
    {
        onConsole?.Invoke("Dispose");
        // final is set first, so token requests and refreshes that are still waiting on connect
        // return early.
        final   = true;
        // The poller and queue stop outside connect; the clients are disposed under it, so neither
        // is torn down in the middle of a request.
        poll?.Dispose();
        queue?.Dispose();
        poll    = null;
        queue   = null;
        lock (connect) {
            api?.Dispose();
            signin?.Dispose();
            api    = null;
            signin = null; }
        lock (locker)   { items.Clear(); }
    }
}
