using System;
using Valvinex.Imaging;
using Xunit;

namespace Valvinex.Tests
{
	internal static class TestFrames
	{
		// A frame of background 10 with round stars given as (x, y, peak, sigma), in whole values;
		// pixel 0 holds 10 + seq so that each frame of a run has its own checksum.
		public static unsafe ValvinexImage Stars(int w, int h, int seq, params double[] s)
		{
			ValvinexImage im = new ValvinexImage(w, h, w);
			double* d = (double*)im.ImageData.ToPointer();
			for (int y = 0; y < h; y++)
				for (int x = 0; x < w; x++)
				{
					double v = 10;
					for (int i = 0; i < s.Length; i += 4)
						v += Math.Round(s[i + 2] * Math.Exp(-((x - s[i]) * (x - s[i]) + (y - s[i + 1]) * (y - s[i + 1])) / (2 * s[i + 3] * s[i + 3])));
					d[x + y * w] = v;
				}
			d[0] = 10 + seq;
			return im;
		}

		public static unsafe double At(ValvinexImage im, int x, int y)
		{
			return ((double*)im.ImageData.ToPointer())[x + y * im.Pitch];
		}

		public static unsafe int MaxAt(ValvinexImage im)
		{
			double* d = (double*)im.ImageData.ToPointer();
			int best = 0;
			for (int i = 1; i < im.Height * im.Pitch; i++)
				if (d[i] > d[best])
					best = i;
			return best;
		}
	}

	public class ProcessorTests
	{
		[Fact]
		public unsafe void HistogramCountsImageOrRegion()
		{
			ValvinexImage im = new ValvinexImage(8, 4, 8);
			double* d = (double*)im.ImageData.ToPointer();
			for (int i = 0; i < 32; i++)
				d[i] = i < 16 ? 20 : 40;
			d[0] = -5;
			d[1] = 300;
			Histogram h = new Histogram();
			h.ProcessImage(ref im, null);
			Assert.Equal(256, h.MonoTable.Length);
			Assert.Equal(new[] { 1, 14, 16, 1 }, new[] { h.MonoTable[0], h.MonoTable[20], h.MonoTable[40], h.MonoTable[255] });
			Assert.Equal(16, h.MaxSlotValue);
			Assert.Equal(0, h.MinMonoTableValue);
			Assert.Equal(255, h.MaxMonoTableValue);
			Assert.True(h.Avg > 30);
			ROI bottom = new ROI(0, 2, 8, 4, 8, 4);
			h.ProcessImage(ref im, bottom);
			Assert.Same(bottom, h.LastRoi);
			Assert.Equal(0, h.MonoTable[20]);
			Assert.Equal(40, h.MinMonoTableValue);
			Assert.Equal(40, h.MaxMonoTableValue);
			Assert.Equal(40, h.Avg);
			Assert.Equal(0, h.StdDev);
		}

		[Fact]
		public unsafe void StatsReadSwappedBytesAndPixelsBelowZero()
		{
			// 256 and 768 are 1 and 3 with their two bytes swapped.
			ValvinexImage im = new ValvinexImage(4, 2, 4);
			for (int i = 0; i < 8; i++)
				((double*)im.ImageData.ToPointer())[i] = i < 4 ? 256 : 768;
			im.ByteSwap = true;
			Stats st = new Stats();
			st.ProcessImage(ref im, null);
			Assert.Equal(new double[] { 3, 1, 2 }, new double[] { st.MaxValue, st.MinValue, st.Avg });
			Assert.Equal(Math.Sqrt(8 / 7.0), st.StdDev, 9);
			// Dark subtraction leaves pixels below zero; they count as they are.
			im.ByteSwap = false;
			for (int i = 0; i < 8; i++)
				((double*)im.ImageData.ToPointer())[i] = i < 2 ? -5 : 10;
			st.ProcessImage(ref im, null);
			Assert.Equal(new double[] { 10, -5, 6.25 }, new double[] { st.MaxValue, st.MinValue, st.Avg });
		}

		[Fact]
		public void CentroidFindsStarInRegion()
		{
			ValvinexImage im = TestFrames.Stars(48, 32, 0, 21.3, 14.6, 200, 1.5, 40, 8, 200, 1.5);
			Centroid c = new Centroid();
			c.ProcessImage(ref im, new ROI(12, 6, 31, 24, 48, 32));
			Assert.Equal(21.3, c.XCentroid, 1);
			Assert.Equal(14.6, c.YCentroid, 1);
		}

