// Helpers for the tests: the cloud replacement on a free port, a scripted server for answers the
// replacement never gives (429, a changing device list), and waiting for background work.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

namespace HoneywellHome.Tests;

static class Wait
{
    public static bool For(Func<bool> done, double seconds = 10)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (!done()) { if (DateTime.UtcNow > end) return false; Thread.Sleep(50); }
        return true;
    }

    public static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    public static string TempFolder() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "hh-" + Guid.NewGuid().ToString("N"))).FullName;
}

/// <summary>
/// The cloud replacement, from its own data file with changes the test makes.
/// </summary>
sealed class Cloud : IDisposable
{
    public readonly global::HoneywellCloud.HoneywellCloud Server;
    public string Url => Server.Url;

    public Cloud(Action<JObject>? change = null)
    {
        var data = JObject.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "cloud.json")));
        change?.Invoke(data);
        var file = Path.Combine(Wait.TempFolder(), "cloud.json");
        File.WriteAllText(file, data.ToString());
        Server = new global::HoneywellCloud.HoneywellCloud(file, Wait.FreePort());
    }

    /// <summary>
    /// The browser sign-in: the code that authorize hands out.
    /// </summary>
    public string Code(string clientId = "demo-client")
    {
        using var http = new HttpClient();
        return (string)JObject.Parse(http.GetStringAsync(Url + "v2/oauth2/authorize?client_id=" + clientId).Result)["code"]!;
    }

    public void Dispose() => Server.Dispose();
}

/// <summary>
/// Grants every token, answers locations with Locations (or Status with Retry-After) and records
/// each thermostat body.
/// </summary>
sealed class ScriptedCloud : IDisposable
{
    private readonly HttpListener listener = new HttpListener();
    public string Url { get; }
    public int Status = 200;
    public string? RetryAfter;
    public JArray Locations = new JArray();
    public int LocationCalls;
    public readonly List<JObject> Posts = new List<JObject>();

    public ScriptedCloud()
    {
        Url = $"http://127.0.0.1:{Wait.FreePort()}/";
        listener.Prefixes.Add(Url);
        listener.Start();
        Task.Run(serve);
    }

    /// <summary>
    /// One location holding the given devices.
    /// </summary>
    public void Serve(params JObject[] devices)
        => Locations = new JArray(new JObject { ["geoLocationRasterUri"] = "loc-1", ["apiDeviceId"] = "Home", ["devices"] = new JArray(devices) });

    private async Task serve()
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await listener.GetContextAsync(); } catch (Exception) { return; }
            var path = context.Request.Url!.AbsolutePath;
            var body = new StreamReader(context.Request.InputStream).ReadToEnd();
            string answer = "{}";
            if (path.EndsWith("/token"))
                answer = "{\"access_token\":\"a\",\"expires_in\":1800,\"refresh_token\":\"r\"}";
            else if (path.EndsWith("/locations") && context.Request.QueryString["apikey"] != null)
            {
                Interlocked.Increment(ref LocationCalls);
                context.Response.StatusCode = Status;
                if (RetryAfter != null) context.Response.Headers["Retry-After"] = RetryAfter;
                answer = Locations.ToString();
            }
            else lock (Posts) Posts.Add(JObject.Parse(body));
            var bytes = Encoding.UTF8.GetBytes(answer);
            context.Response.OutputStream.Write(bytes);
            context.Response.Close();
        }
    }

    public JObject LastPost(int count)
    {
        Assert.True(Wait.For(() => { lock (Posts) return Posts.Count >= count; }), "no command posted");
        lock (Posts) return Posts[count - 1];
    }

    public void Dispose() => listener.Close();
}
