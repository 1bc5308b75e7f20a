using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace CaldaRa
{
	public delegate void LocationChangedEventHandler(object sender, LocationChangedEventArgs args);

	public delegate void DeviceStateChangedEventHandler(object sender, DeviceStateChangedEventArgs args);

	public class LocationChangedEventArgs : EventArgs
	{
		private GpsPosition position;

		public LocationChangedEventArgs(GpsPosition position)
		{
			this.position = position;
		}

		public GpsPosition Position
		{
			get { return position; }
		}
	}

	/// <summary>
	/// GPS_POSITION of the GPS Intermediate Driver, as far as the fields the program reads.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	public class GpsPosition
	{
		internal const int GPS_VALID_LATITUDE = 0x00000002;
		internal const int GPS_VALID_LONGITUDE = 0x00000004;

		internal int dwVersion = 1;
		internal int dwSize = Marshal.SizeOf(typeof(GpsPosition));
		internal int dwValidFields;
		internal int dwFlags;
		internal short stUTCTimeYear;
		internal short stUTCTimeMonth;
		internal short stUTCTimeDayOfWeek;
		internal short stUTCTimeDay;
		internal short stUTCTimeHour;
		internal short stUTCTimeMinute;
		internal short stUTCTimeSecond;
		internal short stUTCTimeMilliseconds;
		public double dblLatitude;
		public double dblLongitude;

		public bool LatitudeValid
		{
			get { return (dwValidFields & GPS_VALID_LATITUDE) != 0; }
		}

		public bool LongitudeValid
		{
			get { return (dwValidFields & GPS_VALID_LONGITUDE) != 0; }
		}
	}

	/// <summary>
	/// GPS_DEVICE of the GPS Intermediate Driver.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
	public class GpsDeviceState
	{
		internal int dwVersion = 1;
		internal int dwSize = Marshal.SizeOf(typeof(GpsDeviceState));
		internal int dwServiceState;
		internal int dwDeviceState;
		internal long ftLastDataReceived;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
		internal string szGPSDriverPrefix;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
		internal string szGPSMultiplexPrefix;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
		internal string szGPSFriendlyName;

		public string FriendlyName
		{
			get { return szGPSFriendlyName; }
		}
	}

	/// <summary>
	/// GPS reception through the GPS Intermediate Driver (gpsapi.dll). A thread of its own asks the
	/// driver about once a second and raises LocationChanged and DeviceStateChanged.
	/// </summary>
	public class Gps
	{
		[DllImport("gpsapi.dll")]
		private static extern IntPtr GPSOpenDevice(IntPtr hNewLocationData, IntPtr hDeviceStateChange, string szDeviceName, int dwFlags);

		[DllImport("gpsapi.dll")]
		private static extern int GPSCloseDevice(IntPtr hGPSDevice);

		[DllImport("gpsapi.dll")]
		private static extern int GPSGetPosition(IntPtr hGPSDevice, IntPtr pGPSPosition, int dwMaximumAge, int dwFlags);

		[DllImport("gpsapi.dll")]
		private static extern int GPSGetDeviceState(IntPtr pGPSDevice);

		private IntPtr m_hGpsDevice = IntPtr.Zero;
		private object m_tLock = new object();
		private ManualResetEvent m_tStopEvent;

		public event LocationChangedEventHandler LocationChanged;

		public event DeviceStateChangedEventHandler DeviceStateChanged;

		public bool Opened
		{
			get { return m_hGpsDevice != IntPtr.Zero; }
		}

		public void Open()
		{
			lock (m_tLock)
			{
				if (Opened)
					return;
				m_hGpsDevice = GPSOpenDevice(IntPtr.Zero, IntPtr.Zero, null, 0);
				if (!Opened)
					return;
				m_tStopEvent = new ManualResetEvent(false);
			}

			Thread tThread = new Thread(new ParameterizedThreadStart(PollThread));
			tThread.IsBackground = true;
			tThread.Start(m_tStopEvent);
		}

		/// <summary>
		/// Stops the polling thread without waiting for it, so that it returns even while an event
		/// handler waits for the calling thread.
		/// </summary>
		public void Close()
		{
			lock (m_tLock)
			{
				if (!Opened)
					return;
				m_tStopEvent.Set();
				GPSCloseDevice(m_hGpsDevice);
				m_hGpsDevice = IntPtr.Zero;
			}
		}

		/// <summary>
		/// Returns the newest position that is not older than tMaximumAge; a zero age sets no limit.
		/// Returns null when the device is closed or the driver fails.
		/// </summary>
		public GpsPosition GetPosition(TimeSpan tMaximumAge)
		{
			int iMaximumAge = tMaximumAge == TimeSpan.Zero ? -1 : (int)tMaximumAge.TotalMilliseconds;
			GpsPosition tPosition = new GpsPosition();
			IntPtr pPosition = Marshal.AllocHGlobal(tPosition.dwSize);
			try
			{
				Marshal.StructureToPtr(tPosition, pPosition, false);
				lock (m_tLock)
				{
					if (!Opened || GPSGetPosition(m_hGpsDevice, pPosition, iMaximumAge, 0) != 0)
						return null;
				}
				Marshal.PtrToStructure(pPosition, tPosition);
				return tPosition;
			}
			finally
			{
				Marshal.FreeHGlobal(pPosition);
			}
		}

		private GpsDeviceState GetDeviceState()
		{
			GpsDeviceState tDeviceState = new GpsDeviceState();
			IntPtr pDeviceState = Marshal.AllocHGlobal(tDeviceState.dwSize);
			try
			{
				Marshal.StructureToPtr(tDeviceState, pDeviceState, false);
				if (GPSGetDeviceState(pDeviceState) != 0)
					return null;
				Marshal.PtrToStructure(pDeviceState, tDeviceState);
				return tDeviceState;
			}
			finally
			{
				Marshal.FreeHGlobal(pDeviceState);
			}
		}

		private void PollThread(object tState)
		{
			ManualResetEvent tStopEvent = (ManualResetEvent)tState;
			do
			{
				try
				{
					GpsDeviceState tDeviceState = GetDeviceState();
					DeviceStateChangedEventHandler tDeviceStateChanged = DeviceStateChanged;
					if (tDeviceState != null && tDeviceStateChanged != null && !tStopEvent.WaitOne(0))
						tDeviceStateChanged(this, new DeviceStateChangedEventArgs(tDeviceState));

					// read after the state's handlers ran, so that the event carries the newest fix
					GpsPosition tPosition = GetPosition(TimeSpan.Zero);
					LocationChangedEventHandler tLocationChanged = LocationChanged;
					if (tPosition != null && tLocationChanged != null && !tStopEvent.WaitOne(0))
						tLocationChanged(this, new LocationChangedEventArgs(tPosition));
				}
				catch (Exception)
				{
					// a handler's form may be gone once the device was closed
					if (!tStopEvent.WaitOne(0))
						throw;
				}
			}
			while (!tStopEvent.WaitOne(1000));
		}
	}
}
