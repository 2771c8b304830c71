/*
 * The driver's build facts: its version, and whether this is a development (Debug) build.
 */
using System.Reflection;

namespace SOLNOTEC.License
{
	public static class SOLNOTECLicenseFiles
	{
		public static string driverVersion(Assembly assembly)
		{
			return assembly?.GetName().Version?.ToString() ?? string.Empty;
		}

		public static bool isDevelopment()
		{
#if DEBUG
			return true;
#else
			return false;
#endif
		}
	} //! static class

	public static class SOLNOTECRedirect
	{
		/// <summary>
		/// The platform device's web page.
		/// </summary>
		public static string url = "https://solnotec.example/";
	} //! static class
}
