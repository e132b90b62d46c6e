using System;
using System.Collections;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using LANRITOR;
using Valvinex.Controls;
using Valvinex.Imager;
using Valvinex.Imaging;
using Valvinex.ScopeConnect;
using Xunit;

namespace Valvinex.Tests
{
	// These tests answer message boxes and stream the camera stand-in: they run alone.
	[CollectionDefinition("Lanritor", DisableParallelization = true)]
	public class LanritorCollection
	{
	}

	[Collection("Lanritor")]
	public class LanritorTests
	{
		const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;

		static T Field<T>(object o, string name)
		{
			for (Type t = o.GetType(); ; t = t.BaseType)
				if (t.GetField(name, Any) != null)
					return (T)t.GetField(name, Any).GetValue(o);
		}

		static bool Pump(Func<bool> done)
		{
			for (int end = Environment.TickCount + 10000; !done() && Environment.TickCount < end; )
			{
				Application.DoEvents();
				Thread.Sleep(5);
			}
			Application.DoEvents();
			return done();
		}

		// The main window, made and pumped on the test's thread.
		class Lan : IDisposable
		{
			public MainForm F = new MainForm();
			public ImageManagerControl Im;

			public Lan()
			{
				F.Show();
				Im = Get<ImageManagerControl>("imageManager");
			}

			public T Get<T>(string name)
			{
				return Field<T>(F, name);
			}

			public void Click(string item)
			{
				Get<MenuItem>(item).PerformClick();
			}

			// Chooses the files as the imager, as Camera > Image Files... does.
			public FileImager Files(params string[] paths)
			{
				FileImager f = new FileImager();
				f.FileList = paths;
				typeof(MainForm).GetMethod("SetImager", Any).Invoke(F, new object[] { f, null });
				return f;
			}

			// Presses Live and pumps until the files have all been shown.
			public void Play(FileImager f, params string[] paths)
			{
				if (paths.Length > 0)
					f.FileList = paths;
				IndicatorButton live = Get<IndicatorButton>("liveButton");
				live.Checked = false;
				live.Checked = true;
				Assert.True(Pump(() => !f.Live));
			}

			public void Dispose()
			{
				F.Dispose();
			}
		}

		static string Dir(string tag)
		{
			return Directory.CreateDirectory(new UserSettings().ImageDir + "/Lanritor/" + tag).FullName;
		}

		// Writes n 160x120 frames, a star moving by (dx, dy) a frame from (x, y) and one at (120, 90).
		static string[] Frames(string tag, int n, double x, double y, double dx, double dy)
		{
			string[] paths = new string[n];
			for (int i = 0; i < n; i++)
			{
				paths[i] = Dir(tag) + "/f" + i + ".fts";
				TestFrames.Stars(160, 120, i, x + i * dx, y + i * dy, 200, 1.5, 120, 90, 120, 1.5)
					.SaveToFile(paths[i], ValvinexImage.FileType.Fits3P);
			}
			return paths;
		}

		// Drags a box with the mouse on the live view or the preview window.
		static void Box(ImageManagerControl im, bool preview, int x1, int y1, int x2, int y2)
		{
			foreach (string e in new[] { "Down", "Move", "Up" })
				im.GetType().GetMethod((preview ? "Preview" : "Main") + "WindowMouse" + e).Invoke(im,
					new object[] { null, new MouseEventArgs(MouseButtons.Left, 1, e == "Down" ? x1 : x2, e == "Down" ? y1 : y2, 0) });
		}

		// The box's centre is within a pixel of (x, y).
		static void Centred(ROI r, double x, double y)
		{
			Assert.InRange(r.XMax - r.XSize / 2 - x, -1, 1);
			Assert.InRange(r.YMax - r.YSize / 2 - y, -1, 1);
		}

