using System;
using Dsi;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using Valvinex.Imaging;

namespace Valvinex.Imager
{
    public class DSI:AImager
    {
        #region Member Variables
        private const int serOffset = 0;
        private const int serLength = 8;
        private const int ccdOffset = 8;
        private const int ccdLength = 20;
        private const int namOffset = 28;
        private const int namLength = 32;
        //
        // Calibration offsets and factors for gain and offset
        //
        private const double gainOs = 0.0;
        private const double gainFac = 63.0;
        private const double offsetOs = -255.0;
        private const double offsetFac = 510.0;
        //
        // Horizontal scaling factor applied to the raw image
        //
        private const double hScale = 0.7815384615384615;
        //
        // The DSI driver library object
        // 
        public DsiDevice dsi;
        //
        // Various variable to keep track of the DSI and its state
        //
        private ulong serialNum = 0;
        private DSIControlDialog cntlDlg;
        private  ValvinexImage[] currentImage;
        //
        // Keep us from going into a constant spell of saturation correction and allow us to
        // collect the first image, while the ColorBal button is down after startup
        //
        private int colorBalNextImageCnt = 0;
        //
        // CCD number without manufacturer prefix
        //
        private string cCDNumber;
        private double expLimFlushMode = 0.5;
        private double expLimReadoutSpeed;
        private double expLimReadoutMode;
        private double expLimVDDMode;
        //
        // Flag to forced normal speed for example if bus speed was not set up
        //
        private bool forceNormalSpeed = false;
        //
        // Flag to assure abortability of imaging
        //
        private bool abortable = false;
        //
        // Color caibration flag and storage
        //
        public ValvinexImage.mathType ColorAlg=ValvinexImage.mathType.ColorNTSC;
        //
        // Event and event handler
        //
        public override event StatusHandler OnStatus;
        public delegate void ColorBalHandler();
        public event ColorBalHandler OnColorBalChange;
        //
        // Saturation correction count
        //
        private int satCount = 0;
        private DateTime lastTime = DateTime.Now;
        //
        // Image buffering support
        //
        private int lastImage = 0;
        private int cI = 0;
        private ValvinexImage strchImg;
        #endregion
        #region Constructor/Desctructor
        //
        // Constructor sets up the user settings structure and the exposure limits
        //
        public DSI()
        {
            userSettings = new UserSettings();
            expLimReadoutMode = 0.9;
            expLimReadoutSpeed = 0.9;
            expLimVDDMode = 0.9;
        }
        //
        // Close and release device on disposing of object
        //
        public override void Dispose()
        {
            CloseImager();
        }
        //
        // Close and release the device 
        //
        private void CloseImager()
        {
            // Errors from closing the device are shown to the user and not passed on. The dsi
            // field is set to null afterwards, so InitImager opens the device again.
            if (dsi != null)
            {
                try
                {
                    dsi.Close();
                    dsi.Dispose();
                }
                catch (Exception e)
                {
                    MessageBox.Show(e.ToString());
                }
                dsi = null;
            }
        }
        #endregion
        #region Common imager method and property accessors
        public override void disconnect()
        {
            CloseImager();
        }
        //
        // Read the versin of the firmware
        //
        public override string Version
        {
            get
            {
                if (dsi != null)
                {
                    return dsi.FirmwareVersion.ToString();
                }
                return "No Imager";
            }
        }
        #endregion
        #region Common Imager  method accessors
        public override AImager.ADCtype ADCSelect
        {
            get
            {
                return base.ADCSelect;
            }
            set
            {
                base.ADCSelect = value;
            }
        }
        //
        // Return the list of imagers found
        // In this case we use the DSI library to find the devices
        //
        public override string[] ImagerList()
        {
            return (Util.GetDeviceNames());
        }
        // PopUp the imager specific controls
        public override void ControlDialog(Form parent)
        {
            // The dialog is created once and reused on later calls until it is closed.
            if (cntlDlg == null || cntlDlg.IsDisposed)
            {
                cntlDlg = new DSIControlDialog();
                cntlDlg.Owner = parent;
                cntlDlg.DsiImager = this;
            }
            cntlDlg.Show();
        }
        #endregion
        #region Common imager properties.
        // 
        // Alwyas returns the current fully prepared image
        //
        public override ValvinexImage CurrentImage
        {
            get
            {
                // Null until the first frame is captured, because the buffers are created on the
                // first frame.
                return (currentImage == null ? null : currentImage[cI]);
            }
        }
        //
        // Set/Get the exposure time
        //
        public override double ExposureTime
        {
            get
            {
                return exposureTime;
            }
            set
            {
                exposureTime = value;
                // While an exposure can be aborted, it is stopped so the new mode settings take
                // effect. If streaming was on before, it restarts.
                if (abortable)
                {
                    // The live flag is saved first, because AbortImaging clears it.
                    bool wasLive = live;
                    AbortImaging();
                    SetDSIModes();
                    if (wasLive)
                        BeginImaging(true);
                }
                else
                {
                    SetDSIModes();
                }

                
            }
        }
        //
        // This imager only uses Timed exposures
        // 
        public override ExposureType ExposureSetting
        {
            get
            {
                // Without a device the exposure type is None. With a device it is always Timed.
                if (dsi != null)
                {
                    exposureSetting = ExposureType.Timed;
                }
                else
                {
                    exposureSetting = ExposureType.None;
                }
                return exposureSetting;
            }
            set
            {
                // We are timed based, value is constant so nothing to set
                // Ignore setting attempts
            }
        }
        //
        // Set/Get the gain
        //
        public override double Gain
        {
            get
            {
                if (dsi != null)
                {
                    uint dGain = dsi.Gain;
                    // The gain is read back from the device every time, so the cached field
                    // follows the hardware whenever a device is open.
                    gain = (((double)dGain) - gainOs) / gainFac;
                }
                return gain;
            }
            set
            {
                gain = value;
                if (dsi != null)
                {
                    // The gain maps linearly from 0..1 onto device units 0..63. Anything outside
                    // that range is not clamped before it is cast to uint.
                    dsi.Gain = (uint)((gain * gainFac) + gainOs);
                }
            }
        }
        //
        // Set/Get the offset
        //
        public override double Offset
        {
            get
            {
                if (dsi != null)
                {
                    int dOffset = (int)dsi.Offset;
                  
                    if (dOffset >255)
                    {
                        // Offsets above 255 come back from the device as 256 plus the size of a
                        // negative value. For example 300 becomes -44, and (-44 + 255) / 510 gives
                        // an offset of about 0.41.
                        dOffset = (dOffset - 256) * (-1);

                    }
                    offset = (((double)dOffset) - offsetOs) / offsetFac;
                }
                return offset;
            }
            set
            {
                offset = value;
                if (dsi != null)
                {
                    // The offset maps linearly from 0..1 to -255..255. An offset of 0.5 gives 0,
                    // and 1.0 gives 255.
                    int dOffset = (int)((offset * offsetFac) + offsetOs);
                    if (dOffset < 0)
                    {
                        // A negative device offset is sent as 256 plus its size, so the getter's
                        // decoding reverses it. For example an offset of 0.25 gives 127.5 - 255 =
                        // -127 after truncation, and 127 + 256 = 383 is written.
                        dOffset = (dOffset * (-1)) + 256;
                    }
                    dsi.Offset = (uint)dOffset;
                }
            }
        }
        #region Support for color balance
        //
        // Setting this flag will cause the next image taken to use its conversion parameters to 
        // throw out "bogus" unsaturated red and blue pixels to set the screen tint.
        // 
        public override bool ColorBalNextImage
        {
            get
            {
                return colorBalNextImage;
            }
            set
            {
                // While streaming, or before any frame, the imaging thread applies the balance to
                // the next frame. Once stopped, setting true rebalances the last stored frame and
                // sends it again at once.
                if (myThread.IsAlive || !value || strchImg == null)
                {
                    colorBalNextImage = value;
                    colorBalNextImageCnt = 2;
                }
                else
                {
                    // Written asuming this image will be saturated
                    strchImg.ColorBalNextImage = true;
                    strchImg.IsColor = true;
                    strchImg.math(ColorAlg, 0);
                    redGreenScl = strchImg.RedGreenScl;
                    blueGreenScl = strchImg.BlueGreenScl;
                    colorAndSendImage();
                }
            }
        }
        
