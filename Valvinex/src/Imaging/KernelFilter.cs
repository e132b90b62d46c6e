using System;

namespace Valvinex.Imaging
{
	public class KernelFilter : IImageProcessable
	{		
		public enum filterType
		{
			NoFilter,
			EdgeEnhanceHard,
			EdgeEnhanceMed,
			EdgeEnhanceLow,
			EdgesOnly
		}

		private int delay;

		public ValvinexImage LastImage {get {return lastImage;}}

		private string filtName;

		public override string ToString()
		{
			return filtName;
		}
		// The delay to add before a kernel filter is applied. Needed for signal
		// mode so integration can take place before it's applied, or you'll lose
		// all your signal.
		//
		public int Delay {get {return delay;} set {delay = value;}}

		private KernelFilter.filterType filtType;

		ValvinexImage lastImage;

		public KernelFilter.filterType FiltType 
		{
			get
			{
				return filtType;
			}
			set
			{
				filtType = value;
				switch (filtType) 
				{
				// This kernel's weights sum to 1 (9 - 8), so flat areas keep their level and only
				// differences are boosted. The Med (5 - 4) and Low (4 - 8 + 5) kernels also sum to
				// 1.
				case KernelFilter.filterType.EdgeEnhanceHard:
					filter = new double[9] {-1.0, -1.0, -1.0,
											-1.0,  9.0, -1.0,
											-1.0, -1.0, -1.0};
					filtName = "Edge Enhance Hard";
					break;
				case KernelFilter.filterType.EdgeEnhanceMed:
					filter = new double[9] {0.0, -1.0, 0.0,
								           -1.0,  5.0, -1.0,
								            0.0,-1.0, 0.0} ;		
					filtName = "Edge Enhance Med";
					break;
				case KernelFilter.filterType.EdgeEnhanceLow:
					filter = new double[9] {1.0, -2.0, 1.0,
												-2.0,  5.0, -2.0,
												1.0,-2.0, 1.0} ;
					filtName = "Edge Enhance Low";
					break;
				// These weights sum to 0, so flat areas go to 0 and only edges remain, possibly
				// negative.
				case KernelFilter.filterType.EdgesOnly:
					filter = new double[9] {-1.0, -1.0, -1.0,
											-1.0,  8.0, -1.0,
											-1.0, -1.0, -1.0} ;
					filtName = "Edges Only";
					break;
				case KernelFilter.filterType.NoFilter:
					// A null filter makes ProcessImage pass frames through unchanged.
					filter = null;
					filtName = "No Filter";
					break;
				}
			}
		}

		private double[] filter = null;

		private ValvinexImage iCopy = null;

		public event RedisplayImageHandler OnRedisplay;
		public event ProcessingCompleteHandler OnProcessComplete;
		public event Imager.AImager.StatusHandler OnStatus;

		// The workFilter and adjPix arrays are for performance improvements. There's no
		// need to set these up for every pixel.
		private double[] workFilt;
		int iCnt;

		public KernelFilter(KernelFilter.filterType type, int del)
		{
			FiltType = type;
			delay = del;
			workFilt = new double[9];
		}

		private int[] adjPix;

		public int InitProcess()
		{			
			iCnt = 1;
			// The first time through, we'll want to pass through the image unfiltered as
			// a screen refresh. So leave the count as 1.
			//
			return 0;
		}

		public unsafe void ProcessImage(ref ValvinexImage image, ROI roiNotUsed)
		{
			// The count is raised before the check. After InitProcess the first call sees 2, so a
			// delay of 2 or less filters from the first frame, and a delay of 5 filters from the
			// fourth call on.
			iCnt++;
			// Are we applying a filter and have we counted up to the delay? Then apply it.
			//
			if (filter != null && iCnt >= delay) 
			{
				filter.CopyTo(workFilt, 0);
				double * imagArr, rImagArr, gImagArr, bImagArr;
				// If we haven't intialize the copy buffer we'll need to now,
				// and also initialize the adjPix array. 
				//
				if (iCopy == null || iCopy.Width != image.Width || iCopy.Height != image.Height) 
				{
					iCopy = new ValvinexImage(image.Width, image.Height, image.Pitch);
					iCopy.MaxIntensity = image.MaxIntensity;
					
					// Neighbour offsets assume rows are exactly Width values apart. For Width 640,
					// the pixel above-left is at index - 641. These are rebuilt only when the size
					// changes.
					adjPix = new int[9] 
						{-image.Width - 1, -image.Width, -image.Width+1,
						 -1                      , 0, 1                   ,    
						 image.Width - 1 ,  image.Width,  image.Width+1};
				}

				iCopy.IsColor = image.IsColor;
				// The stats come from the unfiltered source frame and are not recomputed from the
				// filtered values.
				iCopy.theStats = image.theStats;
				
				iCopy.HiStretch = image.HiStretch;
				iCopy.LoStretch = image.LoStretch;
				iCopy.Gamma = image.Gamma;


				imagArr = rImagArr = gImagArr = bImagArr = null;
				imagArr = (double *) image.ImageData.ToPointer();
				if (image.IsColor) 
				{
					rImagArr = (double *) image.ImageDataRed.ToPointer();
					gImagArr = (double *) image.ImageDataGreen.ToPointer();
					bImagArr = (double *) image.ImageDataBlue.ToPointer();
				}
				

				double * copyImagArr, copyR, copyG, copyB;
				copyImagArr = copyR = copyG = copyB = null;

				copyImagArr = (double *) iCopy.ImageData.ToPointer();
				if (image.IsColor) 
				{
					copyR = (double *) iCopy.ImageDataRed.ToPointer();
					copyG = (double *) iCopy.ImageDataGreen.ToPointer();
					copyB = (double *) iCopy.ImageDataBlue.ToPointer();
				}

				int row, rowStart, col;

				for (row = 0 ; row < image.Height ; row++)
				{
					rowStart = row * image.Width;
					for (col = 0 ; col < image.Width ; col++)
					{
						// Skipping the outer row and column keeps every neighbour offset in adjPix
						// inside the buffer; an interior pixel reaches at most one row and one
						// column away.
						if (row == 0 || row == image.Height-1 || col == 0 || col == image.Width-1)
						{
							// On the border!! Just move mono & color values over.
							//
							copyImagArr[col + rowStart] = imagArr[col + rowStart];
							if (image.IsColor) 
							{
								copyR[col + rowStart] = rImagArr[col + rowStart];
								copyG[col + rowStart] = gImagArr[col + rowStart];
								copyB[col + rowStart] = bImagArr[col + rowStart];
							}
							continue;
						}
						copyImagArr[col + rowStart] = weightedSum(col + rowStart, imagArr);
						if (image.IsColor) 
						{
							copyR[col + rowStart] = weightedSum(col + rowStart, rImagArr);
							copyG[col + rowStart] = weightedSum(col + rowStart, gImagArr);
							copyB[col + rowStart] = weightedSum(col + rowStart, bImagArr);
						}
					}
				}
				// The caller's image now refers to the shared copy buffer, which the next filtered
				// frame overwrites, so a caller must not keep it across frames.
				lastImage = image = iCopy;
				iCopy.bmpValid = false;
			}
			else
				lastImage = image;
		}

		/// <summary>
		/// Valid only for interior pixels, because it reads all eight neighbours.
		/// </summary>
		private unsafe double weightedSum(int index, double * buffer)
		{
			double sum = 0.0;
			for (int i = 0; i < 9 ; i++) 
			{
				sum = sum + workFilt[i] * buffer[index + adjPix[i]];
			}
			return sum;
		}
	}

}
