/*
 * Reads the control system's firmware version by sending console version commands, then caches the
 * matched version text and its major and minor numbers. Both public calls take the same lock and
 * refresh first, so all callers share one result. While no version has been found each call
 * retries, but after three attempts only once every 60 seconds.
 */
using System;
using System.Text.RegularExpressions;
using Crestron.SimplSharp;

namespace SOLNOTEC.License
{
	public static class SOLNOTECHomeVersion
	{
		private static int major;

		private static int minor;

		private static int attempts;

		private static int lastAttempt;

		private static readonly object syncRoot = new object();

		private static string cachedVersion = string.Empty;

		public static Action<string> onConsole;

		public static Action<string, Exception> onException;

		public static string version()
		{
			onConsole?.Invoke("SOLNOTECHomeVersion.version");
			lock (syncRoot)
			{
				refreshCache();
				return cachedVersion;
			}
		}

		public static bool atLeast(int major, int minor, bool unknown = false)
		{
			onConsole?.Invoke($"SOLNOTECHomeVersion.atLeast: {major}.{minor}");
			lock (syncRoot)
			{
				refreshCache();
				// With no version known, the caller's unknown value is returned.
				if (cachedVersion == string.Empty)
				{
					return unknown;
				}
				// Example: a cached 2.8 satisfies atLeast(2, 7) and atLeast(1, 9) but not
				// atLeast(2, 9).
				return SOLNOTECHomeVersion.major > major || (SOLNOTECHomeVersion.major == major && SOLNOTECHomeVersion.minor >= minor);
			}
		}

		private static void refreshCache()
		{
			if (cachedVersion != string.Empty)
			{
				return;
			}
			// The unsigned difference stays correct when TickCount wraps: int.MaxValue − 1000 to
			// int.MinValue + 1000 reads as 2001 ms.
			if (attempts >= 3 && unchecked((uint)(Environment.TickCount - lastAttempt)) < 60000u)
			{
				return;
			}
			attempts++;
			lastAttempt = Environment.TickCount;
			onConsole?.Invoke($"SOLNOTECHomeVersion.refreshCache: attempt # {attempts}");
			try
			{
				string response = string.Empty;
				// A failed send or no match leaves the cache empty, so a later call tries again;
				// exceptions are reported, not thrown.
				bool send = CrestronConsole.SendControlSystemCommand("VERLINUX;VERPROCESSCONTROL;VERPROCESSRPM", ref response);
				var match = matchSemanticVersion(response);
				onConsole?.Invoke($"SOLNOTECHomeVersion.refreshCache: send={send} success={match.Success}");
				if (match.Success)
				{
					major = int.Parse(match.Groups[2].Value);
					minor = int.Parse(match.Groups[3].Value);
					cachedVersion = match.Groups[1].Value;
				}
			}
			catch (Exception ex)
			{
				onException?.Invoke("SOLNOTECHomeVersion.refreshCache: could not determine version: ", ex);
			}
		} //! refreshCache()

		private static Match matchSemanticVersion(string message)
		{
			onConsole?.Invoke("SOLNOTECHomeVersion.matchSemanticVersion");
			Match match = Match.Empty;
			// Two spellings of the version key are tried in order and the first match wins; a null
			// response is treated as empty.
			string[] patterns = { "processOSversion=((\\d+).(\\d+).\\d+)", "processOSVer=((\\d+).(\\d+).\\d+)" };
			foreach (string pattern in patterns)
			{
				match = Regex.Match(message ?? string.Empty, pattern + " \\(Tag=([\\w ]*)\\)");
				if (match.Success)
				{
					break;
				}
			}
			return match;
		} //! matchSemanticVersion(message)
	} //! static class
}