		// Paints the live view as its Paint event does.
		static Bitmap Paint(ImageManagerControl im)
		{
			PictureBox live = Field<PictureBox>(im, "livePictureBox");
			Bitmap b = new Bitmap(live.ClientSize.Width, live.ClientSize.Height);
			using (Graphics g = Graphics.FromImage(b))
				im.MainWindowPaint(live, new PaintEventArgs(g, new Rectangle(Point.Empty, b.Size)));
			return b;
		}

		// Clicks while a watcher answers a message box with OK, a file dialog with the file; gives the
		// boxes' captions.
		static string Answer(Action click, string file = null)
		{
			string seen = "";
			bool done = false;
			ArrayList answered = new ArrayList();
			Thread watcher = new Thread(delegate()
			{
				for (; !done; Thread.Sleep(50))
					try
					{
						foreach (Form f in Application.OpenForms)
							if (!answered.Contains(f) && f.Visible && f.Modal)
							{
								Form box = f;
								answered.Add(box);
								bool message = box.GetType().DeclaringType == typeof(MessageBox);
								seen += message ? box.Text + ";" : "";
								box.BeginInvoke(new MethodInvoker(delegate
								{
									if (message)
										box.DialogResult = DialogResult.OK;
									else
									{
										object dlg = Field<object>(box, "owner");
										Field<ComboBox>(dlg, "fileNameComboBox").Text = file;
										Field<Button>(dlg, "openSaveButton").PerformClick();
									}
								}));
							}
					}
					catch (InvalidOperationException)
					{
					}
			});
			watcher.IsBackground = true;
			watcher.Start();
			click();
			done = true;
			watcher.Join();
			return seen;
		}

		[Fact]
		public void LiveShowsTheImagersFramesStretchedByTheHistogram()
		{
			using (Lan l = new Lan())
			{
				Assert.Equal("Live", l.Get<TabControl>("images").SelectedTab.Text);
				HistogramDisplay hist = l.Get<HistogramDisplay>("histogramDisplay");
				// A press on the limits turns auto contrast off; the frames then show in 0..20.
				((CheckBox)hist.Controls["AutoStretchCheckbox"]).Checked = false;
				((NumericUpDown)hist.Controls["Maximum"]).Value = 20;
				FileImager f = l.Files(Frames("live", 2, 40, 30, 4, 0));
				l.Play(f);
				// The sky of 10 is mid grey; the star of the last frame, at (44, 30), white.
				Bitmap live = (Bitmap)Field<PictureBox>(l.Im, "livePictureBox").Image;
				Assert.InRange(live.GetPixel(100, 60).G, 120, 135);
				Assert.Equal(255, live.GetPixel(44, 30).G);
			}
		}

