using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using Microsoft.Win32;

namespace IXMELIX
{
	/// <summary>
	/// Tells the program about sleep and wake-up (power mode changes) and about removed devices
	/// (WM_DEVICECHANGE of the main window): a removed port is the turntable stage, a removed
	/// video capture device a camera.
	/// </summary>
	internal class SystemListener
	{
		private const int WM_DEVICECHANGE = 0x0219;
		private const int DBT_DEVICEREMOVECOMPLETE = 0x8004;
		private const int DBT_DEVTYP_PORT = 3;
		private const int DBT_DEVTYP_DEVICEINTERFACE = 5;
		// KSCATEGORY_CAPTURE: video capture devices
		private static readonly Guid CaptureDeviceClass = new Guid("65E8773D-8F56-11D0-A3B9-00A0C9223196");

		[StructLayout(LayoutKind.Sequential)]
		private struct DEV_BROADCAST_DEVICEINTERFACE
		{
			public int dbcc_size;
			public int dbcc_devicetype;
			public int dbcc_reserved;
			public Guid dbcc_classguid;
			public short dbcc_name;
		}

		[DllImport("user32.dll", SetLastError = true)]
		private static extern IntPtr RegisterDeviceNotification(IntPtr recipient, ref DEV_BROADCAST_DEVICEINTERFACE filter, int flags);

		public event Action OnSleep;
		public event Action OnWakeup;
		public event Action OnStageRemoved;
		public event Action OnCameraRemoved;

		private Window m_mainwnd;

		public SystemListener(Window mainwnd)
		{
			m_mainwnd = mainwnd;
			SystemEvents.PowerModeChanged += PowerModeChanged;

			// ports are announced to every top-level window; capture devices only once registered
			IntPtr hwnd = new WindowInteropHelper(mainwnd).EnsureHandle();
			HwndSource.FromHwnd(hwnd).AddHook(WndProc);
			DEV_BROADCAST_DEVICEINTERFACE filter = new DEV_BROADCAST_DEVICEINTERFACE();
			filter.dbcc_size = Marshal.SizeOf(filter);
			filter.dbcc_devicetype = DBT_DEVTYP_DEVICEINTERFACE;
			filter.dbcc_classguid = CaptureDeviceClass;
			RegisterDeviceNotification(hwnd, ref filter, 0);
		}

		private void PowerModeChanged(object sender, PowerModeChangedEventArgs e)
		{
			// raised on a system thread; the handlers run on the UI thread
			Action handler = e.Mode == PowerModes.Suspend ? OnSleep : e.Mode == PowerModes.Resume ? OnWakeup : null;
			if (handler != null)
				m_mainwnd.Dispatcher.BeginInvoke(handler);
		}

		private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
		{
			if (msg == WM_DEVICECHANGE && wParam.ToInt32() == DBT_DEVICEREMOVECOMPLETE && lParam != IntPtr.Zero)
			{
				// DEV_BROADCAST_HDR: size, then the device type
				int deviceType = Marshal.ReadInt32(lParam, 4);
				Action handler = deviceType == DBT_DEVTYP_PORT ? OnStageRemoved :
					deviceType == DBT_DEVTYP_DEVICEINTERFACE ? OnCameraRemoved : null;
				handler?.Invoke();
			}
			return IntPtr.Zero;
		}
	}
}
