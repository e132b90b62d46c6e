// Stand-in for the DSI camera's driver library (namespace Dsi), with only what DSI.cs calls. The
// device is simulated: a colour CCD (cyan, yellow, green and magenta cells in the layout that
// ValvinexImage's colour algorithms decode) looking at a star field. Any name opens a device of
// its own; its 64-byte EEPROM starts erased (0xFF) and is kept per name for the life of the
// process, as a real device keeps it between openings.
// GetImage raises NotifyAbortable and NotifyExposing, waits the exposure (AbortExposure ends the
// wait with ExposureAbortedException) and reads the chip out as two interlaced fields of 2-byte
// samples, high byte first, in buffers the device owns until the next GetImage or Dispose:
//   rows, cols        lines and samples of the whole readout; each field holds rows / 2 lines
//   even, odd         the fields of readout lines 1, 3, 5... and 0, 2, 4... (counted from 0)
//   hOffset, vOffset  sample and line where the image area starts (shielded columns and dummy
//                     lines before it hold only the bias)
//   bpPixel           bytes per sample
//   xDim, yDim        lines and pixels per line of the image area
//   nChPix, nChPLn    pixel count and line count of the image area
// A sample is bias (set by Offset) + electrons * (1 + Gain / 8) + noise; the electrons follow
// the exposure time and every frame has its own noise and a small drift of the field.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;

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
		// One camera is attached.
		public static string[] GetDeviceNames()
		{
			return new string[] {"usb-0"};
		}
	}

	public class DsiDevice : IDisposable
	{
		private const int width = 508, height = 488, hOff = 24, vOff = 4;
		private const int cols = hOff + width + 8, rows = vOff + height + 2;
		private const int eepromSize = 64;
		private static Dictionary<string, byte[]> eeproms = new Dictionary<string, byte[]>();

		public event DsiDeviceNotifyBool NotifyAbortable;
		public event DsiDeviceNotifyBool NotifyExposing;
		public event DsiDeviceNotifyBool NotifyRemoved;

		private byte[] eeprom;
		private double[,] stars;	// x, y, peak electrons per second, red, blue (green is 1)
		private Random noise = new Random();
		private ManualResetEvent aborted = new ManualResetEvent(false);
		private bool exposing;
		private int frame;
		private IntPtr evenField, oddField;
		private bool ready;

		public DsiDevice(string name, bool x)
		{
			lock (eeproms)
			{
				if (!eeproms.TryGetValue(name, out eeprom))
				{
					eeprom = new byte[eepromSize];
					for (int i = 0; i < eepromSize; i++)
						eeprom[i] = 0xFF;
					eeproms[name] = eeprom;
				}
			}
			int seed = 0;
			foreach (char c in name)
				seed = seed * 31 + c;
			Random r = new Random(seed);
			stars = new double[60, 5];
			for (int i = 0; i < 60; i++)
			{
				stars[i, 0] = 10 + r.NextDouble() * (width - 20);
				stars[i, 1] = 10 + r.NextDouble() * (height - 20);
				stars[i, 2] = 2e4 * Math.Pow(100, r.NextDouble());
				stars[i, 3] = 0.6 + r.NextDouble() * 0.8;
				stars[i, 4] = 2 - stars[i, 3];
			}
			evenField = Marshal.AllocHGlobal(rows / 2 * cols * 2);
			oddField = Marshal.AllocHGlobal(rows / 2 * cols * 2);
		}

		public void Open()
		{
			ready = true;
		}

		public void Close()
		{
			ready = false;
		}

		public void Dispose()
		{
			ready = false;
			Marshal.FreeHGlobal(evenField);
			Marshal.FreeHGlobal(oddField);
			evenField = oddField = IntPtr.Zero;
		}

		public uint ExposureTime {get; set;}	// 1/10000 s
		public uint Gain {get; set;}	// 0..63
		public uint Offset {get; set;}	// 0..255 raise the bias, 256 + n lowers it by n

		public DsiBusSpeeds BusSpeed
		{
			get{return DsiBusSpeeds.DsiBusSpeed480Mbs;}
		}

		public int FirmwareVersion
		{
			get{return 104;}
		}

		public bool DeviceReady
		{
			get{return ready;}
		}

		public DsiReadoutSpeed ReadoutSpeed {get; set;}
		public ushort NormalModeReadoutDelay {get; set;}	// ms added to a normal speed readout
		public DsiReadoutMode ReadoutMode {get; set;}
		public DsiVddMode VddMode {get; set;}	// powered during the exposure, the amplifier glows
		public DsiFlushMode FlushMode {get; set;}

		public byte[] GetEepromData(int offset, int length)
		{
			byte[] data = new byte[length];
			lock (eeprom)
				Array.Copy(eeprom, offset, data, 0, length);
			return data;
		}

		public void SetEepromData(byte[] data, int offset)
		{
			lock (eeprom)
				Array.Copy(data, 0, eeprom, offset, data.Length);
		}

		public void GetImage(out IntPtr even, out IntPtr odd, out int rows, out int cols, out int hOffset, out int vOffset,
			out int bpPixel, out int xDim, out int yDim, out int nChPix, out int nChPLn)
		{
			double seconds = ExposureTime / 10000.0;
			lock (aborted)
			{
				aborted.Reset();
				exposing = true;
			}
			Notify(NotifyAbortable, true);
			Notify(NotifyExposing, true);
			bool stopped = aborted.WaitOne(TimeSpan.FromTicks(ExposureTime * 1000L));
			lock (aborted)
				exposing = false;
			Notify(NotifyExposing, false);
			Notify(NotifyAbortable, false);
			if (stopped)
				throw new DsiDeviceException(DsiDeviceError.ExposureAbortedException, "Exposure aborted");
			if (ReadoutSpeed == DsiReadoutSpeed.NormalSpeed)
				Thread.Sleep(NormalModeReadoutDelay);
			ReadOut(Expose(seconds));
			even = evenField;
			odd = oddField;
			rows = DsiDevice.rows;
			cols = DsiDevice.cols;
			hOffset = hOff;
			vOffset = vOff;
			bpPixel = 2;
			xDim = height;
			yDim = width;
			nChPix = width * height;
			nChPLn = height;
		}

		private void Notify(DsiDeviceNotifyBool handler, bool val)
		{
			if (handler != null)
				handler(this, val);
		}

		// Electrons gathered by each cell of the image area: a reddish sky, the stars (shifted a
		// little each frame) and, with Vdd on, the glow of the amplifier at the first corner.
		private double[] Expose(double seconds)
		{
			double[] e = new double[width * height];
			double dx = Math.Sin(frame * 0.7) * 0.5, dy = Math.Cos(frame * 0.3) * 0.5;
			frame++;
			for (int y = 0; y < height; y++)
			{
				for (int x = 0; x < width; x++)
				{
					double glow = VddMode == DsiVddMode.OnDuringExposure ? 4e4 * Math.Exp(-(x + y) / 30.0) : 0;
					e[y * width + x] = seconds * (2000 * Filter(x, y, 1.3, 0.7) + glow);
				}
			}
			for (int i = 0; i < stars.GetLength(0); i++)
			{
				double sx = stars[i, 0] + dx, sy = stars[i, 1] + dy;
				for (int y = (int)sy - 4; y <= (int)sy + 4; y++)
				{
					for (int x = (int)sx - 4; x <= (int)sx + 4; x++)
					{
						double r2 = (x - sx) * (x - sx) + (y - sy) * (y - sy);
						e[y * width + x] += seconds * stars[i, 2] * Math.Exp(-r2 / 2.9) * Filter(x, y, stars[i, 3], stars[i, 4]);
					}
				}
			}
			return e;
		}

		// Share of light of colour (red, 1, blue) that the cell at x, y passes: rows 0 and 2 of
		// every four hold yellow and cyan, row 1 green and magenta, row 3 magenta and green.
		private static double Filter(int x, int y, double red, double blue)
		{
			bool odd = x % 2 != 0;
			switch (y % 4)
			{
				case 1:
					return odd ? (red + blue) / 2 : 1;
				case 3:
					return odd ? 1 : (red + blue) / 2;
				default:
					return odd ? (1 + blue) / 2 : (red + 1) / 2;
			}
		}

		private void ReadOut(double[] e)
		{
			int off = (int)(Offset & 0xFF);
			double bias = 4096 + 16 * ((Offset & 0x100) != 0 ? -off : off);
			double adu = 1 + Gain / 8.0;
			byte[][] fields = {new byte[rows / 2 * cols * 2], new byte[rows / 2 * cols * 2]};
			for (int r = 0; r < rows; r++)
			{
				byte[] field = fields[r % 2];
				for (int c = 0; c < cols; c++)
				{
					int x = c - hOff, y = r - vOff;
					double el = (x >= 0 && x < width && y >= 0 && y < height) ? e[y * width + x] : 0;
					// Shot and read noise, Gaussian by Box-Muller
					double g = Math.Sqrt(-2 * Math.Log(1 - noise.NextDouble())) * Math.Cos(2 * Math.PI * noise.NextDouble());
					double v = Math.Round(bias + adu * (el + g * Math.Sqrt(el)) + 6 * g);
					ushort s = (ushort)Math.Max(0, Math.Min(65535, v));
					int i = (r / 2 * cols + c) * 2;
					field[i] = (byte)(s >> 8);
					field[i + 1] = (byte)s;
				}
			}
			Marshal.Copy(fields[1], 0, evenField, fields[1].Length);
			Marshal.Copy(fields[0], 0, oddField, fields[0].Length);
		}

		public void ResetDevice()
		{
			aborted.Reset();
		}

		public void AbortExposure()
		{
			lock (aborted)
			{
				if (exposing)
					aborted.Set();
			}
		}
	}
}