		[Fact]
		public void BoxTracksTheStarAndHasItsStats_PreviewBoxZooms()
		{
			using (Lan l = new Lan())
			{
				ImageManagerControl im = l.Im;
				Label quality = Field<Label>(im, "QualityLabel");
				string[] f = Frames("box", 4, 60, 50, 2, 1);
				FileImager fi = l.Files(f[0]);
				l.Play(fi);
				Box(im, false, 49, 39, 73, 63);
				Centred(im.MainROI, 60, 50);
				Assert.True(Pump(() => quality.Text.StartsWith("1st Qual")));
				ROI r = im.MainROI;
				double[] v = Enumerable.Range(0, r.NumPix).Select(i => TestFrames.At(fi.CurrentImage, r.XMin + i % r.XSize, r.YMin + i / r.XSize)).ToArray();
				double mean = v.Average(), sd = Math.Sqrt(v.Sum(a => (a - mean) * (a - mean)) / (v.Length - 1));
				Assert.Equal(string.Format("{0}\n{1}\n{2:F1}\n{3:F1}", v.Max(), v.Min(), mean, sd),
					l.Get<StatsDisplay>("statsDisplay").Controls["ValuesLabel"].Text);
				l.Play(fi, f[1], f[2], f[3]);
				Centred(im.MainROI, 66, 53);

				Box(im, false, 111, 81, 131, 101);
				Centred(im.SecondROI, 120, 90);
				Assert.True(Pump(() => quality.Text.Contains("2nd Qual")));
				Box(im, false, 5, 5, 5, 5);
				Assert.Null(im.MainROI);
				Assert.Null(im.SecondROI);
				Assert.True(Pump(() => quality.Text.StartsWith("Draw box")));

				// A box on the preview of a 240-wide frame fills the live view: (50,40)-(90,70) on the
				// 160-wide preview is (75,60)-(135,105) of the frame, the star at (99, 80) 24/60 and 20/45 into it.
				string wide = Dir("box") + "/wide.fts";
				TestFrames.Stars(240, 180, 0, 99, 80, 200, 1.5).SaveToFile(wide, ValvinexImage.FileType.Fits3P);
				l.Play(fi, wide);
				Box(im, true, 50, 40, 90, 70);
				Assert.Equal("XY(50,40)(90,70)", Field<ROI>(im, "pvwROI").ToString());
				Bitmap b = Paint(im);
				Assert.True(b.GetPixel(b.Width * 24 / 60, b.Height * 20 / 45).G > 150);
				Assert.True(b.GetPixel(99, 80).G < 50);
				Box(im, true, 9, 9, 9, 9);
				Assert.Null(Field<ROI>(im, "pvwROI"));
			}
		}

		[Fact]
		public void TakeThenStopLeavesATabAndFiles_OpenSaveCloseAndHistogramOnATab()
		{
			using (Lan l = new Lan())
			{
				TabControl tabs = l.Get<TabControl>("images");
				l.Get<TextBox>("objectTextBox").Text = "LanTake";
				FileImager fi = l.Files(Frames("take", 3, 50, 40, 1, 0));
				l.Click("takeMenuItem");
				Assert.True(Pump(() => !fi.Live));
				l.Click("stopMenuItem");
				Control tab = tabs.SelectedTab;
				Assert.Matches("^LanTake[0-9]+-3$", tab.Name);
				string dir = new UserSettings().ImageDir + "/", root = tab.Name.Substring(0, tab.Name.Length - 1);
				for (int i = 1; i <= 3; i++)
					Assert.True(File.Exists(dir + root + i + ".fts"));
				// The tab holds the last frame, its star at (52, 40).
				Bitmap b = (Bitmap)((PictureBox)tab.Controls[0]).Image;
				Assert.True(b.GetPixel(52, 40).G > b.GetPixel(50, 40).G + 50);

				Answer(() => l.Click("openMenuItem"), dir + root + "1.fts");
				tab = tabs.SelectedTab;
				Assert.Equal(root + "1", tab.Text);
				HistogramDisplay hist = l.Get<HistogramDisplay>("histogramDisplay");
				Assert.Equal(210, TestFrames.At(hist.LastImage, 50, 40));
				((NumericUpDown)hist.Controls["Minimum"]).Value = 0;
				((NumericUpDown)hist.Controls["Maximum"]).Value = 20;
				Assert.InRange(((Bitmap)((PictureBox)tab.Controls[0]).Image).GetPixel(100, 60).G, 120, 135);

				File.Delete(dir + root + "1.fts");
				l.Click("saveMenuItem");
				Assert.Equal(210, TestFrames.At(new ValvinexImage(dir + root + "1.fts"), 50, 40));
				l.Click("closeMenuItem");
				Assert.DoesNotContain(tab, tabs.TabPages.Cast<object>());
			}
		}

