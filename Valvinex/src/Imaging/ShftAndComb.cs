/*
 * Stacks a stream of frames into a running average, shifting each one so that a tracked spot lines
 * up with where it sat in the first frame, and drops frames whose focus measure scores too low.
 * ProcessImage copies the first frame into an accumulator and a display buffer and records the
 * reference centroid. Each later frame goes through calculateShift, which returns the offset and
 * decides acceptance, and is then added into the accumulator; the display buffer is refreshed as
 * accumulator divided by count. The caller's image reference is swapped for the display buffer, or
 * set to null when a frame is skipped. InitProcess restarts the count and the settling.
 */
using System;

namespace Valvinex.Imaging
{
	/// <summary>
	/// Summary description for ShftAndComb.
	/// </summary>
	public class ShftAndComb : IImageProcessable, IDisposable, ITrackRegion
	{
		private ValvinexImage combineImage;
		private ValvinexImage displayImage;
		private bool track;
        public string Name;
		/// <summary>
		/// Acceptance threshold as a fraction; the Quality property exposes it as a percentage, so
		/// Quality 50 stores 0.5, and zero turns the threshold off.
		/// </summary>
		private double quality;
		/// <summary>
		/// Frames still to observe before the focus range is trusted; counts down from settle.
		/// </summary>
		private int settleCnt;
		
		private Focus ImageQuality;
		
		protected ROI roi;
		protected Centroid centroid;
		
		protected double refX;
		protected double refY;
		protected int dX;
		protected int dY;
		private bool evalOnly;
		/// <summary>
		/// Last computed score: where the focus value sits between loDt and hiDt, floored at 0.01.
		/// </summary>
		private double iQual;
		public bool comb = false;
		private int settle = 5;
		private int imageCount = 0;
		private double dT = 0;  //delta time
		private int totalImages=0;
		/// <summary>
		/// Lowest and highest focus values seen, the range that iQual is scaled against.
		/// </summary>
		private double hiDt;
		private double loDt;
		private bool darkSpot = false;

		public event RedisplayImageHandler OnRedisplay;
		public event ProcessingCompleteHandler OnProcessComplete;
		public event Valvinex.Imager.AImager.StatusHandler OnStatus;
	
		public bool Track
		{
			get{return track;}
			set{track=value;}
		}

		public void Dispose()
		{
			//Begin Dispose

			if(combineImage != null)
				combineImage.Dispose();
			combineImage = null;
		
			if(displayImage != null)
				displayImage.Dispose();
			displayImage = null;
		
			
		}

		public override string ToString()
		{
			if( Name != null )
				return Name;
			else
				return base.ToString();
		}

		public ValvinexImage LastImage
		{
			get{return displayImage;}
		}

		public double Quality
		{
			get{return quality*100.0;}
			set{quality = value / 100.0;}
		}

		public int SettleCnt
		{
			get{return settleCnt;}
		}
		
		public int Settle
		{
			get{return settle;}
			set{settle = value;}
		}

		public ShftAndComb()
		{
			
			track = true;
			roi = null;
			quality = .5;
			ImageQuality = new Focus();
			evalOnly = false;
			
			InitProcess();
		}

		public ShftAndComb(ROI r)
		{
			
			track = true;
			roi = r;
			quality = .5;
			ImageQuality = new Focus();
			evalOnly = false;
			
			InitProcess();
		}

		public ROI Roi
		{
			get{return roi;}
			set{roi = value;}
		}

		public Centroid Cent
		{
			get{return centroid;}
			set{centroid = value;}
		}

		public int InitProcess()
		{
			
			imageCount = 0;
			settleCnt = settle;
			totalImages = 0;
			
			return 0;	
		}

		public int ImageCount
		{
			get{return imageCount;}
		}

		public bool EvalOnly
		{
			get{return evalOnly;}
			set{evalOnly = value;}
		}

