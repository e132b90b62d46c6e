/*
 * Drives a telescope autoguider from a stream of camera frames. Each frame given to ProcessImage
 * is first centroided by the shared Centroid over the guide ROI, and the ROI is moved onto that
 * centroid. Then one step of a state machine runs. An uncalibrated run pulses the mount to take up
 * slack, then pulses RA and Dec in turn to measure the image angle and pixel scale of the mount
 * axes. Guiding then turns each offset from the reference position into RA and Dec pulse lengths
 * sent through Guide. InitProcess must be called first to reset the counters and pick the starting
 * state, and frame counts in sentCorrection pace the pulses.
 */
using System;
using System.Runtime.CompilerServices;
using System.Windows.Forms;

using Valvinex.ScopeConnect;
using Valvinex.Imager;

using DigitalSkyImaging;

namespace Valvinex.Imaging
{
    public class AutoGuide : IImageProcessable, IDisposable, ITrackRegion
    {
        /// <summary>
        /// Steps of the state machine in ProcessImage. Calibration runs backlash, startCal,
        /// waitMov, setCal, yCal and ends in guide. idle ignores frames, and blWait moves to
        /// startCal after a timed pause.
        /// </summary>
        public enum state
        {
            idle,
            backlash,
            blWait,
            yCal,

            startCal,
            waitMov,
            setCal,
            guide
        }

        const double calTime = 3000;
        /// <summary>
        /// Calibration pulse size in pulse units. InitProcess divides by it when deriving
        /// secPerPix, so the first calibration pulse, calShiftStart * secPerPix * 1000 ms, depends
        /// only on pixel size and focal length.
        /// </summary>
        const double calShiftStart = 15;
        /// <summary>
        /// Number of frames averaged for the reference and shifted positions. With 1, a single
        /// frame both fills and completes each average. It is a double so the divisions stay
        /// floating point.
        /// </summary>
        const double avgCnt = 1;
        const double UpperLim = 2000;
        const double LowerLim = -2000;
        const double blShft = 8;


        public event RedisplayImageHandler OnRedisplay;
        public event ProcessingCompleteHandler OnProcessComplete;
        public event AImager.StatusHandler OnStatus;


        private Autostar theScope;
        private UserSettings userSettings;
        private bool calibrated;
        /// <summary>
        /// Set by yCal; when true, the Dec component of each guide correction is negated.
        /// </summary>
        public bool RevUD;
        public bool RevLR;
        private double pixSize;
        private int serPortNum;

        public String Name;

        protected ROI roi;
        protected Centroid centroid;
        private int fl;

        private state curState;
        private double secPerPix;
        private ValvinexImage lastImage;
        private int imageCount;
        /// <summary>
        /// Guide target position. During startCal it first holds the sum of avgCnt centroids before
        /// being averaged.
        /// </summary>
        private double refX;
        private double refY;
        /// <summary>
        /// Sum, then average, of the shifted centroids, then the RA calibration displacement from
        /// refX, refY.
        /// </summary>
        private double shftX;
        private double shftY;
        /// <summary>
        /// Frames still to skip before the state machine acts again. It is set from waitFrames
        /// after each pulse so the mount has time to move before the next centroid is used.
        /// </summary>
        private int sentCorrection;
        private double corrGain;
        private int MaxCorTime;
        private double calShift;
        /// <summary>
        /// Image-plane angle, in radians from DifXYtoAngle, of the star's motion under a PLUS_RA
        /// pulse; guiding measures each error relative to it.
        /// </summary>
        private double angle;
        /// <summary>
        /// Calibration pulse units per pixel of star motion; it multiplies a pixel error to give a
        /// correction in the units of calShift.
        /// </summary>
        private double mag;
        private bool XPlus;
        private bool YPlus;
        private int shftExt;
        private DateTime BLT;
        /// <summary>
        /// Star position before the backlash pulse, later reset to serve as the start point of the
        /// Dec calibration pulse in yCal.
        /// </summary>
        private double blX;
        private double blY;
        private TimeSpan maxBLT;
        private TimeSpan blWaitTime;
        private bool upsidedown;


