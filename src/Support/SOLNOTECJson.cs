/*
 * Reads typed values from JSON tokens. A missing or null token gives the caller's default (text)
 * or null (number, obj). When strict, only a string token is text and only a number token is a
 * number; otherwise other values are rendered as invariant text and numeric strings are parsed.
 */
namespace SOLNOTEC.Support;

using System;
using System.Globalization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

public static class SOLNOTECJson
{
    public static string text(JToken? token, string otherwise, bool strict)
    {
        if (token == null || token.Type == JTokenType.Null || token.Type == JTokenType.Undefined)
            { return otherwise; }

        if (token.Type == JTokenType.String)
            { return (string) token!; }

        if (strict)
            { return otherwise; }

        return token is JValue value
             ? Convert.ToString(value.Value, CultureInfo.InvariantCulture) ?? otherwise
             : token.ToString(Formatting.None);
    }

    public static double? number(JToken? token, bool strict)
    {
        if (token == null)
            { return null; }

        if (token.Type == JTokenType.Integer || token.Type == JTokenType.Float)
            { return (double) token; }

        if (!strict && token.Type == JTokenType.String
        &&  double.TryParse((string) token!, NumberStyles.Float, CultureInfo.InvariantCulture, out double parsed))
            { return parsed; }

        return null;
    }

    public static JObject? obj(JToken? token)
    {
        return token as JObject;
    }
}
