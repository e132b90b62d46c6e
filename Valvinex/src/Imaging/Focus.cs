/*
 * Measures focus as the mean squared gradient of an image and keeps the last RunningAvgCnt results
 * in a ring buffer. ProcessImage writes one value per frame at dTi and advances it. FocusValue
 * reads the newest entry, and AvgFocusValue averages the filled entries. Setting RunningAvgCnt
 * clears the buffer through InitProcess.
 */
namespace Valvinex.Imaging {
    public class Focus : IImageProcessable {
		private RedisplayImageHandler OnRedisplayEvents;
		private ProcessingCompleteHandler OnProcessCompleteEvents;
		private Valvinex.Imager.AImager.StatusHandler OnStatusEvents;
		private ValvinexImage lastImage = null;
		private int rAvgCnt;
		private int dTi;
		private bool rdDone;
		private double[] dT;

		public event RedisplayImageHandler OnRedisplay {
			add { OnRedisplayEvents += value; }
			remove { OnRedisplayEvents -= value; }
		}

		public event ProcessingCompleteHandler OnProcessComplete {
			add { OnProcessCompleteEvents += value; }
			remove { OnProcessCompleteEvents -= value; }
		}

		public event Valvinex.Imager.AImager.StatusHandler OnStatus {
			add { OnStatusEvents += value; }
			remove { OnStatusEvents -= value; }
		}

		public ValvinexImage LastImage {
			get { return lastImage; }
		}

		public Focus() {
			rAvgCnt = 5;
			this.InitProcess();
		}


		public int InitProcess() {
			dT = new double[rAvgCnt];
			dTi = 0;
			rdDone = false;
			return 0;
		}


		/// <summary>
		/// Stores the frame's sharpness, the mean squared difference of neighbouring pixels over
		/// the region or the whole image, so a sharper frame gives a higher value.
		/// </summary>
		public unsafe void ProcessImage(ref ValvinexImage image, ROI roi) {
			if (image == null) {
				return;
			}
			lastImage = image;
			int xMin = 0, yMin = 0, xMax = image.Width, yMax = image.Height;
			if (roi != null) {
				xMin = System.Math.Max(roi.XMin, 0);
				yMin = System.Math.Max(roi.YMin, 0);
				xMax = System.Math.Min(roi.XMax, image.Width);
				yMax = System.Math.Min(roi.YMax, image.Height);
			}
			double* data = (double*)image.ImageData.ToPointer();
			double sum = 0;
			int n = 0;
			// Both loops stop one short of the bounds so the right and lower neighbours stay
			// inside the region; Pitch is counted in doubles. Example: a pixel of 10 with 20 to
			// its right and 10 below gives dx 10 and dy 0, adding 100.
			for (int y = yMin; y < yMax - 1; y++) {
				for (int x = xMin; x < xMax - 1; x++) {
					int i = x + y * image.Pitch;
					double dx = data[i + 1] - data[i];
					double dy = data[i + image.Pitch] - data[i];
					sum += dx * dx + dy * dy;
					n++;
				}
			}
			// A region only one pixel wide or high has no neighbour pairs, so n is 0 and 0 is
			// stored.
			dT[dTi] = n > 0 ? sum / n : 0;
			dTi++;
			// rdDone marks the buffer as full, so from then on AvgFocusValue averages every slot.
			if (dTi == rAvgCnt) {
				dTi = 0;
				rdDone = true;
			}
		}

		public double AvgFocusValue {
			get {
				double retVal = 0;
				int iMax = (rdDone ? rAvgCnt : dTi);
				for (int i = 0; i < iMax; i++) {
					retVal += dT[i];
				}
				return retVal/iMax;
			}
		}

		public double FocusValue {
			get {
				// dTi points at the next slot to write, so the newest value sits just before it,
				// or in the last slot right after a wrap-around.
				if (dTi == 0) {
					return dT[rAvgCnt - 1];
				}
				else {
					return dT[dTi - 1];
				}
			}
		}

		public int RunningAvgCnt {
			set {
				rAvgCnt = value;
				InitProcess();
			}
		}
	}
}
