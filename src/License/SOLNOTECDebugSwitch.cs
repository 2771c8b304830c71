/*
 * Decides whether a module runs in debug mode: it is on when requested at construction, when
 * either of two flag files is present, or when an optional alsoOn callback returns true. Start
 * starts both file flags and, only if alsoOn is already set, a poller for it; every change goes
 * through evaluateChanged, which recomputes the combined state under a lock, prints the mode,
 * starts the logger when turning on and then raises onChanged.
 */
using System;
using System.Reflection;
using SOLNOTEC.Support;
using Crestron.SimplSharp;

namespace SOLNOTEC.License
{
	public class SOLNOTECDebugSwitch : IDisposable
	{
		public Action<bool> onChanged;

		public Action<string, Exception> onException;

		public Action<string> onConsole;

		public Func<bool> alsoOn;

		public SOLNOTECLogger Logger { get; private set; } = new SOLNOTECLogger();


		public bool isOn { get; private set; }

		public string driverVersion { get; private set; } = "(see module)";


		private Assembly assembly;

		private string module;

		/// <summary>
		/// Because this is part of the combined state, a switch started in debug mode never turns
		/// off.
		/// </summary>
		private bool atStart;

		private SOLNOTECFileFlag moduleFlag;

		private SOLNOTECFileFlag debugFlag;

		private SOLNOTECPolling polling;

		private object syncRoot = new object();

		/// <summary>
		/// Last alsoOn result; only a change in it triggers evaluateChanged.
		/// </summary>
		private bool alsoOnState;

		private bool disposed;

		public SOLNOTECDebugSwitch(Assembly assembly, string module, bool atStart)
		{
			this.assembly = assembly;
			this.module = module;
			this.atStart = atStart;
			isOn = atStart;
			if (isOn)
			{
				startLogger();
			}
		}

		public void Dispose()
		{
			onConsole?.Invoke("SOLNOTECDebugSwitch.Dispose");
			disposed = true;
			polling?.Dispose();
			moduleFlag?.Dispose();
			debugFlag?.Dispose();
			Logger?.Stop();
		}

		public void Start()
		{
			var assemblyName = assembly.GetName().Name;
			driverVersion = SOLNOTECLicenseFiles.driverVersion(assembly);
			// An empty version keeps the placeholder text.
			if (driverVersion == string.Empty)
			{
				driverVersion = "(see module)";
			}
			onConsole?.Invoke("SOLNOTECDebugSwitch.Start: debug mode subscribing to " + assemblyName);
			if (atStart)
			{
				CrestronConsole.PrintLine(module + " " + driverVersion + " running in debug mode.");
			}
			moduleFlag = new SOLNOTECFileFlag("\\DIGITALOUT", assemblyName);
			debugFlag = new SOLNOTECFileFlag("\\DIGITALOUT", "debug-module.flag");
			foreach (SOLNOTECFileFlag fileFlag in new[] { moduleFlag, debugFlag })
			{
				fileFlag.onException = onFlagException;
				fileFlag.onChanged = onFlagChanged;
				fileFlag.Start();
			}
			if (alsoOn != null)
			{
				polling = new SOLNOTECPolling
				{
					lowPriority = false,
					onException = onPollingException,
					onTimedout = checkAlsoOn
				};
				polling.Start(30);
				// Checked once right away so the state does not wait for the first poll.
				checkAlsoOn();
			}
		}

		private void checkAlsoOn()
		{
			if (disposed)
			{
				return;
			}
			var flag = false;
			try
			{
				// A throwing callback is reported and counts as false.
				flag = alsoOn?.Invoke() ?? false;
			}
			catch (Exception ex)
			{
				onException?.Invoke("SOLNOTECDebugSwitch: problem checking alsoOn: ", ex);
			}
			if (flag == alsoOnState)
			{
				return;
			}
			alsoOnState = flag;
			evaluateChanged();
		}

		public void Log(string message)
		{
			Logger.Log(message);
		}

		private void evaluateChanged()
		{
			onConsole?.Invoke("SOLNOTECDebugSwitch.evaluateChanged");
			if (disposed)
			{
				return;
			}
			bool value;
			lock (syncRoot)
			{
				value = atStart || alsoOnState || (moduleFlag?.isSet ?? false) || (debugFlag?.isSet ?? false);
				if (value == isOn)
				{
					return;
				}
				CrestronConsole.PrintLine(module + " " + driverVersion + " running in " + (value ? "debug" : "normal"));
				isOn = value;
				// The logger is started on turning on but not stopped on turning off; only Dispose
				// stops it.
				if (value)
				{
					startLogger();
				}
			}
			// Raised outside the lock with the new combined state.
			onChanged?.Invoke(value);
		}

		private void startLogger()
		{
			Logger.Start();
			// An existing display handler is kept.
			if (Logger.displayMessage == null)
			{
				Logger.displayMessage = displayMessage;
			}
		}

		private void onFlagException(string message, Exception ex)
		{
			onException?.Invoke(message, ex);
		}

		private void onFlagChanged(bool isSet)
		{
			evaluateChanged();
		}

		private void onPollingException(string message, Exception ex)
		{
			onException?.Invoke(message, ex);
		}

		private void displayMessage(string message)
		{
			CrestronConsole.PrintLine(module + " " + message);
		}
	} //! class
}
