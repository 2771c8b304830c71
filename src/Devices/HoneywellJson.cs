/*
 * Reads typed values from the service's JSON for the device code. text renders booleans and floats
 * itself and leaves other tokens to SOLNOTECJson with an empty default. flag accepts JSON booleans
 * as well as the strings true or false. kindOf maps deviceClass to the two kinds refreshDevices
 * can build.
 */
namespace SOLNOTEC.Devices;

using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SOLNOTEC.Support;

public static class HoneywellJson
{
    public static string text(JToken? token)
    {
        // a bool or float token is rendered as JSON text, never localised
        if (token != null && (token.Type == JTokenType.Boolean || token.Type == JTokenType.Float))
            { return token.ToString(Formatting.None); }

        return SOLNOTECJson.text(token, string.Empty, false);
    }

    public static double? number(JToken? token)
    {
        return SOLNOTECJson.number(token, false);
    }

    public static bool? flag(JToken? token)
    {
        if (token == null)          { return null; }

        if (token.Type == JTokenType.Boolean)
            { return (bool) token; }

        // "True" or "TRUE" become true, while "1" or "yes" give null.
        string  t   = text(token).ToLowerInvariant();
        return (t == "true" ? true
              : (t == "false" ? false : null));
    }

    public static JObject? obj(JToken? token)
    {
        return SOLNOTECJson.obj(token);
    }

    /// <summary>
    /// Unknown device classes return null.
    /// </summary>
    public static HoneywellKind? kindOf(JObject? device)
    {
        string  t   = text(device?["deviceClass"]);
        // The match is case-sensitive, so "thermostat" returns null and the device is skipped.
        return t == "Thermostat"   ? HoneywellKind.thermostat
             : t == "WaterLeakLwd" ? HoneywellKind.leakDetector
             : null;
    }
}
