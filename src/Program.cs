/*
 * Entry point: lets only one instance run by means of a named mutex, creates the PlayerController,
 * whose timers start at once, runs the hotkey message loop until Application.Exit, and restores
 * the system cursor on exit.
 */
using log4net;
using System;
using System.Threading;
using System.Windows.Forms;

[assembly: log4net.Config.XmlConfigurator]

namespace CortexUpdate
{
	static class Program
	{
		private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

		public static PlayerController Controller = null;

		/// <summary>
		/// The main entry point for the application.
		/// </summary>
		[STAThread]
		static void Main()
		{
			bool createdNew = true;
			// A second instance finds the mutex already owned, so createdNew is false and it
			// returns at once.
			using (Mutex mutex = new Mutex(true, "CortexUpdate-b60f2804-9099-4a74-5d51-ae47884f0a62", out createdNew))
			{
				if (createdNew)
				{
					Logger.Info(log, "Updater is starting...");

					Controller = new PlayerController();

					Application.ApplicationExit += new EventHandler(OnApplicationExit);
					Application.Run(new UpdaterContext());

					Logger.Info(log, "Updater will exit...");
				}
			}
		}

		private static void OnApplicationExit(object sender, EventArgs e)
		{
			try
			{
				if (Controller != null)
				{
					Controller.RestoreCursor();
				}
			}
			catch { }
		}
	}
}
