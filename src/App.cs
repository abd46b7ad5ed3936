/*
 * Starts the WPF application only when SingleInstanceCheck reports a single instance; otherwise it
 * calls Messages.postRestoreMessage and exits with code 1. Command-line switches set two static
 * flags before base startup.
 */
using ModelDownloader.Tray;
using System;
using System.Diagnostics;
using System.Linq;
using System.Windows;

namespace ModelDownloader
{
    public partial class App : System.Windows.Application
    {
		public static bool mousePointer { get; private set; } = false;
		public static bool unlimitedBandwidth { get; private set; } = false;

		private static void parseArguments(string[] args)
		{
			// With no arguments, both flags keep their default of false.
			if (args == null || args.Length == 0) return;

			// Whole arguments are matched case-insensitively, so "/mousepointer" counts but
			// "/MousePointer:1" does not.
			mousePointer = args.Contains("/MousePointer", StringComparer.OrdinalIgnoreCase);
			unlimitedBandwidth = args.Contains("/unlimited", StringComparer.OrdinalIgnoreCase);
		}
		protected override void OnStartup(StartupEventArgs e)
		{
			try
			{
				if(SingleInstanceCheck.isSingleInstance)
				{ parseArguments(e.Args);  base.OnStartup(e);  }
				else
				{ Messages.postRestoreMessage();
					Shutdown(1); }
			}
			catch(Exception ex)
				{	ex = ex.InnerException ?? ex;
					MessageBox.Show(ex.Message, "Unable to launch the downloader", MessageBoxButton.OK, MessageBoxImage.Warning);
					Shutdown(ex.HResult);  }
		}

		/// <summary>
		/// Evaluated once, when the class is first initialized.
		/// </summary>
		public static readonly bool inDesignMode = detectDesignMode();
		private static bool detectDesignMode()
		{
			// See if the current process is from Visual Studio.
			// "devenv" (Visual Studio), "XDesProc" (Blend), "WpfSurface"/"WpfSurface.Net40"/"WpfSurface.Net45" (designer surface for UserControls)
			string name = Process.GetCurrentProcess().ProcessName;
			// A prefix match, so "WpfSurface.Net45" also matches.
			foreach(var devProcess in new[] { "devenv", "XDesProc", "WpfSurface" })
				if (name.StartsWith(devProcess, StringComparison.OrdinalIgnoreCase))
					return true;
			// Fallback for designer hosts whose process names are not in the list.
			if (System.ComponentModel.LicenseManager.UsageMode == System.ComponentModel.LicenseUsageMode.Designtime)
				return true;
			return false;
		}
	}
}
