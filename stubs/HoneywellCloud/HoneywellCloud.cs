/*
 * Replacement for the Honeywell Home cloud API, which can't be reached here. It serves HTTP on
 * 127.0.0.1 with only the endpoints the driver calls, from a JSON data file (cloud.json beside
 * it): the client id and secret pairs, the token lifetime, and the account's locations with their
 * devices. authorize hands out a one-time code in its answer, standing in for the browser sign-in;
 * token exchanges a code or a refresh token (each usable once) for an access token; locations
 * lists the devices as they stand now; a thermostat POST merges its body into that device.
 *
 *   dotnet run --project stubs/HoneywellCloud -- PORT [DATA_FILE]
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Web;
using Newtonsoft.Json.Linq;

namespace HoneywellCloud;

public class HoneywellCloud : IDisposable
{
    private readonly HttpListener listener = new HttpListener();
    private readonly object syncRoot = new object();
    private readonly JObject data;
    private readonly Dictionary<string, string> codes = new Dictionary<string, string>();
    private readonly Dictionary<string, string> refreshTokens = new Dictionary<string, string>();
    private readonly Dictionary<string, (string client, DateTime expiry)> accessTokens = new Dictionary<string, (string, DateTime)>();

    public string Url { get; }

    public static void Main(string[] args)
    {
        int port = 0;
        if (args.Length < 1 || !int.TryParse(args[0], out port))
        {
            Console.Error.WriteLine("usage: HoneywellCloud PORT [DATA_FILE]");
            Environment.Exit(2);
        }
        var file = args.Length > 1 ? args[1] : Path.Combine(AppContext.BaseDirectory, "cloud.json");
        using var cloud = new HoneywellCloud(file, port);
        Console.WriteLine($"Honeywell Home cloud replacement on {cloud.Url} from {file}");
        System.Threading.Thread.Sleep(System.Threading.Timeout.Infinite);
    }

    public HoneywellCloud(string dataFile, int port)
    {
        data = JObject.Parse(File.ReadAllText(dataFile));
        Url = $"http://127.0.0.1:{port}/";
        listener.Prefixes.Add(Url);
        listener.Start();
        listener.BeginGetContext(accept, null);
    }

    private void accept(IAsyncResult result)
    {
        HttpListenerContext context;
        try
        {
            context = listener.EndGetContext(result);
            listener.BeginGetContext(accept, null);
        }
        catch (Exception) { return; } // stopped
        try
        {
            var (status, body) = serve(context.Request);
            var bytes = Encoding.UTF8.GetBytes(body.ToString());
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json";
            context.Response.OutputStream.Write(bytes);
        }
        catch (Exception ex)
        {
            context.Response.StatusCode = 500;
            Console.Error.WriteLine(ex);
        }
        context.Response.Close();
    }

    private (int, JToken) serve(HttpListenerRequest request)
    {
        var path = request.Url!.AbsolutePath.TrimEnd('/');
        var query = request.QueryString;
        using var reader = new StreamReader(request.InputStream, Encoding.UTF8);
        var text = reader.ReadToEnd();
        lock (syncRoot)
        {
            if (request.HttpMethod == "GET" && path == "/v2/oauth2/authorize") return authorize(query["client_id"] ?? string.Empty, query["state"]);
            if (request.HttpMethod == "POST" && path == "/v2/oauth2/token") return token(request.Headers["Authorization"], HttpUtility.ParseQueryString(text));
            var bearer = bearerClient(request.Headers["Authorization"]);
            // Both device endpoints take the bearer's client id as apikey.
            var keyed = bearer != null && bearer == query["apikey"];
            if (request.HttpMethod == "GET" && path == "/v2/locations")
                return keyed ? (200, data["locations"]!.DeepClone()) : error(401, "invalid_token");
            if (request.HttpMethod == "POST" && path.StartsWith("/v2/devices/thermostats/"))
                return keyed
                    ? thermostat(Uri.UnescapeDataString(path.Substring("/v2/devices/thermostats/".Length)), query["locationId"], text)
                    : error(401, "invalid_token");
        }
        return error(404, "not_found");
    }

    private static (int, JToken) error(int status, string code) => (status, new JObject { ["error"] = code });

    private static string newSecret() => Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();

    private bool knownClient(string id, string? secret)
        => data["clients"]!.Any(c => (string?)c["id"] == id && (secret == null || (string?)c["secret"] == secret));

    private (int, JToken) authorize(string clientId, string? state)
    {
        if (!knownClient(clientId, null)) return error(401, "invalid_client");
        var code = newSecret();
        codes[code] = clientId;
        return (200, new JObject { ["code"] = code, ["state"] = state });
    }

    private (int, JToken) token(string? authorization, System.Collections.Specialized.NameValueCollection form)
    {
        string[] pair = Array.Empty<string>();
        if (authorization != null && authorization.StartsWith("Basic "))
        {
            try { pair = Encoding.UTF8.GetString(Convert.FromBase64String(authorization.Substring(6))).Split(':', 2); }
            catch (FormatException) { }
        }
        if (pair.Length != 2 || !knownClient(pair[0], pair[1])) return error(401, "invalid_client");
        var client = pair[0];

        var grants = form["grant_type"] == "authorization_code" ? codes
                   : form["grant_type"] == "refresh_token" ? refreshTokens : null;
        if (grants == null) return error(400, "unsupported_grant_type");
        var grant = form[form["grant_type"] == "authorization_code" ? "code" : "refresh_token"] ?? string.Empty;
        // Each code and refresh token is used once, and only by the client it was issued to.
        if (!grants.TryGetValue(grant, out var owner) || owner != client) return error(400, "invalid_grant");
        grants.Remove(grant);

        int seconds = (int?)data["tokenSeconds"] ?? 1800;
        var access = newSecret();
        var refresh = newSecret();
        accessTokens[access] = (client, DateTime.UtcNow.AddSeconds(seconds));
        refreshTokens[refresh] = client;
        return (200, new JObject { ["access_token"] = access, ["token_type"] = "Bearer", ["expires_in"] = seconds, ["refresh_token"] = refresh });
    }

    /// <summary>
    /// The client whose unexpired access token the request carries, or null.
    /// </summary>
    private string? bearerClient(string? authorization)
    {
        if (authorization == null || !authorization.StartsWith("Bearer ")) return null;
        return accessTokens.TryGetValue(authorization.Substring(7), out var token) && token.expiry > DateTime.UtcNow ? token.client : null;
    }

    /// <summary>
    /// Merges a settings body into the thermostat's changeableValues; a fan body sets the fan mode
    /// in modeLimits.data.changeableValues.
    /// </summary>
    private (int, JToken) thermostat(string mac, string? locationId, string text)
    {
        var device = data["locations"]!.Where(l => (string?)l["geoLocationRasterUri"] == locationId)
            .SelectMany(l => l["devices"]!).OfType<JObject>()
            .FirstOrDefault(d => (string?)d["deviceMacAddress"] == mac && (string?)d["deviceClass"] == "Thermostat");
        if (device == null) return error(404, "unknown_device");

        JObject body;
        try { body = JObject.Parse(text); }
        catch (Exception) { return error(400, "invalid_body"); }

        foreach (var property in body.Properties())
        {
            if (property.Name == "fan")
                device["modeLimits"]!["data"]!["changeableValues"]!["mode"] = property.Value["mode"];
            else
                device["changeableValues"]![property.Name] = property.Value;
        }
        return (200, new JObject());
    }

    public void Dispose()
    {
        listener.Close();
    }
}