        /// <summary>
        /// Port and focal length start from persisted settings. Corrections are capped at 9000 ms
        /// until guiding recomputes the cap from the ROI size.
        /// </summary>
        public AutoGuide()
        {
            userSettings = new UserSettings();
            serPortNum = userSettings.Com;
            fl = userSettings.FocalLeng;
            MaxCorTime = 9000;
            corrGain = 1;
        }

        public Autostar TheScope
        {
            get
            {
                return theScope;
            }
            set
            {
                theScope = value;
            }
        }

        public bool Calibrated
        {
            get
            {
                return calibrated;
            }
            set
            {
                calibrated = value;
            }
        }

        public void Dispose()
        {
            return;
        }

        public double PixSize
        {
            get
            {
                return pixSize;
            }
            set
            {
                pixSize = value;
            }
        }

        public int SerPortNum
        {
            get
            {
                return serPortNum;
            }
            // Only ports 1 to 255 are accepted, and accepted values are also written to the
            // persisted settings. Out-of-range values are ignored without notice.
            set
            {
                if (value > 0 && value < 256)
                {
                    serPortNum = value;
                    userSettings.Com = serPortNum;
                }
            }
        }


        public override string ToString()
        {
            if (Name != null)
            {
                return Name;
            }
            else
            {
                return base.ToString();
            }
        }

        public ROI Roi
        {
            get { return roi; }
            set { roi = value; }
        }



        public Centroid Cent
        {
            get { return centroid; }
            set { centroid = value; }
        }

        public int Fl
        {
            get
            {
                return fl;
            }
            // Non-positive values are ignored; accepted values are saved to the persisted
            // settings.
            set
            {
                if (value > 0)
                {
                    fl = value;
                    userSettings.FocalLeng = fl;
                }
            }
        }



        /// <summary>
        /// Stops calibration and guiding. ProcessImage still centroids and moves the ROI but sends
        /// no pulses.
        /// </summary>
        public void GoIdle()
        {
            curState = state.idle;
        }

        public state CurState
        {
            get
            {
                return curState;
            }
        }

        /// <summary>
        /// Returns 1 without changing state when there is no connected scope or no centroid, 0
        /// otherwise.
        /// </summary>
        public int InitProcess()
        {

            if (theScope == null || !theScope.Connected || centroid == null)
            {
                return 1;
            }

            if (centroid == null)
            {
                centroid = new Centroid();
            }

            imageCount = 0;
            // 2 * atan(pixSize / 2 / fl) is the angle one pixel subtends at focal length fl. It is
            // scaled by a fixed factor and divided by calShiftStart. pixSize and fl must share
            // units and be set before this call.
            secPerPix = 2 * Math.Atan(pixSize / 2 / fl) * 206264.80624709636 / calShiftStart;

            // Zeroing is required because startCal and setCal sum into these fields, and guide
            // takes a fresh reference only while refX and refY are both zero.
            refX = refY = shftX = shftY = 0;

            // A calibrated guider goes straight to guiding with the angle, mag and RevUD it
            // already holds.
            if (!calibrated)
            {
                curState = state.backlash;
            }
            else
            {
                curState = state.guide;
            }

            return 0;
        }

        public ValvinexImage LastImage
        {
            get
            {
                return lastImage;
            }
        }

        public double RefX
        {
            get
            {
                return refX;
            }
            // Changing the reference sets difPix to 1000, so DifPix reports a large error until
            // the next guide correction measures the real one.
            set
            {
                if (refX != value)
                {
                    refX = value;
                    difPix = 1000;
                }
            }
        }

        public double RefY
        {
            get
            {
                return refY;
            }
            set
            {
                if (refY != value)
                {
                    refY = value;
                    difPix = 1000;
                }
            }
        }



        public double CorrGain
        {
            get { return corrGain; }
            set { corrGain = value; }
        }



