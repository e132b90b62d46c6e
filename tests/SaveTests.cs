/*
 * Exercises the processors that save, darken, step and time frames: ContinSave, TakeDarks,
 * DarkSub, ExposureInc and TimeLaps. Frame builds small in-memory images whose exposure sits in
 * theStats. Those images go to each processor, and the results are checked in memory, through
 * files written under the UserSettings image and dark directories, or by reading pixels back with
 * Px. HeldImager and Restarts are minimal implementations that let a test watch what the
 * processors change or restart.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Valvinex.Imager;
using Valvinex.Imaging;
using Xunit;

namespace Valvinex.Tests
{
	public class SaveTests
	{
		// An imager that only holds the settings the processors set; the test makes the frames.
		class HeldImager : AImager
		{
			public override string Version { get { return ""; } }
			public override ValvinexImage CurrentImage { get { return null; } }
			public override void ControlDialog(Form parent) { }
			public override string[] ImagerList() { return null; }
			public override ErrorCode InitImager(string name) { return ErrorCode.NoError; }
			protected override void imageThread() { }
		}

		// A processor that counts how often the sequence restarts it.
		class Restarts : IImageProcessable
		{
			public event RedisplayImageHandler OnRedisplay;
			public event ProcessingCompleteHandler OnProcessComplete;
			public event AImager.StatusHandler OnStatus;
			public int Count;
			public ValvinexImage LastImage { get { return null; } }
			public int InitProcess() { Count++; return 0; }
			public void ProcessImage(ref ValvinexImage image, ROI roi) { }
		}

		static string ImageDir(string sub)
		{
			// ContinSave names such as "SaveTests\\cont\\m" are expected to land in this
			// directory, so the assertions look for files here.
			return new UserSettings().ImageDir + "/SaveTests/" + sub + "/";
		}

		static unsafe ValvinexImage Frame(double value, double exposure)
		{
			// Frame fills all 8 × 4 = 32 pixels, so the image data is read as doubles.
			ValvinexImage f = new ValvinexImage(8, 4, 8);
			double* d = (double*)f.ImageData.ToPointer();
			for (int i = 0; i < 32; i++)
				d[i] = value;
			// DarkSub and TakeDarks read the exposure from here, not from an imager.
			f.theStats.Exposure = exposure;
			return f;
		}

		static unsafe double Px(ValvinexImage im, int i)
		{
			// There is no bounds check, so i must be below the frame's pixel count.
			return ((double*)im.ImageData.ToPointer())[i];
		}

		[Fact]
		public void ContinSaveWritesNumberedFiles()
		{
			ContinSave cs = new ContinSave("SaveTests\\cont\\m", ValvinexImage.FileType.Fits3P, false);
			ValvinexImage f = Frame(7, 1);
			cs.ProcessImage(ref f, null);
			cs.ProcessImage(ref f, null);
			// Names are the base, then a run number, a dash and a frame number: the first run
			// writes m1-1, then m1-2.
			Assert.True(File.Exists(ImageDir("cont") + "m1-1.fts"));
			Assert.True(File.Exists(ImageDir("cont") + "m1-2.fts"));
			Assert.Equal("m1-2", cs.FileName);
			Assert.Same(f, cs.LastImage);
			// Pixel 31 is the last of the 32, and it reads back as the value 7 that was written.
			Assert.Equal(7, Px(new ValvinexImage(ImageDir("cont") + "m1-2.fts"), 31));
			// Without numbers the frames go to the plain name.
			ContinSave plain = new ContinSave("SaveTests\\cont\\p", ValvinexImage.FileType.Fits3P, false, true);
			plain.ProcessImage(ref f, null);
			Assert.True(File.Exists(ImageDir("cont") + "p.fts"));
			Assert.Equal("p", plain.FileName);
		}

		[Fact]
		public void ContinSaveNumbersPastEarlierRunsUnlessOverwriting()
		{
			ValvinexImage f = new ValvinexImage(ImageFileTests.Picture());
			new ContinSave("SaveTests\\runs\\cap", ValvinexImage.FileType.Fits, false).ProcessImage(ref f, null);
			// The first run wrote per-colour files capR1-1.fts...; the next run must not reuse 1.
			new ContinSave("SaveTests\\runs\\cap", ValvinexImage.FileType.Fits, false).ProcessImage(ref f, null);
			// The colour picture saved as Fits splits into per-colour files marked R, B and so on.
			// The second run is numbered 2.
			Assert.True(File.Exists(ImageDir("runs") + "capR1-1.fts"));
			Assert.True(File.Exists(ImageDir("runs") + "capB2-1.fts"));

			ContinSave ow = new ContinSave("SaveTests\\runs\\cap", ValvinexImage.FileType.Png, true);
			ow.ProcessImage(ref f, null);
			ow.ProcessImage(ref f, null);
			// With overwrite set, both frames go to the same name, cap3, the run after the two
			// Fits runs. Only one png is left.
			Assert.Equal(new string[] { "cap3.png" },
				Array.ConvertAll(Directory.GetFiles(ImageDir("runs"), "*.png"), Path.GetFileName));
		}

		[Fact]
		public unsafe void TakeDarksWritesADarkSeries()
		{
			HeldImager im = new HeldImager();
			im.ExposureTime = 0.3;
			im.Gain = 0.7;
			im.Offset = 0.5;
			im.RedGreenScl = 1.3;
			TakeDarks td = new TakeDarks(im, 1.0, 2.0, 2);
			td.ImagerName = "TakeT";
			// InitProcess resets exposure, gain and red/green scale to 1 for the dark series.
			td.InitProcess();
			Assert.Equal(1.0, im.ExposureTime);
			Assert.Equal(1.0, im.Gain);
			Assert.Equal(1.0, im.RedGreenScl);
			bool done = false;
			td.OnProcessComplete += delegate { done = true; };
			// The 50-frame bound keeps the test finite if the series never completes.
			for (int n = 0; n < 50 && !done; n++)
			{
				// The dark level follows offset and exposure; one hot pixel grows with exposure.
				ValvinexImage f = Frame(100 * im.Offset + 5 * im.ExposureTime, im.ExposureTime);
				((double*)f.ImageData.ToPointer())[13] += 40 * im.ExposureTime;
				td.ProcessImage(ref f, null);
			}
			Assert.True(done);
			// After the series the offset has been lowered, and exposure and scale are back to
			// what they were before.
			Assert.True(im.Offset < 0.5);
			Assert.Equal(0.3, im.ExposureTime);
			Assert.Equal(1.3, im.RedGreenScl);
			string dark = new UserSettings().DarkDir + "/TakeTDark";
			// Darks run from 1.0 to 2.0 s in steps of √2: 1.0, 1.4 and 2.0, but not 2.8.
			Assert.True(File.Exists(dark + "001.0_.fts"));
			Assert.True(File.Exists(dark + "001.4_.fts"));
			Assert.False(File.Exists(dark + "002.8_.fts"));
			ValvinexImage d = new ValvinexImage(dark + "002.0_.fts");
			// At 2 s the hot pixel is 40 × 2 = 80 above the background, to 3 decimal places. The
			// lowered offset brings the background below 1.
			Assert.Equal(80, Px(d, 13) - Px(d, 0), 3);
			Assert.True(Px(d, 0) < 1);
		}

		[Fact]
		public void DarkSubSubtractsTheNearestDark()
		{
			string dir = new UserSettings().DarkDir;
			Directory.CreateDirectory(dir);
			// Dark levels are 10 at 2 s and 40 at 8 s. For 3 s the nearest is 2 (100 − 10 = 90),
			// for 6 s it is 8 (100 − 40 = 60), and 2.5 s uses 2 again.
			Frame(10, 2).SaveToFile(dir + "\\SubTDark002.0_.fts", ValvinexImage.FileType.FitsRaw);
			Frame(40, 8).SaveToFile(dir + "\\SubTDark008.0_.fts", ValvinexImage.FileType.FitsRaw);
			DarkSub ds = new DarkSub();
			ds.ImagerName = "SubT";
			double[] got = new double[4];
			double[] exposures = { 3, 6, 2.5, 0.5 };
			for (int i = 0; i < 4; i++)
			{
				ValvinexImage f = Frame(100, exposures[i]);
				ds.ProcessImage(ref f, null);
				got[i] = Px(f, 17);
			}
			// Frames under one second are left alone.
			Assert.Equal(new double[] { 90, 60, 90, 100 }, got);
			// So is a frame of another size than the darks, at an exposure already subtracted.
			ValvinexImage small = new ValvinexImage(8, 2, 8);
			// The 8 × 2 frame has 16 pixels, all set to 100.
			small.math(ValvinexImage.mathType.Copy, 100);
			small.theStats.Exposure = 2.5;
			ds.ProcessImage(ref small, null);
			Assert.Equal(100, Px(small, 9));
		}

		[Fact]
		public void ExposureIncStepsExposures()
		{
			ExposureInc ei = new ExposureInc();
			double e = 1;
			string steps = "";
			for (int i = 0; i < 8; i++)
				steps += (e = ei.incExp(e)).ToString("0.###") + " ";
			// Steps of the square root of two, snapped to the reference exposures near them.
			Assert.Equal("1.414 2 2.828 4 5.657 8 11.314 15 ", steps);
			Assert.Equal(11.3136, ei.decExp(15));
			// Large exposures step to 3600 s.
			Assert.Equal(3600, ei.incExp(3000));
			ei.IncVal = 1;
			// IncVal of 1 turns a step into a doubling: 2 becomes 4.
			Assert.Equal(4, ei.incExp(2), 9);
		}

		[Fact]
		public void TimeLapsAlternatesImagingAndWaiting()
		{
			Restarts r = new Restarts();
			ArrayList list = new ArrayList { r };
			TimeLaps tl = new TimeLaps(TimeSpan.FromMilliseconds(400), TimeSpan.FromMilliseconds(400), TimeSpan.Zero, list);
			// TimeLaps sits first in the list it restarts, and Restarts follows it.
			list.Insert(0, tl);
			ValvinexImage f = Frame(1, 1);
			List<string> seen = new List<string>();
			int[] sleeps = { 0, 0, 500, 0, 500, 0 };
			foreach (int ms in sleeps)
			{
				Thread.Sleep(ms);
				ValvinexImage g = f;
				tl.ProcessImage(ref g, null);
				// The letter is the first one of the state name: i for imaging, w for waiting.
				seen.Add((g == null ? "-" : "F") + tl.CurState.ToString()[0]);
			}
			// Frames pass while imaging, are dropped while waiting, and each new period restarts
			// the other processors.
			Assert.Equal("Fi Fi Fw -w Fi Fi", string.Join(" ", seen));
			Assert.Equal(1, r.Count);
		}

		[Fact]
		public void TimeLapsEndsWhenTheWaitPassesTheTotal()
		{
			TimeLaps tl = new TimeLaps(TimeSpan.FromMilliseconds(50), TimeSpan.FromSeconds(1), TimeSpan.FromMilliseconds(500), new ArrayList());
			int completes = 0;
			tl.OnProcessComplete += delegate { completes++; };
			ValvinexImage f = Frame(1, 1);
			tl.ProcessImage(ref f, null);
			Thread.Sleep(100);
			// By now 100 ms have passed and imaging is over. A 1 s wait would go past the 500 ms
			// total, so the state becomes end.
			tl.ProcessImage(ref f, null);
			Assert.Equal(TimeLaps.state.end, tl.CurState);
			tl.ProcessImage(ref f, null);
			// Once ended, the frame is dropped and completion is reported only once.
			Assert.Null(f);
			Assert.Equal(1, completes);
		}
	}
}
