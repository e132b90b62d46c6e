/*
 * Exercises the DSI imager against named devices, reaching private fields such as the imaging
 * thread and the control dialog through reflection. Open initialises a camera; when given a sensor
 * name, it sets CCDNumber and initialises again. Frames from a colour and a mono sensor are
 * checked for size, stars and edges. Other cases cover dropping frames in the raw list,
 * reconnecting, the stored EEPROM fields, colour balance through the dialog and the property, how
 * settings land in device registers, and aborting a long exposure.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Dsi;
using Valvinex.Imager;
using Valvinex.Imaging;
using Xunit;

namespace Valvinex.Tests
{
	public class DsiTests
	{
		// Each test opens a device name of its own, so each starts from an erased EEPROM.
		static DSI Open(string device, string ccd)
		{
			DSI cam = new DSI();
			Assert.Equal(AImager.ErrorCode.NoError, cam.InitImager(device));
			// With a sensor name, CCDNumber is set on the open camera and InitImager runs again,
			// its result unchecked, before frame size and colour are looked at.
			if (ccd != null)
			{
				cam.CCDNumber = ccd;
				cam.InitImager(device);
			}
			return cam;
		}

		static double Median(IEnumerable<double> v)
		{
			double[] a = v.ToArray();
			Array.Sort(a);
			// For an even count this takes the upper of the two middle values, for example the
			// third of four; an empty sequence throws.
			return a[a.Length / 2];
		}

		static T Get<T>(object o, string field)
		{
			// Reads a private instance field by name; a wrong name makes GetField return null and
			// the call fail.
			return (T)o.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);
		}

		[Theory]
		[InlineData("ICX404AK", true)]
		[InlineData("MONO-1", false)]
		public void DsiStreamsFrames(string ccd, bool color)
		{
			// The "stream-" prefix gives each sensor row a device of its own.
			DSI cam = Open("stream-" + ccd, ccd);
			Assert.Equal(color, cam.IsColor);
			List<double[]> frames = new List<double[]>();
			int w = 0, h = 0;
			// Starts as the opposite of the expected value, so the check fails if no frame ever
			// set it.
			bool isColor = !color;
			ManualResetEvent got = new ManualResetEvent(false);
			cam.OnNewImage += delegate(object s, ImageEventArgs e)
			{
				w = e.theImage.Width;
				h = e.theImage.Height;
				isColor = e.theImage.IsColor;
				double[] px = new double[w * h];
				Marshal.Copy(e.theImage.ImageData, px, 0, px.Length);
				frames.Add(px);
				if (frames.Count == 2)
					got.Set();
			};
			cam.BeginImaging(true);
			Assert.True(got.WaitOne(5000));
			Assert.Equal(AImager.ErrorCode.NoError, cam.AbortImaging());
			cam.Dispose();
			// 508 pixels a line, widened by 1 / hScale less 4 and rounded up to a multiple of 4
			Assert.Equal(648, w);
			Assert.Equal(488, h);
			Assert.Equal(color, isColor);
			double[] f = frames[0];
			double sky = Median(f);
			// A star: its light reaches two lines above and below its brightest pixel.
			int peak = Array.IndexOf(f, f.Max());
			// f[peak - 2 * w] and f[peak + 2 * w] are the same column two lines up and two lines
			// down.
			Assert.True(f[peak] > sky + 1000 && f[peak - 2 * w] > sky + 1000 && f[peak + 2 * w] > sky + 1000);
			// The first line and column show the sky, not the bias of dummy lines or shielded columns.
			Assert.True(Median(f.Take(w)) > sky - 90);
			// The column check samples index 1 of each line.
			Assert.True(Median(Enumerable.Range(0, h).Select(y => f[y * w + 1])) > sky - 90);
			Assert.NotEqual(f, frames[1]);
		}

		[Fact]
		public void ARawProcessorThatDropsTheFrameEndsTheChain()
		{
			DSI cam = Open("drop", null);
			Drops raw = new Drops { Drop = true };
			Drops after = new Drops();
			cam.TheRawImageProcessorList = new ArrayList { raw };
			cam.TheImageProcessorList = new ArrayList { after };
			int sent = 0;
			cam.OnNewImage += delegate { sent++; };
			// With false only one frame is taken and the thread ends, so joining myThread waits
			// for that frame.
			cam.BeginImaging(false);
			Assert.True(Get<Thread>(cam, "myThread").Join(5000));
			Assert.Equal(1, raw.Frames);
			Assert.Equal(0, after.Frames + after.Nulls);
			Assert.Equal(0, sent);
			Assert.Equal(AImager.ErrorCode.NoError, cam.AbortImaging());
			cam.Dispose();
		}

		[Fact]
		public void ReconnectOpensTheDeviceAgain()
		{
			DSI cam = Open("reconnect", null);
			cam.disconnect();
			// After disconnect, InitImager with the same name opens the device again and a frame
			// still arrives.
			Assert.Equal(AImager.ErrorCode.NoError, cam.InitImager("reconnect"));
			Assert.True(cam.dsi.DeviceReady);
			int sent = 0;
			cam.OnNewImage += delegate { sent++; };
			cam.BeginImaging(false);
			Assert.True(Get<Thread>(cam, "myThread").Join(5000));
			Assert.Equal(1, sent);
			cam.Dispose();
		}

		[Fact]
		public void EepromKeepsSerialCcdAndName()
		{
			DSI cam = Open("eeprom", null);
			ulong serial = cam.SerialNum;
			// The serial must not be ulong.MaxValue, and it must come back unchanged when the same
			// device is opened again, as must CCDNumber and the stored Name.
			Assert.NotEqual(ulong.MaxValue, serial);
			Assert.Equal("ICX404AK", cam.CCDNumber);
			Assert.Equal("None", cam.Name);
			cam.Name = "Backyard imager";
			cam.Dispose();
			cam = Open("eeprom", null);
			Assert.Equal(serial, cam.SerialNum);
			Assert.Equal("ICX404AK", cam.CCDNumber);
			Assert.Equal("Backyard imager", cam.Name);
			cam.Name = new string('n', 40);
			// Names longer than 31 characters are cut to 31.
			Assert.Equal(new string('n', 31), cam.Name);
			cam.Dispose();
		}

		[Fact]
		public void ControlDialogSetsColourBalance()
		{
			DSI cam = Open("dialog", null);
			int sent = 0;
			cam.OnNewImage += delegate { sent++; };
			// One frame is taken first so the dialog has a stopped frame to recolour.
			cam.BeginImaging(false);
			Assert.True(Get<Thread>(cam, "myThread").Join(5000));
			Assert.Equal(1, sent);
			DSIControlDialog dlg = new DSIControlDialog();
			dlg.DsiImager = cam;
			dlg.Show();
			TrackBar red = Get<TrackBar>(dlg, "redTrackBar");
			// autoButton_Click is private and is called with no sender.
			typeof(DSIControlDialog).GetMethod("autoButton_Click", BindingFlags.NonPublic | BindingFlags.Instance)
				.Invoke(dlg, new object[] {null, EventArgs.Empty});
			// The sky is reddish.
			Assert.True(cam.RedGreenScl > 1 && cam.BlueGreenScl < 1);
			// The red slider shows RedGreenScl times 100, truncated.
			Assert.Equal((int)(cam.RedGreenScl * 100), red.Value);
			Get<RadioButton>(dlg, "colorPresetRadioButton1").Checked = true;
			Assert.Equal(1.39, cam.RedGreenScl);
			Assert.Equal(1.03, cam.BlueGreenScl);
			Assert.Equal(139, red.Value);
			// Choosing algorithm 1 sets ColorHoot and replaces the scales with 0.83 and 0.63.
			Get<RadioButton>(dlg, "algorithmRadioButton1").Checked = true;
			Assert.Equal(ValvinexImage.mathType.ColorHoot, cam.ColorAlg);
			Assert.Equal(0.83, cam.RedGreenScl);
			Assert.Equal(0.63, cam.BlueGreenScl);
			// Preset 2 puts both scales back to 1.0.
			Get<RadioButton>(dlg, "colorPresetRadioButton2").Checked = true;
			Assert.Equal(1.0, cam.RedGreenScl);
			Assert.Equal(1.0, cam.BlueGreenScl);
			// Every change recoloured the stopped frame and sent it again.
			Assert.True(sent > 4);
			dlg.Close();
			cam.Dispose();
		}

		[Fact]
		public void ColourBalanceFollowsTheValueAndWaitsForAFrame()
		{
			DSI cam = Open("balance", null);
			int sent = 0, balanced = 0;
			cam.OnNewImage += delegate { sent++; };
			cam.OnColorBalChange += delegate { balanced++; };
			// Asked before any frame, the balance is made on the first one.
			cam.ColorBalNextImage = true;
			cam.BeginImaging(false);
			Assert.True(Get<Thread>(cam, "myThread").Join(5000));
			Assert.Equal(1, sent);
			// OnColorBalChange fires once, for the single frame.
			Assert.Equal(1, balanced);
			Assert.True(cam.RedGreenScl > 1);
			// Once stopped, false neither rebalances nor sends the frame again.
			cam.ColorBalNextImage = false;
			Assert.Equal(1, sent);
			cam.Dispose();
		}

		[Fact]
		public void ControlDialogOpensAgainAfterItIsClosed()
		{
			DSI cam = Open("dialog-again", null);
			// ControlDialog keeps the dialog it shows in cntlDlg. Once that dialog is closed, the
			// next call makes and shows a new one.
			cam.ControlDialog(null);
			DSIControlDialog first = Get<DSIControlDialog>(cam, "cntlDlg");
			first.Close();
			cam.ControlDialog(null);
			DSIControlDialog second = Get<DSIControlDialog>(cam, "cntlDlg");
			Assert.NotSame(first, second);
			Assert.True(second.Visible);
			second.Close();
			cam.Dispose();
		}

		[Fact]
		public void SettingsMapOntoDeviceRegisters()
		{
			DSI cam = Open("registers", null);
			cam.Offset = 0.25;
			// Offset runs against the register: 0.25 gives 383 and 0.75 gives 127. Also, 0.25
			// reads back as 128/510, not exactly 0.25.
			Assert.Equal(383u, cam.dsi.Offset);
			Assert.Equal(128.0 / 510, cam.Offset, 6);
			cam.Offset = 0.75;
			Assert.Equal(127u, cam.dsi.Offset);
			cam.ExposureTime = 1.0;
			// One second becomes 10000 in the register, and 0.05 s becomes 500.
			Assert.Equal(10000u, cam.dsi.ExposureTime);
			// A one-second exposure uses normal speed, InterTimeExposureMode and Vdd off while
			// exposing. A 0.05 s exposure switches all three.
			Assert.Equal(DsiReadoutSpeed.NormalSpeed, cam.dsi.ReadoutSpeed);
			Assert.Equal(DsiReadoutMode.InterTimeExposureMode, cam.dsi.ReadoutMode);
			Assert.Equal(DsiVddMode.OffDuringExposure, cam.dsi.VddMode);
			cam.ExposureTime = 0.05;
			Assert.Equal(500u, cam.dsi.ExposureTime);
			Assert.Equal(DsiReadoutSpeed.FastSpeed, cam.dsi.ReadoutSpeed);
			Assert.Equal(DsiReadoutMode.StreamMode, cam.dsi.ReadoutMode);
			Assert.Equal(DsiVddMode.OnDuringExposure, cam.dsi.VddMode);
			cam.Dispose();
		}

		[Fact]
		public void AbortEndsAPendingExposure()
		{
			DSI cam = Open("abort", null);
			cam.ExposureTime = 1.0;
			int sent = 0;
			cam.OnNewImage += delegate { sent++; };
			cam.BeginImaging(true);
			// Polls up to 200 times at 5 ms for the exposure to become abortable.
			for (int i = 0; i < 200 && !cam.Abortable; i++)
				Thread.Sleep(5);
			Assert.True(cam.Abortable);
			Stopwatch sw = Stopwatch.StartNew();
			Assert.Equal(AImager.ErrorCode.NoError, cam.AbortImaging());
			// Abort must return within 500 ms, half the one-second exposure, and no frame may be
			// sent.
			Assert.True(sw.ElapsedMilliseconds < 500);
			Assert.Equal(0, sent);
			cam.Dispose();
		}
	}
}