		[Fact]
		public void FocusRatesSharpFrameHigher()
		{
			// The soft frame spreads the same light over nine times the area.
			Focus f = new Focus();
			ValvinexImage sharp = TestFrames.Stars(32, 32, 0, 16, 16, 200, 1);
			ValvinexImage soft = TestFrames.Stars(32, 32, 0, 16, 16, 22, 3);
			f.ProcessImage(ref sharp, null);
			double s = f.FocusValue;
			f.ProcessImage(ref soft, null);
			Assert.True(s > 2 * f.FocusValue);
			Assert.Equal((s + f.FocusValue) / 2, f.AvgFocusValue, 6);
		}

		// Frames with the star moved by (3.3, -2.2) and (-2.2, 2.3) from the reference (20, 20).
		static ValvinexImage[] shiftedFrames()
		{
			double[] pos = { 20, 20, 23.3, 17.8, 17.8, 22.3 };
			ValvinexImage[] f = new ValvinexImage[3];
			for (int i = 0; i < 3; i++)
			{
				f[i] = TestFrames.Stars(48, 48, i, pos[2 * i], pos[2 * i + 1], 200, 1.2);
				f[i].theStats.Exposure = 2;
			}
			return f;
		}

		[Theory]
		[InlineData(true)]
		[InlineData(false)]
		public void ShftAndCombStacksOntoReference(bool ownBox)
		{
			// Without a box of its own it follows the shared centroid the image manager measures.
			ROI roi = new ROI(8, 8, 33, 33, 48, 48);
			Centroid cent = new Centroid();
			ShftAndComb sac = ownBox ? new ShftAndComb(new ROI(8, 8, 33, 33, 48, 48)) : new ShftAndComb();
			if (!ownBox)
				sac.Cent = cent;
			sac.Quality = 0;
			ValvinexImage im = null;
			foreach (ValvinexImage f in shiftedFrames())
			{
				im = f;
				cent.ProcessImage(ref im, roi);
				sac.ProcessImage(ref im, null);
			}
			Assert.Equal(3, sac.ImageCount);
			Assert.Same(sac.LastImage, im);
			Assert.Equal(3, im.theStats.numStacked);
			Assert.Equal(20 + 20 * 48, TestFrames.MaxAt(im));
			Assert.True(TestFrames.At(im, 20, 20) > 150);
		}

		[Fact]
		public void ShftAndCombSkipsBlurredFrame()
		{
			ShftAndComb sac = new ShftAndComb(new ROI(8, 8, 33, 33, 48, 48));
			sac.Settle = 0;
			sac.InitProcess();
			// The blurred frame spreads the same light over nine times the area.
			double[] sigma = { 1, 1, 3, 1 };
			int[] count = { 1, 2, 2, 3 };
			for (int i = 0; i < 4; i++)
			{
				ValvinexImage im = TestFrames.Stars(48, 48, i, 20, 20, 200 / sigma[i] / sigma[i], sigma[i]);
				sac.ProcessImage(ref im, null);
				Assert.Equal(count[i], sac.ImageCount);
				Assert.Equal(i == 2, im == null);
			}
		}

		[Theory]
		[InlineData(true)]
		[InlineData(false)]
		public void DrizzleCombinesIntoCanvas(bool withBox)
		{
			Drizzle dz = new Drizzle();
			dz.Scale = 1;
			dz.MosaicScale = 2;
			dz.PixFrac = 1;
			dz.Quality = 0;
			Centroid cent = new Centroid();
			ROI roi = new ROI(8, 8, 33, 33, 48, 48);
			dz.Cent = cent;
			if (withBox)
				dz.Roi = roi;
			Assert.Equal(0, dz.InitProcess());
			int peak = -1;
			double first = 0;
			foreach (ValvinexImage f in shiftedFrames())
			{
				// The image manager measures the shared centroid before its chains run.
				ValvinexImage im = f;
				cent.ProcessImage(ref im, roi);
				dz.ProcessImage(ref im, withBox ? roi : null);
				Assert.Same(dz.LastImage, im);
				if (peak < 0)
				{
					peak = TestFrames.MaxAt(im);
					first = TestFrames.At(im, peak % 96, peak / 96);
				}
			}
			Assert.Equal(3, dz.ImageCount);
			Assert.Equal(2, dz.LastImage.theStats.Exposure);
			Assert.Equal(96, dz.LastImage.Width);
			Assert.Equal(96, dz.LastImage.Height);
			// The reference star, at (20, 20) of the frames, lands at (45, 45) of the canvas, box or not.
			Assert.Equal(45 + 45 * 96, peak);
			Assert.Equal(peak, TestFrames.MaxAt(dz.LastImage));
			Assert.True(TestFrames.At(dz.LastImage, peak % 96, peak / 96) > 0.8 * first);
		}

