/*
 * Checks the display controls without showing a form. HistogramDisplay is fed synthetic frames and
 * must write stretch limits and gamma onto the image and raise OnRedisplay. Its drawing is checked
 * by calling OnPaint through reflection and reading the private off-screen bitmap. IntUpDown must
 * keep to min..max and raise changes only for user moves, and IndicatorButton must toggle on each
 * click.
 */
using System;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using Valvinex.Controls;
using Valvinex.Imaging;
using Xunit;

namespace Valvinex.Tests
{
	public class ControlsTests
	{
		// A 16x16 frame whose values run 50..150.
		static unsafe ValvinexImage ramp(out double avg, out double sd)
		{
			ValvinexImage im = new ValvinexImage(16, 16, 16);
			double* d = (double*)im.ImageData.ToPointer();
			avg = sd = 0;
			for (int i = 0; i < 256; i++)
				avg += d[i] = 50 + i % 101;
			avg /= 256;
			for (int i = 0; i < 256; i++)
				sd += (d[i] - avg) * (d[i] - avg);
			sd = Math.Sqrt(sd / 256);
			return im;
		}

		[Fact]
		public void HistogramDisplayAutoContrastPresets()
		{
			HistogramDisplay hd = new HistogramDisplay();
			int redisplays = 0;
			double avg, sd;
			ValvinexImage im = ramp(out avg, out sd);
			hd.OnRedisplay += delegate(object s, ImageEventArgs e) { Assert.Same(im, e.theImage); redisplays++; };
			hd.ProcessImage(ref im, null);
			Assert.Equal(50, im.LoStretch);
			Assert.Equal(150, im.HiStretch);
			((NumericUpDown)hd.Controls["autoStretchUpDown"]).Value = 4;
			// With preset 4 the limits become the mean minus and plus one deviation, truncated to
			// whole numbers.
			Assert.Equal((int)(avg - sd), im.LoStretch);
			Assert.Equal((int)(avg + sd), im.HiStretch);
			Assert.True(redisplays > 0);
		}

		[Fact]
		public void HistogramDisplayManualLimitsAndGamma()
		{
			HistogramDisplay hd = new HistogramDisplay();
			int redisplays = 0;
			double avg, sd;
			ValvinexImage im = ramp(out avg, out sd);
			hd.OnRedisplay += delegate(object s, ImageEventArgs e) { redisplays++; };
			hd.ProcessImage(ref im, null);
			((NumericUpDown)hd.Controls["Maximum"]).Value = 120;
			Assert.Equal(120, im.HiStretch);
			Assert.True(redisplays > 0);
			redisplays = 0;
			((NumericUpDown)hd.Controls["Minimum"]).Value = 60;
			Assert.Equal(60, im.LoStretch);
			Assert.True(redisplays > 0);
			redisplays = 0;
			hd.Gamma = 2.0;
			Assert.Equal(2.0, im.Gamma, 6);
			Assert.True(redisplays > 0);
		}

		[Fact]
		public unsafe void HistogramDisplayDrawsTheLevelsOfA16BitFrame()
		{
			// A sky of 2000±50 in 0..65535: hundreds of levels share each column.
			ValvinexImage im = new ValvinexImage(16, 16, 16);
			im.MaxIntensity = 65535;
			for (int i = 0; i < 256; i++)
				((double*)im.ImageData.ToPointer())[i] = 1950 + i % 101;
			HistogramDisplay hd = new HistogramDisplay();
			hd.ProcessImage(ref im, null);
			// A 1x1 bitmap only supplies a Graphics for OnPaint; the histogram itself is drawn
			// into offScreenBmp.
			using (Bitmap b = new Bitmap(1, 1))
			using (Graphics g = Graphics.FromImage(b))
				typeof(HistogramDisplay).GetMethod("OnPaint", BindingFlags.NonPublic | BindingFlags.Instance)
					.Invoke(hd, new object[] { new PaintEventArgs(g, Rectangle.Empty) });
			Bitmap drawn = (Bitmap)typeof(HistogramDisplay).GetField("offScreenBmp", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(hd);
			int bars = 0;
			for (int x = 0; x < drawn.Width; x++)
				if (drawn.GetPixel(x, 60).ToArgb() != SystemColors.GrayText.ToArgb())
					bars++;
			// The 101 levels 1950..2050 are a tiny slice of 0..65535, so they fill one column, or
			// two if a column boundary falls among them.
			Assert.InRange(bars, 1, 2);
		}

		[Fact]
		public void IntUpDownStaysInRange()
		{
			IntUpDown u = new IntUpDown();
			u.min = 0;
			u.max = 2;
			int moves = 0;
			u.OnValueChanged += delegate { moves++; };
			// An out-of-range value is refused rather than clamped, so Value stays 0.
			u.Value = 5;
			Assert.Equal(0, u.Value);
			u.Value = 2;
			u.UpButton();
			Assert.Equal(2, u.Value);
			Assert.Equal(0, moves);
			for (int i = 0; i < 3; i++)
				u.DownButton();
			Assert.Equal(0, u.Value);
			Assert.Equal("0", u.Text);
			// Only the two down presses that moved, 2 to 1 and 1 to 0, raised a change. Setting
			// Value in code and pressing up at max did not.
			Assert.Equal(2, moves);
		}

		[Fact]
		public void IntUpDownTakesTypedText()
		{
			IntUpDown u = new IntUpDown();
			u.min = 0;
			u.max = 100;
			u.Value = 10;
			int moves = 0;
			u.OnValueChanged += delegate { moves++; };
			TextBox box = null;
			foreach (Control c in u.Controls)
				if (c is TextBox)
					box = (TextBox)c;
			box.Text = "45";
			Assert.Equal(45, u.Value);
			Assert.Equal(1, moves);
			u.UpButton();
			Assert.Equal(46, u.Value);
			// Typed text outside min..max is refused, and the box goes back to 46.
			box.Text = "500";
			Assert.Equal(46, u.Value);
			Assert.Equal("46", u.Text);
		}

		class ClickableIndicator : IndicatorButton
		{
			public void Press()
			{
				// OnClick is protected, so this subclass exposes it to simulate a press.
				OnClick(EventArgs.Empty);
			}
		}

		[Fact]
		public void IndicatorButtonToggles()
		{
			ClickableIndicator b = new ClickableIndicator();
			Assert.Equal(Appearance.Button, b.Appearance);
			b.Press();
			Assert.True(b.Checked);
			b.Press();
			Assert.False(b.Checked);
		}
	}
}
