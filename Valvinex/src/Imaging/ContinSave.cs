/*
 * Saves every image it is given to a file named from a root name, in a subdirectory of the user
 * image directory. InitProcess splits the root into a directory and a base name, creates the
 * directory, and, unless numbering is off, finds the first unused number. With OverWrite false,
 * that number becomes a run prefix such as "2-", and a per-image counter restarts at 0 and counts
 * up on each save. With OverWrite true, the found number stays fixed, so each save rewrites the
 * same file.
 */
#define CAmotes
using System;
using System.IO;
using System.Windows.Forms;
using Valvinex.Imager;
using Valvinex.Imaging;

namespace Valvinex.Imaging
{
	/// <summary>
	/// Summary description for ContinSave.
	/// </summary>
	public class ContinSave: IImageProcessable
	{
		#region Interface events
        public	event RedisplayImageHandler OnRedisplay;
        public	event ProcessingCompleteHandler OnProcessComplete;
		public	event Valvinex.Imager.AImager.StatusHandler OnStatus;
#endregion Interface events

        UserSettings  userSettings;
        string strDir;
        string modNum;
        string modNoNum;
        bool noNumber;
        ValvinexImage lastImage;

        public bool OverWrite;
        public Valvinex.Imaging.ValvinexImage.FileType FileType;

        // *********      CONSTRUCTORS    *********
        public ContinSave(string fileName, Valvinex.Imaging.ValvinexImage.FileType ft, bool ow)
        {
            rootName = fileName;
            FileType = ft;
            OverWrite = ow;
            userSettings = new UserSettings();
            InitProcess();
            noNumber = false;
        }
        public ContinSave(string fileName, Valvinex.Imaging.ValvinexImage.FileType ft, bool ow, bool noNum)
        {
            rootName = fileName;
            FileType = ft;
            OverWrite = ow;
            userSettings = new UserSettings();
            // noNumber has to be set before InitProcess, because InitProcess reads it to decide
            // whether to search for a free number and add a prefix.
            noNumber = noNum;
            InitProcess();
        }
        // *********      Public Functions    *********
        int num = 0;
        string rootName;
        string modName;

		/// <summary>
		/// With rootName "run\\m31", strDir becomes ImageDir plus "\\run\\" and modName becomes
		/// "m31". A root with no backslash uses ImageDir itself.
		/// </summary>
		public int InitProcess()
		{
            num = 0;
            // extract directory.
            if ( rootName.LastIndexOf ('\\') == -1)
            {
                strDir = userSettings.ImageDir;
                modName = rootName;
            }
            else
            {
                strDir = userSettings.ImageDir + @"\" +rootName.Substring(0,rootName.LastIndexOf('\\'));
                modName = rootName.Substring( rootName.LastIndexOf('\\')+1);
            }
            if(!Directory.Exists(strDir))
                Directory.CreateDirectory(strDir);
            strDir =  strDir + @"\" ;
            modNoNum = modName;
            modNum = "";
                 if(noNumber == false)
                     FindFileNum();
                // If FindFileNum found 2, modName becomes "m312-" and num restarts at 0, so the
                // first save writes "m312-1".
                if(OverWrite == false && noNumber == false)
                {
                    modNum = num.ToString() + "-";
                    modName += modNum;
                    num = 0;
                }
			return 0;
		}

        public ValvinexImage LastImage
        {
            get{return lastImage;}
        }


		/// <summary>
		/// Counts up from the current num until no file in strDir starts with modName+num or with
		/// modName+"R"+num. For example, if only "m311.fits" exists, num ends at 2.
		/// </summary>
		private void FindFileNum()
		{
			FileInfo []fi;
			DirectoryInfo di  = new DirectoryInfo(strDir);

            do
            {
               num++;
               fi = di.GetFiles(modName+num.ToString()+"*");
               if(fi.Length == 0)
                   fi = di.GetFiles(modName+"R"+num.ToString()+"*");
            }while(fi.Length > 0);
		}

        /// <summary>
        /// Gives the name without directory or extension; the number is added unless noNumber is
        /// set. The setter changes only rootName, which takes effect at the next InitProcess.
        /// </summary>
        public string FileName
        {
            get
            {
                if (noNumber)
                    return Path.GetFileNameWithoutExtension(modName);
                else
                    return Path.GetFileNameWithoutExtension(modName) + num.ToString();

            }
            set { rootName = value; }
        }
		#region ImageReady Interface function
        /// <summary>
        /// A null image is ignored. Without OverWrite the counter goes up before each save, so
        /// files run 1, 2, 3 after the prefix. A failed save shows the error code in a message box
        /// and leaves LastImage unchanged.
        /// </summary>
        public void ProcessImage(ref ValvinexImage image, ROI roi)
        {
            if (image != null)
            {
                if(OverWrite == false)
                    num++;
                // strDir is the base directory where we start
                // we want it plus a trailing backslash
                // modName is a string composed of our root name
                // with all the modifiers stripped off
                string fName;
                if (noNumber)
                    fName = strDir + modName + ValvinexImage.FileTypeExt(FileType);
                else
                    fName = strDir + modName + num.ToString() + ValvinexImage.FileTypeExt(FileType);
                    int error = image.SaveToFile(fName , FileType);
                    if (error != 0)
                    {
                        MessageBox.Show("File save Error Status=" + error.ToString());
                    }
                    else
                        lastImage = image;
            }
        }
        #endregion interface
	}	//class contin

    }