		[Fact]
		public unsafe void DrizzleDeRotatesOntoTheSecondBox()
		{
			// The second star lies 12 px right of the first, then turned 0.3 rad about it.
			Drizzle dz = new Drizzle();
			dz.Scale = dz.PixFrac = 1;
			dz.MosaicScale = 2;
			dz.Quality = 0;
			ROI roi = new ROI(12, 12, 28, 28, 48, 48), roi2 = new ROI(26, 12, 40, 30, 48, 48);
			dz.Cent = new Centroid();
			dz.Cent2 = new Centroid();
			dz.Roi = roi;
			dz.Roi2 = roi2;
			// The run is started twice; the second starts from an empty canvas.
			for (int i = 0; i < 4; i++)
			{
				if (i % 2 == 0)
					dz.InitProcess();
				ValvinexImage im = TestFrames.Stars(48, 48, 5 * i, 20, 20, 200, 1.2, 20 + 12 * Math.Cos(0.3 * (i % 2)), 20 + 12 * Math.Sin(0.3 * (i % 2)), 200, 1.2);
				dz.Cent.ProcessImage(ref im, roi);
				dz.Cent2.ProcessImage(ref im, roi2);
				dz.ProcessImage(ref im, roi);
			}
			// Each frame's pixels share out a weight of one each, wherever they land.
			double* w = (double*)dz.LastImage.ImageDataWei.ToPointer();
			double sum = 0;
			for (int i = 0; i < 96 * 96; i++)
				sum += w[i];
			Assert.Equal(2 * 48 * 48, sum, 6);
		}

		// A 12x12 frame of 10 with a square of 20 over rows and columns 4..7.
		static unsafe ValvinexImage square()
		{
			ValvinexImage im = new ValvinexImage(12, 12, 12);
			double* d = (double*)im.ImageData.ToPointer();
			for (int i = 0; i < 144; i++)
				d[i] = (i % 12 >= 4 && i % 12 <= 7 && i / 12 >= 4 && i / 12 <= 7) ? 20 : 10;
			return im;
		}

		[Theory]
		[InlineData(KernelFilter.filterType.NoFilter, 10, 20)]
		[InlineData(KernelFilter.filterType.EdgeEnhanceHard, 10, 70)]
		[InlineData(KernelFilter.filterType.EdgeEnhanceMed, 10, 40)]
		[InlineData(KernelFilter.filterType.EdgeEnhanceLow, 10, 30)]
		[InlineData(KernelFilter.filterType.EdgesOnly, 0, 50)]
		public void KernelFilterEdges(KernelFilter.filterType kind, double flat, double corner)
		{
			KernelFilter kf = new KernelFilter(kind, 0);
			kf.InitProcess();
			ValvinexImage src = square();
			ValvinexImage im = src;
			kf.ProcessImage(ref im, null);
			Assert.Same(kf.LastImage, im);
			Assert.Equal(kind == KernelFilter.filterType.NoFilter, im == src);
			Assert.Equal(flat, TestFrames.At(im, 2, 2));
			Assert.Equal(corner, TestFrames.At(im, 4, 4));
			Assert.Equal(10, TestFrames.At(im, 0, 5));
			Assert.Equal(20, TestFrames.At(src, 4, 4));
		}

		[Fact]
		public void KernelFilterWaitsForDelay()
		{
			KernelFilter kf = new KernelFilter(KernelFilter.filterType.EdgesOnly, 4);
			kf.InitProcess();
			ValvinexImage src = square();
			for (int i = 0; i < 3; i++)
			{
				ValvinexImage im = src;
				kf.ProcessImage(ref im, null);
				Assert.Equal(i == 2, im != src);
			}
		}
	}
}
