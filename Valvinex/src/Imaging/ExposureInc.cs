namespace Valvinex.Imaging {
    using System;

    /// <summary>
    /// Exposure increment class. Used to generate a series of exposure increments
    /// that closely approximate an exponential increment. Values close to one of the
    /// reference exposures are snapped to that reference exposure.
    /// </summary>
    public class ExposureInc {
        private const double xOver = 1/16.0;
        private double maxExp;			// Maximum increment value
        private double minExp;			// minimum identifiable value
        private double incVal;			// increment value

        /// <summary>
        /// Reference exposures in seconds. Results close to one of these are snapped to it.
        /// </summary>
        private double[] refVal =
            new double[] {.001d, .0625d, 1.0d, 11.3136d, 15d, 60d, 678.8225d, 900d};

        public ExposureInc() {
            maxExp = 3600;
            minExp = .0001;
            // The default step is √2, so two steps double the exposure.
            incVal = Math.Pow(2d, .5);
        }

        /// <summary>
        /// Maximum exposure value
        /// </summary>
        public double MaxExp {
            set { maxExp = value; }
            get { return maxExp; }
        }

        /// <summary>
        /// Minimum exposure value
        /// </summary>
        public double MinExp {
            set { minExp = value; }
            get { return minExp; }
        }

        /// <summary>
        /// Value to increment and decrement the exposure time by, in terms of exposures exponent.
        /// That is, a value of 1 equals the next exposure in the series, 2 is 2 positions away, etc.
        /// </summary>
        public double IncVal {
            set {
                // The step is stored as a factor. Setting 1 gives ×2, and setting 0.5 gives ×√2.
                // The getter returns the log2 of the factor.
                incVal = Math.Pow(2d, value);
            }
            get { return Math.Log(incVal, 2d); }
        }

        /// <summary>
        /// Increments the specified exposure
        /// </summary>
        /// <param name="exp">Exposure to be incremented</param>
        /// <returns>Incremented exposure</returns>
        public double incExp(double exp) {
            // Stepping up from below the minimum starts at the minimum. The result is at least
            // twice the minimum, so each step always moves.
            if (exp < minExp) {
                exp = minExp;
            }
            exp *= incVal;
            if (exp < minExp*2) {
                exp = minExp*2;
            }
            if (exp > maxExp) {
                exp = maxExp;
            }
            exp = fixVal(exp);
            return exp;
        }

        /// <summary>
        /// Decrements the exposure
        /// </summary>
        /// <param name="exp">Exposure to be decremented</param>
        /// <returns>Decremented exposure</returns>
        public double decExp(double exp) {
            exp /= incVal;
            // Results under 1.5× the minimum drop to the minimum. With the default of .0001, a
            // result of .00014 becomes .0001.
            if (exp < minExp*1.5) {
                exp = minExp;
            }
            exp = fixVal(exp);
            return exp;
        }

        private double fixVal(double exp) {
            for (int i = 0; i < refVal.GetLength(0); i++) {
                // The snap window is half the gap to the next lower step. For 1.0 with √2 this is
                // (1 − 0.707)/2 ≈ 0.146, so 0.9 snaps to 1.0. The first matching reference wins.
                if (Math.Abs(exp - refVal[i]) < ((refVal[i] - refVal[i]/incVal)/2d)) {
                    exp = refVal[i];
                    break;
                }
            }
            return exp;
        }
    }
}