        /// <summary>
        /// Set the red to green scale factor
        /// </summary>
        public override double RedGreenScl
        {
            get
            {
                return redGreenScl;
            }
            set
            {
                redGreenScl = value;
                if (isColor && !myThread.IsAlive)
                {
                    colorAndSendImage();
                }
            }
        }

        /// <summary>
        /// Set the blue to green scale factor
        /// </summary>
        public override double BlueGreenScl
        {
            get
            {
                return blueGreenScl;
            }
            set
            {
                blueGreenScl = value;
                if (isColor && !myThread.IsAlive)
                {
                    colorAndSendImage();
                }
            }
        }
        //
        // If we have stopped the stream process this recolors the last image and sends it again
        // 
        private void colorAndSendImage()
        {
            // This repeats the tail of the imaging loop on the stored raw frame, so a stopped
            // display updates with the new colour factors.
            strchImg.RedGreenScl = redGreenScl;
            strchImg.BlueGreenScl = blueGreenScl;
            strchImg.math(ColorAlg, 0);
            currentImage[cI].IsColor = strchImg.IsColor;
            currentImage[cI].MaxIntensity = strchImg.MaxIntensity;
            currentImage[cI].math(ValvinexImage.mathType.Copy, 0);
            strchImg.math(ValvinexImage.mathType.HorzScale, currentImage[cI], 0, 0, false,hScale);
            ImageEventArgs ie = new ImageEventArgs(CurrentImage);
            SendOnNewImage(this, ie);

        }
        #endregion
        #endregion

