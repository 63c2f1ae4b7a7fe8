/*
 * xUnit tests that start the real updater with different flags files and check its JSON log and
 * its stderr desktop output. They cover the startup settings, the watchdog exit, the focus and
 * hide-cursor timers, the taskbar changes and the hotkeys. Each test owns an Updater, whose
 * Dispose kills the process and any players, and waits by polling for log lines or output rather
 * than sleeping a fixed time.
 */
using System.Diagnostics;
using System.IO;
using Xunit;

namespace CortexUpdate.Tests
{
	/// <summary>Start, settings, disabling the watchdog, the player's window, cursor, taskbar and hotkeys.</summary>
	public class DesktopTests
	{
		[Fact]
		public void Start_CreatesTheControllerAndRegistersTheHotkeys()
		{
			using (var updater = new Updater())
			{
				// The defaults are 5, 120 and 60 seconds, logged in milliseconds; only this prefix
				// of the settings line is matched.
				updater.WaitForLog("PlayerController started with windowFocusIntervalMillis: 5000, hideCursorIntervalMillis: 120000, checkPlayerIntervalMillis: 60000");
				// Waiting here gives the hotkey registration time to finish before the assertions
				// below look at the output.
				updater.WaitFor(() => updater.Desktop.Contains("hotkey 2 registered"), "the hotkeys");
				// The log can begin with a byte order mark, which is trimmed so the first JSON
				// line can be matched as a prefix.
				Assert.StartsWith("{\"level\":\"info\",\"message\":\"Updater is starting...\"", updater.Log.TrimStart('\uFEFF'));
				Assert.Contains("hotkey 1 registered", updater.Desktop);
				Assert.False(updater.Process.HasExited);
			}
		}

		[Fact]
		public void Settings_ComeFromTheFlagsFileAndAreReadAgainAfterEachPlayerCheck()
		{
			// Each argument becomes one line of the flags file and overrides one default.
			using (var updater = new Updater("--focus-window-seconds=30", "--hide-cursor-seconds=40", "--check-player-seconds=1", "--window-x=10", "--window-y=20",
				"--window-width=300", "--window-height=200", "--disable-window-focus", "--disable-window-always-on-top"))
			{
				updater.WaitForLog("PlayerController started with windowFocusIntervalMillis: 30000, hideCursorIntervalMillis: 40000, checkPlayerIntervalMillis: 1000, " +
					"disableWindowFocus: True, disableWindowAlwaysOnTop: True, windowPosition: 10,20 - 300x200.");
				// With one-second checks the first reset follows the first player check.
				updater.WaitForLog("Resetting check player timer.");
				// Rewriting the flags file must lead to another reset, which shows that the file
				// is read again after each check.
				File.WriteAllLines(updater.FlagsFile, new[] { "--check-player-seconds=2" });
				// The first reset stays in the log, so a count of 2 waits for a further one.
				updater.WaitForLog("Resetting check player timer.", 2);
			}
		}

		[Theory]
		[InlineData("--focus-window-seconds=0\n--hide-cursor-seconds=-4\n--check-player-seconds=abc\n--window-x=1.5\n--window-y=")]
		[InlineData(null)]
		public void Settings_ThatAreNotPositiveWholeNumbersOrMissing_LeaveTheDefaults(string flags)
		{
			// Null writes no flags file at all; a string becomes one flags line per setting.
			using (var updater = new Updater(flags?.Split('\n')))
			{
				updater.WaitForLog("PlayerController started with windowFocusIntervalMillis: 5000, hideCursorIntervalMillis: 120000, checkPlayerIntervalMillis: 60000, " +
					"disableWindowFocus: False, disableWindowAlwaysOnTop: False, windowPosition: 0,0 - 0x0.");
				// While the test runs, the default 60-second check should not fire, so no timer
				// reset is expected in the log.
				Assert.DoesNotContain("Resetting", updater.Log);
				// The missing-file error must appear exactly when no flags file was written.
				Assert.Equal(flags == null, updater.Log.Contains("{\"level\":\"error\",\"message\":\"Could not find file"));
			}
		}

		[Fact]
		public void DisableWatchdog_ExitsAndRestoresTheCursor()
		{
			using (var updater = new Updater("--disable-watchdog"))
			{
				// WaitForExit returns false if the process is still running after 20 seconds.
				Assert.True(updater.Process.WaitForExit(20000), "the updater exits");
				updater.WaitForLog("Updater will exit...");
				Assert.Contains("Watchdog is disabled, exiting.", updater.Log);
				// The system cursor is set back to its own id instead of the invisible cursor
				// file.
				updater.WaitFor(() => updater.Desktop.Contains("system cursor 32512 is now cursor 32512"), "the cursor restored");
			}
		}

		[Fact]
		public void FocusTimer_LooksForThePlayersWindow()
		{
			using (var updater = new Updater("--check-player-seconds=1", "--focus-window-seconds=1"))
			{
				// No player window exists, so the one-second focus timer logs the failed handle
				// lookup.
				updater.WaitForLog("FocusPlayer couldn't get MainWindowHandle for process");
			}
		}

		[Fact]
		public void HideCursorTimer_HidesTheCursorAndAutoHidesTheTaskbarOnce()
		{
			using (var updater = new Updater("--hide-cursor-seconds=1"))
			{
				// Waiting for two HideCursor runs lets the taskbar step run a second time.
				updater.WaitForLog("HideCursor finished. SetSystemCursor: True", 2);
				Assert.Contains("system cursor 32512 is now " + Path.Combine(Updater.Bin, "invisible.cur"), updater.Desktop);
				// The first run reads state 0 and switches the taskbar to auto-hide.
				Assert.Contains("shell32: taskbar state 0\nshell32: taskbar state 1 auto-hide\n", updater.Desktop);
				Assert.Equal(2, Updater.Count(updater.Desktop, "taskbar state")); // the second time it was already auto-hidden
			}
		}

		[Fact]
		public void Hotkeys_RestoreTheCursorAndTheTaskbar()
		{
			using (var updater = new Updater())
			{
				updater.WaitFor(() => updater.Desktop.Contains("hotkey 2 registered"), "the hotkeys");
				// xdotool sends a real key press; ctrl+m leads to the cursor restore and ctrl+t to
				// the taskbar restore, as the following waits show.
				Process.Start("xdotool", "key ctrl+m").WaitForExit();
				updater.WaitForLog("Hotkey pressed, will try to restore the cursor.");
				updater.WaitFor(() => updater.Desktop.Contains("system cursor 32512 is now cursor 32512"), "the cursor restored");
				Process.Start("xdotool", "key ctrl+t").WaitForExit();
				updater.WaitForLog("Hotkey pressed, will try to restore the taskbar.");
				// Restoring the taskbar sets it back to always-on-top.
				updater.WaitFor(() => updater.Desktop.Contains("shell32: taskbar state 2 always-on-top"), "the taskbar restored");
			}
		}
	}
}