		// A step that keeps a copy of the first frame; from the second on it holds the frame a while
		// under the frame's lock as it adds it onto the copy and halves that, as the stack does, then
		// passes the copy on or drops the frame.
		class SlowStep : IImageProcessable
		{
			public event RedisplayImageHandler OnRedisplay;
			public event ProcessingCompleteHandler OnProcessComplete;
			public event AImager.StatusHandler OnStatus;
			public bool Drop;
			public ManualResetEvent Holding = new ManualResetEvent(false);
			public ValvinexImage LastImage { get; set; }
			public int InitProcess() { return 0; }
			public void ProcessImage(ref ValvinexImage image, ROI roi)
			{
				if (LastImage == null)
					image = LastImage = new ValvinexImage(image);
				else
					lock (image)
					{
						LastImage.math(ValvinexImage.mathType.Add, image, 0, 0);
						Holding.Set();
						Thread.Sleep(300);
						LastImage.math(ValvinexImage.mathType.Div, 2);
						image = Drop ? null : LastImage;
					}
			}
		}

		[Theory]
		[InlineData(true)]
		[InlineData(false)]
		public void TakeTabAndStopWaitForTheChainsOnAFrame(bool drop)
		{
			using (Lan l = new Lan())
			{
				SlowStep step = new SlowStep();
				step.Drop = drop;
				l.Im.preProcAdd(step);
				l.Get<TextBox>("objectTextBox").Text = "LanSlow";
				FileImager fi = l.Files(Frames("slow", 2, 50, 40, 0, 0));
				l.Click("takeMenuItem");
				// The first frame's display is still queued while the chains are on the second; a kept
				// frame is also stopped then.
				Assert.True(step.Holding.WaitOne(10000));
				if (drop)
				{
					// The tab never shows the frame that they drop.
					Assert.True(Pump(() => !fi.Live));
					Assert.Null(l.Im.CurrentPictureBox.Image);
				}
				l.Click("stopMenuItem");
				Assert.True(Pump(() => !fi.Live));
				// The stopped tab keeps the step's mean of the two frames, its sky 10.
				ValvinexImage kept = Field<ValvinexImageCollection>(l.Im, "pics")[l.Get<TabControl>("images").SelectedTab.Name];
				Assert.Equal(10, TestFrames.At(kept, 100, 60));
			}
		}

		[Fact]
		public void SaveOfTheCaptureTabKeepsTheCamerasHeader()
		{
			using (Lan l = new Lan())
			{
				l.Click("cmosMenuItem");
				string name = "LanCam" + Environment.TickCount, dir = new UserSettings().ImageDir + "/";
				l.Get<TextBox>("objectTextBox").Text = name;
				l.Click("takeMenuItem");
				Assert.True(Pump(() => Directory.GetFiles(dir, name + "*-2.fts").Length > 0));
				l.Click("stopMenuItem");
				string file = dir + l.Get<TabControl>("images").SelectedTab.Name + ".fts";
				File.Delete(file);
				l.Click("saveMenuItem");
				Assert.Equal(l.Get<AImager>("theImager").ExposureTime, double.Parse(ImageFileTests.Card(file, "EXPTIME")));
				Assert.Equal("LANRITOR", ImageFileTests.Card(file, "INSTRUME"));
			}
		}

		[Theory]
		[InlineData("stack")]
		[InlineData("drizzle")]
		public void StackAndDrizzleFillTheCaptureTabAroundTheBox(string process)
		{
			using (Lan l = new Lan())
			{
				string[] f = Frames(process, 10, 60, 50, 1, 1);
				FileImager fi = l.Files(f[0]);
				l.Play(fi);
				Box(l.Im, false, 48, 38, 72, 62);
				// Drizzle asks whether to go on without the telescope guiding.
				Assert.Equal(process == "drizzle" ? "Telescope not tracking;" : "", Answer(() => l.Click(process + "MenuItem")));
				l.Click("edgesOnlyMenuItem");
				l.Get<TextBox>("objectTextBox").Text = "Lan" + process;
				fi.FileList = f;
				l.Click("takeMenuItem");
				Assert.True(Pump(() => !fi.Live));
				// The frames are combined onto the first one's star.
				ValvinexImage combined = l.Get<IImageProcessable>(process).LastImage;
				Assert.InRange(combined.theStats.numStacked, 3, 10);
				Assert.InRange(TestFrames.MaxAt(combined) % 160 - 60, 0, 1);
				Assert.InRange(TestFrames.MaxAt(combined) / 160 - 50, 0, 1);
				// The capture tab shows them through the edge filter, which leaves flat sky at 0.
				ValvinexImage shown = Field<ValvinexImage>(l.Im, "lastCurrentImage");
				Assert.Equal(10, TestFrames.At(combined, 100, 100));
				Assert.Equal(0, TestFrames.At(shown, 100, 100));
				Assert.Equal(160, l.Im.CurrentPictureBox.Image.Width);
				l.Click("stopMenuItem");
			}
		}

