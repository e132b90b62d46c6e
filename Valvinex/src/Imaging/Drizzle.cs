namespace Valvinex.Imaging {
    using System;
    using System.Runtime.CompilerServices;
    using System.Windows.Forms;
    using Valvinex.Imager;

    /*
	 * Data is accumulated in a ValvinexImage that is MosaicScale / Scale times larger than the given input image.
	 * The combine image produces raw data that will require autostretching the intensities.
	 * The class keeps track of the centroid for the current image and calculates
	 * the shift towards the reference image and drizzles the modified data into the 
	 * combined image. 
	 * 
	 * The quality setting affect the drizzle process by removing images heavily degraded due
	 * to wind or over stretched telescope mount.
	 *
	 * the method DOBOX is adapted from FORTRAN code (source unknown)
	 */
	public class Drizzle : IImageProcessable, IDisposable, ITrackRegion {
		private ValvinexImage combineImage;

		private int settle = 5;
		public bool comb = false;
		private bool track;
		public string Name;

		private int imageCount = 0;
		private double quality;
		private int settleCnt = 0;
		
		protected double refX, refY, refA;
		protected double dX, dY, dA;

		private int iWidth = 640;
		private int iHeight = 480;

		private double pixFrac;
		private double scale;
		private double mosaicScale;
		private double targetLimit = 10; //if scope pointing is less than 10 then go to next point
		private IScopeTracking scopeTrack = null;
		private Focus ImageQuality;

		public bool Track {
			get {
				return track;
			}

			set {
				track = value;
			}
		}

		private RedisplayImageHandler redisplayHandler = null;
		private ProcessingCompleteHandler processCompleteHandler = null;
		private Valvinex.Imager.AImager.StatusHandler statusHandler = null;

		public override string ToString() {
			if ( Name != null ) {
				return Name;
			}
			return base.ToString();
		}

		/// <summary>
		/// Image Quality in percent, maximum quality is 100% vs Valvinex range of 0 -> 1
		/// Set quality to 78% or 0.78 and try to capture 50 images. See what happens.
		/// Your images will be aligned and combined however not all images will be
		/// included in the final drizzled image.
		/// </summary>
		public double Quality {
			get {
				return quality * 100;
			}

			// Values above 1 are read as percent, so 78 becomes 0.78. Exactly 1 stays 1, meaning
			// 100%.
			set {
				if (value > 1) {
					quality = value / 100;
				}
				else {
					quality = value;
				}
			}
		}

		/// <summary>
		/// Tell the image engine how much time to let pass before kicking off the imager
		/// Settle = 0 turns off settle functionality.
		/// </summary>
		public int Settle {
			get {
				return settle;
			}

			set {
				settle = value;
			}
		}

		public int ImageCount {
			get {
				return imageCount;
			}
		}

		private bool scopeControl = false;

		private Target[] targets = null;
		private int scopeTargetCurrent = 0;

		// If we set settle = 10 then the next 10 frames will be used to determine the
		// quality range.

		//Note that images will be caught but not passed on to processing during the 
		//settle phase

		struct Target {
			public double x, y; 
		}

		private int limitTop, limitBottom, limitLeft, limitRight;
		private int limitTrack = 90;

		// array of scope targets
		// limits define the edges of the work space, derived from the tracked regions.

		protected Centroid centroid = null;
		protected Centroid centroid2 = null;
		protected ROI roi = null;
		protected ROI roi2 = null;

		private double iQual, hiDt, loDt, dT = 0;
		private int NHIT;
		private int totalImages = 0;


		public Drizzle() {
			track = true;
			roi = null;
			quality = 0.5;
			ImageQuality = new Focus();
			InitProcess();
		}

		/// <summary>
		/// Set pixFrac to 0.1 to achieve a tighter combined image
		/// Set pixFrac to 0.9 to achieve a really fuzzy combined image
		/// Set pixFrac to 1.0 for a medium combination. 
		/// The combined image will be MosaicScale / Scale times the width and height of supplied images. 
		/// 640x480x3=1920x1440.
		/// </summary>
		public double PixFrac {
			get {
				return pixFrac;
			}

			set {
				pixFrac = value;
				if (pixFrac > MaxPixFrac) {
					pixFrac = MaxPixFrac;
				}
				else {
					if (pixFrac < MinPixFrac) {
						pixFrac = MinPixFrac;
					}
				}
			}
		}

		public double MaxPixFrac {
			get {
				return 1;
			}
		}

		public double MinPixFrac {
			get {
				return 0.001;
			}
		}

		/// <summary>
		/// Scale of drizzled image relative to Mosaic scale
		/// 3 / 3 creates a 1:1 image
		/// 3 / 3 or 3 / 2 or 3 / 1  AKA Scale / MosaicScale
		/// </summary>
		public double Scale {
			get {
				return scale;
			}

			set {
				scale = value;
				if (scale > MaxScale) {
					scale = MaxScale;
				}
				else {
					if (scale < MinScale) {
						scale = MinScale;
					}
				}

			}
		}

		public double MaxScale {
			get {
				return 1;
			}
		}

		public double MinScale {
			get {
				return 0.333;
			}
		}

		/// <summary>
		/// Controls the output image size
		/// MosaicScale / Scale
		/// Value of 3 will generate an image 3x width and height of supplied images.
		/// </summary>
		public double MosaicScale { 
			get {
				return mosaicScale;
			}

			set {
				mosaicScale = value;
				if (mosaicScale > MaxMosaicScale) {
					mosaicScale = MaxMosaicScale;
				}
				else {
					if ( mosaicScale < MinMosaicScale ) {
						mosaicScale = MinMosaicScale;
					}
				}

			}
		}

		public double MaxMosaicScale {
			get {
				return 3;
			}
		}

		public double MinMosaicScale {
			get {
				return 1;
			}
		}

		public IScopeTracking ScopeTrack {
			get {
				return scopeTrack;
			}

			set {
				scopeTrack = value;
			}
		}

		public event RedisplayImageHandler OnRedisplay {
			[MethodImpl(MethodImplOptions.Synchronized)]
			add { redisplayHandler += value; }
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove { redisplayHandler -= value; }
		}

		public event ProcessingCompleteHandler OnProcessComplete {
			[MethodImpl(MethodImplOptions.Synchronized)]
			add { processCompleteHandler += value; }
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove { processCompleteHandler -= value; }
		}

		public event Valvinex.Imager.AImager.StatusHandler OnStatus {
			[MethodImpl(MethodImplOptions.Synchronized)]
			add { statusHandler += value; }
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove { statusHandler -= value; }
		}

		#region IImageProcessable Members

		/// <summary>
		/// Process an image
		/// </summary>
		/// <param name="image"></param>
		public void ProcessImage(ref ValvinexImage image, ROI roi) {
			if (image == null) {
				return;
			}

			// Logic to catch and drop some of the low quality images returned by the
			// telescope. The quality factor is used to decide what to drop. A higher
			// value less is kept. Telescope tries to compensate for drift and wind but
			// at some point there is to much distortion.

			if ( imageCount == 0 ) {

				// The combined canvas is the input size times mosaicScale / scale. For example,
				// 640 × 3 / 1 = 1920. It is only reallocated when the size changes; restarting at
				// the same size keeps the existing buffer, cleared of the last run's pixels and
				// weights.
				int sWidth = (int)System.Math.Round(image.Width * mosaicScale / scale);
				int sHeight = (int)System.Math.Round(image.Height * mosaicScale / scale);

				if ( combineImage == null || combineImage.Width != sWidth || combineImage.Height != sHeight ) {

					if ( combineImage != null ) {
						combineImage.Dispose();
					}

					combineImage = new ValvinexImage(sWidth, sHeight, sWidth);
					combineImage.MaxIntensity = image.MaxIntensity;
					combineImage.HiStretch = image.HiStretch;
					combineImage.LoStretch = image.LoStretch;
					combineImage.Gamma = image.Gamma;
				}
				combineImage.math(ValvinexImage.mathType.Copy, 0);

				// Reference star positions, and the angle between the two stars, are taken only
				// from the first frame of a run. Every later frame is aligned to them.
				if ( this.roi != null || centroid != null ) {
					if ( this.roi != null ) {
						centroid.ProcessImage(ref image, roi);
					}
					refX = centroid.XCentroid;
					refY = centroid.YCentroid;
					// calculate angle between roi and roi 2

					if ( centroid2 != null ) {
						centroid2.ProcessImage(ref image, roi2);
						refA = Math.Atan2(centroid2.YCentroid - centroid.YCentroid, centroid2.XCentroid - centroid.XCentroid);
					}
				}
			}

			// Logic to skip bad images when quality is calculated and bad

			if ( calculateShift(image, out dX, out dY, out dA) ) {

				DOBOX(image, dX, dY, dA);
				imageCount++;
				combineImage.theStats = image.theStats;
				combineImage.theStats.numStacked = imageCount;

				if ( statusHandler != null ) {
					statusHandler((iQual * 100).ToString("0") + "% " + imageCount.ToString() + " Added");
				}
				// The caller's image is replaced with the combined image when the frame is
				// stacked, or with null when it is skipped.
				image = combineImage;
			}
			else {
				if ( statusHandler != null ) {
					statusHandler((iQual * 100).ToString("0") + "% " + imageCount.ToString() + " Skipped");
				}
				image = null;
			}

			// Once the mount is within targetLimit of its goal, the next mosaic corner is sent.
			// After all four corners, completion is raised on every such frame.
			if ( scopeControl && this.scopeTrack.Tracking && scopeTrack.TargetDistance < targetLimit ) {
				if ( scopeTargetCurrent < targets.Length ) {
					scopeTrack.SetTargetLocation(targets[scopeTargetCurrent].x, targets[scopeTargetCurrent].y);
					scopeTargetCurrent++;
				} else {
					
					if ( processCompleteHandler != null ) {
						processCompleteHandler(this, null);
					}
				}
			}
		}

		/// <summary>
		/// Resets counters and restarts settling. Returns 1 if the user cancels the
		/// untracked-telescope prompt, and 0 otherwise.
		/// </summary>
		public int InitProcess() {
			imageCount = 0;
			settleCnt = settle;
			totalImages = 0;
			if ( this.scopeTrack != null && !this.scopeTrack.Tracking ) {
				DialogResult res = MessageBox.Show("Drizzle will not guide the telescope. Press OK to continue otherwise press CANCEL and go to the Telescope tab and start tracking then press Start again", "Telescope not tracking", MessageBoxButtons.OKCancel);
				if ( res != DialogResult.OK)  {
					return 1;
				}
			}
			
			if ( scopeTrack == null || scopeTrack.Tracking == false ) {
				scopeControl = false;
			} else {
				scopeControl = true;
				scopeTargetCurrent = 0;
				// The four corners of the work rectangle, inset by the limits so that the tracked
				// stars stay in frame. They are visited clockwise from the top right of a 640x480
				// frame.
				targets = new Target[4];
				targets[0].x = iWidth - limitRight;
				targets[0].y = limitTop;
				targets[1].x = iWidth - limitRight;
				targets[1].y = iHeight - limitBottom;
				targets[2].x = limitLeft;
				targets[2].y = iHeight - limitBottom;
				targets[3].x = limitLeft;
				targets[3].y = limitTop;
			}

			return 0;
		}
		#endregion


		//
		// combined image
		public ValvinexImage LastImage {
			get {
				return combineImage;
			}
		}

		#region IDisposable Members

		public void Dispose() {
			if (combineImage != null) {
				combineImage.Dispose();
			}

			combineImage = null;
		}

		#endregion

		#region ITrackRegion Members

		/// <summary>
		/// Each margin is half the ROI size, and on one side it grows by the separation between the
		/// two stars, so that both stay inside the frame at every corner.
		/// </summary>
		private void setMosaicLimits() {
			if ( Cent2 != null ) {
				
				if ( centroid.YCentroid < centroid2.YCentroid ) {
					limitTop = limitTrack;
					limitBottom = limitTrack + (int)(centroid2.YCentroid - centroid.YCentroid);
				}
				else {
					limitTop = limitTrack + (int)(centroid.YCentroid - centroid2.YCentroid);
					limitBottom = limitTrack;

				}

				if ( centroid2.XCentroid < centroid.XCentroid ) {
					limitLeft = limitTrack + (int)(centroid.XCentroid - centroid2.XCentroid);
					limitRight = limitTrack;
				}
				else {
					limitLeft = limitTrack;
					limitRight = limitTrack + (int)(centroid2.XCentroid - centroid.XCentroid);
				}
				
			}
			else {
				limitLeft = limitRight = limitTop = limitBottom = limitTrack;
			}
		}

		/// <summary>
		/// Centroid is a largest spot
		/// </summary>
		public Centroid Cent {
			get {
				return centroid;
			}

			set {
				centroid = value;
				setMosaicLimits();
			}
		}

		public Centroid Cent2 {
			get {
				return centroid2;
			}

			set {
				centroid2 = value;
				setMosaicLimits();
			}
		}

		/// <summary>
		/// Roi defines the region of interest for intensity based centroid determination.
		/// </summary>
		public ROI Roi {
			get {
				return roi;
			}

			set {
				roi = value;

				if ( roi != null ) {
					if ( roi2 == null ) {
						// The margin is half the larger side of the tracked ROIs.
						limitTrack = Math.Max(roi.XSize, roi.YSize) / 2;
					}
					else {
						limitTrack = Math.Max(Math.Max(roi.XSize, roi.YSize), Math.Max(roi2.XSize, roi2.YSize)) / 2;
					}
					setMosaicLimits();
				}
				
			}
		}

		public ROI Roi2 {
			get {
				return roi2;
			}

			set {
				roi2 = value;
				if ( roi != null && roi2 != null ) {
					limitTrack = Math.Max(Math.Max(roi.XSize, roi.YSize), Math.Max(roi2.XSize, roi2.YSize)) / 2;
					setMosaicLimits();
				}
			}
		}
		#endregion

		public int IQual {
			get {
				// Truncated to a whole percent.
				return (int)(iQual * 100);
			}
		}


		/// <summary>
		/// Returns the shift that brings the current star positions back to the reference ones, and
		/// decides whether the frame is sharp enough to stack. A false result means the frame is
		/// skipped.
		/// </summary>
		protected virtual bool calculateShift(ValvinexImage image, out double x, out double y, out double a) {
			totalImages++;
			if ( roi != null || centroid != null ) {
				x = refX - centroid.XCentroid;
				y = refY - centroid.YCentroid;
				if ( centroid2 != null ) {
					a = refA - Math.Atan2(centroid2.YCentroid - centroid.YCentroid, centroid2.XCentroid - centroid.XCentroid);
				}
				else {
					a = 0;
				}
			}
			else {
				x = 0;
				y = 0;
				a = 0;
			}

			// get the image sharpness value

			ImageQuality.ProcessImage(ref image, roi);
			dT = ImageQuality.FocusValue;

			// The first frame is always accepted and seeds both ends of the sharpness range.
			if ( totalImages == 1 ) {
				
				loDt = hiDt = dT;
				return true;
			}
			// Calculate Quality factor. During the settle phase images with an
			// exposure of less than 1 second are rejected unless quality is 0.
			// If Settle > 0 then sharpness range is calculated
			if ( settleCnt > 0 ) {
				settleCnt--;
				if ( dT < loDt ) {
					loDt = dT;
				}
				if ( dT > hiDt ) {
					hiDt = dT;
				}
				if ( settleCnt > 0 && image.theStats.Exposure < 1 && quality != 0 ) {
					return false;
				}
			}

			// This normalises sharpness within the seen range. For example, lo 10, hi 20 and dT 17
			// give 0.7. The value never drops below 0.01.
			iQual = (dT - loDt) / (hiDt - loDt);
			if ( iQual < 0.01 ) {
				iQual = 0.01;
			}

			// A range narrower than 10% of the high value cannot yet separate good and bad frames.
			// It keeps widening, and the frame is accepted while the range stays that narrow.
			if ( hiDt - loDt < hiDt * 0.1 ) {
				if ( dT < loDt ) {
					loDt = dT;
				}
				if ( dT > hiDt ) {
					hiDt = dT;
				}

				if ( (hiDt - loDt) < (hiDt * 0.1) ) {
					return true;
				}
			}
			else {
				// A range wider than half the high value, reached after settling on long
				// exposures, restarts settling and the range tracking from scratch.
				if (settleCnt == 0 && image.theStats.Exposure >= 1.0 && (hiDt - loDt) > (hiDt * 0.5)) {
					settleCnt = settle;
					totalImages = 0;
					return true;
				}
			}

			// Quality 0 turns rejection off.
			if ( quality != 0 && iQual < quality ) {
				return false;
			}
			return true;
		}

		// XSH - x shift to align images
		// YSH - y shift to align image
		// ROT - rotation of image to previous 
		private unsafe void DOBOX(ValvinexImage imageIn, double XSH, double YSH, double ROT) {

			double* procImageRed = null;
			double* procImageGreen = null;
			double* procImageBlue = null;

			double* inImageRed = null;
			double* inImageGreen = null;
			double* inImageBlue = null;

			// Once any color frame arrives, the combined image stays color for the rest of the
			// run.
			if ( imageIn.IsColor && !combineImage.IsColor ) {
				combineImage.IsColor = true;
			}
			if ( imageIn.IsColor ) {
				procImageRed = (double*)combineImage.ImageDataRed.ToPointer();
				procImageGreen = (double*)combineImage.ImageDataGreen.ToPointer();
				procImageBlue = (double*)combineImage.ImageDataBlue.ToPointer();

				inImageRed = (double*)imageIn.ImageDataRed.ToPointer();
				inImageGreen = (double*)imageIn.ImageDataGreen.ToPointer();
				inImageBlue = (double*)imageIn.ImageDataBlue.ToPointer();
			}

			double* inImage = (double*)imageIn.ImageData.ToPointer();
			double* spaceImage = (double*)combineImage.ImageData.ToPointer();
			double* spaceImageWei = (double*)combineImage.ImageDataWei.ToPointer();

			// refX, refY = spot centroid in reference image

			double refXCent = refX + 0.5;
			double refYCent = refY + 0.5;

			// RESCX steps with rows and RESCY with columns. After each +1 step they hold the pixel
			// centre relative to the reference star. For example, RESCY = I + 0.5 - refX.
			double RESCX = -refYCent;
			double DCOSR = Math.Cos(ROT);
			double DSINR = Math.Sin(ROT);
			double DXINV = XSH / scale;
			double DYINV = YSH / scale;

			double DXFR = 1.0 / scale;

			double DYFR = 1.0 / scale;
			// This rescales intensities so that flux is kept when one input pixel spreads over
			// several output pixels. For example, scale 0.5 gives DXFR 2 and DJACB 0.25.
			double DJACB = 1.0 / (DXFR * DYFR);

			double XCO = DXFR * DCOSR;
			double XSI = DXFR * DSINR;
			double YCO = DYFR * DCOSR;
			double YSI = DYFR * DSINR;

			// This places the reference star at the matching offset from the combined image
			// centre. For example, with a 640 wide input, a 1920 wide output, scale 1 and refX
			// 320, DX = 960.5.
			double DX = combineImage.Width / 2 + ( refX - imageIn.Width / 2) * DXFR + 0.5;
			double DY = combineImage.Height / 2 + (refY - imageIn.Height / 2 ) * DYFR + 0.5;

			double XNEW = DXINV + DX;
			double YNEW = DYINV + DY;
			// Half the drop side in input pixels. pixFrac 1 gives corners at ±0.5, a full pixel,
			// and smaller values give tighter drops.
			double XDEL = 0.5 * pixFrac;

			for ( int J = 0 ; J < imageIn.Height ; J++ ) {
				RESCX = RESCX + 1.0;
				double RESCY = -refXCent;
				for ( int I = 0 ; I < imageIn.Width ; I++ ) {
					RESCY = RESCY + 1.0;

					// End points in input space image (what we have to do
					// to take the point in the original image to 
					// originally calculated reference point in this image)

					int pixel = I + J * imageIn.Width;

					double[] SRCX = { RESCY - XDEL, RESCY + XDEL, RESCY + XDEL, RESCY - XDEL };
					double[] SRCY = { RESCX + XDEL, RESCX + XDEL, RESCX - XDEL, RESCX - XDEL };


					// End points in output space image.

					double[] X = new double[4];
					double[] Y = new double[4];

					for ( int IK = 0 ; IK < 4 ; IK++ ) {
						X[IK] = (YCO * SRCX[IK] - YSI * SRCY[IK]) + XNEW;
						Y[IK] = (XSI * SRCX[IK] + XCO * SRCY[IK]) + YNEW;
					}
					// Calculate Pixel Area coverage
					double DAREAT = 0.5 * ((X[1] - X[3]) * (Y[0] - Y[2]) - (X[0] - X[2]) * (Y[1] - Y[3]));
					NHIT = 0;
					// Find limits of the output image where we have to add

					int JMINT = (int)Math.Round( Math.Min(Math.Min(Y[0], Y[1]), Math.Min(Y[2], Y[3])) + 0.0 );
					int JMAXT = (int)Math.Round( Math.Max(Math.Max(Y[0], Y[1]), Math.Max(Y[2], Y[3])) + 0.0 );
					int IMINT = (int)Math.Round( Math.Min(Math.Min(X[0], X[1]), Math.Min(X[2], X[3])) + 0.0 );
					int IMAXT = (int)Math.Round( Math.Max(Math.Max(X[0], X[1]), Math.Max(X[2], X[3])) + 0.0);

					for ( int JS = JMINT ; JS <= JMAXT ; JS++ ) {
						for ( int IS = IMINT ; IS <= IMAXT ; IS++ ) {

							int spaceIndex = IS + JS * combineImage.Width;
							// Drop corners can fall outside the canvas, so only in-range output
							// pixels are written.
							if ( IS >= 0 && IS < combineImage.Width && JS >= 0 && JS < combineImage.Height ) {
								// pixel overlap calculator
								double DAREA;
								BOXER(IS, JS, X, Y, out DAREA);

								if ( DAREA > 0 ) {
									DAREA = DAREA / DAREAT;
									NHIT = NHIT + 1;

									double oldWei = spaceImageWei[spaceIndex];
									double newData = inImage[pixel] * DJACB;
									double newRed = 0;
									double newGreen = 0;
									double newBlue = 0;

									if ( imageIn.IsColor ) {
										newRed = inImageRed[pixel] * DJACB;
										newGreen = inImageGreen[pixel] * DJACB;
										newBlue = inImageBlue[pixel] * DJACB;
									}

									// Calculate running average of the new data as being added to the combining
									// image
									if ( oldWei == 0 ) {
										spaceImage[spaceIndex] = newData;
										spaceImageWei[spaceIndex] = DAREA;
										if ( imageIn.IsColor ) {
											procImageRed[spaceIndex] = newRed;
											procImageGreen[spaceIndex] = newGreen;
											procImageBlue[spaceIndex] = newBlue;
										}
									}
									else {
										spaceImage[spaceIndex] = (spaceImage[spaceIndex] * oldWei + DAREA * newData) / (oldWei + DAREA);
										spaceImageWei[spaceIndex] = oldWei + DAREA;
										if ( imageIn.IsColor ) {

											procImageRed[spaceIndex] = (procImageRed[spaceIndex] * oldWei + DAREA * newRed) / (oldWei + DAREA);
											procImageGreen[spaceIndex] = (procImageGreen[spaceIndex] * oldWei + DAREA * newGreen) / (oldWei + DAREA);
											procImageBlue[spaceIndex] = (procImageBlue[spaceIndex] * oldWei + DAREA * newBlue) / (oldWei + DAREA);
										}
									}
								}
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Overlap area between the projected drop (corners X, Y) and output pixel (IS, JS). The
		/// corners are shifted so that this pixel becomes the unit square, and then the signed edge
		/// areas are summed around the closed quadrilateral.
		/// </summary>
		private void BOXER(int IS, int JS, double[] X, double[] Y, out double DAREA) {

			double[] U = new double[4];
			double[] V = new double[4];

			for ( int I = 0 ; I < 4 ; I++ ) {
				U[I] = X[I] - (double)IS + 0.5;
				V[I] = Y[I] - (double)JS + 0.5;
			}

			double DAREAX = 0;

			for ( int IK = 0 ; IK < 3 ; IK++ ) {
				DAREAX = DAREAX + SGAREA(U[IK], V[IK], U[IK + 1], V[IK + 1], IS, JS);
			}

			// This closes the polygon with the edge from the last corner back to the first.
			DAREAX = DAREAX + SGAREA(U[3], V[3], U[0], V[0], IS, JS);
			DAREA = DAREAX;
		}


		// SGAREA = Sub Entity Coverage


		private double SGAREA(double X1, double Y1, double X2, double Y2, int IS, int JS) {
			double DX = (X2 - X1);
			// A vertical edge encloses no area under this scheme, and returning here also avoids
			// dividing by zero in SLOPE.
			if ( DX == 0.0 ) {
				return 0;
			}

			double VST, VEN;
			if ( X1 < X2 ) {
				VST = X1;
				VEN = X2;
			}
			else {
				VST = X2;
				VEN = X1;
			}

			if ( VST >= 1.0 ) {
				return 0;
			}

			if ( VEN <= 0 ) {
				return 0;
			}

			// Only the part of the segment over 0..1 in x can contribute.
			VST = Math.Max(VST, 0.0);
			VEN = Math.Min(VEN, 1.0);

			// The sign follows the segment's direction, so right-going and left-going edges of the
			// quadrilateral cancel outside the polygon. Summed over all four edges, this leaves
			// only the area inside the unit square.
			bool NEG = DX < 0;
			double SLOPE = (Y2 - Y1) / DX;
			double QD = Y1 - SLOPE * X1;

			double QST = SLOPE * VST + QD;
			double QEN = SLOPE * VEN + QD;

			// Here the segment lies entirely below the square's bottom edge and adds no area.
			if ( QST <= 0 && QEN <= 0 ) {
				return 0;
			}

			if ( QST < 0 ) {
				QST = 0.0;
				VST = -QD / SLOPE;
			}

			if ( QEN < 0 ) {
				QEN = 0;
				VEN = -QD / SLOPE;
			}

			// Here the segment lies entirely above the square, so the full height of 1 covers the
			// clipped width.
			if ( QST >= 1 && QEN >= 1 ) {
				if ( NEG ) {
					return VST - VEN;
				}
				else {
					return VEN - VST;
				}
			}
			// Here the segment stays inside the square's height, so the area is the trapezoid
			// under it: width times the mean of the two end heights.
			if ( QST <= 1 && QEN <= 1 ) {

				if ( NEG ) {
					return 0.5 * (VST - VEN) * (QEN + QST);
				}
				else {
					return 0.5 * (VEN - VST) * (QEN + QST);
				}
			}
			// The segment crosses the top edge of the unit square, so the area is split at vkp,
			// the x where the line reaches height 1. Below vkp it is a trapezoid under the line,
			// and above it a full-height strip.
			double vkp = (1.0 - QD) / SLOPE;

			if ( (vkp < VST - 0.00001) || (vkp > VEN + 0.00001) ) {
				// The crossing point vkp should lie within the clipped span; when it falls outside
				// by more than a small tolerance, a modal warning naming the output pixel is shown
				// on every occurrence, which blocks the drizzle loop until it is dismissed.
				MessageBox.Show(String.Format("Box overlap calculation\nProblem at {0}, {1}", IS.ToString(), JS.ToString()), "Warning");
			}
			if ( QST < 1.0 ) {
				if ( NEG ) {
					return -(0.5 * (vkp - VST) * (1.0 + QST) + VEN - vkp);
				}
				else {
					return 0.5 * (vkp - VST) * (1.0 + QST) + VEN - vkp;
				}
			}

			if ( NEG ) {
				return -(0.5 * (VEN - vkp) * (1.0 + QEN) + vkp - VST);
			}
			else {
				return 0.5 * (VEN - vkp) * (1.0 + QEN) + vkp - VST;
			}
		}

	}

	
}
