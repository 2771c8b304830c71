/*
 * One HttpClient bound by Link to a base URL with a timeout. getString and postString return the
 * body text and leave Answered, Status, Succeeded, Outcome, NoAnswerReason and Response describing
 * the last exchange; with no answer at all (a refused connection, a timeout) Answered is false and
 * NoAnswerReason says why. A body posted without a content type is sent as JSON when it is a JSON
 * object or array, and as a form otherwise.
 */
namespace SOLNOTEC.Support;

using System;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;

public enum HttpOutcome
{
    NoAnswer,
    Succeeded,
    /// <summary>401 or 403: the credentials or the token were refused.</summary>
    Refused,
    /// <summary>429 or 503: the server asks to come back later.</summary>
    Later,
    Failed
}

public class SOLNOTECHttp : IDisposable
{
    public Action<string>            onConsole;
    public Action<string, Exception> onException;

    private readonly HttpClientHandler handler;
    private HttpClient               client;
    private bool                     asynchronous;
    private string                   content        = string.Empty;

    public bool                 Answered        { get; private set; }
    public int                  Status          { get; private set; }
    public string               NoAnswerReason  { get; private set; } = string.Empty;
    public HttpResponseMessage? Response        { get; private set; }
    public bool                 Succeeded       => Answered && Status >= 200 && Status < 300;

    public HttpOutcome Outcome
        => !Answered                        ? HttpOutcome.NoAnswer
         : Succeeded                        ? HttpOutcome.Succeeded
         : Status == 401 || Status == 403   ? HttpOutcome.Refused
         : Status == 429 || Status == 503   ? HttpOutcome.Later
         :                                    HttpOutcome.Failed;

    public SOLNOTECHttp(bool useCookies, bool allowRedirect)
    {
        handler = new HttpClientHandler { UseCookies = useCookies, AllowAutoRedirect = allowRedirect };
    }

    public void Link(string baseUrl, int timeoutSeconds, bool asynchronous)
    {
        onConsole?.Invoke($"SOLNOTECHttp.Link: {baseUrl}");
        client?.Dispose();
        client              = new HttpClient(handler, false)
                            { BaseAddress = new Uri(baseUrl), Timeout = TimeSpan.FromSeconds(timeoutSeconds) };
        this.asynchronous   = asynchronous;
    }

    public static string form(params string[] pairs)
    {
        // Pairs of name and value; a null value is sent empty.
        return string.Join("&", Enumerable.Range(0, pairs.Length / 2).Select(i =>
                   Uri.EscapeDataString(pairs[2 * i] ?? string.Empty) + "=" + Uri.EscapeDataString(pairs[2 * i + 1] ?? string.Empty)));
    }

    public void AddBasicAuthentication(string user, string password)
    {
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic",
            Convert.ToBase64String(Encoding.UTF8.GetBytes(user + ":" + password)));
    }

    public void AddBearerAuthentication(string token)
    {
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
    }

    /// <summary>
    /// Tries up to attempts times while no answer comes.
    /// </summary>
    public string getString(string path, int attempts)
    {
        for (int attempt = 1; ; attempt++) {
            string text = exchange(new HttpRequestMessage(HttpMethod.Get, path), asynchronous);
            if (Answered || attempt >= attempts)
                { return text; } }
    }

    public string postString(string path, string body, string? contentType, bool asynchronous)
    {
        string trimmed  = (body ?? string.Empty).TrimStart();
        contentType   ??= trimmed.StartsWith("{") || trimmed.StartsWith("[") ? "application/json" : "application/x-www-form-urlencoded";
        var request     = new HttpRequestMessage(HttpMethod.Post, path)
                        { Content = new StringContent(body ?? string.Empty, Encoding.UTF8, contentType) };
        return exchange(request, asynchronous);
    }

    public string getContentString()
    {
        return content;
    }

    private string exchange(HttpRequestMessage request, bool asynchronous)
    {
        Answered        = false;
        Status          = 0;
        NoAnswerReason  = string.Empty;
        content         = string.Empty;
        Response?.Dispose();
        Response        = null;

        try {
            var response    = asynchronous ? client.SendAsync(request).GetAwaiter().GetResult() : client.Send(request);
            Response        = response;
            Answered        = true;
            Status          = (int) response.StatusCode;
            content         = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            onConsole?.Invoke($"SOLNOTECHttp: {request.Method} {request.RequestUri} -> {Status}"); }
        catch (OperationCanceledException)
            { NoAnswerReason = "timed out"; }
        catch (HttpRequestException ex)
            { NoAnswerReason = ex.Message; }
        catch (Exception ex)
            { NoAnswerReason = ex.Message;
              onException?.Invoke("SOLNOTECHttp " + request.RequestUri, ex); }

        if (!Answered)
            { onConsole?.Invoke($"SOLNOTECHttp: {request.Method} {request.RequestUri} -> no answer: {NoAnswerReason}"); }

        return content;
    }

    public void Dispose()
    {
        Response?.Dispose();
        client?.Dispose();
        handler.Dispose();
    }
}