        /// <summary>
        /// Frames to wait for a pulse of milSec milliseconds, plus one; the exposure is treated as
        /// seconds. Above 0.99 s, a 7500 ms pulse at a 2 s exposure gives round(3.75) + 1 = 5
        /// frames. Otherwise a 500 ms frame is assumed, and 7500 ms gives 16.
        /// </summary>
        private int waitFrames(double milSec)
        {
            if (eTime > 0.99)
            {
                return (int)Math.Round(milSec / 1000.0 / eTime) + 1;
            }
            else
            {
                return (int)Math.Round(milSec / 500.0) + 1;
            }
        }


        private double eTime;
        private double milSec;
        private double difPix;



        public void ProcessImage(ref ValvinexImage image, ROI roiNotUsed)
        {
            // Refreshed first so any waitFrames call in this frame uses this frame's exposure.
            eTime = image.theStats.Exposure;


            // The centroid works on the guide's own roi field. The ROI is recentred on the result
            // so the tracking box follows the star between frames.
            if (centroid != null)
            {
                centroid.ProcessImage(ref image, roi);
                roi.MoveTo((int)centroid.XCentroid, (int)centroid.YCentroid);
            }

            switch (curState)
            {
                case state.idle:
                    break;

                case state.backlash:
                    // On the first frame the star is recorded and both axes are pulsed in the plus
                    // direction. Later frames only report the drift and count down sentCorrection,
                    // moving to startCal on the frame after it reaches zero.
                    if (imageCount == 0)
                    {
                        blX = centroid.XCentroid;
                        blY = centroid.YCentroid;
                        // Example: secPerPix 0.5 gives 15 * 0.5 * 1000 = 7500 ms, which is under
                        // the MaxCorTime cap.
                        double blMilSec = calShiftStart * secPerPix * 1000.0;
                        if (blMilSec > MaxCorTime)
                        {
                            blMilSec = MaxCorTime;
                        }
                        theScope.Guide(Autostar.Direction.PLUS_DEC, (int)blMilSec, Autostar.Direction.PLUS_RA, (int)blMilSec);
                        BLT = DateTime.Now;
                        sentCorrection = waitFrames(blMilSec);
                    }
                    else
                    {
                        double difX = Math.Abs(centroid.XCentroid - blX);
                        double difY = Math.Abs(centroid.YCentroid - blY);

                        if (OnStatus != null)
                        {
                            OnStatus("BLD X:" + difX.ToString("F1") + " Y:" + difY.ToString("F1"));
                        }


                        if (sentCorrection <= 0)
                        {
                            imageCount = 0;
                            curState = state.startCal;
                            break;
                        }
                        else
                        {
                            sentCorrection--;
                        }
                    }
                    imageCount++;
                    break;

                case state.blWait:
                    // Waits on wall-clock time since the backlash pulse rather than on a frame
                    // count.
                    if (DateTime.Now - BLT > blWaitTime)
                    {
                        imageCount = 0;
                        curState = state.startCal;
                    }
                    break;

                case state.startCal:
                    // Averages avgCnt centroids into refX and refY, which InitProcess zeroed, then
                    // sends an RA-only pulse.
                    if (imageCount < avgCnt)
                    {
                        refX += centroid.XCentroid;
                        refY += centroid.YCentroid;
                        ++imageCount;
                        if (OnStatus != null)
                        {
                            OnStatus("Ave ref cent:" + imageCount + " X:" + centroid.XCentroid.ToString("F1") + " Y:" + centroid.YCentroid.ToString("F1"));
                        }
                    }
                    if (imageCount >= avgCnt)
                    {
                        calShift = calShiftStart;
                        milSec = calShift * secPerPix * 1000.0;
                        // If the pulse would exceed MaxCorTime, calShift is shrunk to match, so
                        // mag is computed for the pulse actually sent. For example, secPerPix 1
                        // gives 15000 ms, which is capped to 9000 ms with calShift 9.
                        if (milSec > MaxCorTime)
                        {
                            calShift = MaxCorTime / 1000.0 / secPerPix;
                            milSec = MaxCorTime;
                        }
                        refX /= avgCnt;
                        refY /= avgCnt;
                        theScope.Guide(Autostar.Direction.PLUS_DEC, 0, Autostar.Direction.PLUS_RA, (int)milSec);
                        sentCorrection = waitFrames(milSec);
                        curState = state.waitMov;
                        imageCount = 0;
                        // shftExt scales calShift in the mag calculation; it is 1 here, for a
                        // single pulse.
                        shftExt = 1;
                        if (OnStatus != null)
                        {
                            OnStatus("Start Cal:" + refX.ToString("F1") + " " + refY.ToString("F2"));
                        }
                    }
                    break;

                case state.waitMov:
                    // Counts down the frames during the RA pulse. The switch to setCal happens on
                    // a frame that is not itself sampled.
                    if (sentCorrection > 0)
                    {
                        sentCorrection--;
                    }
                    else {
                        curState = state.setCal;
                    }
                    break;

                case state.setCal:
                    if (imageCount < avgCnt)
                    {
                        shftX += centroid.XCentroid;
                        shftY += centroid.YCentroid;
                        ++imageCount;
                        if (OnStatus != null)
                        {
                            OnStatus("Ave cal cent:" + imageCount + " X:" + centroid.XCentroid.ToString("F1") + " Y:" + centroid.YCentroid.ToString("F1"));
                        }
                    }
                    if (imageCount >= avgCnt)
                    {
                        shftX /= avgCnt;
                        shftY /= avgCnt;
                        shftX -= refX;
                        shftY -= refY;
                        // mag is pulse units per pixel moved. With calShift 15, a shift of (3, 4)
                        // pixels gives a distance of 5, mag 3 and an angle of atan(4/3) ≈ 0.93
                        // rad.
                        angle = DifXYtoAngle(shftX, shftY);
                        mag = calShift * shftExt / Math.Sqrt(Math.Pow(shftX, 2.0) + Math.Pow(shftY, 2.0));
                        if (OnStatus != null)
                        {
                            OnStatus("A:" + angle.ToString("F1") + " M:" + mag.ToString("F1"));
                        }
                        // Waits about one second of frames before the Dec calibration starts.
                        sentCorrection = waitFrames(1000);

                        refY = blY;
                        imageCount = 0;

                        curState = state.yCal;
                    }
                    break;

                case state.yCal:
                    // x and y are measured from blX, blY. The first pass below resets these to the
                    // current position before the Dec-only pulse.
                    double y = centroid.YCentroid - blY;
                    double x = centroid.XCentroid - blX;
                    if (OnStatus != null && imageCount > 0)
                    {
                        OnStatus("YCal Yd:" + y.ToString("F1"));
                    }

                    if (sentCorrection > 0)
                    {
                        sentCorrection--;
                        break;
                    }

                    if (imageCount == 0)
                    {
                        blY = centroid.YCentroid;
                        blX = centroid.XCentroid;
                        theScope.Guide(Autostar.Direction.PLUS_DEC, (int)milSec, Autostar.Direction.PLUS_RA, 0);
                        ++imageCount;
                        sentCorrection = waitFrames(milSec);
                    }
                    else
                    {
                        ++imageCount;
                        // Further Dec pulses are sent until the star has moved at least 0.8 of
                        // calShift in pulse units. With calShift 15 and mag 3, that is 12 units,
                        // or 4 pixels.
                        if (Math.Sqrt(Math.Pow(x, 2.0) + Math.Pow(y, 2.0)) * mag < calShift * 0.8)
                        {
                            theScope.Guide(Autostar.Direction.PLUS_DEC, (int)milSec, Autostar.Direction.PLUS_RA, 0);
                            sentCorrection = waitFrames(milSec);
                        }
                        else
                        {
                            // The Dec motion angle is taken relative to the RA angle. A difference
                            // in (−π, 0) or (π, 2π) sets RevUD, which makes guiding negate its Dec
                            // correction.
                            double checkAng = DifXYtoAngle(x, y);
                            checkAng -= angle;
                            if ((checkAng < 0 && checkAng > -1 * Math.PI) || (checkAng > Math.PI && checkAng < 2.0 * Math.PI))
                            {
                                RevUD = true;
                            }
                            else
                            {
                                RevUD = false;
                            }
                            // imageCount 1 makes guide skip its reference capture and keep refX
                            // and refY as calibration left them.
                            imageCount = 1;
                            curState = state.guide;
                            sentCorrection = waitFrames(1000);
                            calibrated = true;
                            // Raised with null arguments once calibration completes.
                            if (OnRedisplay != null)
                            {
                                OnRedisplay(null, null);
                            }
                        }
                    }
                    break;

                case state.guide:
                    // The first frame takes the current centroid as the reference unless refX or
                    // refY is already non-zero, for example after being set through RefX and RefY.
                    if (imageCount == 0)
                    {
                        if (refX == 0 && refY == 0)
                        {
                            refX = centroid.XCentroid;
                            refY = centroid.YCentroid;
                        }
                        imageCount++;
                        if (OnStatus != null)
                        {
                            OnStatus("Ref X, Y");
                        }
                        sentCorrection = 0;
                    }
                    else
                    {
                        // sentCorrection is set to 1 after each pulse, so corrections go out on
                        // every other frame, skipping the frame exposed while the mount was
                        // moving.
                        if (sentCorrection > 0)
                        {
                            sentCorrection--;
                            break;
                        }

                        imageCount++;
                        double corrX = centroid.XCentroid - refX;
                        double corrY = centroid.YCentroid - refY;

                        // Negated so the error points from the star back to the reference.
                        corrX = -1 * corrX;
                        corrY = -1 * corrY;

                        if (OnStatus != null)
                        {
                            OnStatus("X:" + corrX.ToString("F1") + " Y:" + corrY.ToString("F1"));
                        }

                        // Rotating by the calibration angle splits the error into RA and Dec
                        // parts. Example: a negated error of (3, 4) px with angle 0, mag 3 and
                        // gain 1 gives difPix 5, cMag 15, corrX 9 and corrY 12. At secPerPix 0.5
                        // that is 4500 ms PLUS_RA and 6000 ms PLUS_DEC.
                        double cAngle = DifXYtoAngle(corrX, corrY);
                        cAngle -= angle;

                        difPix = Math.Sqrt(Math.Pow(corrX, 2.0) + Math.Pow(corrY, 2.0));
                        double cMag = difPix * mag;
                        cMag *= corrGain;
                        corrX = cMag * Math.Cos(cAngle);
                        corrY = cMag * Math.Sin(cAngle);
                        if (RevUD)
                        {
                            corrY *= -1;
                        }

                        double rTime = corrX * secPerPix * 1000;
                        double dTime = corrY * secPerPix * 1000;

                        Autostar.Direction dAxis;
                        Autostar.Direction rAxis;
                        int dms;
                        int rms;
                        // The sign picks the direction, and the pulse length is the magnitude
                        // truncated to whole milliseconds.
                        if (rTime > 0)
                        {
                            rAxis = Autostar.Direction.PLUS_RA;
                            rms = (int)rTime;
                        }
                        else
                        {
                            rAxis = Autostar.Direction.MINUS_RA;
                            rms = (int)(-1 * rTime);
                        }

                        if (dTime > 0)
                        {
                            dAxis = Autostar.Direction.PLUS_DEC;
                            dms = (int)dTime;
                        }
                        else
                        {
                            dAxis = Autostar.Direction.MINUS_DEC;
                            dms = (int)(-1 * dTime);
                        }

                        // The cap is half the smaller ROI side, converted to pulse time and
                        // limited to 9000 ms; the halving is integer division. A 40×30 ROI at
                        // secPerPix 0.5 and gain 1 gives 15 * 0.5 * 1000 = 7500 ms. The new cap
                        // also limits later calibration pulses.
                        if (roi != null)
                        {
                            MaxCorTime = (int)(Math.Min(roi.XSize, roi.YSize) / 2 * secPerPix * 1000 * corrGain);
                            if(MaxCorTime > 9000)
                            {
                                MaxCorTime = 9000;
                            }
                        }
                        if (dms > MaxCorTime)
                        {
                            dms = MaxCorTime;
                        }
                        if (rms > MaxCorTime)
                        {
                            rms = MaxCorTime;
                        }

                        theScope.Guide(dAxis, dms, rAxis, rms);
                        sentCorrection = 1;
                    }
                    break;
            }
        }