		[Fact]
		public void DrizzleStartedUntrackedGoesOnWhenGuidingStarts()
		{
			using (Lan l = new Lan())
			{
				string[] f = Frames("drizzleguide", 10, 60, 50, 1, 1);
				FileImager fi = l.Files(f[0]);
				l.Play(fi);
				Box(l.Im, false, 48, 38, 72, 62);
				Assert.Equal("Telescope not tracking;", Answer(() => l.Click("drizzleMenuItem")));
				TelescopeControl tc = l.Get<TelescopeControl>("telescopeControl");
				Answer(Field<Button>(tc, "checkButton").PerformClick);
				Field<IndicatorButton>(tc, "guideButton").Checked = true;
				Assert.True(tc.Tracking);
				l.Play(fi, f);
				Assert.EndsWith("Added", l.F.Text);
				// The guider measures the camera frame, not Drizzle's canvas: the box stays on the star.
				Centred(l.Im.MainROI, 69, 59);
			}
		}

		[Fact]
		public void TimeLapseAlternatesTakingAndWaiting()
		{
			using (Lan l = new Lan())
			{
				l.Get<IntUpDown>("imagingUpDown").Value = 1;
				l.Get<IntUpDown>("waitingUpDown").Value = 1;
				string name = "Lapse" + Environment.TickCount;
				l.Get<TextBox>("objectTextBox").Text = name;
				FileImager fi = l.Files(Enumerable.Repeat(Frames("lapse", 1, 50, 40, 0, 0)[0], 24).ToArray());
				// A frame every 100 ms, as from a camera.
				fi.OnNewImage += delegate { Thread.Sleep(100); };
				l.Click("timeLapseMenuItem");
				Assert.True(Pump(() => !fi.Live));
				l.Click("stopMenuItem");
				// Each span of taking saves a series of its own.
				DirectoryInfo dir = new DirectoryInfo(new UserSettings().ImageDir);
				FileInfo[] first = dir.GetFiles(name + "1-*"), second = dir.GetFiles(name + "2-*");
				Assert.InRange(first.Length, 3, 12);
				Assert.True(second.Length >= 2);
				Assert.InRange((second.Min(i => i.LastWriteTime) - first.Max(i => i.LastWriteTime)).TotalSeconds, 0.9, 2);
			}
		}

