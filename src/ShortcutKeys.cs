/*
 * Supplies the application context whose hidden native window receives two global hotkeys, Ctrl+M
 * to restore the normal cursor and Ctrl+T to show the taskbar, and forwards them to
 * Program.Controller. HotKey registers the keys on its own handle and raises HotkeyPressed with
 * the id that WM_HOTKEY carries. It unregisters them when that handle is destroyed at application
 * exit.
 */
using log4net;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace CortexUpdate
{
	public class UpdaterContext : ApplicationContext
	{
		private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

		/// <summary>
		/// Each id is passed to RegisterHotKey and then matched against the id that WM_HOTKEY
		/// delivers.
		/// </summary>
		public const int TOGGLE_MOUSE_HOTKEY_ID = 1;
		public const int TOGGLE_TASKBAR_HOTKEY_ID = 2;

		HotKey hotkeys;

		public UpdaterContext()
		{
			hotkeys = new HotKey();
			hotkeys.HotkeyPressed += new HotKey.HotkeyDelegate(hotkeys_HotkeyPressed);
		}

		void hotkeys_HotkeyPressed(int id)
		{
			switch (id)
			{
				case TOGGLE_MOUSE_HOTKEY_ID:
					Logger.Info(log, "Hotkey pressed, will try to restore the cursor.");
					Program.Controller.RestoreCursor();
					break;
				case TOGGLE_TASKBAR_HOTKEY_ID:
					Logger.Info(log, "Hotkey pressed, will try to restore the taskbar.");
					Program.Controller.RestoreTaskbar();
					break;
			}
		}
	}

	public class HotKey : NativeWindow
	{
		private const int WM_HOTKEY = 786;
		private const int WM_DESTROY = 2;
		private const int MOD_CONTROL = 2;

		[DllImport("user32.dll")]
		public static extern bool RegisterHotKey(IntPtr hWnd, int id, int fsModifiers, int vlc);
		[DllImport("user32.dll")]
		public static extern bool UnregisterHotKey(IntPtr hWnd, int id);

		private List<int> hotkeyIds = new List<int>();

		public HotKey()
		{
			// A handle with default create params gives a window without WS_VISIBLE that exists
			// only to receive WM_HOTKEY.
			CreateHandle(new CreateParams { Caption = "" });

			Application.ApplicationExit += new EventHandler(Application_ApplicationExit);

			RegisterCombo(UpdaterContext.TOGGLE_MOUSE_HOTKEY_ID, MOD_CONTROL, (int)Keys.M);
			RegisterCombo(UpdaterContext.TOGGLE_TASKBAR_HOTKEY_ID, MOD_CONTROL, (int)Keys.T);
		}

		private void RegisterCombo(int id, int fsModifiers, int vlc)
		{
			// Only ids that registered are kept, so a combination already taken elsewhere is
			// skipped and never unregistered.
			if (RegisterHotKey(Handle, id, fsModifiers, vlc))
			{
				hotkeyIds.Add(id);
			}
		}

		void Application_ApplicationExit(object sender, EventArgs e)
		{
			try { DestroyHandle(); } catch { }
		}

		public delegate void HotkeyDelegate(int id);
		public event HotkeyDelegate HotkeyPressed;
		protected override void WndProc(ref Message m)
		{
			switch (m.Msg)
			{
				case WM_HOTKEY:
					if (HotkeyPressed != null)
						HotkeyPressed(m.WParam.ToInt32());
					break;
				case WM_DESTROY:
					foreach (int id in hotkeyIds)
					{
						UnregisterHotKey(Handle, id);
					}
					break;
			}
			base.WndProc(ref m);
		}
	}
}
