/*
 * Launches CortexUpdate.exe under mono from the bin folder with its own XDG config folder and
 * flags file. It collects the process's stderr as desktop output, reads the log file on demand,
 * and polls for conditions with a timeout. The log file and update.json are fixed paths in bin,
 * which is why parallel test runs are turned off for the assembly. Dispose kills the updater and
 * every CortexPlayer process, then removes update.json and this instance's config folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CortexUpdate.Tests
{
	/// <summary>The real CortexUpdate.exe, started under Mono the way a user starts it, with a flags file of its own.</summary>
	sealed class Updater : IDisposable
	{
		public static readonly string Bin = FindBin(AppDomain.CurrentDomain.BaseDirectory);
		static readonly string LogFile = Path.Combine(Bin, "CortexUpdate.log");
		public static readonly string UpdateJson = Path.Combine(Bin, "Cortex", "Player", "update.json");
		/// <summary>
		/// A new temporary folder for each instance, passed as XDG_CONFIG_HOME so that the flags
		/// file sits at Cortex/Player/flags under it.
		/// </summary>
		readonly string config = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
		readonly StringBuilder desktop = new StringBuilder();
		public readonly string FlagsFile;
		public readonly Process Process;

		/// <param name="flags">the flags file's lines, or null for no flags file</param>
		public Updater(params string[] flags)
		{
			FlagsFile = Path.Combine(config, "Cortex", "Player", "flags");
			Directory.CreateDirectory(Path.GetDirectoryName(FlagsFile));
			if (flags != null)
				File.WriteAllLines(FlagsFile, flags);
			// Deleting the previous run's log makes waits see only this run's lines.
			File.Delete(LogFile);
			var start = new ProcessStartInfo("mono", "CortexUpdate.exe") { WorkingDirectory = Bin, UseShellExecute = false, RedirectStandardError = true };
			start.EnvironmentVariables["XDG_CONFIG_HOME"] = config;
			Process = new Process { StartInfo = start };
			// stderr lines arrive on another thread, so appends are locked, and Desktop reads
			// under the same lock.
			Process.ErrorDataReceived += (s, e) => { lock (desktop) desktop.AppendLine(e.Data); };
			Process.Start();
			Process.BeginErrorReadLine();
		}

		static string FindBin(string dir)
		{
			// Walks up from the test's base directory to the folder that holds
			// CortexUpdate.csproj, then uses its bin subfolder.
			return File.Exists(Path.Combine(dir, "CortexUpdate.csproj")) ? Path.Combine(dir, "bin") : FindBin(Path.GetDirectoryName(dir.TrimEnd('/')));
		}

		/// <summary>What the updater logged: its JSON lines, with JSON's escaped slashes plain.</summary>
		public string Log
		{
			get
			{
				try
				{
					// Sharing ReadWrite and Delete lets the log be read while the updater writes
					// it; any IOException, such as a missing file, reads as "".
					using (var stream = new FileStream(LogFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
						return new StreamReader(stream).ReadToEnd().Replace("\\/", "/");
				}
				catch (IOException) { return ""; }
			}
		}

		/// <summary>What the desktop stand-in printed of the changes the updater made.</summary>
		public string Desktop { get { lock (desktop) return desktop.ToString(); } }

		public void WaitFor(Func<bool> condition, string what, int seconds = 30)
		{
			// Checks every 200 ms; on timeout the failure message includes both the log and the
			// desktop output.
			for (var end = DateTime.Now.AddSeconds(seconds); !condition(); Thread.Sleep(200))
				Assert.True(DateTime.Now < end, "Timed out waiting for " + what + "\nLog:\n" + Log + "\nDesktop:\n" + Desktop);
		}

		public void WaitForLog(string message, int count = 1)
		{
			WaitFor(() => Count(Log, message) >= count, message);
		}

		public static int Count(string text, string part)
		{
			// Splitting gives one more piece than there are occurrences, e.g. "a,b,c" split on ","
			// gives 3 pieces, so the count is 2.
			return text.Split(new[] { part }, StringSplitOptions.None).Length - 1;
		}

		public static Process[] Players()
		{
			return Process.GetProcessesByName("CortexPlayer");
		}

		public void Dispose()
		{
			if (!Process.HasExited)
				Process.Kill();
			// Every CortexPlayer process is killed, including any not started by this instance.
			foreach (var player in Players())
				player.Kill();
			Process.WaitForExit(); // the players share its stderr
			File.Delete(UpdateJson);
			Directory.Delete(config, true);
		}
	}
}
