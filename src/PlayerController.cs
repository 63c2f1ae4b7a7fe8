/*
 * Watches a player process on timers: restarts it when it is missing or stops answering, keeps its
 * window focused and placed, hides the cursor and taskbar, and installs updates the player
 * reports. Three System.Timers.Timer instances drive all of this. The focus timer calls
 * FocusPlayer. The cursor timer hides the cursor and taskbar. The check timer asks the player's
 * local HTTP endpoint for data, counts failed cycles, respawns or updates the player and then
 * rereads the flags file. ParseFlags refreshes the shared interval, geometry and switch fields
 * that the other handlers read. Logger turns every log call into a one-line JSON record.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Timers;
using System.Diagnostics;
using System.Net;

using log4net;

using Timer = System.Timers.Timer;

namespace CortexUpdate
{
	class PlayerController
	{
		private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

		/// <summary>
		/// Local address where the running player answers with its update data; a parsed answer
		/// resets the failed-cycle count.
		/// </summary>
		private const string PLAYER_CHECK_ENDPOINT = "http://127.0.0.1:8000/";
		/// <summary>
		/// Compared exactly and case-sensitively with Process.ProcessName, which carries no .exe
		/// suffix, when finding, checking or killing the player.
		/// </summary>
		private const string PLAYER_PROCESS_NAME = "CortexPlayer";
		private const string PLAYER_PROCESS_DIR = "Cortex";
		private static string PROGRAM_FILES = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
		/// <summary>
		/// Launch path for respawns: the Program Files folder, then PLAYER_PROCESS_DIR, a Player
		/// subfolder, and PLAYER_PROCESS_NAME plus .exe.
		/// </summary>
		private static string PLAYER_EXE = Path.Combine(Path.Combine(Path.Combine(PROGRAM_FILES, PLAYER_PROCESS_DIR), "Player"), string.Format("{0}.exe", PLAYER_PROCESS_NAME));
		[DllImport("user32.dll", EntryPoint = "LoadCursorFromFile",
		   SetLastError = true,
		   CharSet = CharSet.Auto)]
		internal static extern IntPtr LoadCursorFromFile(string lpFileName);

		[DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Auto)]
		internal static extern IntPtr CopyIcon(IntPtr hcur);

		[DllImport("user32.dll")]
		internal static extern bool SetSystemCursor(IntPtr hcur, uint id);

		[DllImport("user32.dll", EntryPoint = "LoadCursor")]
		internal static extern IntPtr LoadCursor(IntPtr hInstance, uint lpCursorName);

		[DllImport("user32.dll", EntryPoint = "SetForegroundWindow")]
		internal static extern IntPtr SetForegroundWindow(IntPtr hWnd);

		[DllImport("user32.dll")]
		internal static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);
		const int SW_MAXIMIZE = 3;
		const int SW_SHOWNORMAL = 1;

		[DllImport("user32.dll", SetLastError = true)]
		private static extern bool AttachThreadInput(uint idAttach, uint idAttachTo, bool fAttach);

		[DllImport("user32.dll", SetLastError = true)]
		private static extern IntPtr GetForegroundWindow();

		[DllImport("user32.dll")]
		internal static extern bool SetFocus(IntPtr hWnd);

		[DllImport("user32.dll")]
		internal static extern bool BringWindowToTop(IntPtr hWnd);

		[DllImport("user32.dll", SetLastError = true)]
		internal static extern void SwitchToThisWindow(IntPtr hWnd, bool fAltTab);

		[DllImport("user32.dll", SetLastError = true)]
		private static extern uint GetWindowThreadProcessId(IntPtr hWnd, IntPtr lpdwProcessId);

		[DllImport("user32.dll", SetLastError = true)]
		internal static extern bool LockSetForegroundWindow(uint uLockCode);

		[DllImport("user32.dll", SetLastError = true)]
		internal static extern bool AllowSetForegroundWindow(uint dwProcessId);

		[DllImport("user32.dll", SetLastError = true)]
		private static extern bool SystemParametersInfo(uint uiAction, uint uiParam, IntPtr pvParam, uint fWinIni);

		[DllImport("user32.dll", SetLastError = true)]
		private static extern bool SystemParametersInfo(uint uiAction, uint uiParam, ref uint pvParam, uint fWinIni);

		/// <summary>
		/// FocusWithHandle uses these to read the foreground lock timeout, zero it and then restore
		/// it around its fallback focus attempt.
		/// </summary>
		const uint SPI_GETFOREGROUNDLOCKTIMEOUT = 0x00002000;
		const uint SPI_SETFOREGROUNDLOCKTIMEOUT = 0x00002001;
		const int SPIF_SENDCHANGE = 0x2;

		[DllImport("user32.dll")]
		internal static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int X, int Y, int cx, int cy, uint uFlags);
		const UInt32 SWP_NOSIZE = 0x0001;
		const UInt32 SWP_NOMOVE = 0x0002;
		const UInt32 SWP_NOZORDER = 0x0004;
		const UInt32 SWP_SHOWWINDOW = 0x0040;
		/// <summary>
		/// Passed as the insert-after window in UpdateWindowPosition, so the player is made topmost
		/// unless SWP_NOZORDER is set.
		/// </summary>
		static readonly IntPtr HWND_TOPMOST = new IntPtr(-1);

		/// <summary>
		/// Cached main window of the player. FocusPlayer searches for it only while it is
		/// IntPtr.Zero, and the respawn path clears it so that a new process gets looked up.
		/// </summary>
		private IntPtr playerHandle = IntPtr.Zero;

		readonly private Timer windowFocusTimer;
		readonly private Timer hideCursorTimer;
		readonly private Timer checkPlayerTimer;

		/// <summary>
		/// Every check tick increments failedCycles, and only a parsed answer from the player
		/// resets it. With the default 60-second check, the player is killed on the fourth tick in
		/// a row without data, about four minutes after the last good answer.
		/// </summary>
		const int MAX_FAILED_CYCLES = 3;
		private int failedCycles = 0;

		/// <summary>
		/// Defaults until the flags file sets other values; flag values are in seconds and are
		/// converted to these milliseconds. Unlike the switches and geometry, these are not reset
		/// on each parse, so removing a flag keeps the last interval.
		/// </summary>
		private int windowFocusIntervalMillis = 5000;
		private int hideCursorIntervalMillis = 120000;
		private int checkPlayerIntervalMillis = 60000;

		/// <summary>
		/// Window geometry from the flags file; when all four are zero the window is neither moved
		/// nor resized.
		/// </summary>
		private int windowWidth = 0;
		private int windowHeight = 0;
		private int windowX = 0;
		private int windowY = 0;

		/// <summary>
		/// These switches are reset to false on each parse that opens the file. --window-hide sets
		/// all three, and hideWindow makes FocusPlayer do nothing.
		/// </summary>
		private bool disableWindowFocus = false;
		private bool disableWindowAlwaysOnTop = false;
		private bool hideWindow = false;

		/// <summary>
		/// The timers start with the default intervals before ParseFlags runs, so ParseFlags then
		/// restarts any timer whose interval the flags file changes.
		/// </summary>
		public PlayerController()
		{
			Logger.Info(log, string.Format("PlayerController is starting to watch the player: {0}", PLAYER_EXE));
			windowFocusTimer = new Timer();
			windowFocusTimer.Interval = windowFocusIntervalMillis;
			windowFocusTimer.Elapsed += OnWindowFocusTimer;
			windowFocusTimer.Start();

			hideCursorTimer = new Timer();
			hideCursorTimer.Interval = hideCursorIntervalMillis;
			hideCursorTimer.Elapsed += OnHideCursorTimer;
			hideCursorTimer.Start();

			checkPlayerTimer = new Timer();
			checkPlayerTimer.Interval = checkPlayerIntervalMillis;
			checkPlayerTimer.Elapsed += OnCheckPlayerTimer;
			checkPlayerTimer.Start();

			ParseFlags();
			// debug
			Logger.Info(log, string.Format("PlayerController started with windowFocusIntervalMillis: {0}, hideCursorIntervalMillis: {1}, checkPlayerIntervalMillis: {2}, disableWindowFocus: {3}, disableWindowAlwaysOnTop: {4}, windowPosition: {5},{6} - {7}x{8}.", windowFocusIntervalMillis, hideCursorIntervalMillis, checkPlayerIntervalMillis, disableWindowFocus, disableWindowAlwaysOnTop, windowX, windowY, windowWidth, windowHeight));
			// end debug
		}

		/// <summary>
		/// Rereads the flags file from the constructor and at the end of every check tick, so edits
		/// take effect within one check interval. Each line is split on '=': one part is a bare
		/// switch, two parts are a key with a positive integer value, and lines with more parts are
		/// ignored. For example, --focus-window-seconds=10 gives val 10 and millis 10000, which
		/// differs from 5000, so the focus timer restarts at 10 seconds. Errors, including a
		/// missing file, are logged and swallowed.
		/// </summary>
		private void ParseFlags()
		{
			string line;
			StreamReader reader = null;
			try
			{
				bool resetWindowFocusTimer = false;
				bool resetHideCursorTimer = false;
				bool resetCheckPlayerTimer = false;

				var appDirectory = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
				// The reader is opened before the fields are reset, so a missing file throws
				// before the reset and the previous flag values stay in force.
				reader = new StreamReader(Path.Combine(Path.Combine(appDirectory, PLAYER_PROCESS_DIR), Path.Combine("Player", "flags")));
				disableWindowFocus = disableWindowAlwaysOnTop = hideWindow = false;
				windowX = windowY = windowWidth = windowHeight = 0;
				while ((line = reader.ReadLine()) != null)
				{
					string[] parts = line.Split('=');
					string key = parts[0].Trim();
					if (parts.Length == 1)
					{
						switch (key)
						{
							case "--disable-window-focus":
								disableWindowFocus = true;
								break;
							case "--disable-watchdog":
								Logger.Info(log, "Watchdog is disabled, exiting.");
								// Ends the message loop that Application.Run started in Main, so
								// the updater stops; the break still lets the parse continue to
								// the end of the file.
								Application.Exit();
								break;
							case "--disable-window-always-on-top":
								disableWindowAlwaysOnTop = true;
								break;
							case "--window-hide":
								disableWindowFocus = true;
								disableWindowAlwaysOnTop = true;
								hideWindow = true;
								break;
							default:
								break;
						}
					}
					if (parts.Length == 2)
					{
						int val = 0;
						if (!int.TryParse(parts[1].Trim(), out val))
						{
							// Non-numeric, zero and negative values are skipped, so a flag can
							// never set a coordinate or size to zero or below; zero comes only
							// from the reset above.
							continue;
						}
						if(val <= 0)
						{
							continue;
						}

						int millis = val * 1000;

						// A timer is marked for restart only when its interval actually changes,
						// so rereading an unchanged file on each check tick does not keep
						// postponing the timers.
						if (key == "--focus-window-seconds" && windowFocusIntervalMillis != millis)
						{
							windowFocusIntervalMillis = millis;
							resetWindowFocusTimer = true;
						}
						else if (key == "--hide-cursor-seconds" && hideCursorIntervalMillis != millis)
						{
							hideCursorIntervalMillis = millis;
							resetHideCursorTimer = true;
						}
						else if (key == "--check-player-seconds" && checkPlayerIntervalMillis != millis)
						{
							checkPlayerIntervalMillis = millis;
							resetCheckPlayerTimer = true;
						}
						else if (key == "--window-x")
						{
							windowX = val;
						}
						else if (key == "--window-y")
						{
							windowY = val;
						}
						else if (key == "--window-width")
						{
							windowWidth = val;
						}
						else if (key == "--window-height")
						{
							windowHeight = val;
						}
					}
				}

				// This runs after the whole file is read, so each changed timer restarts once,
				// with the last value, even if its key appears on several lines.
				UpdateTimers(resetWindowFocusTimer, resetHideCursorTimer, resetCheckPlayerTimer);
			}
			catch (Exception e)
			{
				Logger.Error(log, e);
			}
			finally
			{
				if (reader != null)
				{
					reader.Close();
				}
			}
		}

		/// <summary>
		/// Stop, setting Interval, then Start restarts the count, so the next tick of a reset timer
		/// comes one full new interval after the parse.
		/// </summary>
		private void UpdateTimers(bool resetWindowFocusTimer, bool resetHideCursorTimer, bool resetCheckPlayerTimer)
		{
			if (resetWindowFocusTimer)
			{
				Logger.Info(log, "Resetting window focus timer.");
				windowFocusTimer.Stop();
				windowFocusTimer.Interval = windowFocusIntervalMillis;
				windowFocusTimer.Start();
			}
			if (resetHideCursorTimer)
			{
				Logger.Info(log, "Resetting hide cursor timer.");
				hideCursorTimer.Stop();
				hideCursorTimer.Interval = hideCursorIntervalMillis;
				hideCursorTimer.Start();
			}
			if (resetCheckPlayerTimer)
			{
				Logger.Info(log, "Resetting check player timer.");
				checkPlayerTimer.Stop();
				checkPlayerTimer.Interval = checkPlayerIntervalMillis;
				checkPlayerTimer.Start();
			}
		}

		private void OnWindowFocusTimer(object sender, ElapsedEventArgs e)
		{
			FocusPlayer();
		}

		/// <summary>
		/// Reapplies the hidden taskbar and invisible cursor on every tick, so a restore from the
		/// Ctrl+M or Ctrl+T hotkeys lasts only until the next tick, two minutes by default.
		/// </summary>
		private void OnHideCursorTimer(object sender, ElapsedEventArgs e)
		{
			Taskbar.Hide();
			Cursor.Hide();
			HideCursor();
		}

		/// <summary>
		/// One check cycle: kill the player if too many ticks passed without data, then either ask
		/// the running player for update data or respawn a missing one, and finally reread the
		/// flags. Like every System.Timers.Timer handler, this runs on a thread-pool thread.
		/// </summary>
		private void OnCheckPlayerTimer(object sender, ElapsedEventArgs e)
		{
			failedCycles++;
			if(failedCycles > MAX_FAILED_CYCLES)
			{
				failedCycles = 0;
				try
				{
					Logger.Info(log, "Max failed cycles limit reached. Killing the player.");
					KillPlayer();

					// Gives the killed processes a second to end before IsPlayerRunning looks, so
					// the same tick can find the player gone and respawn it.
					Thread.Sleep(1000);
				}
				catch(Exception ex)
				{
					Logger.Error(log, ex);
				}
			}
			bool isPlayerRunning = IsPlayerRunning();
			Logger.Info(log, string.Format("{0} run status: {1}, # of failed cycles: {2}", PLAYER_PROCESS_NAME, isPlayerRunning, failedCycles));
			if(isPlayerRunning)
			{
				try
				{
					WebRequest request = WebRequest.Create(PLAYER_CHECK_ENDPOINT);
					using (WebResponse response = request.GetResponse())
					{
						// use the returned update data
						DataContractJsonSerializer deserializer = new DataContractJsonSerializer(typeof(UpdatePlayerData));
						// Any failure to connect or to parse the JSON jumps to the catch, which
						// leaves failedCycles raised and skips FocusPlayer.
						UpdatePlayerData data = deserializer.ReadObject(response.GetResponseStream()) as UpdatePlayerData;
						Logger.Info(log, string.Format("Player returned data: File={0}, Version={1}, Checksum={2}, Environment={3}, Arch={4}", data.File, data.Version, data.Checksum, data.Environment, data.Arch));

						failedCycles = 0; // got data from player, reset counter

						bool updateResult = UpdatePlayer(data);
						Logger.Info(log, string.Format("Player update result: {0}", updateResult));
					}

					// try to set player window in focus
					FocusPlayer();
				}
				catch (Exception ex)
				{
					Logger.Error(log, ex);
				}
			}
			else
			{
				Logger.Info(log, "Player is down. Will respawn the process.");
				// try to respawn the process
				Logger.Info(log, string.Format("Restarting the player: {0}", PLAYER_EXE));
				// Cleared so that FocusPlayer looks up the new process's window instead of keeping
				// the dead one's handle.
				playerHandle = IntPtr.Zero;
				Process process = new Process
				{
					StartInfo =
					   {
						   FileName = PLAYER_EXE,
						   WindowStyle = ProcessWindowStyle.Maximized,
					   }
				};
				try
				{
					// Because FocusPlayer runs right after Start, this tick can wait about 5.1
					// seconds for the new window to appear.
					bool res = process.Start();
					// before leaving focus on the player
					FocusPlayer();
					Logger.Info(log, string.Format("Player process returned. res={0}", res));
				}
				catch (Exception exx)
				{
					Logger.Error(log, exx);
				}
			}

			// refresh the flags - in case they have changed in the mean time
			ParseFlags();
		}

		/// <summary>
		/// Returns true only when the installer was started. That needs the file, version and
		/// checksum to be present, the reported checksum to match the server's published one, and
		/// the local file's SHA-256 to match the reported checksum. The player is killed and not
		/// restarted here; the next check tick finds it missing and respawns it. Exceptions from
		/// hashing or starting the installer propagate to OnCheckPlayerTimer.
		/// </summary>
		private bool UpdatePlayer(UpdatePlayerData data)
		{
			if(string.IsNullOrEmpty(data.File) || string.IsNullOrEmpty(data.Version) || string.IsNullOrEmpty(data.Checksum))
			{
				Logger.Debug(log, "UpdatePlayerData is empty.");
				return false;
			}

			if(!VerifyRemoteChecksum(data))
			{
				Logger.Warn(log, "Updater failed to verify checksums.");
				return false;
			}

			// This is an exact string comparison with lowercase hex, so a reported checksum in
			// uppercase never matches.
			string fileChecksum = CalculateChecksum(data.File);
			if (fileChecksum.Equals(data.Checksum))
			{
				KillPlayer();

				Process process = new Process()
				{
					StartInfo =
						{
							FileName = data.File,
							Arguments = "/S",
							WindowStyle = ProcessWindowStyle.Normal,
							CreateNoWindow = true,
							UseShellExecute = true,
						}
				};
				// no check may respawn the player while the installer runs
				checkPlayerTimer.Stop();
				try
				{
					bool res = process.Start();
					// Blocks the check tick until the installer exits; the value returned is
					// Start's result, not the installer's exit code.
					process.WaitForExit();
					return res;
				}
				finally
				{
					checkPlayerTimer.Start();
				}
			}
			else
			{
				Logger.Warn(log, "CortexPlayer checksums don't match.");
			}
			return false;
		}

		/// <summary>
		/// Downloads the version details for data.Version from the host that data.Environment
		/// selects. The reported checksum is compared with the 32-bit checksum when Arch is ia32
		/// and with the 64-bit one otherwise. Network, parsing and null errors are logged and give
		/// false.
		/// </summary>
		private bool VerifyRemoteChecksum(UpdatePlayerData data)
		{
			string url = GetCortexHost(data.Environment, data.Version);
			Logger.Info(log, string.Format("VerifyRemoteChecksum: remote url: {0}", url));
			try
			{
				WebRequest request = WebRequest.Create(url);
				using (WebResponse response = request.GetResponse())
				{
					// use the returned update data
					DataContractJsonSerializer deserializer = new DataContractJsonSerializer(typeof(VersionDetails));
					VersionDetails remoteDetails = deserializer.ReadObject(response.GetResponseStream()) as VersionDetails;
					// debug
					Logger.Info(log, string.Format("Remote version details: ver={0}, sum={1}, sum64={2}", remoteDetails.Data.Version, remoteDetails.Data.Checksum, remoteDetails.Data.Checksum64));
					// end debug
					if (data.Arch.Equals("ia32"))
					{
						Logger.Info(log, string.Format("VerifyRemoteChecksum: R={0}, L={1}", remoteDetails.Data.Checksum, data.Checksum));
						return data.Checksum.Equals(remoteDetails.Data.Checksum);
					}
					else
					{
						Logger.Info(log, string.Format("VerifyRemoteChecksum: R={0}, L={1}", remoteDetails.Data.Checksum64, data.Checksum));
						return data.Checksum.Equals(remoteDetails.Data.Checksum64);
					}
				}
			}
			catch (Exception ex)
			{
				Logger.Error(log, ex);
			}
			return false;
		}

		/// <summary>
		/// Any env value other than the two listed, including null, keeps the default host; version
		/// goes into the path as given.
		/// </summary>
		private string GetCortexHost(string env, string version)
		{
			string host = "fleet.updates.example";
			switch (env)
			{
				case "cortex-local":
					host = "localhost";
					break;
				case "cortex-staging":
					host = "sfleet.updates.example";
					break;
			}
			return string.Format("https://{0}/download/{1}/json", host, version);
		}

		/// <summary>
		/// Returns the file's SHA-256 as 64 lowercase hex characters, two per byte, so a byte 0x0A
		/// becomes 0a. A file that cannot be opened throws to the caller.
		/// </summary>
		private string CalculateChecksum(string file)
		{
			using (var sha256 = SHA256.Create())
			{
				using (var stream = File.OpenRead(file))
				{
					var hash = sha256.ComputeHash(stream);
					StringBuilder builder = new StringBuilder();
					for (int i = 0; i < hash.Length; i++)
					{
						builder.Append(hash[i].ToString("x2"));
					}
					return builder.ToString();
				}
			}
		}

		/// <summary>
		/// True if any process has the player's exact name; no window or handle is checked.
		/// </summary>
		private bool IsPlayerRunning()
		{
			Process[] processes = Process.GetProcesses();
			foreach(Process process in processes)
			{
				if(process.ProcessName.Equals(PLAYER_PROCESS_NAME))
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Kills every process with the player's name; an exception from Kill stops the loop and
		/// propagates to the caller.
		/// </summary>
		private void KillPlayer()
		{
			Process[] processes = Process.GetProcesses();
			foreach (Process process in processes)
			{
				if (process.ProcessName.Equals(PLAYER_PROCESS_NAME))
				{
					process.Kill();
				}
			}
		}

		private static string InvisibleCursorIcon { get; set; }
		/// <summary>
		/// Loads invisible.cur from the executable's folder and installs it as the normal arrow
		/// system-wide, so the pointer is invisible in every application until RestoreCursor runs.
		/// </summary>
		private void HideCursor()
		{
			var path = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
			InvisibleCursorIcon = Path.Combine(path, "invisible.cur");
			IntPtr invisibleCursor = LoadCursorFromFile(InvisibleCursorIcon);
			bool res = SetSystemCursor(invisibleCursor, OCR_NORMAL);
			Logger.Info(log, string.Format("HideCursor finished. SetSystemCursor: {0}", res));
		}

		public void RestoreCursor()
		{
			// SetSystemCursor takes the cursor it is given and destroys it, so the shared arrow
			// from LoadCursor is copied first.
			bool res = SetSystemCursor(CopyIcon(LoadCursor(IntPtr.Zero, IDC_ARROW)), OCR_NORMAL);
			Logger.Info(log, string.Format("RestoreCursor finished. SetSystemCursor: {0}", res));
		}

		public void RestoreTaskbar()
		{
			Taskbar.Show();
		}

		/// <summary>
		/// OCR_NORMAL names the system cursor slot being replaced and IDC_ARROW names the stock
		/// resource loaded to restore it; both have the value 32512.
		/// </summary>
		const uint OCR_NORMAL = 32512;
		const uint OCR_WAIT = 32514; // busy cursor
		const uint IDC_ARROW = 32512; // arrow cursor

		/// <summary>
		/// Does nothing when hideWindow is set. Otherwise it caches the main window of the first
		/// player process that has one, then positions and focuses it. If no window is found the
		/// handle stays zero and FocusWithHandle does nothing.
		/// </summary>
		private void FocusPlayer()
		{
			if (hideWindow)
			{
				return;
			}

			if (playerHandle == IntPtr.Zero)
			{
				Process[] processes = Process.GetProcesses();
				foreach (Process process in processes)
				{
					if (process.ProcessName.Equals(PLAYER_PROCESS_NAME))
					{
						Logger.Info(log, string.Format("FocusPlayer found player with pid: {0}", process.Id));

						// then the handle
						int maxTries = 50;
						int tries = 0;
						// Polls while tries runs from 0 to 50 and stops once it reaches 51: 51
						// waits of 100 ms, about 5.1 seconds, because a just-started process may
						// not have created its window yet.
						while (process.MainWindowHandle == IntPtr.Zero)
						{
							if(tries > maxTries)
							{
								break;
							}
							process.Refresh();
							Thread.Sleep(100);
							tries++;
						}
						if (process.MainWindowHandle == IntPtr.Zero)
						{
							Logger.Info(log, string.Format("FocusPlayer couldn't get MainWindowHandle for process {0}", process.Id));
							// Moves on to the next process with the same name rather than caching
							// a zero handle.
							continue;
						}

						playerHandle = process.MainWindowHandle;
						Logger.Info(log, string.Format("FocusPlayer found player handle {0} for process {1}", playerHandle, process.Id));
						break;
					}
				}
			}

			FocusWithHandle(playerHandle);
		}

		/// <summary>
		/// Positions the window on every call. Unless disableWindowFocus is set, it then brings the
		/// window forward in up to two stages, the second only if the first left another window in
		/// front.
		/// </summary>
		private void FocusWithHandle(IntPtr hWnd)
		{
			if (hWnd != IntPtr.Zero)
			{
				// focus and position the player
				UpdateWindowPosition(hWnd);

				// we need this for the case when CortexPlayer is focussed but hidden behind another window
				if (!disableWindowFocus)
				{
					IntPtr foregroundWindow = GetForegroundWindow();
					// With IntPtr.Zero for the process-id output, these calls return thread ids,
					// which is what AttachThreadInput takes.
					uint foregroundWindowProcess = GetWindowThreadProcessId(foregroundWindow, IntPtr.Zero);
					uint playerProcess = GetWindowThreadProcessId(hWnd, IntPtr.Zero);

					// Sharing input state with the foreground thread lets SetForegroundWindow
					// succeed for another process's window; the attachment is undone right after.
					bool foregroundWindowAttachSucceeded = AttachThreadInput(playerProcess, foregroundWindowProcess, true);
					if (foregroundWindowAttachSucceeded)
					{
						BringWindowToTop(hWnd);
						SetForegroundWindow(hWnd);
						AttachThreadInput(playerProcess, foregroundWindowProcess, false);
					}

					// still not there? try the more brute force strategy
					if (GetForegroundWindow() != hWnd)
					{
						uint foregroundLockTimeout = 0;
						// The current timeout is saved, set to zero for the calls below and
						// restored at the end, so the system setting is left as it was.
						SystemParametersInfo(SPI_GETFOREGROUNDLOCKTIMEOUT, 0, ref foregroundLockTimeout, 0);
						SystemParametersInfo(SPI_SETFOREGROUNDLOCKTIMEOUT, 0, IntPtr.Zero, SPIF_SENDCHANGE);
						LockSetForegroundWindow(2);
						AllowSetForegroundWindow(UInt32.MaxValue);
						BringWindowToTop(hWnd);
						SetForegroundWindow(hWnd);
						ShowWindow(hWnd, SW_SHOWNORMAL);
						SetFocus(hWnd);
						SystemParametersInfo(SPI_SETFOREGROUNDLOCKTIMEOUT, 0, new IntPtr(foregroundLockTimeout), SPIF_SENDCHANGE);
					}
				}
			}
		}

		/// <summary>
		/// Always sets SWP_SHOWWINDOW and makes the window topmost unless disableWindowAlwaysOnTop
		/// adds SWP_NOZORDER. If any geometry value is nonzero, all four are applied, so
		/// --window-width=800 alone puts the window at 0,0 with size 800x0.
		/// </summary>
		private void UpdateWindowPosition(IntPtr hWnd)
		{
			uint flags = SWP_SHOWWINDOW;
			if(disableWindowAlwaysOnTop)
			{
				flags |= SWP_NOZORDER;
			}
			if(windowX == 0 && windowY == 0 && windowWidth == 0 && windowHeight == 0)
			{
				flags |= SWP_NOSIZE | SWP_NOMOVE;
			}
			SetWindowPos(hWnd, HWND_TOPMOST, windowX, windowY, windowWidth, windowHeight, flags);
		}
	}

	/// <summary>
	/// JSON shape of each log line; Line is written under the key message.
	/// </summary>
	[DataContract]
	public class LogMessage
	{
		public LogMessage() { }

		[DataMember(Name = "level")]
		public string Level { get; set; }
		[DataMember(Name = "message")]
		public string Line { get; set; }
		[DataMember(Name = "timestamp")]
		public string Timestamp { get; set; }
		[DataMember(Name = "tag")]
		public string Tag { get; set; }
	}

	public static class Logger
	{
		public static void Info(ILog log, string message)
		{
			Log(log, "info", message);
		}
		public static void Debug(ILog log, string message)
		{
			Log(log, "debug", message);
		}
		public static void Warn(ILog log, string message)
		{
			Log(log, "warn", message);
		}
		/// <summary>
		/// Only the exception's message is logged, without its type or stack trace.
		/// </summary>
		public static void Error(ILog log, Exception ex)
		{
			Log(log, "error", ex.Message);
		}
		/// <summary>
		/// Serializes the level, the message, a UTC timestamp to the millisecond and a fixed tag
		/// into one JSON object. The object is written through log4net at Info, so the real level
		/// appears only inside the JSON.
		/// </summary>
		public static void Log(ILog log, string level, string message)
		{
			// create log message
			DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(LogMessage));
			MemoryStream stream = new MemoryStream();
			ser.WriteObject(stream, new LogMessage
			{
				Level = level,
				Line = message,
				Timestamp = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ"),
				Tag = "CortexUpdater",
			});
			stream.Position = 0;
			StreamReader reader = new StreamReader(stream);
			log.Info(reader.ReadToEnd());
			reader.Close();
			stream.Close();
		}
	}
}
