/*
 * Finds the brightness-weighted centre of a star inside a region of a frame. ProcessImage reads
 * the frame's pixels as doubles and makes two passes over the region. The first pass sums values
 * to get their mean, which serves as the threshold, and tracks the peak. The second weights each
 * pixel's coordinates by how far it lies above that mean, or below it when Inverse is set. The
 * results stay in fields read through the properties until a frame with a different checksum
 * arrives.
 */
using System;
using System.Runtime.CompilerServices;

using Valvinex.Imager;

using DigitalSkyImaging;

namespace Valvinex.Imaging
{
    public class Centroid : IImageProcessable
    {
        public event RedisplayImageHandler OnRedisplay;
        public event ProcessingCompleteHandler OnProcessComplete;
        public event AImager.StatusHandler OnStatus;

        ValvinexImage lastImage;
        ROI lastROI;
        int minMonoTableValue = 0;
        int maxMonoTableValue;
        double xCentroid;
        double yCentroid;
        double threshold;
        /// <summary>
        /// Checksum of the last processed frame. It starts at 0, so a first frame whose checksum is
        /// 0 is skipped as if it were a repeat.
        /// </summary>
        int lastCheckSum;
        int quality;
        bool inverse;


        public ValvinexImage LastImage
        {
            get
            {
                return lastImage;
            }
        }

        public ROI LastROI
        {
            get
            {
                return lastROI;
            }
        }

        public int MaxMonoTableValue
        {
            get
            {
                return maxMonoTableValue;
            }
        }

        public int MinMonoTableValue
        {
            get
            {
                return minMonoTableValue;
            }
        }

        public double XCentroid
        {
            get
            {
                return xCentroid;
            }
        }

        public double YCentroid
        {
            get
            {
                return yCentroid;
            }
        }

        public double Threshold
        {
            get
            {
                return threshold;
            }
        }

        public int InitProcess()
        {
            return 0;
        }

        public unsafe void ProcessImage(ref ValvinexImage image, ROI roi)
        {
            int checkSum = image.CheckSum();
            // A frame with the same checksum as the last one returns early and keeps the previous
            // centroid, threshold and quality.
            if (checkSum == lastCheckSum)
            {
                return;
            }
            lastCheckSum = checkSum;


            lastImage = image;
            lastROI = roi;

            // Pixel (x, y) is read at x + y * Pitch, so Pitch counts doubles, not bytes.
            double* myPointerD = (double*)image.ImageData.ToPointer();

            threshold = 0.0;

            maxMonoTableValue = 0;
            double workVal;

            ROI theROI = roi;
            // With no region, the whole frame is used and the IsWithin test is skipped. With a
            // region, the loops scan its bounds and IsWithin filters out pixels outside its shape.
            if (roi == null)
            {
                theROI = new ROI(0, 0, lastImage.Width, lastImage.Height, lastImage.Width, lastImage.Height);
            }

            //find threshold (average)
            for (int y = theROI.YMin; y < theROI.YMax; y++)
            {
                int pitch = y * image.Pitch;
                for (int x = theROI.XMin; x < theROI.XMax; x++)
                {
                    if (roi == null || roi.IsWithin(x, y))
                    {
                        workVal = myPointerD[x + pitch];
                        if (workVal > maxMonoTableValue)
                        {
                            maxMonoTableValue = (int)workVal;
                        }
                        threshold += workVal;
                    }
                }
            }

            // The mean divides by the region's NumPix rather than by a count taken in the loop.
            threshold /= theROI.NumPix;
            double sumVal = 0.0;
            double xtotal = 0.0;
            double ytotal = 0.0;
            double num;

            for (int y = theROI.YMin; y < theROI.YMax; y++)
            {
                int pitch = y * image.Pitch;

                for (int x = theROI.XMin; x < theROI.XMax; x++)
                {
                    if (roi == null || roi.IsWithin(x, y))
                    {
                        workVal = myPointerD[x + pitch];
                        if (!inverse)
                        {
                            workVal = workVal - threshold;
                        }
                        else
                        {
                            workVal = threshold - workVal;
                        }

                        // Clamping at zero lets only pixels beyond the mean pull the centroid.
                        if (workVal < 0.0)
                        {
                            workVal = 0.0;
                        }

                        sumVal += workVal;
                        // Coordinates are summed relative to the region corner and added back
                        // afterwards. Weights of 2 at x = 10 and x = 12 with XMin 10 give 4 / 4 =
                        // 1, so x = 11.
                        xtotal += (x - theROI.XMin) * workVal;
                        ytotal += (y - theROI.YMin) * workVal;
                    }
                }
            }

            if (sumVal != 0)
            {
                num = xtotal / sumVal;
                double centX = num + theROI.XMin;
                num = ytotal / sumVal;
                double centY = num + theROI.YMin;

                xCentroid = centX;
                yCentroid = centY;


                // Quality is the centroid pixel's distance from the threshold as a percentage of
                // the image's MaxIntensity. A pixel of 600 against a threshold of 100, with a
                // maximum of 1000, gives 50.
                quality = (int)((Math.Abs(myPointerD[(int)centX + (int)centY * image.Pitch] - threshold) / image.MaxIntensity) * 100.0);

            }
            else
            {
                // A flat region leaves no weight, so the previous centroid is kept. Only a
                // centroid that was never set is placed at the region centre.
                quality = 0;
                //If nothing to track just put box in center to avoid scope motion
                if (xCentroid == 0 && yCentroid == 0)
                {
                    xCentroid = theROI.XMin + theROI.XSize / 2;
                    yCentroid = theROI.YMin + theROI.YSize / 2;
                }

            }
        }

        public int Quality
        {
            get
            {
                return quality;
            }
        }

        public bool Inverse
        {
            get
            {
                return inverse;
            }
            set
            {
                inverse = value;
            }
        }

        public Centroid()
        {
            inverse = false;
        }

    }
}
