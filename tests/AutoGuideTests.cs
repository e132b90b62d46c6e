using System;
using System.Globalization;
using System.Threading;
using System.Windows.Forms;
using DigitalSkyImaging;
using Valvinex.Imaging;
using Valvinex.ScopeConnect;
using Xunit;

namespace Valvinex.Tests
{
	public class AutoGuideTests
	{
		// A star on a 96x96 sensor that the mount moves by the pulses the guider sends: each ms of
		// +RA moves it by Ra, each ms of +Dec by Dec (the Dec axis is mirrored: clockwise of RA).
		class Sky
		{
			public double X = 40, Y = 40;
			public double[] Ra = { 0.002, 0.001 }, Dec = { 0.001, -0.002 };
			public int Seq, Seen;
			public Autostar Scope = new Autostar();
			public AutoGuide Ag = new AutoGuide();
			public string Cal;

			public Sky()
			{
				Ag.OnStatus += delegate(string st) { if (st.StartsWith("A:")) Cal = st; };
				Ag.TheScope = Scope;
				Ag.Cent = new Centroid();
				Ag.Roi = new ROI(25, 25, 56, 56, 96, 96);
				Ag.PixSize = 0.009;
				Ag.Fl = 1000;
			}

			public void Frame(bool move)
			{
				ValvinexImage f = TestFrames.Stars(96, 96, ++Seq, X, Y, 200, 1.2);
				f.theStats.Exposure = 2;
				Ag.ProcessImage(ref f, null);
				for (; Seen < Scope.Pulses.Count; Seen++)
					if (move)
						Apply((Autostar.Pulse)Scope.Pulses[Seen]);
			}

			public void Apply(Autostar.Pulse p)
			{
				double r = p.RaDir == Autostar.Direction.PLUS_RA ? p.RaMs : -p.RaMs;
				double d = p.DecDir == Autostar.Direction.PLUS_DEC ? p.DecMs : -p.DecMs;
				X += r * Ra[0] + d * Dec[0];
				Y += r * Ra[1] + d * Dec[1];
			}

			public double Miss()
			{
				return Math.Sqrt(Math.Pow(X - Ag.RefX, 2) + Math.Pow(Y - Ag.RefY, 2));
			}
		}

		// Connects and runs the guider from backlash through calibration until it guides.
		static Sky calibrated(Sky s = null)
		{
			s = s ?? new Sky();
			string states = "";
			Assert.True(s.Scope.Connected || s.Scope.Connect("com1", ClientType.ELECTRONIC_IMAGER, 0));
			Assert.Equal(0, s.Ag.InitProcess());
			for (int i = 0; i < 40 && s.Ag.CurState != AutoGuide.state.guide; i++)
			{
				states += " " + s.Ag.CurState;
				s.Frame(true);
			}
			foreach (string st in new[] { "backlash", "startCal", "waitMov", "setCal", "yCal" })
				Assert.Contains(" " + st, states);
			Assert.Equal(AutoGuide.state.guide, s.Ag.CurState);
			return s;
		}

		[Fact]
		public void GuidesFromBacklashThroughCalibration()
		{
			Sky s = calibrated();
			Autostar.Pulse bl = (Autostar.Pulse)s.Scope.Pulses[0];
			Assert.True(bl.RaMs > 1000 && bl.RaMs == bl.DecMs && bl.RaDir == Autostar.Direction.PLUS_RA);
			Assert.True(s.Ag.Calibrated);
			Assert.True(s.Ag.RevUD);
			double miss = s.Miss();
			Assert.True(miss > 3);
			for (int i = 0; i < 16; i++)
				s.Frame(true);
			Assert.True(s.Miss() < 0.3, "missed by " + s.Miss() + " from " + miss);
		}

		[Fact]
		public void RecalibrationAfterGuidingMeasuresTheSameScale()
		{
			// Guiding limits its pulses to half the box, a little under the calibration move.
			Sky s = calibrated();
			string first = s.Cal;
			for (int i = 0; i < 4; i++)
				s.Frame(true);
			s.Ag.Calibrated = false;
			calibrated(s);
			Assert.Equal(first, s.Cal);
		}

		[Theory]
		[InlineData(0, 4)]
		[InlineData(4, 0)]
		public void CorrectsStarStraightOffTheReference(double dx, double dy)
		{
			// The star moves along one sensor axis only, so its other centroid equals the reference's.
			Sky s = calibrated();
			s.X = 48;
			s.Y = 40;
			for (int i = 0; i < 3; i++)
				s.Frame(false);
			s.Ag.RefX = s.Ag.Cent.XCentroid;
			s.Ag.RefY = s.Ag.Cent.YCentroid;
			s.X += dx;
			s.Y += dy;
			int sent = s.Scope.Pulses.Count;
			while (s.Scope.Pulses.Count == sent)
				s.Frame(false);
			Assert.Equal(dx == 0 ? s.Ag.RefX : s.Ag.RefY, dx == 0 ? s.Ag.Cent.XCentroid : s.Ag.Cent.YCentroid);
			double before = s.Miss();
			s.Apply((Autostar.Pulse)s.Scope.Pulses[sent]);
			Assert.True(s.Miss() < before / 2, "missed by " + s.Miss() + " from " + before);
		}

		[Fact]
		public void InitProcessRefusesWithoutAConnectedScope()
		{
			Sky s = new Sky();
			Assert.Equal(1, s.Ag.InitProcess());
			Assert.Equal(AutoGuide.state.idle, s.Ag.CurState);
		}

		// Runs call while a watcher closes the message box it shows (Mono's boxes are forms nested in
		// MessageBox); gives the box's caption.
		static bool closingBox(Func<bool> call, out string caption)
		{
			string seen = null;
			ManualResetEvent done = new ManualResetEvent(false);
			Thread watcher = new Thread(delegate()
			{
				while (!done.WaitOne(50))
				{
					try
					{
						foreach (Form f in Application.OpenForms)
							if (f.GetType().DeclaringType == typeof(MessageBox) && f.IsHandleCreated && f.Visible)
							{
								seen = f.Text;
								f.BeginInvoke(new MethodInvoker(f.Close));
							}
					}
					catch (InvalidOperationException)
					{
					}
				}
			});
			watcher.IsBackground = true;
			watcher.Start();
			bool r = call();
			done.Set();
			watcher.Join();
			caption = seen;
			return r;
		}

		[Theory]
		[InlineData("Autostar", "26Eh#", false, "Error")]
		[InlineData("Autostar", "43Eg#", true, "Passed")]
		[InlineData("LX2001", "1.6a#", false, "Error")]
		[InlineData("LX2001", "2.1b#", true, "Passed")]
		public void CheckTelescopeRefusesOldFirmware(string product, string version, bool ok, string box)
		{
			AutoGuide ag = new AutoGuide();
			ag.TheScope = new Autostar();
			ag.TheScope.ProdStr = product;
			ag.TheScope.VerStr = version;
			string caption;
			// The version reads the same under a culture that writes a decimal comma.
			CultureInfo was = Thread.CurrentThread.CurrentCulture;
			Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
			try
			{
				Assert.Equal(ok, closingBox(ag.CheckTelescope, out caption));
			}
			finally
			{
				Thread.CurrentThread.CurrentCulture = was;
			}
			Assert.Equal(box, caption);
			Assert.True(ag.TheScope.Connected);
		}
	}
}
