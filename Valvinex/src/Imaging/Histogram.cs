/*
 * Builds an intensity histogram of a ValvinexImage, over the whole frame or a region, and derives
 * statistics from it. ProcessImage fills MonoTable with one bin per integer level from 0 to
 * MaxIntensity. It also records the lowest and highest occupied bins and the tallest bin. The mean
 * and standard deviation are computed from the table on first request and cached until the next
 * ProcessImage call clears stdDevDone. area reads the same table.
 */
namespace Valvinex.Imaging {
    using System;

    /// <summary>
    /// Contains intensity histogram information for ValvinexImage
    /// </summary>
    public class Histogram : IImageProcessable {
        private RedisplayImageHandler OnRedisplayEvents;
        private ProcessingCompleteHandler OnProcessCompleteEvents;
        private Valvinex.Imager.AImager.StatusHandler OnStatusEvents;
        private ValvinexImage lastImage = null;
        private int maxSlotValue;	// Largest value in histogram table
        private int[] monoTable;	// Histogram intensity table
        private int maxMonoTableValue;	// Largest index item in histogram table
        private int minMonoTableValue;	// Smallest index in histogram table
        private ROI lastRoi = null;
        /// <summary>
        /// Cleared by ProcessImage so that Avg and StdDev are recomputed for the new table.
        /// </summary>
        private bool stdDevDone = false; // Whether the standard deviation stuff has been done
        private double stdDev; // Histogram standard deviation
        private double avg; // Average

        public Histogram() {
        }

        /// <summary>Raised when processing needs to be redisplayed</summary>
        public event RedisplayImageHandler OnRedisplay {
            add { OnRedisplayEvents += value; }
            remove { OnRedisplayEvents -= value; }
        }

        /// <summary>Raised when processing is completed</summary>
        public event ProcessingCompleteHandler OnProcessComplete {
            add { OnProcessCompleteEvents += value; }
            remove { OnProcessCompleteEvents -= value; }
        }

        /// <summary>Raised when status is available</summary>
        public event Valvinex.Imager.AImager.StatusHandler OnStatus {
            add { OnStatusEvents += value; }
            remove { OnStatusEvents -= value; }
        }

        public ValvinexImage LastImage {
            get { return lastImage; }
        }

        public int MaxSlotValue {
            get { return maxSlotValue; }
        }

        public int[] MonoTable {
            get { return monoTable; }
        }

        public int MaxMonoTableValue {
            get { return maxMonoTableValue; }
        }

        public int MinMonoTableValue {
            get { return minMonoTableValue; }
        }

        public ROI LastRoi {
            get { return lastRoi; }
        }

        public int InitProcess() {
            return 0;
        }

        /// <summary>
        /// Counts the luminance values 0..MaxIntensity of the image, or of the region when one is
        /// given, and notes the occupied range and the highest count.
        /// </summary>
        public unsafe void ProcessImage(ref ValvinexImage image, ROI roi) {
            lastImage = image;
            lastRoi = roi;
            stdDevDone = false;
            // Levels are truncated to int and MaxIntensity sets the top bin, so the table is
            // rebuilt at that size for every frame.
            int top = (int) image.MaxIntensity;
            monoTable = new int[top + 1];
            int xMin = 0, yMin = 0, xMax = image.Width, yMax = image.Height;
            // Region bounds are clipped to the image; XMax and YMax are exclusive.
            if (roi != null) {
                xMin = Math.Max(roi.XMin, 0);
                yMin = Math.Max(roi.YMin, 0);
                xMax = Math.Min(roi.XMax, image.Width);
                yMax = Math.Min(roi.YMax, image.Height);
            }
            double* data = (double*) image.ImageData.ToPointer();
            for (int y = yMin; y < yMax; y++) {
                for (int x = xMin; x < xMax; x++) {
                    // Values below 0 land in bin 0 and values above top land in the top bin, so
                    // out-of-range pixels are counted rather than dropped.
                    int v = (int) data[x + y*image.Pitch];
                    monoTable[v < 0 ? 0 : (v > top ? top : v)]++;
                }
            }
            maxSlotValue = 0;
            // -1 marks that no occupied bin has been seen yet. Example: pixels 3, 3 and 7 give a
            // minimum of 3, a maximum of 7 and a maxSlotValue of 2.
            minMonoTableValue = -1;
            maxMonoTableValue = 0;
            for (int i = 0; i <= top; i++) {
                if (monoTable[i] != 0) {
                    if (minMonoTableValue < 0) {
                        minMonoTableValue = i;
                    }
                    maxMonoTableValue = i;
                    if (monoTable[i] > maxSlotValue) {
                        maxSlotValue = monoTable[i];
                    }
                }
            }
            // With no pixels counted, as for an empty region, the minimum falls back to 0 and the
            // maximum stays 0.
            if (minMonoTableValue < 0) {
                minMonoTableValue = 0;
            }
        }

        /// <summary>
        /// StdDev and Avg both call CalStdDev once per table and then return the cached fields.
        /// </summary>
        public double StdDev {
            get {
                if (stdDevDone) {
                    return stdDev;
                }
                else {
                    CalStdDev();
                    return stdDev;
                }
            }
        }

        public double Avg {
            get {
                if (stdDevDone) {
                    return avg;
                }
                else {
                    CalStdDev();
                    return avg;
                }
            }
        }

        /// <summary>
        /// Calculates the area under the histogram
        /// </summary>
        public double area() {
            // Sums log10 of each nonzero bin count, so counts of 10 and 100 give 1 + 2 = 3; empty
            // bins add nothing.
            double dReturn = 0;
            // Do simple Reimann integration for now
            for (int i = 0; i < monoTable.Length; i++) {
                if (monoTable[i] != 0) {
                    dReturn += Math.Log10((double) monoTable[i]);
                }
            }
            return dReturn;
        }

        private void CalStdDev() {
            // Calculate average
            int h = 0; // Holding value
            this.avg = 0;
            // The mean is the count-weighted bin index: for pixels 3, 3 and 7 it is (3*2 + 7)/3,
            // about 4.33.
            for (int i = 0; i < monoTable.Length; i++) {
                if (monoTable[i] != 0) {
                    avg += monoTable[i]*i;
                    h += monoTable[i];
                }
            }
            avg /= h;
            this.stdDev = 0;
            h = 0;
            // Adds (i - avg)^2 once for each pixel in the bin and divides by the pixel count,
            // giving the population standard deviation. For pixels 3, 3 and 7 this is the square
            // root of 10.67/3, about 1.89.
            for (int i = 0; i < monoTable.Length; i++) {
                if (monoTable[i] != 0) {
                    for (int j = 0; j < monoTable[i]; j++) {
                        stdDev += Math.Pow(i - avg, 2);
                        h++;
                    }
                }
            }
            stdDev = Math.Sqrt(stdDev/h);
            stdDevDone = true;
        }
    }
}
