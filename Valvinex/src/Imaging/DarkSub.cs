#define CAmotes
using System;
using System.IO;
using System.Windows.Forms;
using Valvinex.Imager;

namespace Valvinex.Imaging
{
	/// <summary>
	/// Summary description for DarkSub.
	/// </summary>
	public class DarkSub: IImageProcessable
	{
		#region Interface events
        public	event RedisplayImageHandler OnRedisplay;
        public	event ProcessingCompleteHandler OnProcessComplete;
		public	event Valvinex.Imager.AImager.StatusHandler OnStatus;
#endregion Interface events

        ValvinexImage lastImage;
        public ValvinexImage LastImage
        {
            get{return lastImage;}
        }
        ValvinexImage DarkFrame;
        UserSettings userSettings;
        double badPixLim = 100;

        // *********      CONSTRUCTORS    *********
        public string ImagerName = "";
        public DarkSub()
        {
            userSettings = new UserSettings();
        }

        // *********      Public Functions    *********
        ValvinexImage dFrame ;

		public int InitProcess()
		{
			return 0;
		}

		private void FindDarkFrame(double exp)
		{
            // This function finds the dark frame whose exposure is closest to exp.
            // When an imager name is set, only dark frames carrying that name
            // are considered; otherwise only files starting with "Dark".
            try
            {
                DirectoryInfo di = new DirectoryInfo(userSettings.DarkDir);
                FileInfo[] fi = di.GetFiles("*"+ValvinexImage.FileTypeExt(ValvinexImage.FileType.Fits3P));
                double diff = 1000000;
                String fileSel = "none";

                // loop through all dark exposures. Handle naming labels with imager
                // find the one that is closet to our exposure
                foreach (FileInfo f in fi)
                {
                    if (ImagerName != "")
                        if (f.Name.IndexOf(ImagerName) == -1)
                            continue;
                    if (ImagerName == "")
                        if (f.Name.IndexOf("Dark") != 0)
                            continue; // not our type of imager
                    int x;
                    x = 0;
                    if (ImagerName != "")
                        x = f.Name.IndexOf("Dark");
                    // Expects the five characters after "Dark" to be the exposure, e.g.
                    // "Dark002.5.fits" gives 2.5 s. A shorter name throws
                    // ArgumentOutOfRangeException, caught below as a bad number is.
                    string tExp = f.Name.Substring(x + 4, 5);

                    double val = Double.Parse(tExp);
                    if ( Math.Abs(val - exp) < diff)
                    {
                        diff = Math.Abs(val - exp);
                        fileSel = f.Name;
                    }
                }
                if (fileSel != "none")
                {
                    if (dFrame == null)
                        dFrame = new ValvinexImage(userSettings.DarkDir + @"\" + fileSel);
                    else
                        dFrame.Open(userSettings.DarkDir + @"\" + fileSel);

                    // A dark with a different size from the frame is rejected, leaving no
                    // subtraction.
                    if (dFrame.Width == lastImage.Width && dFrame.Height == lastImage.Height)
                    {
                        DarkFrame = dFrame;
                        // Stamped with the requested exposure, so the next frame with the same
                        // exposure reuses this dark without searching again.
                        DarkFrame.theStats.Exposure = exp;
                    }
                    else
                        DarkFrame = null;
                }
                else
                    DarkFrame = null;
            }
            catch (Exception e) when (e is FormatException || e is ArgumentOutOfRangeException)
            {
                MessageBox.Show("Turn off Dark Sub and Take new dark frames", "Dark Frame Load Error");
                DarkFrame = null;
            }
        }
		#region ImageReady Interface function
        public void ProcessImage(ref ValvinexImage image, ROI roi)
        {
            // Frames under one second are never dark-subtracted.
            if (image.theStats.Exposure < 1)
                return;

            lastImage = image;
            if (DarkFrame == null || image.theStats.Exposure != DarkFrame.theStats.Exposure ||
                image.Width != DarkFrame.Width || image.Height != DarkFrame.Height)
            {
                FindDarkFrame(image.theStats.Exposure);
            }
            if (DarkFrame != null)
            {
                image.math(ValvinexImage.mathType.SubDark, DarkFrame, 0, 0);
                lastImage = image;
            }
        }	
        #endregion interface
    }	// class DarkSub

    }
