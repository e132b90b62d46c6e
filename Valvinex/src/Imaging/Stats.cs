/*
 * Finds the minimum, maximum, mean and sample standard deviation of pixel values inside a region,
 * or over the whole image when no region is given. It makes two passes over the pixel buffer: the
 * first gathers the extremes and the sum, and the second sums squared deviations from that mean.
 * The results, along with the image and region last processed, are kept in fields and read back
 * through the properties.
 */
using System;


namespace Valvinex.Imaging
{
	/// <summary>
	/// Summary description for Stats.
	/// </summary>
	public class Stats : IImageProcessable
	{
		private ValvinexImage lastImage;
		private ROI lastROI;
		private int maxValue;
		private int minValue;
		private double avg;
		private double stdDev;
		
		public Stats()
		{
			
		}
		
		public event RedisplayImageHandler OnRedisplay;
		public event ProcessingCompleteHandler OnProcessComplete;
		public event Valvinex.Imager.AImager.StatusHandler OnStatus;

		public ValvinexImage LastImage
		{
			get{return lastImage;}
		}

		public ROI LastROI
		{
			get{return lastROI;}
		}

		public int MaxValue
		{
			get{return maxValue;}
		}

		public int MinValue
		{
			get{return minValue;}
		}

		public double Avg
		{
			get{return avg;}
		}

		public double StdDev
		{
			get{return stdDev;}
		}


		public int InitProcess()
		{
			return 0;
		}

		public unsafe void ProcessImage(ref ValvinexImage image, ROI roi)
		{
			if( image != null )
			{
				// Pixels are read from the doubles as whole numbers, in rows of image.Pitch elements.
				double* pPixel = (double*)image.ImageData.ToPointer();

				double total = 0.0;
			
				lastImage = image;
				lastROI = roi;

				ROI Roi = roi;
				// Without a region the full frame is used, with XMax and YMax exclusive.
				if( roi == null )
					Roi = new ROI(0,0,lastImage.Width,LastImage.Height,lastImage.Width,lastImage.Height);

				maxValue = 0;
				// Seeded at the 16-bit extremes so that the first pixel replaces both.
				minValue = 65535;
			
				long value;
				int yPitch;
				for( int y=Roi.YMin;y<Roi.YMax;y++ )
				{
					yPitch = y * image.Pitch;
					for( int x=Roi.XMin;x<Roi.XMax;x++ )
					{
						if( roi == null || roi.IsWithin(x,y) )
						{
							// Swaps the two bytes of the 16-bit value, so 0x1234 is read as
							// 0x3412.
							if( image.ByteSwap == true )
								value = (UInt32)((((UInt16)pPixel[x+yPitch]) & 0xFF) << 8 | ((((UInt16)pPixel[x+yPitch]) & 0xFF00) >> 8));
							else
								value = (long)pPixel[x+yPitch];
							if( value > maxValue )
								maxValue = (int)value;
							if( value < minValue )
								minValue = (int)value;
							total += value;
						}
					}
				}
				// This is the mean over xSize*ySize pixels; a 4 by 3 region divides the sum by 12.
				total /= Roi.NumPix;
				double totalSum = 0.0;
				for( int y=Roi.YMin;y<Roi.YMax;y++ )
				{
					yPitch = y * image.Pitch;
					for( int x=Roi.XMin;x<Roi.XMax;x++ )
					{
						if( roi == null || roi.IsWithin(x,y) )
						{
							if( image.ByteSwap == true )
							{
								value = (UInt32)((((UInt16)pPixel[x+yPitch]) & 0xFF) << 8 | ((((UInt16)pPixel[x+yPitch]) & 0xFF00) >> 8));
								
							}
							else
								value = (long)pPixel[x+yPitch];
							totalSum +=Math.Pow(value - total,2);
						}
					}
				}
				avg = total;
				// Divides by N-1, which is the sample form of the deviation.
				stdDev = Math.Sqrt(totalSum / (Roi.NumPix - 1));
			}
		}
	}
}
