/*
 * Hides or shows the Windows taskbar by changing its app-bar state through SHAppBarMessage on the
 * Shell_TrayWnd window. Hide sets auto-hide and Show sets always-on-top without auto-hide. Both
 * first clear the state to zero and then set the new one.
 */
using System.Runtime.InteropServices;

namespace CortexUpdate
{
	public class Taskbar
	{
		[DllImport("user32.dll")]
		private static extern int FindWindow(string className, string windowText);

		/// <summary>
		/// https://msdn.microsoft.com/en-us/library/windows/desktop/bb762108%28v=vs.85%29.aspx
		/// </summary>
		private enum AppBarMessages : int
		{
			New = 0x00,
			Remove = 0x01,
			QueryPos = 0x02,
			SetPos = 0x03,
			GetState = 0x04,
			GetTaskBarPos = 0x05,
			Activate = 0x06,
			GetAutoHideBar = 0x07,
			SetAutoHideBar = 0x08,
			WindowPosChanged = 0x09,
			SetState = 0xa,
		}

		/// <summary>
		/// https://msdn.microsoft.com/en-us/library/windows/desktop/bb762108%28v=vs.85%29.aspx
		/// </summary>
		private enum AppBarStates : int
		{
			AutoHide = 0x01,
			AlwaysOnTop = 0x02,
		}

		/// <summary>
		/// Mirrors the shell's APPBARDATA; cbSize must hold the marshalled size, and lParam carries
		/// the state for SetState.
		/// </summary>
		private struct APPBARDATA
		{
			public uint cbSize;
			public System.IntPtr hWnd;
			public uint uCallbackMessage;
			public uint uEdge;
			public System.Drawing.Rectangle rc;
			public int lParam;
		}

		[DllImport("shell32.dll")]
		private static extern uint SHAppBarMessage(uint dwMessage, ref APPBARDATA pData);

		/// <summary>
		/// Private constructor; only the static methods are used.
		/// </summary>
		private Taskbar() { }

		public static void Show()
		{
			// Shell_TrayWnd is the window class of the primary taskbar.
			int hwnd = FindWindow("Shell_TrayWnd", string.Empty);

			APPBARDATA msgData = new APPBARDATA();
			msgData.cbSize = (uint)Marshal.SizeOf(msgData);
			msgData.hWnd = new System.IntPtr(hwnd);
			msgData.lParam = 0;
			SHAppBarMessage((uint)AppBarMessages.SetState, ref msgData);

			msgData = new APPBARDATA();
			msgData.cbSize = (uint)Marshal.SizeOf(msgData);
			msgData.hWnd = new System.IntPtr(hwnd);
			msgData.lParam = (int)AppBarStates.AlwaysOnTop;
			SHAppBarMessage((uint)AppBarMessages.SetState, ref msgData);
		}

		public static void Hide()
		{
			int hwnd = FindWindow("Shell_TrayWnd", string.Empty);

			APPBARDATA msgData = new APPBARDATA();
			msgData.cbSize = (uint)Marshal.SizeOf(msgData);
			msgData.hWnd = new System.IntPtr(hwnd);
			msgData.lParam = 0;
			uint state = SHAppBarMessage((uint)AppBarMessages.GetState, ref msgData);
			// Only an exact AutoHide result skips the change. A state of 3, auto-hide plus
			// always-on-top, differs from 1, so the bar is cleared and then set to auto-hide
			// alone.
			if (state != (uint)AppBarStates.AutoHide)
			{
				msgData = new APPBARDATA();
				msgData.cbSize = (uint)Marshal.SizeOf(msgData);
				msgData.hWnd = new System.IntPtr(hwnd);
				msgData.lParam = 0;
				SHAppBarMessage((uint)AppBarMessages.SetState, ref msgData);

				msgData = new APPBARDATA();
				msgData.cbSize = (uint)Marshal.SizeOf(msgData);
				msgData.hWnd = new System.IntPtr(hwnd);
				msgData.lParam = (int)AppBarStates.AutoHide;
				SHAppBarMessage((uint)AppBarMessages.SetState, ref msgData);
			}
		}
	}
}