		public void ProcessImage(ref ValvinexImage image, ROI roiNotUsed)
		{
			if( image == null )
				return;

			// The first frame since InitProcess becomes the reference and the start of the stack;
			// the buffers are reallocated only when the frame size changes.
			if( imageCount == 0 )
			{
				if( combineImage == null || combineImage.Width != image.Width || combineImage.Height != image.Height )
				{
					combineImage = new ValvinexImage(image.Width,image.Height,image.Width);
					combineImage.HiStretch = image.HiStretch;
					combineImage.LoStretch = image.LoStretch;
			
					displayImage = new ValvinexImage(image.Width,image.Height,image.Width);
					displayImage.HiStretch = image.HiStretch;
					displayImage.LoStretch = image.LoStretch;
					displayImage.Gamma = image.Gamma;
				}
				// With a region the spot is measured on this frame; with only a Centroid set, its
				// last values become the reference.
				if( roi != null || centroid != null )
				{
					if( centroid == null )
						centroid = new Centroid();
					if( roi != null )
						centroid.ProcessImage(ref image,roi);
					refX = centroid.XCentroid;
					refY = centroid.YCentroid;
				}
				combineImage.math( ValvinexImage.mathType.Copy, image, 0, 0 );
				displayImage.math( ValvinexImage.mathType.Copy, image, 0, 0 );
				combineImage.theStats = image.theStats;
				displayImage.theStats = image.theStats;
				image = displayImage;
				imageCount++;
				combineImage.theStats.numStacked = imageCount;
				if( OnStatus != null )
					OnStatus("Initial image created");
                // The result is discarded; this call seeds loDt and hiDt from this frame because
                // totalImages is 1 here.
                calculateShift(image, out dX, out dY);// Just to update imageQual
			}
			else
			{
				if( calculateShift(image,out dX, out dY) ) //returns true if image is of a certain quality
				{
					if(comb)
						combineImage.math( ValvinexImage.mathType.Comb, image, dX, dY );
					else
						combineImage.math( ValvinexImage.mathType.Add, image, dX, dY );
					imageCount++;
					combineImage.theStats = image.theStats;
					displayImage.theStats = image.theStats;
					combineImage.theStats.numStacked = displayImage.theStats.numStacked = imageCount;
					displayImage.math( ValvinexImage.mathType.Copy, combineImage, 0, 0 );
					// The display holds the mean: the accumulated sum divided by the number of
					// stacked frames.
					displayImage.math( ValvinexImage.mathType.Div, imageCount );
					displayImage.HiStretch = image.HiStretch;
					displayImage.LoStretch = image.LoStretch;
					displayImage.Gamma = image.Gamma;
					if( OnStatus != null )
					{
						OnStatus((iQual * 100).ToString("0") + "% " + imageCount.ToString() + " Added");
					}
					// In evaluation mode the caller keeps its own frame while the stack still
					// grows.
					if( !evalOnly )
						image = displayImage;
				}
				else //returns false
				{
					if( OnStatus != null )
					{
						OnStatus((iQual * 100).ToString("0") + "% " + imageCount.ToString() + " Skipped");
					}
					image = null;
				}
			}
		}

		public int IQual
		{
			get{return (int)(iQual*100);}
		}

		protected virtual bool calculateShift(ValvinexImage image, out int x, out int y)
		{
			totalImages++;
			if (roi != null || centroid != null)
			{
                if (centroid == null)
                    centroid = new Centroid();
				if (roi != null)
					centroid.ProcessImage(ref image,roi);
				// This is the offset that moves this frame's spot back to the reference; for
				// example reference 100 and centroid 103 give -3.
				x = (int)(refX - centroid.XCentroid);
				y = (int)(refY - centroid.YCentroid);
			
				// Recentres the region on the spot so that the next frame is measured around it.
				if(track && roi != null)
					roi.MoveTo((int)centroid.XCentroid,(int)centroid.YCentroid);
			}
			else
			{
				x=0;
				y=0;
			}

			ImageQuality.ProcessImage(ref image,roi);
			dT = ImageQuality.FocusValue;
			// The first frame only seeds the focus range and is rejected.
			if(totalImages == 1 )
			{
				loDt = hiDt = dT;
				return false;
			}
			//Process image quality
			if( settleCnt > 0 )
			{
				settleCnt--;
				if( dT < loDt ) loDt=dT;
				if( dT > hiDt ) hiDt=dT;
				
				// While settling, frames with exposures under one second are rejected; longer ones
				// go on to be scored.
				if( settleCnt > 0 && image.theStats.Exposure < 1.0 )
					return false;
			}
						
			// For example loDt 100, hiDt 200 and dT 150 give 0.5, which is accepted when Quality
			// is 50 or less.
			iQual = (dT-loDt)/(hiDt-loDt);
			if(iQual < 0.01) iQual = 0.01;
			
			// A range under 10% of the peak is too narrow to score against, so frames are accepted
			// while it stays that narrow.
			if( ((hiDt-loDt) < hiDt*.10))
			{
				if( dT < loDt ) loDt=dT;
				if( dT > hiDt ) hiDt=dT;
			
				if( (hiDt-loDt) < hiDt*.10 ) return true;
			}
			else
			{
				// After settling, a long-exposure frame with a range over half the peak accepts
				// this frame and restarts settling. The next frame reseeds the range and is
				// rejected.
				if( settleCnt==0 && (image.theStats.Exposure >= 1.0) && ((hiDt-loDt) > hiDt*.50) )
				{
					settleCnt=settle;
					totalImages=0;
					return true;
				}
			}
			if( quality != 0 && iQual < quality ) return false;
					
			return true;
		}

		public bool DarkSpot
		{
			get{return darkSpot;}
			set
			{
				darkSpot = value;
				// Only a centroid that already exists receives the setting; one created later in
				// ProcessImage does not.
				if(centroid != null)
					centroid.Inverse=darkSpot;
			}
		}

	}
}
