/*
 * Runs a CMos imager against its driver and checks what reaches OnNewImage. Streamed frames must
 * pass through the raw and the processed lists as the same object and must differ from one
 * another. A raw processor that nulls the frame must stop it before the second list and the event.
 * Control values must round-trip, and Version must come from the driver's text. Drops counts the
 * frames it is given and is also used by the DSI and file tests.
 */
using System.Collections;
using System.Collections.Generic;
using System.Threading;
using Valvinex.Imager;
using Valvinex.Imaging;
using Xunit;

namespace Valvinex.Tests
{
	public class CMosTests
	{
		[Fact]
		public void CMosStreamsFrames()
		{
			CMos cam = new CMos();
			Assert.Equal(AImager.ErrorCode.NoError, cam.InitImager("LANRITOR1"));
			Histogram raw = new Histogram();
			Histogram hist = new Histogram();
			cam.TheRawImageProcessorList = new ArrayList { raw };
			cam.TheImageProcessorList = new ArrayList { hist };
			List<int> sums = new List<int>();
			bool chained = true;
			ManualResetEvent got = new ManualResetEvent(false);
			cam.OnNewImage += delegate(object s, ImageEventArgs e)
			{
				// Stays true only if every delivered frame is the object both Histograms saw last.
				chained &= hist.LastImage == e.theImage && raw.LastImage == e.theImage;
				sums.Add(e.theImage.CheckSum());
				if (sums.Count == 3)
					got.Set();
			};
			cam.BeginImaging(true);
			Assert.True(got.WaitOne(5000));
			Assert.Equal(AImager.ErrorCode.NoError, cam.AbortImaging());
			Assert.True(chained);
			Assert.True(hist.MaxMonoTableValue > hist.MinMonoTableValue);
			Assert.NotEqual(sums[0], sums[1]);
			Assert.NotEqual(sums[1], sums[2]);
			cam.Dispose();
		}

		[Fact]
		public void ARawProcessorThatDropsTheFrameEndsTheChain()
		{
			CMos cam = new CMos();
			cam.InitImager(null);
			Drops raw = new Drops { Drop = true };
			Drops after = new Drops();
			cam.TheRawImageProcessorList = new ArrayList { raw };
			cam.TheImageProcessorList = new ArrayList { after };
			int sent = 0;
			cam.OnNewImage += delegate { sent++; };
			cam.BeginImaging(true);
			// Polls at most 100 times at 50 ms, five seconds in all, for three frames to reach the
			// dropping processor.
			for (int i = 0; i < 100 && raw.Frames < 3; i++)
				Thread.Sleep(50);
			Assert.Equal(AImager.ErrorCode.NoError, cam.AbortImaging());
			Assert.True(raw.Frames >= 3);
			// The second list saw neither frames nor nulls, so a dropped frame ends the chain
			// rather than being passed on as null.
			Assert.Equal(0, after.Frames + after.Nulls);
			Assert.Equal(0, sent);
			cam.Dispose();
		}

		[Fact]
		public void ControlsMapThroughTheDriverRanges()
		{
			CMos cam = new CMos();
			cam.InitImager(null);
			cam.Gain = 1;
			Assert.Equal(1, cam.Gain);
			cam.Gain = 0;
			Assert.Equal(0, cam.Gain);
			// Setting an exposure time also switches the exposure type to Timed.
			cam.ExposureTime = 0.25;
			Assert.Equal(AImager.ExposureType.Timed, cam.ExposureSetting);
			Assert.Equal(0.25, cam.ExposureTime);
			cam.ExposureSetting = AImager.ExposureType.AutoExposure;
			Assert.Equal(AImager.ExposureType.AutoExposure, cam.ExposureSetting);
			cam.Dispose();
		}

		[Fact]
		public void VersionComesFromTheDriver()
		{
			CMos cam = new CMos();
			// Ready is already true straight after construction, before any InitImager.
			Assert.True(cam.Ready);
			Assert.Matches(@"^Ver:1 Rev:\d+ On:\S.* What:\S", cam.Version);
		}
	}

	// A processor that counts the frames it is given, null ones apart, and drops each one if asked.
	class Drops : IImageProcessable
	{
		public event RedisplayImageHandler OnRedisplay;
		public event ProcessingCompleteHandler OnProcessComplete;
		public event AImager.StatusHandler OnStatus;
		public bool Drop;
		public int Frames, Nulls;
		public ValvinexImage LastImage { get { return null; } }
		public int InitProcess() { return 0; }
		public void ProcessImage(ref ValvinexImage image, ROI roi)
		{
			if (image == null)
				Nulls++;
			else
				Frames++;
			// Assigning null through ref is how a processor drops a frame.
			if (Drop)
				image = null;
		}
	}
}
