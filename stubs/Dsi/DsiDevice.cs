// Stand-in for the DSI camera's driver library (namespace Dsi). SKELETON: to be filled in.
using System;

namespace Dsi
{
	public enum DsiBusSpeeds {DsiBusSpeed12Mbs, DsiBusSpeed480Mbs};
	public enum DsiReadoutSpeed {NormalSpeed, FastSpeed};
	public enum DsiReadoutMode {StreamMode, InterTimeExposureMode};
	public enum DsiVddMode {OnDuringExposure, OffDuringExposure};
	public enum DsiFlushMode {NormalFlush};
	public enum DsiDeviceError {ForceResetException, ExposureAbortedException};

	public delegate void DsiDeviceNotifyBool(DsiDevice sender, bool val);

	public class DsiDeviceException : Exception
	{
		public DsiDeviceError Error;
		public DsiDeviceException(DsiDeviceError error, string message) : base(message)
		{
			Error = error;
		}
	}

	public static class Util
	{
		public static string[] GetDeviceNames()
		{
			throw new NotImplementedException();
		}
	}

	public class DsiDevice : IDisposable
	{
		public event DsiDeviceNotifyBool NotifyAbortable;
		public event DsiDeviceNotifyBool NotifyExposing;
		public event DsiDeviceNotifyBool NotifyRemoved;

		public DsiDevice(string name, bool x) {}
		public void Open() {}
		public void Close() {}
		public void Dispose() {}
		public uint ExposureTime {get; set;}
		public uint Gain {get; set;}
		public uint Offset {get; set;}
		public DsiBusSpeeds BusSpeed {get; set;}
		public int FirmwareVersion {get; set;}
		public bool DeviceReady {get; set;}
		public DsiReadoutSpeed ReadoutSpeed {get; set;}
		public ushort NormalModeReadoutDelay {get; set;}
		public DsiReadoutMode ReadoutMode {get; set;}
		public DsiVddMode VddMode {get; set;}
		public DsiFlushMode FlushMode {get; set;}
		public byte[] GetEepromData(int offset, int length) { throw new NotImplementedException(); }
		public void SetEepromData(byte[] data, int offset) { throw new NotImplementedException(); }
		public void GetImage(out IntPtr even, out IntPtr odd, out int rows, out int cols, out int hOffset, out int vOffset,
			out int bpPixel, out int xDim, out int yDim, out int nChPix, out int nChPLn) { throw new NotImplementedException(); }
		public void ResetDevice() {}
		public void AbortExposure() {}
	}
}
