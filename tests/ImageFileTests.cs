/*
 * Checks that what SaveToFile writes comes back through the ValvinexImage constructor or Open with
 * the same pixel planes and header cards. This covers a raster picture, one three-plane FITS file,
 * one FITS file per colour, or the raw readout. Helpers build small synthetic colour and mono
 * frames, copy planes out of unmanaged buffers, and parse FITS cards straight from the file bytes.
 * FileImager must send each loaded file through its raw and processed lists before raising
 * OnNewImage, and end with a null event.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Text;
using System.Threading;
using Valvinex.Imager;
using Valvinex.Imaging;
using Xunit;

namespace Valvinex.Tests
{
	public class ImageFileTests
	{
		// A folder of the test's own under ImageDir, joined with backslashes as callers do.
		internal static string Dir(string name)
		{
			// Paths handed to ValvinexImage keep the backslashes; where a test calls File or
			// Bitmap directly, it turns them into '/' first.
			string d = new UserSettings().ImageDir + "\\ImageFileTests\\" + name;
			Directory.CreateDirectory(d);
			return d;
		}

		// A w x 4 colour picture, each pixel its own colour.
		internal static Bitmap Picture(int w = 8)
		{
			Bitmap b = new Bitmap(w, 4, PixelFormat.Format24bppRgb);
			for (int x = 0; x < w; x++)
				for (int y = 0; y < 4; y++)
					b.SetPixel(x, y, Color.FromArgb(x * 30, y * 60, 200 - x * 20 - y));
			return b;
		}

		internal static unsafe double[] Plane(IntPtr buf, ValvinexImage im)
		{
			// Reads Width * Height doubles from buf, so buf must hold at least one plane of that
			// size.
			double[] r = new double[im.Width * im.Height];
			for (int i = 0; i < r.Length; i++)
				r[i] = ((double*)buf.ToPointer())[i];
			return r;
		}

		// An 8x4 mono frame of the values start, start + step...
		static unsafe ValvinexImage Mono(double start, double step)
		{
			ValvinexImage m = new ValvinexImage(8, 4, 8);
			for (int i = 0; i < 32; i++)
				((double*)m.ImageData.ToPointer())[i] = start + step * i;
			return m;
		}

		// The value field of a header card, read as the file's 80-character ASCII cards.
		internal static string Card(string file, string key)
		{
			// Reads the file as ASCII and walks it in 80-character cards until one starts with
			// "END ".
			string h = Encoding.ASCII.GetString(File.ReadAllBytes(file.Replace('\\', '/')));
			for (int i = 0; i + 80 <= h.Length; i += 80)
			{
				string c = h.Substring(i, 80);
				if (c.StartsWith("END "))
					break;
				// The key fills the first 8 columns and column 9 holds '='; the value starts at
				// column 11.
				if (c.Substring(0, 8).Trim() != key || c[8] != '=')
					continue;
				string v = c.Substring(10).Trim();
				// A quoted value gives the text between its first two quotes, with trailing spaces
				// trimmed. Otherwise it gives the text before any '/' comment, so "6.0 / note"
				// gives 6.0. Null comes back if the key is absent.
				return v.StartsWith("'") ? v.Split('\'')[1].TrimEnd() : v.Split('/')[0].Trim();
			}
			return null;
		}

		[Theory]
		[InlineData(ValvinexImage.FileType.Jpeg, false)]
		[InlineData(ValvinexImage.FileType.BMP, true)]
		[InlineData(ValvinexImage.FileType.TIF, true)]
		[InlineData(ValvinexImage.FileType.Gif, false)]
		[InlineData(ValvinexImage.FileType.Png, true)]
		public void OpensPngAndSavesPictures(ValvinexImage.FileType type, bool lossless)
		{
			// Rows of 9 pixels need padding in a 24-bit bitmap.
			string dir = Dir("raster" + type);
			Picture(9).Save(dir.Replace('\\', '/') + "/in.png", ImageFormat.Png);
			ValvinexImage im = new ValvinexImage(dir + "\\in.png");
			Assert.True(im.isValid);
			Assert.True(im.IsColor);
			Assert.Equal(9, im.Width);
			// Index 3 + 9 is pixel (3, 1) in a 9-wide plane, whose red is 3 * 30.
			Assert.Equal(3 * 30, Plane(im.ImageDataRed, im)[3 + 9]);

			string outName = dir + "\\out" + ValvinexImage.FileTypeExt(type);
			Assert.Equal(0, im.SaveToFile(outName, type));
			ValvinexImage back = new ValvinexImage(outName);
			Assert.True(back.isValid);
			Assert.Equal(4, back.Height);
			// The Jpeg and Gif rows are lossy, so only validity and height are checked for them.
			if (lossless)
			{
				Assert.Equal(Plane(im.ImageDataRed, im), Plane(back.ImageDataRed, back));
				Assert.Equal(Plane(im.ImageDataBlue, im), Plane(back.ImageDataBlue, back));
			}
		}

		[Fact]
		public void OpenWaitsWhileTheImageIsConverted()
		{
			string name = Dir("lock") + "\\m.fts";
			Mono(0, 1).SaveToFile(name, ValvinexImage.FileType.Fits3P);
			ValvinexImage im = new ValvinexImage(name);
			Thread reload = new Thread(delegate() { im.Open(name); });
			// The display conversion holds the image's lock, as TheBitmap does on the UI thread.
			lock (im)
			{
				reload.Start();
				Assert.False(reload.Join(300));
			}
			Assert.True(reload.Join(5000));
		}

		[Fact]
		public void Fits3PKeepsColourPixelsAndHeader()
		{
			string name = Dir("fits3p") + "\\a.fts";
			// The file is first written from a mono frame, then overwritten.
			Assert.Equal(0, Mono(0, 1).SaveToFile(name, ValvinexImage.FileType.Fits3P));
			ValvinexImage im = new ValvinexImage(Picture());
			im.theStats.Exposure = 2;
			im.theStats.numStacked = 3;
			im.theStats.camera = "TestCam";
			Assert.Equal(0, im.SaveToFile(name, ValvinexImage.FileType.Fits3P));

			ValvinexImage back = new ValvinexImage(name);
			Assert.True(back.isValid);
			Assert.True(back.IsColor);
			Assert.Equal(Plane(im.ImageDataGreen, im), Plane(back.ImageDataGreen, back));
			Assert.Equal(Plane(im.ImageDataBlue, im), Plane(back.ImageDataBlue, back));
			Assert.Equal("3", Card(name, "NAXIS"));
			Assert.Equal("-32", Card(name, "BITPIX"));
			// EXPTIME is 6, the exposure of 2 times the 3 frames stacked, and SNAPSHOT holds that
			// count.
			Assert.Equal(6.0, double.Parse(Card(name, "EXPTIME")));
			Assert.Equal("3", Card(name, "SNAPSHOT"));
			UserSettings us = new UserSettings();
			// FOCALLEN and OBSERVER come from UserSettings rather than from the image.
			Assert.Equal(us.FocalLeng.ToString(), Card(name, "FOCALLEN"));
			Assert.Equal(us.ObserverName, Card(name, "OBSERVER"));
			Assert.Equal("TestCam", Card(name, "INSTRUME"));
			// Only the third '/'-separated field of DATE-OBS, the year, is checked.
			Assert.Equal(DateTime.UtcNow.Year.ToString(), Card(name, "DATE-OBS").Split('/')[2]);
		}

		[Theory]
		[InlineData(ValvinexImage.FileType.Fits, "-32")]
		[InlineData(ValvinexImage.FileType.FitsInt, "16")]
		public void FitsWritesOneFilePerColour(ValvinexImage.FileType type, string bitpix)
		{
			string dir = Dir("rgb" + type);
			ValvinexImage im = new ValvinexImage(Picture());
			Assert.Equal(0, im.SaveToFile(dir + "\\frame_0012.fts", type));
			IntPtr[] planes = { im.ImageDataRed, im.ImageDataGreen, im.ImageDataBlue };
			string[] letters = { "R", "G", "B" };
			for (int c = 0; c < 3; c++)
			{
				// Each plane lands in a file with R, G or B before the number. No combined file is
				// written.
				string f = dir + "\\frame_" + letters[c] + "0012.fts";
				Assert.Equal(bitpix, Card(f, "BITPIX"));
				Assert.Equal("2", Card(f, "NAXIS"));
				ValvinexImage back = new ValvinexImage(f);
				Assert.False(back.IsColor);
				Assert.Equal(Plane(planes[c], im), Plane(back.ImageData, back));
			}
			Assert.False(File.Exists(dir.Replace('\\', '/') + "/frame_0012.fts"));
		}

		[Fact]
		public unsafe void FitsRawSavesTheRawReadout()
		{
			string name = Dir("raw") + "\\r.fts";
			ValvinexImage im = new ValvinexImage(Picture());
			double* raw = (double*)im.ImageDataRaw.ToPointer();
			for (int i = 0; i < 32; i++)
				raw[i] = 1000 + i * 7;
			Assert.Equal(0, im.SaveToFile(name, ValvinexImage.FileType.FitsRaw));
			ValvinexImage back = new ValvinexImage(name);
			Assert.False(back.IsColor);
			Assert.Equal(Plane(im.ImageDataRaw, im), Plane(back.ImageData, back));
			// MaxIntensity on reading back is the largest raw value, 1000 + 31 * 7 = 1217.
			Assert.Equal(1000 + 31 * 7, back.MaxIntensity);
		}

		[Fact]
		public void FileImagerReplaysFilesThroughItsLists()
		{
			string dir = Dir("replay");
			Picture().Save(dir.Replace('\\', '/') + "/a.png", ImageFormat.Png);
			ValvinexImage mono = Mono(500, 1);
			mono.SaveToFile(dir + "\\b.fts", ValvinexImage.FileType.Fits3P);

			FileImager fi = new FileImager();
			fi.InitImager(null);
			fi.FileList = new string[] { dir + "\\a.png", dir + "\\b.fts" };
			Histogram raw = new Histogram();
			Histogram hist = new Histogram();
			fi.TheRawImageProcessorList = new ArrayList { raw };
			fi.TheImageProcessorList = new ArrayList { hist };
			List<string> got = new List<string>();
			ManualResetEvent end = new ManualResetEvent(false);
			fi.OnNewImage += delegate(object s, ImageEventArgs e)
			{
				// A null event marks the end of the file list.
				if (e == null)
				{
					got.Add("end");
					end.Set();
				}
				else
					got.Add(e.theImage.IsColor + " " + hist.MaxMonoTableValue + " " + (raw.LastImage == e.theImage));
			};
			fi.BeginImaging(false);
			Assert.True(end.WaitOne(5000));
			// Each frame reaches the event as the object the raw Histogram saw last. The mono
			// frame's values run 500..531, so the processed Histogram reports 531.
			Assert.Equal(new string[] { "True 149 True", "False 531 True", "end" }, got.ToArray());
			// CurrentImageName is left at the last file replayed.
			Assert.Equal(dir + "\\b.fts", fi.CurrentImageName);
		}

		[Fact]
		public void FileImagerSendsNoFrameThatARawProcessorDrops()
		{
			string dir = Dir("drop");
			Picture().Save(dir.Replace('\\', '/') + "/a.png", ImageFormat.Png);
			FileImager fi = new FileImager();
			fi.InitImager(null);
			fi.FileList = new string[] { dir + "\\a.png" };
			Drops raw = new Drops { Drop = true };
			Drops after = new Drops();
			fi.TheRawImageProcessorList = new ArrayList { raw };
			fi.TheImageProcessorList = new ArrayList { after };
			List<string> got = new List<string>();
			ManualResetEvent end = new ManualResetEvent(false);
			fi.OnNewImage += delegate(object s, ImageEventArgs e)
			{
				got.Add(e == null ? "end" : "frame");
				if (e == null)
					end.Set();
			};
			fi.BeginImaging(false);
			Assert.True(end.WaitOne(5000));
			Assert.Equal(1, raw.Frames);
			Assert.Equal(0, after.Frames + after.Nulls);
			// The dropped frame raises no event; only the end marker arrives.
			Assert.Equal(new string[] { "end" }, got.ToArray());
		}

		[Theory]
		[InlineData("frame_0012", "frame_R0012", "frame_B0012")]
		[InlineData("ab-12", "abR-12", "abB-12")]
		[InlineData("a123", "a123R", "a123B")]
		[InlineData("shot", "shotR", "shotB")]
		public void ChannelFilesTakeTheLetterBeforeTheNumber(string name, string red, string blue)
		{
			// In these rows the letter goes before a number set off by '_' or '-', and at the end
			// otherwise.
			string dir = Dir("names" + name);
			new ValvinexImage(Picture()).SaveToFile(dir + "\\" + name + ".fts", ValvinexImage.FileType.Fits);
			Assert.True(File.Exists(dir.Replace('\\', '/') + "/" + red + ".fts"));
			Assert.True(File.Exists(dir.Replace('\\', '/') + "/" + blue + ".fts"));
		}

		[Fact]
		public void LoadFitsTakesColourFromTheFile()
		{
			string dir = Dir("branches");
			ValvinexImage mono = Mono(0, 10);
			// A mono frame saved as Fits is one file, of two axes.
			Assert.Equal(0, mono.SaveToFile(dir + "\\m.fts", ValvinexImage.FileType.Fits));
			Assert.Equal("2", Card(dir + "\\m.fts", "NAXIS"));
			ValvinexImage colour = new ValvinexImage(Picture());
			colour.SaveToFile(dir + "\\c.fts", ValvinexImage.FileType.Fits3P);

			// One image reads a colour file, then a mono one, as FileImager does.
			ValvinexImage im = new ValvinexImage(dir + "\\c.fts");
			Assert.True(im.IsColor);
			double[] lum = Plane(im.ImageData, im);
			double[] r = Plane(colour.ImageDataRed, colour), g = Plane(colour.ImageDataGreen, colour),
				b = Plane(colour.ImageDataBlue, colour);
			for (int i = 0; i < 32; i++)
				Assert.Equal((r[i] + g[i] + b[i]) / 3, lum[i], 4);
			Assert.True(im.Open(dir + "\\m.fts"));
			Assert.False(im.IsColor);
			Assert.Equal(Plane(mono.ImageData, mono), Plane(im.ImageData, im));
			// HiStretch after reloading is the mono frame's largest value, 31 * 10.
			Assert.Equal(310, im.HiStretch);

			// A missing file makes Open return false and leaves a constructed image invalid.
			Assert.False(im.Open(dir + "\\missing.fts"));
			Assert.False(new ValvinexImage(dir + "\\missing.png").isValid);
		}
	}
}