        /// <summary>
        /// Full-circle angle of a vector, 0 to 2π, counter-clockwise from +X; (0,0) gives π/2.
        /// </summary>
        private double DifXYtoAngle(double difX, double difY)
        {
            // Starts from the first-quadrant angle of |dy/dx|, with zero components handled
            // separately to avoid dividing by zero. The quadrant tests then reflect it into place:
            // (−1, 0) gives π and (0, −1) gives 3π/2.
            double angle;

            if (difX == 0)
            {
                angle = Math.PI / 2;
            }
            else if (difY == 0)
            {
                angle = 0;
            }
            else
            {
                angle = Math.Atan(Math.Abs(difY / difX));
            }

            if (difX < 0 && difY >= 0)
            {
                angle = Math.PI - angle;
            }
            else if (difX < 0 && difY < 0)
            {
                angle = Math.PI + angle;
            }
            else if (difX >= 0 && difY < 0)
            {
                angle = 2 * Math.PI - angle;
            }

            return angle;
        }

        /// <summary>
        /// Connects on the settings COM port if needed, then rejects unknown products and firmware
        /// below the minimum for each recognized product string. Every failure is reported in a
        /// message box. Returns true only after showing the success box.
        /// </summary>
        public bool CheckTelescope()
        {
            if (theScope == null)
            {
                MessageBox.Show("Null Scope", "Error");
                return false;
            }

            if (!theScope.Connected)
            {
                if (!theScope.Connect("com" + userSettings.Com, ClientType.ELECTRONIC_IMAGER, 0))
                {
                    MessageBox.Show("Bad Port", "Error");
                    return false;
                }
            }

            if (theScope.ProdStr == "LX2001")
            {
                try
                {
                    // The first three characters are parsed as a number using the invariant
                    // culture. A short or non-numeric string throws and is rejected by the catch,
                    // the same way as an old version.
                    if (Double.Parse(theScope.VerStr.Substring(0, 3), System.Globalization.CultureInfo.InvariantCulture) < 1.7)
                    {
                        MessageBox.Show("Version " + theScope.VerStr.TrimEnd('#') + " doesn't support autoguide. Upgrade to 1.7e or greater", "Error");
                        return false;
                    }
                }
                catch
                {
                    MessageBox.Show("Version " + theScope.VerStr.TrimEnd('#') + " doesn't support autoguide. Upgrade to 1.7e or greater", "Error");
                    return false;
                }
            }
            else if (theScope.ProdStr == "Autostar")
            {
                try
                {
                    // For this product, the first two characters must parse as an integer of at
                    // least 27; a parse failure is rejected the same way.
                    if (int.Parse(theScope.VerStr.Substring(0, 2)) < 27)
                    {
                        MessageBox.Show("Version " + theScope.VerStr.TrimEnd('#') + " doesn't support autoguide. Upgrade to 27Eh or greater", "Error");
                        return false;
                    }
                }
                catch
                {
                    MessageBox.Show("Version " + theScope.VerStr.TrimEnd('#') + " doesn't support autoguide. Upgrade to 27Eh or greater", "Error");
                    return false;
                }
            }
            else
            {
                MessageBox.Show("Unrecognized Product", "Error");
                return false;
            }

            MessageBox.Show("Telescope connection verified", "Passed");
            return true;
        }

        /// <summary>
        /// Pixel length of the last guide error before scaling. It reads 1000 after a reference
        /// change until the next correction.
        /// </summary>
        public double DifPix
        {
            get
            {
                return difPix;
            }
        }
    }
}