        #region Imager specific methods and properties
        //
        // Initialize Imager
        //
        public override ErrorCode InitImager(string ImagerName)
        {
            try
            {
                if (dsi == null)
                {
                    //
                    // See if there are any imagers present
                    //
                    string[] deviceNames = Util.GetDeviceNames();
                    //
                    // None! return an error
                    // 
                    if (deviceNames.Length == 0)
                    {
                        return ErrorCode.ImagerError;
                    }
                    //
                    // Use the first one found, but we may need to reconsider this for the Deep Sky Pro
                    //
                    if (ImagerName == "0")
                    {
                        dsi = new DsiDevice(deviceNames[0], false);
                    }
                    else
                    {
                        dsi = new DsiDevice(ImagerName, false);
                    }
                    //
                    // Open the device
                    //
                    dsi.Open();
                }
                //
                // Hook up device event methods
                //
                dsi.NotifyAbortable += new DsiDeviceNotifyBool(dsi_NotifyAbortable);
                dsi.NotifyExposing += new DsiDeviceNotifyBool(dsi_NotifyExposing);
                dsi.NotifyRemoved += new DsiDeviceNotifyBool(dsi_NotifyRemoved);
                //
                // Read the exposure time and reset it if it is out of range
                //
                exposureTime = ((double)dsi.ExposureTime)/10000;
                if ((exposureTime > 1) || (exposureTime < 0.0001))
                {
                    exposureTime = 0.01;
                    dsi.ExposureTime = (uint)(exposureTime * 10000);
                }
                // A 12 Mb/s bus forces normal readout speed whatever the exposure is.
                if (dsi.BusSpeed == DsiBusSpeeds.DsiBusSpeed12Mbs)
                {
                    forceNormalSpeed = true;
                }
                else
                {
                    forceNormalSpeed = false;
                }
                SetDSIModes();
                // A gain of zero on the device is raised to the full-scale value of 1, which is 63
                // units.
                if (dsi.Gain == 0)
                {
                    Gain = 1;
                }
                imagerStatus = ImagerStatusType.Idle;
                getSerialNum();
                // Erased EEPROM reads as all 0xFF bytes, so a fresh serial number is written and
                // read back.
                if (serialNum == ulong.MaxValue)
                {
                    setSerialNum();
                    getSerialNum();
                }
                getCCDNumber();
                // A blank CCD slot is written as ICX404AK. Only that sensor is treated as colour.
                if (cCDNumber == "None")
                {
                    CCDNumber = "ICX404AK";
                }
                if (CCDNumber != "ICX404AK")
                {
                    isColor = false;
                }
                else
                {
                    isColor = true;
                }
                 return (ErrorCode.NoError);
            }
            catch (Exception e)
            {
                MessageBox.Show(e.ToString());
                //
                // If anything went wrong clean up
                //
                CloseImager();
                return (ErrorCode.BadConnection);
            }
        }
        //
        // Return the serial number read from EEPROM location 0-7
        //
        public override ulong SerialNum
        {
            get
            {
                return (serialNum);
            }
        }
        //
        // Get the serial num directly from EEPROM
        //
        private void getSerialNum()
        {
            byte[] serNum = new byte[serLength];
            serNum = dsi.GetEepromData(serOffset, serLength);
            serialNum = 0;
            for (int i = 0; i < serLength; i++)
            {
                // The 8 bytes are assembled little-endian. Byte 0 is the least significant.
                serialNum += ((ulong)serNum[i]) << (i * 8);
            }
        }
        //
        // This sets the serial number from the time stamp for now.
        //
        private void setSerialNum()
        {
            byte[] serNum = new byte[serLength];
            DateTime dt = DateTime.Now;
            // The bytes are filled from the current local time: milliseconds split into two bytes,
            // then second, minute, hour, day, month and two-digit year.
            serNum[0] = (byte)(dt.Millisecond / 256);
            serNum[1] = (byte)(dt.Millisecond % 256);
            serNum[2] = (byte)dt.Second;
            serNum[3] = (byte)dt.Minute;
            serNum[4] = (byte)dt.Hour;
            serNum[5] = (byte)dt.Day;
            serNum[6] = (byte)dt.Month;
            serNum[7] = (byte)(dt.Year % 100);
            dsi.SetEepromData(serNum, serOffset);
        }
        //
        // Set/Get Name property. Name size should be limited to 32 char to leave some EEPROM space left
        //
        public override string Name
        {
            get
            {
                // The EEPROM is accessed only when a device is open and ready, and only if the
                // name does not contain the NoName marker.
                if ((name.IndexOf(NoName) == -1) && (dsi != null) && dsi.DeviceReady)
                {
                    name = getString(namOffset, namLength);
                }
                return name;
            }

            set
            {
                name = value;
                if ((name.IndexOf(NoName) == -1) && (dsi != null) && dsi.DeviceReady)
                {
                    setString(name, namOffset, namLength);
                }
            }
        }
        //
        // Set/Get the CCD Number.
        //
        public override string CCDNumber
        {
            get
            {
                return cCDNumber;
            }
            set
            {
                cCDNumber = value;
                setCCDNumber();
            }
        }
        private void getCCDNumber()
        {
            cCDNumber = getString(ccdOffset, ccdLength);
        }
        private void setCCDNumber()
        {
            setString(cCDNumber, ccdOffset, ccdLength);
        }
        /// <summary>
        /// Strings are stored as a length byte followed by one byte per character. If any of the
        /// first three bytes is 0xFF, the slot is treated as empty and "None" is returned.
        /// </summary>
        private string getString(int offset, int length)
        {
            byte[] data = new byte[length];
            data = dsi.GetEepromData(offset, length);
            if ((data[0] == 255) || (data[1] == 255) || (data[2] == 255))
            {
                return ("None");
            }
            // The stored length is used without checking it against the slot size.
            char[] sDat = new char[data[0]];
            for (int i = 0; i < data[0]; i++)
            {
                sDat[i] = (char)data[i + 1];
            }
            return (new string(sDat));
        }
        private void setString(string sDat, int offset, int length)
        {
            // Text is cut to length - 1 characters, so it fits with its length byte in the slot.
            // For example the 20-byte CCD slot holds 19 characters.
            if (sDat.Length > (length - 1))
            {
                sDat = sDat.Substring(0, length - 1);
            }
            byte[] data = new byte[sDat.Length + 1];
            //
            data[0] = (byte)sDat.Length;
            for (int i = 0; i < sDat.Length; i++)
            {
                // Each char is truncated to one byte, so only 8-bit characters survive a round
                // trip.
                data[i + 1] = (byte)sDat[i];
            }
            dsi.SetEepromData(data, offset);
        }
        //
        // Set/Get expLimReadoutSpeed
        //
        public double ExpLimReadoutSpeed
        {
            get
            {
                return expLimReadoutSpeed;
            }
            set
            {
                expLimReadoutSpeed = value;
                SetDSIModes();
            }
        }
        //
        // Set/Get expLimReadoutMode
        //
        public double ExpLimReadoutMode
        {
            get
            {
                return expLimReadoutMode;
            }
            set
            {
                expLimReadoutMode = value;
                SetDSIModes();
            }
        }
        //
        // Set/Get expLimVDDMode
        //
        public double ExpLimVDDMode
        {
            get
            {
                return expLimVDDMode;
            }
            set
            {
                expLimVDDMode = value;
                SetDSIModes();
            }
        }
        //
        // Set/Get expLimFlushMode
        //
        public double ExpLimFlushMode
        {
            get
            {
                return expLimFlushMode;
            }
            set
            {
                expLimFlushMode = value;
                SetDSIModes();
            }
        }
        //
        // Set the Modes based on the exposure time
        //
        private void SetDSIModes()
        {
            if (dsi != null)
            {
                // The exposure is rounded to the nearest 1/10000 s unit. For example 0.01234 s
                // gives 123 units.
                dsi.ExposureTime = (uint)Math.Round(exposureTime * 10000, 0);

                if (forceNormalSpeed)
                {
                    dsi.ReadoutSpeed = DsiReadoutSpeed.NormalSpeed;
                    // With forced normal speed, the readout delay is 20.
                    // Otherwise it is 7.
                    dsi.NormalModeReadoutDelay = 20;
                }
                else if (exposureTime < expLimReadoutSpeed)
                {
                    dsi.ReadoutSpeed = DsiReadoutSpeed.FastSpeed;
                }
                else
                {
                    dsi.ReadoutSpeed = DsiReadoutSpeed.NormalSpeed;
                    dsi.NormalModeReadoutDelay = 7;
                }

                // Each threshold is in seconds. Exposures below the limit use the faster or
                // always-on mode.
                if (exposureTime < expLimReadoutMode)
                {
                    dsi.ReadoutMode = DsiReadoutMode.StreamMode;
                }
                else
                {
                    dsi.ReadoutMode = DsiReadoutMode.InterTimeExposureMode;
                    if (forceNormalSpeed)
                    {
                        dsi.NormalModeReadoutDelay = 20;
                    }
                }
                if (exposureTime < expLimVDDMode)
                {
                    dsi.VddMode = DsiVddMode.OnDuringExposure;
                }
                else
                {
                    dsi.VddMode = DsiVddMode.OffDuringExposure;
                }
                dsi.FlushMode = DsiFlushMode.NormalFlush;
                
            }
        }
        #endregion
        #region Imaging thread
        protected override void imageThread()
        {
            //
            // Carry the scaling parameters over to the other image buffer
            //
            if (currentImage != null)
            {
                // The stretch settings are copied into the buffer that the next frame will use, so
                // display scaling carries over when the two buffers swap.
                currentImage[(cI + 1) % 2].LoStretch = currentImage[cI].LoStretch;
                currentImage[(cI + 1) % 2].HiStretch = currentImage[cI].HiStretch;
            }
            //
            // Image loop
            //
            {
                int rows, cols, hOffset, vOffset, xDim, yDim,bpPixel,nChPix,nChPLn;
                do
                {
                    try
                    {
                        //
                        // Get the next image from the DSI imager
                        //
                        IntPtr pImageArray,pLineArray;
                        dsi.GetImage(out pImageArray,out pLineArray, out rows, out cols, out hOffset, out vOffset, out bpPixel ,out xDim, out yDim, out nChPix, out nChPLn);
                        
                        //
                        // If this is the first image, set up everything!
                        //
                        if (currentImage == null)
                        {
                            currentImage = new ValvinexImage[2];
                            //
                            // Caclulate the image size at the end of the conversion process
                            // 
                            int dim = (int)(yDim / hScale) - 4;
                            currentImage[0] = new ValvinexImage(dim,nChPLn,dim);
                            currentImage[1] = new ValvinexImage(dim,nChPLn,dim);
                            lastImage = 0;
                            cI = 0;
                            loStretch = 0.0;
                            hiStretch = 65535.0;
                            gamma = 1.0;
                        }
                        //
                        // Setup the strech buffer image
                        //
                        if (strchImg == null)
                        {
                            //
                            // Set up the strchImg to be a copy of yDim X nChPLn size
                            //
                            strchImg = new ValvinexImage(yDim, nChPLn, yDim);
                        }
                        ValvinexImage nextImage = strchImg;
                        nextImage.MaxIntensity = 65535.0;
                        nextImage.ConvFromDSI(pImageArray,pLineArray,cols,rows,hOffset,vOffset,isColor);
                        nextImage.theStats.Exposure = exposureTime;
                        nextImage.theStats.numStacked = 1;
                        if (isColor)
                        {
                            nextImage.theStats.camera = "Deep Sky Imager";
                        }
                        else
                        {
                            nextImage.theStats.camera = "Deep Sky Imager Pro";
                        }

                        //
                        // If streaming and saturated then skip this image
                        //
                        if (live && !abort && (satCount == 0) && nextImage.isSaturated())
                        {
                            satCount = 10;
                            // The continue statement jumps to the loop condition, so the abort and
                            // live checks still run.
                            continue;
                        }
                        if (satCount > 0)
                        {
                            satCount--;
                        }

                        if (darkSubEnabled)
                        {
                            darkSub.ProcessImage(ref nextImage, null);
                        }
                        //
                        // If we are doing color, then do color stuff
                        //
                        if (isColor)
                        {
                            //
                            // Check to see if we are trying to do color balance on the next image
                            // (i.e. eliminate bogus pixels from the image before applying the alg.
                            //
                            if (colorBalNextImage)
                            {
                                nextImage.ColorBalNextImage = true;
                                nextImage.IsColor = true;
                                // The colour algorithm runs twice here when balancing. Both passes
                                // run before the scale factors are read.
                                nextImage.math(ColorAlg, 0);
                                nextImage.math(ColorAlg, 0);
                                redGreenScl = nextImage.RedGreenScl;
                                blueGreenScl = nextImage.BlueGreenScl;
                                //
                                // Let the GUI know the color balance factors are ready
                                //
                                if (OnColorBalChange != null)
                                    OnColorBalChange();
                                // The flag is cleared, so later frames use the stored scale
                                // factors.
                                colorBalNextImage = false;
                            }
                            else
                            {
                                nextImage.RedGreenScl = redGreenScl;
                                nextImage.BlueGreenScl = blueGreenScl;
                                nextImage.math(ColorAlg, 0);
                            }
                        }
                        //
                        // Do any pixel processing that may be configured in via the external processor list
                        //
                        if (TheRawImageProcessorList != null && !abort)
                        {
                            // Holding this lock keeps the processor list from changing while
                            // frames are run through it on the imaging thread.
                            lock (this)
                            {
                                foreach (IImageProcessable iip in TheRawImageProcessorList)
                                {
                                    iip.ProcessImage(ref nextImage, null);
                                    // A processor may set the image to null to stop the chain. The
                                    // frame is then dropped.
                                    if (nextImage == null)
                                        break;
                                }
                            }

                        }
                        if (nextImage == null)
                            continue;
                        // The stats are carried from the work buffer to the display buffer before
                        // the buffer reference is swapped.
                        currentImage[(cI + 1) % 2].theStats = nextImage.theStats;

                        nextImage = currentImage[(cI + 1) % 2];
                        nextImage.LoStretch = loStretch;
                        nextImage.HiStretch = hiStretch;
                        nextImage.Gamma = gamma;
                        nextImage.IsColor = strchImg.IsColor;
                        nextImage.MaxIntensity = strchImg.MaxIntensity;
                        // Copy and HorzScale convert the unscaled work image into the display
                        // buffer. Colour and intensity settings must be set first, because the
                        // conversion uses them.
                        nextImage.math(ValvinexImage.mathType.Copy, 0);
                        strchImg.math(ValvinexImage.mathType.HorzScale, nextImage, 0, 0, false, hScale);
                        if (Mono)
                        {
                            nextImage.IsColor = false;
                        }
                        //
                        // Let some of the external processors clean up the image before display
                        //
                        if (TheImageProcessorList != null && !abort)
                        {
                            lock (this)
                            {
                                
                                foreach (IImageProcessable iip in TheImageProcessorList)
                                {
                                    iip.ProcessImage(ref nextImage, null);
                                    if (nextImage == null)
                                        break;
                                }
                            }

                        }

                        // The two buffers alternate. CurrentImage keeps returning the finished
                        // frame while the other buffer is being filled.
                        if (cI == 0)
                        {
                            cI = 1;
                        }
                        else
                        {
                            cI = 0;
                        }
                        // After an abort, no frame is sent, so listeners never receive a
                        // half-processed image.
                        if (!abort)
                        {
                            ImageEventArgs iea = new ImageEventArgs(nextImage);
                            SendOnNewImage(this, iea);
                        }
                    }
                    catch (DsiDeviceException de)
                    {
                        // A forced reset is handled quietly and the loop goes on. An aborted
                        // exposure is expected during AbortImaging. Any other error stops
                        // streaming.
                        if (de.Error == DsiDeviceError.ForceResetException)
                        {
                            dsi.ResetDevice();
                        }
                        else if (de.Error != DsiDeviceError.ExposureAbortedException)
                        {
                            MessageBox.Show(de.Message, "DSI Error");
                            live = false;
                        }
                    }
                    // Sleep(0) yields the rest of the time slice, so other threads can run between
                    // frames.
                    System.Threading.Thread.Sleep(0);
                    //
                    // Continue taking images until we stop
                    //
                } while (live && !abort);
                //
                // Reset the abort flag.
                //
                abort = false;
                live = false;
                imagerStatus = ImagerStatusType.Idle;
            }

        }
        //
        // Exposure status information
        //
        void dsi_NotifyAbortable(DsiDevice sender, bool val)
        {
            abortable = val;
        }
        void dsi_NotifyExposing(DsiDevice sender, bool val)
        {
        }
        void dsi_NotifyRemoved(DsiDevice sender, bool val)
        {
        }
        //
        // If we are actually imaging the abortable property will be TRUE like any other imager, however
        // in the case where the shutter is open we shouldn't be able to abort.
        //
        public override ErrorCode AbortImaging()
        {
            //
            // First abort the imaging thread, then wait for it to stop with a finite time window
            //
            if (imagerStatus == ImagerStatusType.Imaging)
            {
                // Waits up to 300 × 10 ms, about 3 s, for the imaging thread to report Idle.
                int loopCount = 300;
                live = false;
                abort = true;
                // The device abort is called only when the driver has reported that the exposure
                // can be aborted.
                if (abortable)
                {
                    dsi.AbortExposure();
                }
                while (loopCount > 0 && imagerStatus != ImagerStatusType.Idle)
                {
                    System.Threading.Thread.Sleep(10);
                    loopCount--;
                }
            }
            // NoError is returned when idle, even if imaging was never running. Otherwise
            // CommandTimeout is returned.
            if (imagerStatus == ImagerStatusType.Idle)
                return (ErrorCode.NoError);
            return (ErrorCode.CommandTimeout);
        }
        /// <summary>
        /// Is the camera in a state where the imaging may be aborted?
        /// </summary>
        public override bool Abortable 
        {
            get
            {
                return (abortable);
            }
        }

        #endregion
    }
}