		[Fact]
		public unsafe void DarksAreTakenAndSubtractedFromTheMenu()
		{
			using (Lan l = new Lan())
			{
				// Dark frames of the camera's size: 20 with a warm square of 120 over 280..319, 200..239.
				ValvinexImage dark = new ValvinexImage(640, 480, 640);
				double* d = (double*)dark.ImageData.ToPointer();
				for (int i = 0; i < 640 * 480; i++)
					d[i] = i % 640 / 40 == 7 && i / 640 / 40 == 5 ? 120 : 20;
				string path = Dir("darks") + "/dark.fts";
				dark.SaveToFile(path, ValvinexImage.FileType.Fits3P);
				FileImager fi = l.Files(Enumerable.Repeat(path, 60).ToArray());
				l.Click("takeDarksMenuItem");
				Assert.True(Pump(() => fi.TheRawImageProcessorList == null));
				string dir = new UserSettings().DarkDir + "/";
				Assert.True(File.Exists(dir + "Dark001.0_.fts") && File.Exists(dir + "Dark030.0_.fts"));

				// The LANRITOR camera at 1 s, the exposure of that dark.
				l.Click("cmosMenuItem");
				for (int i = 0; i < 7; i++)
					l.Click("longerMenuItem");
				AImager cam = l.Get<AImager>("theImager");
				Assert.Equal(1.0, cam.ExposureTime);
				// With Dark Subtract on, its frames lose the warm square against the sky beside it.
				l.Click("darkSubMenuItem");
				double[] mean = null;
				Func<ValvinexImage, int, double> square = (im, x) => Enumerable.Range(0, 900).Average(i => TestFrames.At(im, x + i % 30, 205 + i / 30));
				cam.OnNewImage += delegate(object s, ImageEventArgs e) { mean = new[] { square(e.theImage, 285), square(e.theImage, 325) }; };
				l.Get<IndicatorButton>("liveButton").Checked = true;
				Assert.True(Pump(() => mean != null));
				Assert.InRange(mean[1] - mean[0], 80, 120);
			}
		}

		[Fact]
		public void DsiTakesDarksFromTheMenu()
		{
			using (Lan l = new Lan())
			{
				l.Click("dsiMenuItem");
				l.Click("takeDarksMenuItem");
				Assert.True(Pump(() => l.F.Text.Contains("Adj offset") || l.F.Text.Contains("Dark Frame")));
			}
		}

		[Fact]
		public void TelescopeControlChecksCalibratesGuidesAndShowsTheReference()
		{
			using (Lan l = new Lan())
			{
				TelescopeControl tc = l.Get<TelescopeControl>("telescopeControl");
				Autostar scope = tc.AutoTracker.TheScope;
				Assert.Equal("Passed;", Answer(Field<Button>(tc, "checkButton").PerformClick));

				// The star sits where the mount's pulses move it: px per ms of +RA and of +Dec.
				string path = Dir("guide") + "/sky.fts";
				double x = 60, y = 60;
				int sent = 0;
				Action sky = () => TestFrames.Stars(160, 120, sent, x, y, 200, 1.5).SaveToFile(path, ValvinexImage.FileType.Fits3P);
				sky();
				FileImager fi = l.Files(path);
				l.Play(fi);
				Box(l.Im, false, 45, 45, 75, 75);
				Field<IndicatorButton>(tc, "guideButton").Checked = true;
				Assert.True(tc.Tracking);
				fi.OnNewImage += delegate
				{
					for (; sent < scope.Pulses.Count; sent++)
					{
						Autostar.Pulse p = (Autostar.Pulse)scope.Pulses[sent];
						double r = p.RaDir == Autostar.Direction.PLUS_RA ? p.RaMs : -p.RaMs;
						double d = p.DecDir == Autostar.Direction.PLUS_DEC ? p.DecMs : -p.DecMs;
						x += r * 0.004 + d * 0.001;
						y += r * 0.001 - d * 0.004;
					}
					sky();
				};
				l.Play(fi, Enumerable.Repeat(path, 80).ToArray());
				AutoGuide ag = tc.AutoTracker;
				Assert.Equal(AutoGuide.state.guide, ag.CurState);
				Assert.True(ag.Calibrated);
				// Calibration moved the star off; guiding brings it to the reference.
				Assert.InRange(Math.Sqrt(Math.Pow(x - ag.RefX, 2) + Math.Pow(y - ag.RefY, 2)), 0, 0.5);
				// The live view marks the reference with a gold cross.
				Bitmap b = Paint(l.Im);
				Assert.Equal(Color.Gold.ToArgb(), b.GetPixel((int)ag.RefX, (int)ag.RefY - 12).ToArgb());
			}
		}
	}
}
