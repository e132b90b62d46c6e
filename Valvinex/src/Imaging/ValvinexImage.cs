/*
 * Holds one image as unmanaged planes of doubles: luminance, red, green, blue, raw sensor values
 * and weights. The planes are allocated lazily by the property getters, indexed as x + y * pitch,
 * and released by FreeImage or Dispose. Data comes in from FITS files through Csfitsio, from other
 * formats through a System.Drawing Bitmap, from bottom-up 24-bit camera frames, or from two
 * interleaved 16-bit fields. The math overloads combine, scale, dark-subtract, resample or
 * colour-reconstruct the planes. Reading TheBitmap turns the planes into a display bitmap through
 * a stretch and gamma lookup table, and SaveToFile writes either that bitmap or FITS planes with
 * header keys. Width, height and pitch must be set before the first buffer is allocated, because
 * every allocation is sized from them.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Drawing.Imaging;
using System.Resources;
using System.IO;
using System.Windows.Forms;

namespace Valvinex.Imaging
{
    /// <summary>
    /// The finalizer and Dispose release only the unmanaged planes. The Bitmap held in theBitmap is
    /// left for the caller or the garbage collector.
    /// </summary>
    public class ValvinexImage : IDisposable
    {
        const double lum = 4.0;     /* converting from CCD accumulate values to image brightness values */
        const double col = 2.0;

        #region PrivateData
        /// <summary>
        /// Set by Open and by the isValid setter. Nothing else in the class reads it to block other
        /// operations.
        /// </summary>
        private bool mIsValid = false;
        private String mErrorMessage = "";
        /// <summary>
        /// Luminance plane of height * pitch doubles. ConvToBitmap treats a zero pointer here as
        /// "nothing to draw", even in colour mode.
        /// </summary>
        private IntPtr imageData;
        /// <summary>
        /// When true, ConvFromFormat32 sets each luminance value from a single byte chosen by row
        /// and column parity instead of averaging the three bytes.
        /// </summary>
        public bool bayer = false;      // our debayering workds with 2x2 array images
        private bool disposed = false;
        /// <summary>
        /// The three colour planes are allocated together by initImageDataColor, even when only one
        /// getter asked for its plane.
        /// </summary>
        private IntPtr imageDataRed;
        private IntPtr imageDataGreen;
        private IntPtr imageDataBlue;
        /// <summary>
        /// Single-channel sensor samples used by ConvFromDSI in colour mode and read by the
        /// ColorNTSC and ColorHoot reconstruction.
        /// </summary>
        private IntPtr imageDataRaw;
        /// <summary>
        /// Weight plane. HorzScale makes sure it exists on its target, and the scalar math
        /// overloads apply X to it whenever it is allocated.
        /// </summary>
        private IntPtr imageDataWei;
        private bool isColor;
        /// <summary>
        /// Row stride in doubles for the planes. ConvFromFormat32, ConvFromDSI, the FITS read and
        /// write, and the source side of math step rows by width, so all of them agree only while
        /// pitch equals width.
        /// </summary>
        private int pitch;
        private int width;
        private int height;
        /// <summary>
        /// Display bitmap. ConvToBitmap reuses it when the size matches and disposes and replaces
        /// it otherwise.
        /// </summary>
        private Bitmap theBitmap;
        /// <summary>
        /// Lookup from a clamped integer intensity (0..MaxIntensity) to a display byte, with
        /// MaxIntensity + 5 entries.
        /// </summary>
        private uint[] convTable;
        /// <summary>
        /// Intensity that maps to black. CreateConvTable raises a negative value to 0 in this field
        /// itself.
        /// </summary>
        private double loStretch;
        /// <summary>
        /// Intensity at and above which pixels map to 255.
        /// </summary>
        private double hiStretch;
        /// <summary>
        /// Upper clamp for intensities before lookup. It also sets the size of convTable, so a FITS
        /// image with a maximum of 60000 gets a table of 60005 entries.
        /// </summary>
        private double maxIntensity;
        /// <summary>
        /// The four categories a raw sensor site can belong to in the ColorHoot reconstruction.
        /// </summary>
        private enum pixCol { Cy, Ye, G, Mg };
        /// <summary>
        /// Indexed as [(j + 2) % 4, (x + 1) % 2, zz], where zz is the adjPix neighbour order
        /// (centre at 4). For example, row 0 and column 0 give [2, 1], the row {G, Mg, G, Cy, Ye,
        /// Cy, Mg, G, Mg}, so the centre site is Ye and its left and right neighbours are Cy.
        /// </summary>
        private pixCol[,,] pixColPos = 
                    {
                        {
                            { pixCol.G, pixCol.Mg, pixCol.G, pixCol.Ye, pixCol.Cy, pixCol.Ye, pixCol.Mg, pixCol.G, pixCol.Mg },
                            { pixCol.Mg, pixCol.G, pixCol.Mg, pixCol.Cy, pixCol.Ye, pixCol.Cy, pixCol.G, pixCol.Mg, pixCol.G }
                        }
                        ,{
                            { pixCol.Ye, pixCol.Cy, pixCol.Ye, pixCol.Mg, pixCol.G, pixCol.Mg, pixCol.Ye, pixCol.Cy, pixCol.Ye },	
                            { pixCol.Cy, pixCol.Ye, pixCol.Cy, pixCol.G, pixCol.Mg, pixCol.G, pixCol.Cy, pixCol.Ye, pixCol.Cy }	
                        }
                        ,{
                            { pixCol.Mg, pixCol.G, pixCol.Mg, pixCol.Ye, pixCol.Cy, pixCol.Ye, pixCol.G, pixCol.Mg, pixCol.G },
                            { pixCol.G, pixCol.Mg, pixCol.G, pixCol.Cy, pixCol.Ye, pixCol.Cy, pixCol.Mg, pixCol.G, pixCol.Mg }
                        }
                        ,{
                            { pixCol.Ye, pixCol.Cy, pixCol.Ye, pixCol.G, pixCol.Mg, pixCol.G, pixCol.Ye, pixCol.Cy, pixCol.Ye },	
                            { pixCol.Cy, pixCol.Ye, pixCol.Cy, pixCol.Mg, pixCol.G, pixCol.Mg, pixCol.Cy, pixCol.Ye, pixCol.Cy }	
                        }
                    };
        /// <summary>
        /// A value of 1.0 makes CreateConvTable linear. Any other value applies an exponent of
        /// 1/gamma to the normalised intensity.
        /// </summary>
        private double gamma = 1.0;
        #endregion

        #region PublicData

        public bool ByteSwap = false;
        /// <summary>
        /// Cleared whenever the planes or the lookup table change, and set only at the end of
        /// ConvToBitmap.
        /// </summary>
        public bool bmpValid = false;
        /// <summary>
        /// Float means the planes hold the image. Bitmap means DirectToBitmap wrote the camera
        /// frame straight into theBitmap and left the planes untouched.
        /// </summary>
        public enum eDataFormat { Float, Bitmap };
        private eDataFormat dataFormat;
        /// <summary>
        /// Value type, so assigning theStats copies all three fields. Exposure times numStacked
        /// becomes EXPTIME when saving FITS.
        /// </summary>
        public struct IStats
        {
            public double Exposure;
            public int numStacked;
            public String camera;
        };
        public IStats theStats;
        /// <summary>
        /// Null until getFITSParameters sets an empty array, and reset to null by every FITS load.
        /// cardFor and header treat null as "no cards".
        /// </summary>
        private String[] mHeaderCards = null;
        /// <summary>
        /// A default DateTime has year 1, so the first FITS save always stamps the current UTC
        /// time.
        /// </summary>
        private DateTime obsTime;
        /// <summary>
        /// The getter allocates a zeroed plane on first use. The setter takes ownership of the
        /// pointer, which FreeImage will release with FreeHGlobal, so it must come from
        /// Marshal.AllocHGlobal and hold height * pitch doubles. The buffer it replaces is not
        /// released here.
        /// </summary>
        public IntPtr ImageData
        {
            get
            {
                if (imageData == IntPtr.Zero)
                {
                    initImageData();
                }
                return imageData;

            }
            set
            {
                imageData = value;
                // Assigned data is treated as 16-bit range.
                MaxIntensity = 65535;
            }
        }
        #region IDisposable Members

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Both the Dispose and the finalizer path only free unmanaged memory, so the disposing
        /// flag makes no difference. The disposed flag keeps a second call from freeing again.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!this.disposed)
                FreeImage();

            disposed = true;
        }
        ~ValvinexImage()
        {
            Dispose(false);
        }
        /// <summary>
        /// Zeroing each pointer after freeing lets the lazy getters reallocate on the next access.
        /// Width, height, pitch and theBitmap are kept, so a following Open can reuse the same
        /// size.
        /// </summary>
        public void FreeImage()
        {
            if (imageData != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(imageData);
                imageData = IntPtr.Zero;
            }
            if (imageDataRed != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(imageDataRed);
                imageDataRed = IntPtr.Zero;
            }
            if (imageDataGreen != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(imageDataGreen);
                imageDataGreen = IntPtr.Zero;
            }
            if (imageDataBlue != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(imageDataBlue);
                imageDataBlue = IntPtr.Zero;
            }
            if (imageDataRaw != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(imageDataRaw);
                imageDataRaw = IntPtr.Zero;
            }
            if (imageDataWei != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(imageDataWei);
                imageDataWei = IntPtr.Zero;
            }
            // With the colour planes gone, the image counts as monochrome until a loader or math
            // sets colour again.
            isColor = false;
        }
        #endregion
        /// <summary>
        /// Reading a colour plane of a monochrome image allocates all three colour planes zeroed
        /// but does not set IsColor.
        /// </summary>
        public IntPtr ImageDataRed
        {
            get
            {
                if (imageDataRed == IntPtr.Zero)
                {
                    initImageDataColor();
                }
                return imageDataRed;

            }
            set
            {
                imageDataRed = value;
            }
        }
        public IntPtr ImageDataGreen
        {
            get
            {
                if (imageDataGreen == IntPtr.Zero)
                {
                    initImageDataColor();
                }
                return imageDataGreen;

            }
            set
            {
                imageDataGreen = value;
            }
        }
        public IntPtr ImageDataBlue
        {
            get
            {
                if (imageDataBlue == IntPtr.Zero)
                {
                    initImageDataColor();
                }
                return imageDataBlue;

            }
            set
            {
                imageDataBlue = value;
            }
        }
        /// <summary>
        /// Allocates a zeroed weight plane on first read.
        /// </summary>
        public IntPtr ImageDataWei
        {
            get
            {
                if (imageDataWei == IntPtr.Zero)
                {
                    initImageDataWei();
                }
                return imageDataWei;

            }
            set
            {
                imageDataWei = value;
            }
        }
        /// <summary>
        /// Allocates a zeroed raw plane on first read. After that, hasRaw reports true, which
        /// changes the paths taken by math and SaveToFile.
        /// </summary>
        public IntPtr ImageDataRaw
        {
            get
            {
                if (imageDataRaw == IntPtr.Zero)
                {
                    initImageDataRaw();
                }
                return imageDataRaw;

            }
            set
            {
                imageDataRaw = value;
            }
        }

        /// <summary>
        /// Tests the field directly, so unlike ImageDataRaw it never allocates.
        /// </summary>
        public bool hasRaw()
        {
            if (imageDataRaw == IntPtr.Zero)
                return false;
            return true;
        }

        /// <summary>
        /// The stretch bounds are in the planes' own intensity units and are read by
        /// CreateConvTable on every TheBitmap read. Setting them does not rebuild anything.
        /// </summary>
        public double LoStretch
        {
            get
            {
                return loStretch;
            }
            set
            {
                if (loStretch != value)
                {
                   loStretch = value;
                 }
            }
        }
        public double HiStretch
        {
            get
            {
                return hiStretch;
            }
            set
            {
                if (hiStretch != value)
                {
                    hiStretch = value;
                }
            }
        }
        /// <summary>
        /// Changing this between TheBitmap reads resizes convTable on the next read.
        /// </summary>
        public double MaxIntensity
        {
            get
            {
                return maxIntensity;
            }
            set
            {
                if (maxIntensity != value)
                {
                    maxIntensity = value;
                }
            }
        }
        public bool IsColor
        {
            get
            {
                return isColor;
            }
            set
            {
                if (isColor != value)
                {
                    isColor = value;
                }
            }
        }
        /// <summary>
        /// Write-only. The pointer must cover width * height * 3 bytes laid out as ConvFromFormat32
        /// expects, or be null to clear the planes.
        /// </summary>
        public IntPtr Format32ImageData
        {
            set
            {
                ConvFromFormat32(value);
            }
        }
        public Bitmap TheBitmap
        {
            get
            {
                // Reading this property rebuilds the lookup table and the bitmap every time, under
                // the lock that Open takes, so a reload on another thread can't change the image
                // between the two.
                lock (this)
                {
                    CreateConvTable();
                    ConvToBitmap();
                    return theBitmap;
                }
            }
            // Resamples the planes from the new bitmap and adopts its size if that differs.
            set
            {	// Creates the blob from the Bitmap
                theBitmap = value;
                ConvFromBitmap();
            }
        }
        /// <summary>
        /// No plane is allocated here. The first getter or loader sizes every buffer as height *
        /// pitch doubles, and the stretch starts at 0..255 for 8-bit data.
        /// </summary>
        public ValvinexImage(int width, int height, int pitch)
        {
            // Widths are rounded up to a multiple of 4. For example, 638 becomes 640 and pitch
            // becomes 640. When the width is already a multiple of 4, the caller's pitch is kept
            // and need not equal width.
            if (width % 4 != 0)
            {
                width += 4 - (width % 4);
                pitch = width;
            }
            this.width = width;
            this.height = height;
            this.pitch = pitch;
            theStats = new IStats();
            MaxIntensity = 255;
            hiStretch = 255;
            loStretch = 0;

        }
        /// <summary>
        /// Width and height start at 0, so ConvFromBitmap adopts the bitmap's size. The caller's
        /// bitmap becomes theBitmap, and later ConvToBitmap calls may draw into it or dispose it.
        /// </summary>
        public ValvinexImage(Bitmap image)
        {
            theBitmap = image;

            ConvFromBitmap();
            theStats = new IStats();
        }
        /// <summary>
        /// Open's result is stored, and theStats is reset afterwards even when the load succeeded.
        /// </summary>
        public ValvinexImage(String fileName)
        {
            isValid = Open(fileName);
            theStats = new IStats();
        }
        /// <summary>
        /// Purpose:    This is the copy constructor for the ValvinexImage
        ///             class.
        /// </summary>
        public ValvinexImage(ValvinexImage image)
        {
            width = image.Width;
            height = image.Height;
            pitch = image.Pitch;
            // Struct copy, so later changes to either image's stats do not affect the other.
            theStats = image.theStats;
            this.MaxIntensity = image.MaxIntensity;
            this.hiStretch = image.HiStretch;
            this.loStretch = image.LoStretch;
            this.gamma = image.Gamma;
            // The buffers are allocated by the Copy operation, which also takes the source
            // MaxIntensity.
            this.math(mathType.Copy, image, 0, 0);
        }
        public bool isValid
        {
            get
            {
                return mIsValid;
            }
            set
            {
                mIsValid = value;
            }
        }
        /// <summary>
        /// Filled only by loadFitsImage on header or dimension errors, and cleared at the start of
        /// each FITS load.
        /// </summary>
        public String errorMessage
        {
            get
            {
                return mErrorMessage;
            }
        }
        #endregion
        #region Open_and_Conversion_Methods
        
        /// <summary>
        /// Freeing first makes every plane reallocate, so no data from the previous image survives
        /// a load of the same size.
        /// </summary>
        public bool Load(string filename)
        {
            FreeImage();
            return Open(filename);
        }

        /// <summary>
        /// The lock matches the one in TheBitmap, so a reload and a bitmap rebuild cannot
        /// interleave. Backslashes become the platform separator before the extension test.
        /// </summary>
        public bool Open(String fileName)
        {
            lock (this)
            {
                fileName = fileName.Replace('\\', Path.DirectorySeparatorChar);
                bmpValid = false;
                // The extension comparison is case-sensitive, so ".FITS" or ".FIT" goes down the
                // Bitmap path instead.
                if (System.IO.Path.GetExtension(fileName) == ".fits" ||
                    System.IO.Path.GetExtension(fileName) == ".fit" ||
                    System.IO.Path.GetExtension(fileName) == ".fts")
                {
                    if (loadFitsImage(fileName) == 0)
                    {
                        isValid = true;
                    }
                    else
                    {
                        isValid = false;
                    }
                }
                else
                {
                    try
                    {
                        // The file-backed bitmap is copied into a new one, so the file bitmap can
                        // be disposed right after conversion.
                        Bitmap tmpBitmap = new Bitmap(fileName);
                        theBitmap = new Bitmap(tmpBitmap);

                        ConvFromBitmap();
                        theStats = new IStats();
                        isValid = true;
                        tmpBitmap.Dispose();
                    }
                    catch
                    {
                        isValid = false;
                    }
                }
                // A FITS load that succeeds keeps the previous stats unless the size changed,
                // because loadFitsImage resets them only then.
                if (!isValid)
                    theStats = new IStats();
                return isValid;
            }
        }

        /// <summary>
        /// These setters change only the numbers, not the buffers. Changing width, height or pitch
        /// while planes exist makes indexing disagree with the allocated size.
        /// </summary>
        public int Pitch
        {
            get
            {
                return pitch;
            }

            set
            {
                pitch = value;
            }
        }
        public int Width
        {
            get
            {
                return width;
            }

            set
            {
                width = value;
            }
        }
        public int Height
        {
            get
            {
                return height;
            }

            set
            {
                height = value;
            }
        }
        /// <summary>
        /// FromBitmap     
        /// Purpose: Fills the image buffers from the bitmap; the buffers are
        ///          resized to the bitmap's width and height when they differ.
        /// </summary>
        unsafe void ConvFromBitmap()
        {
            double* tmpRed = null;
            double* tmpGreen = null;
            double* tmpBlue = null;
            double* tmpData = null;
            // Bitmap channels are bytes, so the display range and MaxIntensity are 255.
            MaxIntensity = 255;

            // On a size change only the luminance and colour planes are released. The getters
            // below then reallocate them zeroed at the new size.
            if (this.width != theBitmap.Width || this.height != theBitmap.Height)
            {
                this.width = this.pitch = theBitmap.Width;
                this.height = theBitmap.Height;
                if (imageData != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(imageData);
                    imageData = IntPtr.Zero;
                }
                if (imageDataRed != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(imageDataRed);
                    Marshal.FreeHGlobal(imageDataGreen);
                    Marshal.FreeHGlobal(imageDataBlue);
                    imageDataBlue = imageDataGreen = imageDataRed = IntPtr.Zero;
                }
            }
			// Set before the colour getters run, so the image is treated as colour from here on.
			isColor = true;
            tmpRed = (double*)ImageDataRed.ToPointer();
            tmpGreen = (double*)ImageDataGreen.ToPointer();
            tmpBlue = (double*)ImageDataBlue.ToPointer();
            tmpData = (double*)ImageData.ToPointer();
            // Both ratios come out 1.0, because width and height were just matched to the bitmap,
            // so each plane pixel samples exactly one bitmap pixel.
            double rowSkip = (double)theBitmap.Width / (double)width;
            double columnSkip = (double)theBitmap.Height / (double)height;
			loStretch = 0;
			hiStretch = MaxIntensity;
			for (int x = 0; x < width; x++)
				for (int y = 0; y < height; y++)
				{
					Color pixel = theBitmap.GetPixel((int)(x * rowSkip), (int)(y * columnSkip));
					// The channels sum as integers and divide as integers before widening, so 255,
					// 254, 254 gives 763 / 3 = 254, not 254.33.
					double Lum = (pixel.R + pixel.G + pixel.B) / 3;
					tmpData[x + y * pitch] = Lum;
					tmpRed[x + y * pitch] = (double)pixel.R;
					tmpGreen[x + y * pitch] = (double)pixel.G;
					tmpBlue[x + y * pitch] = (double)pixel.B;
				}

        }
        void CreateConvTable()
        {
            // The table is rebuilt only when MaxIntensity changes size. A fractional MaxIntensity
            // such as 4000.7 truncates to 4000, giving 4005 entries.
            if (convTable == null || convTable.Length != ((int)MaxIntensity + 5))
                convTable = new uint[(int)MaxIntensity + 5];

            if (loStretch < 0)
                loStretch = 0.0;
            // Entries between the bounds scale linearly to 0..255. For example, lo 1000 and hi
            // 3000 give a factor of 0.1275, so intensity 2000 maps to 127.
            double lHeight = hiStretch - loStretch;
            double factor = 255.0 / lHeight;
            for (int i = 0; i <= MaxIntensity; i++)
            {
                // When hi equals lo, every index falls into one of the first two branches, so the
                // infinite factor is never used.
                if (i < loStretch)
                    convTable[i] = 0;
                else if (i >= hiStretch)
                    convTable[i] = 255;
                else
                {
                    // exp(log(t) / gamma) is t raised to 1/gamma. With t = 0.25 and gamma 2 this
                    // gives 0.5, times lHeight times factor, which is 127.
                    if (gamma != 1.0)
                        convTable[i] = (uint)((Math.Exp(Math.Log((i - loStretch) / lHeight) / gamma) * lHeight) * factor);
                    else
                        convTable[i] = (uint)((i - loStretch) * factor);
                    // Rounding at the top of the range can reach 255 or more, so the value is
                    // capped to fit a byte.
                    if (convTable[i] > 255)
                        convTable[i] = 255;
                }
            }
			// The bitmap no longer matches the table until ConvToBitmap runs.
			bmpValid = false;
        }
		public double Gamma
		{
			get 
			{
				return gamma;
			}
			set
			{
				gamma = value;
			}
		}
        /// <summary>
        /// Fills luminance and all three colour planes from a bottom-up frame of 3 bytes per pixel,
        /// stored blue, green, red. Buffers already allocated are reused as they are.
        /// </summary>
        unsafe private void ConvFromFormat32(IntPtr rawImage)
        {
			bmpValid = false;
			dataFormat = eDataFormat.Float;
            this.MaxIntensity = 255;
	        this.IsColor = true;
			if (imageData == IntPtr.Zero)
			{
				imageData = Marshal.AllocHGlobal(height * pitch * 8);
			}
			if (imageDataRed == IntPtr.Zero)
			{
				imageDataRed = Marshal.AllocHGlobal(height * pitch * 8);
			}
			if (imageDataGreen == IntPtr.Zero)
			{
				imageDataGreen = Marshal.AllocHGlobal(height * pitch * 8);
			}
			if (imageDataBlue == IntPtr.Zero)
			{
				imageDataBlue = Marshal.AllocHGlobal(height * pitch * 8);
			}
			double* tmpData = (double*)imageData.ToPointer();
			double* tmpRed = (double*)imageDataRed.ToPointer();
			double* tmpGreen = (double*)imageDataGreen.ToPointer();
			double* tmpBlue = (double*)imageDataBlue.ToPointer();
			byte* tmpRawImage = (byte*)rawImage.ToPointer();

			double Lum;
			int i, j, k, l;
			// Plane row j reads source row height - 1 - j, so the image is flipped vertically. For
			// height 480, plane row 0 comes from source row 479.
			for (j = 0; j < height; j++)
			{
				i = j * width;
				l = (height - 1 - j) * width;
				for (k = 0; k < width; k++)
				{
					int k1 = (l + k) * 3;
					// A null frame fills every plane with zeros instead of reading memory.
					if (tmpRawImage != null)
					{
						if (bayer)
						{
							// In mosaic mode, even rows take byte 0 at even columns and byte 1 at
							// odd columns, and odd rows take byte 1 at even columns and byte 2 at
							// odd columns. So pixel (row 0, column 1) reads the green byte.
							if (j % 2 == 0)
							{
								if (k % 2 == 0)
									Lum = tmpRawImage[k1];
								else
									Lum = tmpRawImage[k1 + 1];
							}
							else
							{
								if (k % 2 == 0)
									Lum = tmpRawImage[k1 + 1];
								else
									Lum = tmpRawImage[k1 + 2];
							}
						}
						else
							Lum = ((double)tmpRawImage[k1] + tmpRawImage[k1 + 1] + tmpRawImage[k1 + 2]) / 3.0;
						// Byte 2 goes to red and byte 0 to blue, which keeps the BGR order of the
						// source.
						tmpRed[i + k] = tmpRawImage[((l + k) * 3) + 2];
						tmpData[i + k] = Lum;
						tmpGreen[i + k] = tmpRawImage[((l + k) * 3) + 1];
						tmpBlue[i + k] = tmpRawImage[((l + k) * 3)];
					}
					else
					{
						Lum = 0;
						tmpData[i + k] = tmpBlue[i + k] = tmpGreen[i + k] = tmpRed[i + k] = 0;
					}
				}
			}
		}
		/// <summary>
		/// Builds the image from two field buffers of big-endian 16-bit samples, each rawWidth
		/// samples per row. The hOffset and vOffset values shift the window read from them. Colour
		/// frames fill only the raw plane, which ColorNTSC or ColorHoot must then convert.
		/// </summary>
		public unsafe void ConvFromDSI(IntPtr rawImageEven, IntPtr rawImageOdd, int rawWidth, int rawHeight, int hOffset, int vOffset, 
										bool color)
		{
			bmpValid = false;
			dataFormat = eDataFormat.Float;
			// Samples are 16-bit, so the clamp is 65535.
			this.MaxIntensity = 65535;	// Could get this from the camera, or pass it in.
			IsColor = color;
			if (imageData == IntPtr.Zero)
			{
				imageData = Marshal.AllocHGlobal(height * width * 8);
			}
			// Marshal.AllocHGlobal does not clear memory, so new colour planes hold arbitrary
			// values until a reconstruction writes them.
			if (isColor)
			{
				if (imageDataRed == IntPtr.Zero)
				{
					imageDataRed = Marshal.AllocHGlobal(height * width * 8);
				}
				if (imageDataGreen == IntPtr.Zero)
				{
					imageDataGreen = Marshal.AllocHGlobal(height * width * 8);
				}
				if (imageDataBlue == IntPtr.Zero)
				{
					imageDataBlue = Marshal.AllocHGlobal(height * width * 8);
				}
                if (imageDataRaw == IntPtr.Zero && isColor)
                {
                    imageDataRaw = Marshal.AllocHGlobal(height * width * 8);
                }
            }

			double* tmpData = (double*)imageData.ToPointer();
            double* tmpRaw = (double*)imageDataRaw.ToPointer();
			byte* tmpRawEven = (byte*)rawImageEven.ToPointer();
			byte* tmpRawOdd = (byte*)rawImageOdd.ToPointer();

			int i, j, k, l, l1;
			double Lum;
			for (j = 0; j < height; j++)
			{
				i = j * width;
				// Each field holds every other image row, so image row j + vOffset maps to field
				// row (j + vOffset) / 2. With vOffset 0, rows 0 and 1 both read field row 0.
				l = ((j + vOffset) / 2) * rawWidth;
				for (k = 0; k < width; k++)
				{
					// hOffset is in samples, and the final * 2 turns the sample index into a byte
					// index.
					l1 = (l + k + hOffset) * 2;
					// Odd combined rows come from rawImageEven and even ones from rawImageOdd. The
					// high byte comes first, so bytes 0x12 and 0x34 give 4660.
					if ((j + vOffset) % 2 != 0)
						Lum = (tmpRawEven[l1] * 256 + tmpRawEven[l1 + 1]);
					else
						Lum = (tmpRawOdd[l1] * 256 + tmpRawOdd[l1 + 1]);
					if (IsColor)
					{
                        tmpRaw[i + k] = Lum;
                    }
                    else
						tmpData[i + k] = Lum;
					
				}
			}
		}

        /// <summary>
        /// Needs convTable built for the current maxIntensity, which the TheBitmap getter ensures
        /// by calling CreateConvTable first. The lock is re-entrant, so taking it again inside that
        /// getter does not block.
        /// </summary>
        unsafe private void ConvToBitmap()
        {
            int I;
            double* tmpRed = null;
            double* tmpGreen = null;
            double* tmpBlue = null;
            double* data = null;
            lock (this)
            {
                tmpRed = null;
                tmpGreen = null;
                tmpBlue = null;
                data = (double*)imageData.ToPointer();
                if (data == null)
                    return;
                if (isColor)
                {
                    tmpRed = (double*)imageDataRed.ToPointer();
                    tmpGreen = (double*)imageDataGreen.ToPointer();
                    tmpBlue = (double*)imageDataBlue.ToPointer();
                }
                // The bitmap is recreated only when the size changes; otherwise the existing one
                // is overwritten in place. It holds 32 bits a pixel, as libgdiplus draws a 24-bit
                // bitmap transparent; its rows are still written as 24-bit through LockBits.
                if (theBitmap == null || theBitmap.Width != width || theBitmap.Height != Height)
                {
                    if (theBitmap != null)
                        theBitmap.Dispose();
                    theBitmap = new Bitmap(width, height, PixelFormat.Format32bppRgb);
                }
                BitmapData bitmapData = theBitmap.LockBits(new Rectangle(0, 0, width, height),
                                                    ImageLockMode.ReadWrite, PixelFormat.Format24bppRgb);
                IntPtr scan0 = bitmapData.Scan0;
                byte* tPtr = (byte*)scan0.ToPointer();
                int j, k, hw;
                uint red, green, blue;
                for (j = 0; j < height; j++)
                {
                    // The source row starts at j * pitch, while the destination row uses the
                    // bitmap's own Stride, which can include padding.
                    k = j * pitch;
                    tPtr = (byte*)scan0.ToPointer() + j * bitmapData.Stride;
                    hw = 0;
                    for (int x = 0; x < width; x++)
                    {
                        if (isColor)
                        {
                            // Each channel is truncated to int and clamped to 0..maxIntensity
                            // before the lookup, so negative values left by subtraction show as
                            // black.
                            I = (int)tmpRed[x + k];
                            I = I < 0 ? 0 : I;
                            I = I > maxIntensity ? (int)maxIntensity : I;
                            red = convTable[I];

                            I = (int)tmpGreen[x + k];
                            I = I < 0 ? 0 : I;
                            I = I > maxIntensity ? (int)maxIntensity : I;
                            green = convTable[I];

                            I = (int)tmpBlue[x + k];
                            I = I < 0 ? 0 : I;
                            I = I > maxIntensity ? (int)maxIntensity : I;
                            blue = convTable[I];

                            // If any channel reaches full scale, the whole pixel is written white.
                            // For example, red 255, green 100, blue 80 becomes 255, 255, 255.
                            if (red >= 255 || green >= 255 || blue >= 255)
                            {
                                *(tPtr + (x + hw) * 3) = 255;
                                tPtr[(x + hw) * 3 + 1] = 255;
                                tPtr[(x + hw) * 3 + 2] = 255;
                            }
                            else
                            {
                                *(tPtr + (x + hw) * 3) = (byte)blue;
                                tPtr[(x + hw) * 3 + 1] = (byte)green;
                                tPtr[(x + hw) * 3 + 2] = (byte)red;
                            }
                        }
                        else
                        {
                            I = (int)data[x + k];
                            I = I < 0 ? 0 : I;
                            I = I > maxIntensity ? (int)maxIntensity : I;
                            *(tPtr + (x + hw) * 3) = tPtr[(x + hw) * 3 + 1] = tPtr[(x + hw) * 3 + 2] = (byte)convTable[I];
                        }
                    }
                }
                theBitmap.UnlockBits(bitmapData);
                // Marks the bitmap as matching the current table and planes.
                bmpValid = true;
            }
        }
		public eDataFormat DataFormat
		{
			get
			{
				return dataFormat;
			}
		}
        /// <summary>
        /// Writes a bottom-up BGR frame of width * height * 3 bytes straight into theBitmap. The
        /// double planes are not updated, so a later TheBitmap read redraws from the old planes.
        /// </summary>
        unsafe public void DirectToBitmap(IntPtr rawImage)
        {	// no fancy stretching or manipulation - 
			// the data is directly pushed into the Bitmap
			dataFormat = eDataFormat.Bitmap;
			this.isColor = true;
			// Written to the field, not through the property.
			maxIntensity = 255;
			if (theBitmap == null || theBitmap.Width != width || theBitmap.Height != height)
			{
				if (theBitmap != null)
					theBitmap.Dispose();
				theBitmap = new Bitmap(width, height, PixelFormat.Format24bppRgb);
			}
			BitmapData bitmapData = theBitmap.LockBits(new Rectangle(0, 0, width, height),
												ImageLockMode.ReadWrite, PixelFormat.Format32bppRgb);

			IntPtr scan0 = bitmapData.Scan0;
			// Rows are indexed as j * width 32-bit words, which matches a 32-bit lock whose stride
			// is width * 4.
			uint* data = (uint*)scan0.ToPointer();
			byte* rawData = (byte*)rawImage.ToPointer();
			int j, k, hw;

		    for (j = 0; j < height; j++)
			{
				k = j * width;
				hw = (height - 1 - j) * width;
				for (int x = 0; x < width; x++)
				{
					int k1 = (hw + x) * 3;
					// Byte 0 ends up in the low byte of the word, so in memory the pixel keeps the
					// blue, green, red order.
					data[k + x] = rawData[k1 + 0] + 
						  (((uint)rawData[k1 + 1])<<8) +
						  (((uint)rawData[k1 + 2]) << 16);
				}
			}
			theBitmap.UnlockBits(bitmapData);
		}
		#endregion
		#region FileSaveLoad
		public enum FileType { Jpeg, BMP, TIF, Gif, Png, Fits , Fits3P, FitsRaw, FitsInt };
		/// <summary>
		/// All four FITS variants share ".fts". An unlisted value gives an empty string.
		/// </summary>
		public static String FileTypeExt(FileType ft)
		{
			switch (ft)
			{
				case FileType.Jpeg:
					return ".jpg";
				case FileType.BMP:
					return ".bmp";
				case FileType.TIF:
					return ".tif";
				case FileType.Gif:
					return ".gif";
				case FileType.Png:
					return ".png";
				case FileType.Fits:
				case FileType.Fits3P:
                case FileType.FitsRaw:
		        case FileType.FitsInt:
			        return ".fts";
				default:
					return "";
			}
		}
        /// <summary>
        /// Builds text from the three stats fields, with any FITS cards appended one per line after
        /// a heading.
        /// </summary>
        public String header()
        {
            String Result = "";
            Result += "Exposure:  " + theStats.Exposure.ToString() + "\n";
            Result += "numStacked:  " + theStats.numStacked.ToString() + "\n";
            Result += "Camera:  " + theStats.camera + "\n";
            if (mHeaderCards != null)
            {
                Result += "\nFITS Header\n";
                foreach (String S in mHeaderCards)
                {
                    Result = Result + S + "\n";
                }
            }
            return Result;
        }

		/// <summary>
		/// Uses the image's current colour state to choose between three-plane and single-plane
		/// FITS output.
		/// </summary>
		public int SaveToFile(String fileName, FileType type)
		{
			return SaveToFile(fileName, type, isColor);
		}
		public int SaveToFile(String fileName, FileType type, bool color)
		{
			fileName = fileName.Replace('\\', Path.DirectorySeparatorChar);
			// The raster formats go through the TheBitmap getter, so the saved picture carries the
			// current stretch and gamma, not the stored values. Those cases return 0, while FITS
			// cases return the Csfitsio status.
			switch (type)
			{
				case FileType.TIF:  //this is a fix...setting compression flag
					{
						// Saving TIFF needs an explicit encoder so the compression parameter can
						// be passed. If no encoder is found, a message box is shown and the method
						// returns 1.
						ImageCodecInfo ici = GetEncoderInfo("image/tiff");
						if (ici == null)
						{
							MessageBox.Show("Tiff Encoder Not Found", "File Save Error");
							return (1);
						}

						Encoder enc = Encoder.Compression;
						EncoderParameters eps = new EncoderParameters(1);
						EncoderParameter comp = new EncoderParameter(enc, (Int64)EncoderValue.CompressionNone);
						eps.Param[0] = comp;
						TheBitmap.Save(fileName, ici, eps);
					}
					break;
				case FileType.Jpeg:
					TheBitmap.Save(fileName, ImageFormat.Jpeg);
					break;
				case FileType.BMP:
					TheBitmap.Save(fileName, ImageFormat.Bmp);
					break;
				case FileType.Gif:
					TheBitmap.Save(fileName, ImageFormat.Gif);
					break;
				case FileType.Png:
					TheBitmap.Save(fileName, ImageFormat.Png);
					break;
				case FileType.Fits3P:
					// Writes one file. In colour it holds three planes, otherwise it holds only
					// the luminance.
					return saveFitsImage(fileName, color, 0, Csfitsio.fitsBitpix.FLOAT_IMG);
				case FileType.Fits:                    // for sequences each component (R, G, B) is saved as separate files
					return saveFitsRGBImage(fileName, Csfitsio.fitsBitpix.FLOAT_IMG);
				case FileType.FitsInt:                    // for sequences each component (R, G, B) is saved as separate files
					return saveFitsRGBImage(fileName, Csfitsio.fitsBitpix.SHORT_IMG);
				// Writes the raw plane when one exists. Otherwise it falls back to the same output
				// as Fits3P.
				case FileType.FitsRaw:
					if (this.hasRaw())
						return saveFitsImage(fileName, false, 4, Csfitsio.fitsBitpix.FLOAT_IMG);
					else
						return saveFitsImage(fileName, IsColor, 0, Csfitsio.fitsBitpix.FLOAT_IMG);
				default:
					return (1);
			}
			return (0);
		}

		/// <summary>
		/// Returns the first encoder whose MIME type matches exactly, or null.
		/// </summary>
		private static ImageCodecInfo GetEncoderInfo(String mimetype)
		{
			int j;
			ImageCodecInfo[] encoders;
			encoders = ImageCodecInfo.GetImageEncoders();
			for (j = 0; j < encoders.Length; ++j)
			{
				if (encoders[j].MimeType == mimetype)
					return encoders[j];
			}
			return null;
		}
		/// <summary>
		/// This is used in "Combine" mode to save the composite frames
		/// into separate FITS files, each one with the given bit depth,
		/// non-compressed 
		/// </summary>
		int saveFitsRGBImage(String filename, Csfitsio.fitsBitpix bitPix)
		{
			// Colour images are split into three files, R, G and B, stopping at the first plane
			// that returns a non-zero status. Monochrome images are written once under the given
			// name.
			int Result = 0;

			if (IsColor)
			{
				string mName = System.IO.Path.GetFileNameWithoutExtension(filename);
				string mPath = System.IO.Path.GetDirectoryName(filename);
				string ext = System.IO.Path.GetExtension(filename);
				int end = mName.Length;
				// Walks back over trailing digits and '-' to split a frame number from the stem.
				// For "frame0012", it stops at 'e', so the files become frameR0012, frameG0012 and
				// frameB0012.
				while (end > 0)
				{
					end--;
					if (!char.IsDigit(mName[end]) && mName[end] != '-')
						break;
				}
				// If the walk reaches the first character, the whole name is kept and the letter
				// is appended. So "M42-0005" becomes "M42-0005R", and an all-digit name is handled
				// the same way.
				if (end == 0)
					end = mName.Length - 1;
				String num = mName.Substring(end+1);
				mName = mName.Substring(0, end+1);
				mName = System.IO.Path.Combine(mPath, mName);

				Result = saveFitsImage(mName + "R" + num + ext, true, 1, bitPix);
				if (Result == 0) Result = saveFitsImage(mName + "G" + num + ext, true, 2, bitPix);
				if (Result == 0) Result = saveFitsImage(mName + "B" + num + ext, true, 3, bitPix);
			}
			else
			{
				Result = saveFitsImage(filename, false, 0, bitPix);
			}
			return Result;
		}

        /// <summary>
        /// Save image to a FITS file, no compression: first create the file and empty image,
        /// then update the header and finally save the data.
        /// An existing file is overwritten.
        /// </summary>
        /// <param name="fileName">string to valid filename</param>
		/// <param name="color">write the color data or just first channel or raw data</param>
		/// <param name="plane">0:ColorData,1:Red,2:Green,3:Blue,4:Raw</param>
		/// <param name="bitPix">Float or Integer for the file</param>
        /// <returns>0 on sucess, else error</returns>
        unsafe int saveFitsImage(String fileName, bool color, int plane, Csfitsio.fitsBitpix bitPix)
        {
            fileName = fileName.Replace('\\', Path.DirectorySeparatorChar);
			// refresh the observation time for single frames or when it was never set
			if (theStats.numStacked == 1 || obsTime.Year < 2000)
				obsTime = System.DateTime.UtcNow;
			// UserSettings is created fresh here and only read, to fill the observer and telescope
			// keys.
			Csfitsio TmpFits = new Csfitsio();
			UserSettings fitsSettings = new UserSettings();
            // tmpRed starts at the luminance plane, so the monochrome branch below writes
            // luminance through it.
            double* tmpRed = (double*)imageData.ToPointer();
            double* tmpGreen = null;
            double* tmpBlue = null;
			double* raw = null;
            if (color)
            {
                tmpRed = (double*)imageDataRed.ToPointer();
                tmpGreen = (double*)imageDataGreen.ToPointer();
                tmpBlue = (double*)imageDataBlue.ToPointer();
            }

            // The final flag of CallFitsCreateImage is true only for the three-plane cube. Every
            // other case creates a single plane.
            TmpFits.CallFitsCreateFile(fileName);
            if (color && plane == 0)
                TmpFits.CallFitsCreateImage(bitPix, width, height, true);
            else
                TmpFits.CallFitsCreateImage(bitPix, width, height, false);

            // Total exposure, for example 30 s times 10 stacked frames gives 300.
            double expoTime = theStats.Exposure * theStats.numStacked;
            TmpFits.CallFitsUpdateKey("EXPTIME", expoTime, "Total Exposure Time");
            TmpFits.CallFitsUpdateKey("SNAPSHOT", theStats.numStacked, "Number of stacked images");
            TmpFits.CallFitsUpdateKey("FOCALLEN", fitsSettings.FocalLeng, "Focal Length");
            TmpFits.CallFitsUpdateKey("OBSERVER", fitsSettings.ObserverName, "Observer Name");
            TmpFits.CallFitsUpdateKey("APTDIA", fitsSettings.TelescopeSize, "Aperture Diameter in mm");
            TmpFits.CallFitsUpdateKey("TELESCOP", fitsSettings.TelescopeModel, "Telescope Model");
            TmpFits.CallFitsUpdateKey("CCD-TEMP", fitsSettings.TempFeh, "CCD temp in F");
            if (fitsSettings.FilterName != "")
                TmpFits.CallFitsUpdateKey("FILTER", fitsSettings.FilterName, "Filter");
            // With no object name configured, the full output path is used as OBJECT.
            if (fitsSettings.ObjectName == "")
                TmpFits.CallFitsUpdateKey("OBJECT", fileName, "Name of object");
            else
                TmpFits.CallFitsUpdateKey("OBJECT", fitsSettings.ObjectName, "Name of object");
            if (theStats.camera != null)
                TmpFits.CallFitsUpdateKey("INSTRUME", theStats.camera, "Imager Model");
            if (fitsSettings.UserSetup != "")
                TmpFits.CallFitsUpdateKey("USERSETU", fitsSettings.UserSetup, "Additional user setup data");

            String fmtTime = "{0}:{1}:{2}";
            String TimeObs;
            TimeObs = string.Format(fmtTime, obsTime.Hour.ToString("00"), 
				obsTime.Minute.ToString("00"), obsTime.Second.ToString("00"));
			String fmtDate = "{0}/{1}/{2}";
			String DateObs;
            // The date is written day/month/year. Year.ToString("00") still prints all four
            // digits, for example 05/03/2024.
            DateObs = string.Format(fmtDate, obsTime.Day.ToString("00"), 
                obsTime.Month.ToString("00"), obsTime.Year.ToString("00"));
            TmpFits.CallFitsUpdateKey("TIME-OBS", TimeObs, "UTC Time");
            TmpFits.CallFitsUpdateKey("DATE-OBS", DateObs, "UTC Date");

            // The display stretch is stored as rounded integers. For example, lo 12.6 and hi 500.2
            // give BACKGRND 13 and RANGE 488.
            int iLoStretch = (int)Math.Round(loStretch);
            int iRange = (int)Math.Round(hiStretch - loStretch);
            // Set scale and zero.
            TmpFits.CallFitsUpdateKey("BSCALE", 1.0, " ");
            TmpFits.CallFitsUpdateKey("BZERO", 0.0, " ");
            TmpFits.CallFitsUpdateKey("BACKGRND", iLoStretch, " ");
            TmpFits.CallFitsUpdateKey("RANGE", iRange, " ");

            // Element positions are 1-based and the planes are packed back to back. For 640 x 480,
            // i is 307200, so green starts at 307201 and blue at 614401.
            int i = width * height;
            if (color && plane == 0)
            {
	            // The data is passed as doubles in every case. bitPix sets only the type stored in
	            // the file.
	            TmpFits.CallFitsWriteImg(Csfitsio.fitsDataType.TDOUBLE, 1, i, tmpRed);
                TmpFits.CallFitsWriteImg(Csfitsio.fitsDataType.TDOUBLE, 1 + i, i, tmpGreen);
                TmpFits.CallFitsWriteImg(Csfitsio.fitsDataType.TDOUBLE, 1 + (i * 2), i, tmpBlue);
            }
            else if (plane == 4 && hasRaw())
            {
                raw = (double*)imageDataRaw.ToPointer();
                TmpFits.CallFitsWriteImg(Csfitsio.fitsDataType.TDOUBLE, 1, i, raw);
            }
            else if (!color)
            {
	            TmpFits.CallFitsWriteImg(Csfitsio.fitsDataType.TDOUBLE, 1, i, tmpRed);
            }
			else
            {
                switch (plane)
                {
                    case 1:
                        TmpFits.CallFitsWriteImg(Csfitsio.fitsDataType.TDOUBLE, 1, i, tmpRed);
                        break;
                    case 2:
                        TmpFits.CallFitsWriteImg(Csfitsio.fitsDataType.TDOUBLE, 1, i, tmpGreen);
                        break;
                    case 3:
                        TmpFits.CallFitsWriteImg(Csfitsio.fitsDataType.TDOUBLE, 1, i, tmpBlue);
                        break;
                }
            }
            TmpFits.CallFitsCloseFile();
            return TmpFits.Stat;
        }
        /// <summary>
        /// Returns 0 on success. Otherwise it returns a non-zero status or -1, and Open turns that
        /// into isValid.
        /// </summary>
        unsafe int loadFitsImage(String fileName)
        {
			mHeaderCards = null;
			mErrorMessage = "";
            Csfitsio TmpFits = new Csfitsio();

            // An open result of -1 means the file could not be opened, and the status is handed
            // back unchanged.
            if (TmpFits.CallFitsOpenFile(fileName, Csfitsio.ioMode.READONLY) == -1)
            {
                isValid = false;
                return TmpFits.Stat;
            }
            int bitPix, naXis, x, y, n;
            TmpFits.CallFitsGetImgParam(out bitPix, out naXis, out x, out y, out n);
            if (TmpFits.Stat != 0)
            {
                TmpFits.CallFitsCloseFile();
                isValid = false;
                mErrorMessage = "Invalid FITS Header Parameters";
                width = pitch = height = 0;
                return TmpFits.Stat;
            }
            // Plane buffers are sized height * pitch * 8 bytes in int arithmetic, so images whose
            // byte count exceeds int.MaxValue are refused. For example, 20000 x 20000 needs 3.2e9
            // bytes.
            if (x <= 0 || y <= 0 || (long)x * (long)y * 8L > int.MaxValue)
            {
                TmpFits.CallFitsCloseFile();
                isValid = false;
                mErrorMessage = "Invalid FITS Image Dimensions";
                width = pitch = height = 0;
                return -1;
            }

            isValid = true;
			// Only a size change frees the old planes and resets the stats. A same-size load
			// writes into the existing buffers.
			if (this.width != x || this.height != y)
			{
				this.width = this.pitch = x;
				this.height = y;
				if (imageData != IntPtr.Zero)
					Marshal.FreeHGlobal(imageData);
				theStats = new IStats();
				initImageData();
				if (imageDataRed != IntPtr.Zero)
				{
					Marshal.FreeHGlobal(imageDataRed);
					Marshal.FreeHGlobal(imageDataGreen);
					Marshal.FreeHGlobal(imageDataBlue);
					imageDataBlue = imageDataGreen = imageDataRed = IntPtr.Zero;
				}
			}
			double* tmpRed = null;
            double* tmpGreen = null;
            double* tmpBlue = null;
            double* tmpData = (double*)ImageData.ToPointer();
            // Only a three-axis file with at least three planes turns on colour; any other file
            // turns it off and is read into the luminance buffer.
            if (naXis == 3 && n >= 3)	// color
            {
                IsColor = true;
                tmpRed = (double*)ImageDataRed.ToPointer();
                tmpGreen = (double*)ImageDataGreen.ToPointer();
                tmpBlue = (double*)ImageDataBlue.ToPointer();
            }
            else
                IsColor = false;
            // Plane k starts at element 1 + k * num, so green is read from 1 + num and blue from 1
            // + 2 * num.
            int num = width * height;
            if (IsColor)
            {
                TmpFits.CallFitsReadImg(Csfitsio.fitsDataType.TDOUBLE, 1, num, tmpRed);
                TmpFits.CallFitsReadImg(Csfitsio.fitsDataType.TDOUBLE, 1 + num, num, tmpGreen);
                TmpFits.CallFitsReadImg(Csfitsio.fitsDataType.TDOUBLE, 1 + (num << 1), num, tmpBlue);

                // Without a fourth plane, luminance is rebuilt as the per-pixel mean of red, green
                // and blue.
                if (n > 3)		// a fourth plane holds the luminance
                    TmpFits.CallFitsReadImg(Csfitsio.fitsDataType.TDOUBLE, 1 + num * 3, num, tmpData);
                else
                    math(mathType.Comb, 0);						// compute it;
            }
            else
                TmpFits.CallFitsReadImg(Csfitsio.fitsDataType.TDOUBLE, 1, num, tmpData);
            TmpFits.CallFitsCloseFile();

            // The stretch is set to the luminance minimum and maximum, so the first display spans
            // the full data range. For data from 100 to 4000, lo is 100 and hi is 4000.
            hiStretch = *tmpData;
            loStretch = *tmpData;
            for (int j = 0; j < width * height; j++)
            {
                double d = tmpData[j];
                if (d > hiStretch)
                    hiStretch = d;
                if (d < loStretch)
                    loStretch = d;
            }
            // MaxIntensity follows the data maximum, which also sizes the lookup table built on
            // the next TheBitmap read.
            maxIntensity = hiStretch;
            return TmpFits.Stat;
        }
		#endregion

		/// <summary>
		/// Widens size floats into doubles one element at a time. Both pointers must cover size
		/// elements.
		/// </summary>
		unsafe void copyFloat(float* from, double* to, int size)
		{
			for (int i = 0; i < size; i++)
				to[i] = from[i];
		}

		// 
		// The following is added to support assembly of mosaics from various capture components
        // 
        public enum mathType {  Add, Sub, Mul, Div, 
                                Copy, Comb, ColorNTSC, ColorHoot, 
                                SubDark, HorzScale};
        public void math(mathType  type, ValvinexImage mI1, int xOffset, int yOffset)
        {
            math(type, mI1, xOffset, yOffset, false, 0);
        }
        public void math(mathType  type, ValvinexImage mI1, int xOffset, int yOffset, bool raw)
        {
            math(type, mI1, xOffset, yOffset, raw, 0);
        }
        /// <summary>
        /// Combines this image with mI1 pixel by pixel, with mI1 shifted by xOffset and yOffset.
        /// HorzScale is the exception: it reads this image and writes into mI1. Source rows are
        /// indexed with this image's width, so both images need the same width.
        /// </summary>
        public unsafe void math(mathType type, ValvinexImage mI1, int xOffset, int yOffset, bool raw, double HScale)
        {	// This was originally meant to combine images of any size.  Suggestion is to NOT use this but
            // get the two images (this and mI1) the same size...
            double* tmpRed = null;
            double* tmpGreen = null;
            double* tmpBlue = null;
            double* tmp1Red = null;
            double* tmp1Green = null;
            double* tmp1Blue = null;
            double* tmpData = null;
            double* tmp1Data = null;
            double* tmpDataRaw = null;
            double* tmp1DataRaw = null;
            double  prevDark = 0;
            double scale = 0;

            // HScale is the horizontal factor for HorzScale, and each source pixel spreads a total
            // weight of 1/HScale.
            if (HScale != 0)
                scale = 1 / HScale;
            
            if (imageData == IntPtr.Zero) initImageData();
            // && binds tighter than ||, so if this image has raw data the block runs for every
            // type. Fetching mI1.ImageDataRaw allocates a zeroed raw plane on mI1 when it has
            // none, and fetching ImageDataRaw here does the same for this image.
            if (hasRaw() || mI1.hasRaw() &&
                    type != mathType.HorzScale && type != mathType.SubDark)
            {
                tmpDataRaw = (double*)ImageDataRaw.ToPointer();
                if (type != mathType.HorzScale && type != mathType.SubDark)
                    tmp1DataRaw = (double*)mI1.ImageDataRaw.ToPointer();
            }
            // If either image is colour and this one has no colour planes, it becomes colour with
            // zeroed planes. The luminance is kept.
            if (this.isColor || mI1.IsColor)
            {
                if (imageDataRed == IntPtr.Zero)
                {
                    this.IsColor = true;
                    initImageDataColor();
                }
            }
            if (this.isColor)
            {
                tmpRed = (double*)ImageDataRed.ToPointer();
                tmpGreen = (double*)ImageDataGreen.ToPointer();
                tmpBlue = (double*)ImageDataBlue.ToPointer();
            }
            // mI1's colour planes are read from its fields, not its getters, so they must already
            // be allocated when mI1 is colour.
            if (mI1.IsColor)
            {
                tmp1Red = (double*)mI1.imageDataRed.ToPointer();
                tmp1Green = (double*)mI1.imageDataGreen.ToPointer();
                tmp1Blue = (double*)mI1.imageDataBlue.ToPointer();
            }
                tmpData = (double*)ImageData.ToPointer();
                tmp1Data = (double*)mI1.ImageData.ToPointer();

            if (type == mathType.HorzScale)
            {
                mI1.ImageDataWei.ToPointer();	// makes sure the weight buffer exists
            }
            // Only Add tests this overlap window. The other operations read the source at every
            // pixel, so they need offsets that keep the source index inside mI1.
            int y1Lo, y1Hi;	// Offset in pixels of the intersection of the various images
            if (yOffset >= 0)	// vertical offset
            {
                y1Lo = yOffset;
                y1Hi = Height;
            }
            else
            {
                y1Lo = 0;
                y1Hi = Height + yOffset;
            }
            int x1Lo, x1Hi;
            if (xOffset >= 0)	// horizontal offset
            {
                x1Lo = xOffset;
                x1Hi = Width;
            }
            else
            {
                x1Lo = 0;
                x1Hi = Width + xOffset;
            }

            double xIdx = 0;
            // The loops run over this image's width and height, so mI1 must be at least as large
            // for every type.
            for (int y = 0; y < height; y++)
            {
                int idx = y * pitch;
                // Row start in mI1, used only by HorzScale.
                int idx1 = y * mI1.Width;
                xIdx = 0;
                for (int x = 0; x < width; x++)
                {	// The xOffset and yOffset are offsets from 0 of this to mI1	
                    switch (type)
                    {
                        case mathType.Add:
                            if (x >= x1Lo && x < x1Hi && y >= y1Lo && y < y1Hi)
                            {
                                // Inside the overlap, the shifted source value is added. For
                                // example, with xOffset 2, pixel x = 5 takes source column 3.
                                tmpData[x + idx] += tmp1Data[x - xOffset + (y - yOffset) * width];
                                if (mI1.IsColor && this.isColor)
                                {
                                    tmpRed[x + idx] += tmp1Red[x - xOffset + (y - yOffset) * width];
                                    tmpGreen[x + idx] += tmp1Green[x - xOffset + (y - yOffset) * width];
                                    tmpBlue[x + idx] += tmp1Blue[x - xOffset + (y - yOffset) * width];
                                }
                                if (hasRaw())
                                    tmpDataRaw[x + idx] += tmp1DataRaw[x - xOffset + (y - yOffset) * width];
                            }
                            else
                            {
                                // Outside the overlap, each pixel grows by its own value over
                                // numStacked, which must be non-zero. For example, 100 with
                                // numStacked 4 becomes 125.
                                tmpData[x + idx] += tmpData[x + idx] / theStats.numStacked;
                                if (mI1.IsColor && this.isColor)
                                {
                                    tmpRed[x + idx] += tmpRed[x + idx] / theStats.numStacked;
                                    tmpGreen[x + idx] += tmpGreen[x + idx] / theStats.numStacked;
                                    tmpBlue[x + idx] += tmpBlue[x + idx] / theStats.numStacked;
                                }
                                if (hasRaw())
                                    tmpDataRaw[x + idx] += tmpDataRaw[x + idx] / theStats.numStacked;
                            }
                            break;
                        case mathType.SubDark:   // Dark subtraction
                            double dark = tmp1Data[x - xOffset + (y - yOffset) * width];
                            // prevDark holds the dark value used at the previous pixel, and 0 means
                            // there is none. A pixel is subtracted normally when there is no
                            // reference, when the dark is below the reference, or when it exceeds
                            // the reference by less than half of itself. For example, with a
                            // reference of 100, a dark of 180 gives 80/180 = 0.44 and is
                            // subtracted, while a dark of 250 gives 0.6 and the pixel is replaced
                            // from a neighbour. prevDark is not reset per row.
                            if (prevDark == 0 || (dark < prevDark || (dark - prevDark) / dark < 0.5))
                            {
                                // With raw data, only the raw plane is corrected. prevDark then
                                // takes the dark value of the pixel to the left, or 0 for the
                                // first two columns.
                                if (hasRaw())
                                {
                                    tmpDataRaw[x + idx] -= dark;
                                    if (x > 1)
                                        prevDark = tmp1Data[x - xOffset - 1 + (y - yOffset) * width];
                                    else
                                        prevDark = 0;
                                }
                                else if (mI1.IsColor && this.isColor)
                                {
                                    tmpRed[x + idx] -= tmp1Red[x - xOffset + (y - yOffset) * width];
                                    tmpGreen[x + idx] -= tmp1Green[x - xOffset + (y - yOffset) * width];
                                    tmpBlue[x + idx] -= tmp1Blue[x - xOffset + (y - yOffset) * width];
                                    tmpData[x + idx] -= tmp1Data[x - xOffset + (y - yOffset) * width];
                                    prevDark = dark;
                                }
                                else
                                {
                                    tmpData[x + idx] -= dark;
                                    prevDark = dark;
                                }
                            }
                            else
                            {
                                // Rejected pixels are replaced from a neighbour. In raw data the
                                // pixel two columns to the left is used, which is the next site
                                // with the same parity.
                                if (hasRaw())
                                {
                                    if (x > 2)
                                        tmpDataRaw[x + idx] = tmpDataRaw[x - 2 + idx];
                                    else
                                        tmpDataRaw[x + idx] = tmpDataRaw[x + 2 + idx] - tmp1Data[x + 2 + idx];
                                }
                                else if (mI1.IsColor && this.isColor)
                                {
                                    // Colour and luminance copy the pixel immediately to the left,
                                    // or use the right neighbour minus its dark within the first
                                    // columns.
                                    if (x > 2)
                                    {
                                        tmpRed[x + idx] = tmpRed[x - 1 + idx];
                                        tmpGreen[x + idx] = tmpGreen[x - 1 + idx];
                                        tmpBlue[x + idx] = tmpBlue[x - 1 + idx];
                                        tmpData[x + idx] = tmpData[x - 1 + idx];
                                    }
                                    else
                                    {
                                        tmpRed[x + idx] = tmpRed[x + 1 + idx] - tmp1Red[x + 1 + idx];
                                        tmpGreen[x + idx] = tmpGreen[x + 1 + idx] - tmp1Green[x + 1 + idx];
                                        tmpBlue[x + idx] = tmpBlue[x + 1 + idx] - tmp1Blue[x + 1 + idx];
                                        tmpData[x + idx] = tmpData[x + 1 + idx] - tmp1Data[x + 1 + idx];
                                    }
                                }
                                else
                                {
                                    if (x > 1)
                                        tmpData[x + idx] = tmpData[x - 1 + idx];
                                    else
                                        tmpData[x + idx] = tmpData[x + 1 + idx] - tmp1Data[x + 1 + idx];
                                }
                                prevDark = 0;									// hack to fix bad pixels
                            }
                            break;
                        case mathType.Sub:
                            tmpData[x + idx] -= tmp1Data[x - xOffset + (y - yOffset) * width];
                            if (mI1.IsColor && this.isColor)
                            {
                                tmpRed[x + idx] -= tmp1Red[x - xOffset + (y - yOffset) * width];
                                tmpGreen[x + idx] -= tmp1Green[x - xOffset + (y - yOffset) * width];
                                tmpBlue[x + idx] -= tmp1Blue[x - xOffset + (y - yOffset) * width];
                            }
                            if (hasRaw())
                                tmpDataRaw[x + idx] -= tmp1DataRaw[x - xOffset + (y - yOffset) * width];
                            break;
                        case mathType.Mul:
                            tmpData[x + idx] *= tmp1Data[x - xOffset + (y - yOffset) * width];
                            if (mI1.IsColor && this.isColor)
                            {
                                tmpRed[x + idx] *= tmp1Red[x - xOffset + (y - yOffset) * width];
                                tmpGreen[x + idx] *= tmp1Green[x - xOffset + (y - yOffset) * width];
                                tmpBlue[x + idx] *= tmp1Blue[x - xOffset + (y - yOffset) * width];
                            }
                            if (hasRaw())
                                tmpDataRaw[x + idx] *= tmp1DataRaw[x - xOffset + (y - yOffset) * width];
                            break;
                        case mathType.Div:
                            // Division follows double arithmetic, so a zero in mI1 gives infinity
                            // or NaN rather than an exception.
                            tmpData[x + idx] /= tmp1Data[x - xOffset + (y - yOffset) * width];
                            if (mI1.IsColor && this.isColor)
                            {
                                tmpRed[x + idx] /= tmp1Red[x - xOffset + (y - yOffset) * width];
                                tmpGreen[x + idx] /= tmp1Green[x - xOffset + (y - yOffset) * width];
                                tmpBlue[x + idx] /= tmp1Blue[x - xOffset + (y - yOffset) * width];
                            }
                            if (hasRaw())
                                tmpDataRaw[x + idx] /= tmp1DataRaw[x - xOffset + (y - yOffset) * width];
                            break;
                        // The copy constructor uses this case with zero offsets. It takes every
                        // plane and, after the loop, MaxIntensity.
                        case mathType.Copy:
                            tmpData[x + idx] = tmp1Data[x - xOffset + (y - yOffset) * width];
                            if (mI1.IsColor && this.isColor)
                            {
                                tmpRed[x + idx] = tmp1Red[x - xOffset + (y - yOffset) * width];
                                tmpGreen[x + idx] = tmp1Green[x - xOffset + (y - yOffset) * width];
                                tmpBlue[x + idx] = tmp1Blue[x - xOffset + (y - yOffset) * width];
                            }
                            if (hasRaw())
                                tmpDataRaw[x + idx] = tmp1DataRaw[x - xOffset + (y - yOffset) * width];
                            break;
                        case mathType.HorzScale:   // horizontal rescale into mI1
                            // Source column x lands at xIdx = x / HScale. Loss is the share that
                            // falls in the first destination cell, and Weight is what is left to
                            // spread.
                            xIdx = (x / HScale);
                            int newX = (int)xIdx;
                            double Weight = scale;
                            double Loss = 1 - (xIdx - Math.Floor(xIdx));
                            // Example with HScale 0.5 (weight 2): x = 3 maps to 6 with Loss 1, so
                            // cells 6 and 7 each receive the full value. With HScale 2 (weight
                            // 0.5): x = 3 maps to 1.5, so cell 1 receives half the value.
                            while (newX < mI1.Width)
                            {
                                // Only use the remaining weight - don't exceed 1.0
                                // at the right margin
                                if (tmp1Data[idx1 + newX] == 0)
                                {
                                    tmp1Data[idx1 + newX] = tmpData[x + idx] * Loss;
                                    if (mI1.IsColor && this.isColor)
                                    {
                                        tmp1Red[idx1 + newX] = tmpRed[x + idx] * Loss;
                                        tmp1Green[idx1 + newX] = tmpGreen[x + idx] * Loss;
                                        tmp1Blue[idx1 + newX] = tmpBlue[x + idx] * Loss;
                                    }
                                }
                                else
                                {
                                    tmp1Data[idx1 + newX] = tmp1Data[idx1 + newX] + Loss * tmpData[x + idx];
                                    if (mI1.IsColor && this.isColor)
                                    {
                                        tmp1Red[idx1 + newX] = tmp1Red[idx1 + newX] + Loss * tmpRed[x + idx];
                                        tmp1Green[idx1 + newX] = tmp1Green[idx1 + newX] + Loss * tmpGreen[x + idx];
                                        tmp1Blue[idx1 + newX] = tmp1Blue[idx1 + newX] + Loss * tmpBlue[x + idx];
                                    }
                                }
                                // After each cell the remaining weight shrinks by the share just
                                // used, and the next share is capped at one full pixel. The walk
                                // also stops at mI1's right edge.
                                newX = newX + 1;
                                Weight = Weight - Loss;
                                Loss = Weight;
                                if (Loss > 1) Loss = 1;
                                if (Weight <= 0) break;
                            }
                            break;

                    }
                }
            }
            // Copy restarts the stack count. Every other two-image operation adds one to it.
            if (type == mathType.Copy)
            {
                combImageCnt = 1;
                maxIntensity = mI1.MaxIntensity;
            }
            else
            {
                combImageCnt++;		// incrment stacked image counter 
            }
            bmpValid = false;
        }
        /// <summary>
        /// Counts two-image math calls since the last Copy.
        /// </summary>
        int combImageCnt = 1;
        /// <summary>
        /// Each init method overwrites its field without freeing it, so callers check for a zero
        /// pointer first. Marshal.AllocHGlobal memory is not cleared, hence the explicit zero loop.
        /// </summary>
        unsafe void initImageDataRaw()
        {
            imageDataRaw = Marshal.AllocHGlobal(height * pitch * 8);
            double* tmpRaw = (double*)imageDataRaw.ToPointer();
            for (int i = 0; i < height * pitch; i++)
                tmpRaw[i] = 0;
        }
        unsafe void initImageData()
        {
            imageData = Marshal.AllocHGlobal(height * pitch * 8);
            double* tmpData = (double*)imageData.ToPointer();
            for (int i = 0; i < height * pitch; i++)
                tmpData[i] = 0;
        }
        unsafe void initImageDataWei()
        {
            imageDataWei = Marshal.AllocHGlobal(height * pitch * 8);
            double* tmpWei = (double*)imageDataWei.ToPointer(); ;
            for (int i = 0; i < height * pitch; i++)
                tmpWei[i] = 0;
        }
        /// <summary>
        /// All three colour planes are replaced together, whichever one was missing.
        /// </summary>
        unsafe void initImageDataColor()
        {
            imageDataRed = Marshal.AllocHGlobal(height * pitch * 8);
            imageDataGreen = Marshal.AllocHGlobal(height * pitch * 8);
            imageDataBlue = Marshal.AllocHGlobal(height * pitch * 8);
            double* tmpRed = (double*)imageDataRed.ToPointer();
            double* tmpGreen = (double*)imageDataGreen.ToPointer();
            double* tmpBlue = (double*)imageDataBlue.ToPointer();

            for (int i = 0; i < height * pitch; i++)
            {
                tmpRed[i] = 0;
                tmpGreen[i] = 0;
                tmpBlue[i] = 0;
            }
        }
        #region OldRoutines
        public void math(mathType type, double X)
        {
            math(type, X, false);
        }
        /// <summary>
        /// Applies a scalar X to every plane that exists (luminance, colour, raw and weight), or
        /// runs one of the reconstructions. Comb, ColorNTSC and ColorHoot ignore X.
        /// </summary>
        public unsafe void math(mathType type, double X, bool raw)
        {
            double* tmpRed = null;
            double* tmpGreen = null;
            double* tmpBlue = null;
            double* tmpRaw = null;
            // These sums are used only when colorBalNextImage is set, to derive the colour balance
            // scales after the loop.
            double redSum = 0, greenSum = 0, blueSum = 0, balCount = 0;
            // The 3x3 neighbour offsets use Width as the row stride and are rebuilt when Width
            // changes.
            if (adjPix == null || adjPix[1] != -Width)
                adjPix = new int[] {-(Width + 1), -Width, -(Width - 1), -1, 0, 1, Width - 1, Width, Width + 1};
            // Luminance is always ensured. Colour planes are allocated only if the image is
            // already colour.
            if (imageData == IntPtr.Zero) initImageData();
            if (isColor)
            {
                if (imageDataRed == IntPtr.Zero)
                    initImageDataColor();
            }
            double* tmpData = (double*)ImageData.ToPointer();
            if (isColor)
            {
                tmpRed = (double*)ImageDataRed.ToPointer();
                tmpGreen = (double*)ImageDataGreen.ToPointer();
                tmpBlue = (double*)ImageDataBlue.ToPointer();
            }
            if (hasRaw())
            {
                tmpRaw = (double*)ImageDataRaw.ToPointer();
            }
            else if (raw)
            {
                raw = false;
            }
            double* w = null;
            bool hasWei = true;
            if (imageDataWei != IntPtr.Zero)
            {
                w = (double*)ImageDataWei.ToPointer();
            }
            else
                hasWei = false;
            // Used as the bound on neighbour indices in ColorHoot, which works in width-based
            // offsets.
            int picSize = height * width;

            for (int j = 0; j < height; j++)
            {
                int i = j * pitch;
                for (int x = 0; x < width; x++)
                {
                    switch (type)
                    {
                        case mathType.Add:
                            {
                                tmpData[x + i] += X;
                                if (isColor)
                                {
                                    tmpRed[x + i] += X;
                                    tmpGreen[x + i] += X;
                                    tmpBlue[x + i] += X;
                                }
                                if (hasRaw()) tmpRaw[x + i] += X;
                                if (hasWei) w[x + i] += X;
                                break;
                            }
                        case mathType.Sub:
                            tmpData[x + i] -= X;
                            if (isColor)
                            {
                                tmpRed[x + i] -= X;
                                tmpGreen[x + i] -= X;
                                tmpBlue[x + i] -= X;
                            }
                            if (hasRaw()) tmpRaw[x + i] -= X;
                            if (hasWei) w[x + i] -= X;
                            break;
                        case mathType.Mul:
                            tmpData[x + i] *= X;
                            if (isColor)
                            {
                                tmpRed[x + i] *= X;
                                tmpGreen[x + i] *= X;
                                tmpBlue[x + i] *= X;
                            }
                            if (hasRaw()) tmpRaw[x + i] *= X;

                            if (hasWei) w[x + i] *= X;
                            break;
                        case mathType.Div:
                            tmpData[x + i] /= X;
                            if (isColor)
                            {
                                tmpRed[x + i] /= X;
                                tmpGreen[x + i] /= X;
                                tmpBlue[x + i] /= X;
                            }
                            if (hasRaw()) tmpRaw[x + i] /= X;
                            if (hasWei) w[x + i] /= X;
                            break;
                        case mathType.Copy:
                            tmpData[x + i] = X;
                            if (isColor)
                            {
                                tmpRed[x + i] = X;
                                tmpGreen[x + i] = X;
                                tmpBlue[x + i] = X;
                            }
                            if (hasRaw()) tmpRaw[x + i] = X;
                            if (hasWei) w[x + i] = X;
                            break;
                        case mathType.Comb:
                            // Monochrome images keep their luminance unchanged.
                            if (!isColor) break;
                            tmpData[x + i] = (tmpRed[x + i] + tmpGreen[x + i] + tmpBlue[x + i]) / 3;
                            break;

                        // Needs the raw plane and the colour planes. Each pixel averages its 3x3
                        // raw neighbours by the category pixColPos assigns them, then derives red,
                        // green and blue from the four averages.
                        case mathType.ColorHoot:
                        {   // hoot mode
                            int index = x + i;
                            int mod2 = (x + 1) % 2;
                            int mod4 = (j + 2) % 4;
                            double val_c = 0;
                            double val_g = 0;
                            double val_m = 0;
                            double val_y = 0;
                            int count_c = 0;
                            int count_g = 0;
                            int count_m = 0;
                            int count_y = 0;

                            int otherIdx;
                            for (int zz = 0; zz < 9; zz++) // interpolate missing color
                            {
                                otherIdx = index + adjPix[zz];
                                if (otherIdx >= 0 && otherIdx < picSize)
                                {
                                    // In the first and last columns the left or right neighbour
                                    // column is skipped, so those sites do not wrap onto the
                                    // adjacent row. Above and below the image are cut off by the
                                    // picSize range test.
                                    if (x == 0 && (zz == 0 || zz == 3 || zz == 6))
                                    {
                                    }
                                    else if (x == width - 1 && (zz == 2 || zz == 5 || zz == 8))
                                    {
                                    }
                                    else 
                                    switch (pixColPos[mod4, mod2, zz])
                                    { // Add the values of each subpixel type 
                                        case pixCol.Cy:  // Cyan
                                            val_c += tmpRaw[otherIdx];
                                            count_c++;
                                            break;
                                        case pixCol.G:  // Green
                                            val_g += tmpRaw[otherIdx];
                                            count_g++;
                                            break;
                                        case pixCol.Mg:  // Magenta
                                            val_m += tmpRaw[otherIdx];
                                            count_m++;
                                            break;
                                        case pixCol.Ye:  // Yellow
                                            val_y += tmpRaw[otherIdx];
                                            count_y++;
                                            break;
                                    }
                                }
                            }

                            // normalize
                            val_c /= count_c; val_g /= count_g; 
                            // Each category average divides by its own count. A category with no
                            // neighbours gives NaN, as doubles do.
                            val_m /= count_m; val_y /= count_y;

                            // sum the conjugates
                            double val_lum = val_m + val_y + val_g + val_c;

                            // back out each sensor value
                            if (colorBalNextImage)
                            {
                                // With all four averages at 100, the sum is 400, giving red (400 -
                                // 200) / 2 = 100, green 150 and blue 100.
                                redSum += (tmpRed[index] = (val_lum - 2 * val_c) / 2.0);
                                greenSum += (tmpGreen[index] = 1.5 * val_g);
                                blueSum += (tmpBlue[index] = (val_lum - 2 * val_y) / 2.0);
                                tmpData[index] = (tmpRed[index] + tmpGreen[index] + tmpBlue[index]) / 3;
                                balCount++;
                            }
                            else
                            {
                                // In normal runs, red and blue are divided by the balance scales
                                // measured on an earlier image.
                                tmpRed[index] = (val_lum - 2 * val_c) / 2.0 / redGreenScl;
                                tmpGreen[index] = 1.5 * val_g;
                                tmpBlue[index] = (val_lum - 2 * val_y) / 2.0 / blueGreenScl;
                                tmpData[index] = (tmpRed[index] + tmpGreen[index] + tmpBlue[index]) / 3;
                            }
                        }
                        break;
                        // Needs the raw plane and colour planes. k10 averages a 2x2 block as
                        // luminance, U and V are halved differences between neighbouring column
                        // pairs, and the result converts to RGB with the usual YUV coefficients.
                        case mathType.ColorNTSC:
                        {
                            int index = x + i;
                            double k10;
                            int idx10, idx00, idx01, idx20, idx21, idx30, idx31;

                            // The condition reduces to j >= 4. Those rows look up to three rows
                            // above, and rows 0 to 3 look below instead.
                            if (j >= 4 && x >= 1 || (x == 0 && j >= 4))
                            {
                                // From column 1 on, the block pairs each site with the column to
                                // its left. Column 0 uses the column to its right.
                                if (j >= 4 && x >= 1)
                                {
                                    idx10 = x + i - 1;
                                    idx00 = x + i - width;
                                    idx01 = x + i - width - 1;
                                    idx20 = x + i - width * 2;
                                    idx21 = x + i - width * 2 - 1;
                                    idx30 = x + i - width * 3;
                                    idx31 = x + i - width * 3 - 1;
                                }
                                else
                                {
                                    idx10 = x + i + 1;
                                    idx00 = x + i - width;
                                    idx01 = x + i - width + 1;
                                    idx20 = x + i - width * 2;
                                    idx21 = x + i - width * 2 + 1;
                                    idx30 = x + i - width * 3;
                                    idx31 = x + i - width * 3 + 1;
                                }
                                k10 = (tmpRaw[index] + tmpRaw[idx10] +
                                       tmpRaw[idx00] + tmpRaw[idx01]) / 4;

                                // Rows where j % 4 is 0 or 3 take V from the current row pair and
                                // U from the two rows further along. The other rows swap them, and
                                // odd columns reverse the sign of both differences.
                                if (x % 2 == 0)
                                { // Red / Green
                                    if (j % 4 == 0 || ((j + 1) % 4 == 0))
                                    {
                                        V = (tmpRaw[index] + tmpRaw[idx00] -
                                            (tmpRaw[idx10] + tmpRaw[idx01]) ) / 2;
                                        U = (tmpRaw[idx20] + tmpRaw[idx30] -
                                            (tmpRaw[idx21] + tmpRaw[idx31]) ) / 2;
                                        U = -U;
                                    }
                                    else
                                    {       // Green / Red
                                        V = (tmpRaw[idx20] + tmpRaw[idx30] -
                                            (tmpRaw[idx21] + tmpRaw[idx31]) ) / 2;
                                        U = (tmpRaw[index] + tmpRaw[idx00] -
                                            (tmpRaw[idx10] + tmpRaw[idx01]) ) / 2;
                                        U = -U;
                                    }
                                }
                                else
                                {             // odd x value
                                    if (j % 4 == 0 || ((j + 1) % 4 == 0))
                                    {
                                        V = (tmpRaw[idx10] + tmpRaw[idx01] -
                                            (tmpRaw[index] + tmpRaw[idx00]) ) / 2;
                                        U = (tmpRaw[idx21] + tmpRaw[idx31] -
                                            (tmpRaw[idx20] + tmpRaw[idx30]) ) / 2;
                                        U = -U;
                                    }
                                    else
                                    {
                                        V = (tmpRaw[idx21] + tmpRaw[idx31] -
                                            (tmpRaw[idx20] + tmpRaw[idx30]) ) / 2;
                                        U = (tmpRaw[idx10] + tmpRaw[idx01] -
                                            (tmpRaw[index] + tmpRaw[idx00]) ) / 2;
                                        U = -U;
                                    }
                                }
                            }
                            else
                            {
                                // Rows 0 to 3 read the three rows below. Here the pattern is
                                // chosen by j % 4 being 3 or 2.
                                if ((x == 0 && j < 4))
                                {
                                    idx10 = x + i + 1;
                                    idx00 = x + i + width;
                                    idx01 = x + i + width + 1;
                                    idx20 = x + i + width * 2;
                                    idx21 = x + i + width * 2 + 1;
                                    idx30 = x + i + width * 3;
                                    idx31 = x + i + width * 3 + 1;
                                }
                                else
                                {
                                    idx10 = x + i - 1;
                                    idx00 = x + i + width;
                                    idx01 = x + i + width - 1;
                                    idx20 = x + i + width * 2;
                                    idx21 = x + i + width * 2 - 1;
                                    idx30 = x + i + width * 3;
                                    idx31 = x + i + width * 3 - 1;
                                }
                                k10 = (tmpRaw[index] + tmpRaw[idx10] +
                                       tmpRaw[idx00] + tmpRaw[idx01]) / 4;

                                if (x % 2 == 0)
                                { // Red / Green
                                    if ((j+1) % 4 == 0 || (j+2) % 4 == 0)
                                    {
                                        V = (tmpRaw[index] + tmpRaw[idx00] -
                                            (tmpRaw[idx10] + tmpRaw[idx01]) ) / 2;
                                        U = (tmpRaw[idx20] + tmpRaw[idx30] -
                                            (tmpRaw[idx21] + tmpRaw[idx31]) ) / 2;
                                        U = -U;
                                    }
                                    else
                                    {       // Green / Red
                                        V = (tmpRaw[idx20] + tmpRaw[idx30] -
                                            (tmpRaw[idx21] + tmpRaw[idx31]) ) / 2;
                                        U = (tmpRaw[index] + tmpRaw[idx00] -
                                            (tmpRaw[idx10] + tmpRaw[idx01]) ) / 2;
                                        U = -U;
                                    }
                                }
                                else
                                {             // odd x value
                                    if ((j+1) % 4 == 0 || (j + 2) % 4 == 0)
                                    {
                                        V = (tmpRaw[idx10] + tmpRaw[idx01] -
                                            (tmpRaw[index] + tmpRaw[idx00]) )/ 2;
                                        U = (tmpRaw[idx21] + tmpRaw[idx31] -
                                            (tmpRaw[idx20] + tmpRaw[idx30]) ) / 2;
                                        U =  - U;
                                    }
                                    else
                                    {
                                        V = (tmpRaw[idx21] + tmpRaw[idx31] -
                                            (tmpRaw[idx20] + tmpRaw[idx30]) )/ 2;
                                        U = (tmpRaw[idx10] + tmpRaw[idx01] -
                                            (tmpRaw[index] + tmpRaw[idx00]) )/ 2;
                                        U = - U;
                                    }
                                }

                            }
                            // For example, k10 = 100, U = 0 and V = 10 give red 111.4, green 94.19
                            // and blue 100. Luminance is the unconverted k10.
                            if (colorBalNextImage)
                            {
                                redSum += (tmpRed[index] = k10 + 1.140 * V);
                                greenSum += (tmpGreen[index] = k10 - 0.395 * U - 0.581 * V);
                                blueSum += (tmpBlue[index] = k10 + 2.032 * U);
                                tmpData[index] = k10;
                                balCount++;
                            }
                            else
                            {
                                tmpRed[index] = (k10 + 1.140 * V) / redGreenScl;
                                tmpGreen[index] = k10 - 0.395 * U - 0.581 * V;
                                tmpBlue[index] = (k10 + 2.032 * U) / blueGreenScl;
                                tmpData[index] = k10;
                            }
                        }
                        break;
                    }
                }
            }
            bmpValid = false;
            // After a balance run, the mean red/green and blue/green ratios become the scales,
            // clamped to 0..2. For example, means of 120, 100 and 80 give scales of 1.2 and 0.8.
            // Other operation types leave the flag set.
            if (colorBalNextImage)
            {
                if (type == mathType.ColorNTSC || type == mathType.ColorHoot)
                {
                    redSum = redSum / balCount;
                    greenSum = greenSum / balCount;
                    blueSum = blueSum / balCount;
                    double Val = redSum / greenSum;
                    double Val1 = blueSum / greenSum;
                    if (Val > 2)
                        redGreenScl = 2;
                    else if (Val < 0)
                        redGreenScl = 0;
                    else
                        redGreenScl = Val;
                    if (Val1 > 2)
                        blueGreenScl = 2;
                    else if (Val1 < 0)
                        blueGreenScl = 0;
                    else
                        blueGreenScl = Val1;
                    colorBalNextImage = false;
                }
            }
        }
        // color balance scales used by the color reconstruction of raw DSI images
        double redGreenScl = 1.0;
        double blueGreenScl = 1.0;
        /// <summary>
        /// Red output of ColorNTSC and ColorHoot is divided by this value unless a balance run is
        /// pending.
        /// </summary>
        public double RedGreenScl
        {
            get
            {
                return redGreenScl;
            }
            set
            {
                redGreenScl = value;
            }
        }
        /// <summary>
        /// Blue output of ColorNTSC and ColorHoot is divided by this value unless a balance run is
        /// pending.
        /// </summary>
        public double BlueGreenScl
        {
            get
            {
                return blueGreenScl;
            }
            set
            {
                blueGreenScl = value;
            }
        }
        bool colorBalNextImage = false;
        /// <summary>
        /// When set, the next ColorNTSC or ColorHoot call writes unscaled colour, measures new
        /// scales and clears the flag.
        /// </summary>
        public bool ColorBalNextImage
        {
            get
            {
                return colorBalNextImage;
            }
            set
            {
                colorBalNextImage = value;
            }
        }
        /// <summary>
        /// True only if every sample is at or above 80% of MaxIntensity, for example 52428 for
        /// 65535. The raw plane is checked when it exists, otherwise the luminance. One darker
        /// pixel makes the result false.
        /// </summary>
        public unsafe bool isSaturated()
        {

            if (imageData == IntPtr.Zero && imageDataRaw == IntPtr.Zero)
                return false;
            double* tmpData;
            if (imageDataRaw == IntPtr.Zero)
                tmpData = (double*)ImageData.ToPointer();
            else
                tmpData = (double*)ImageDataRaw.ToPointer();
            bool Result = true;
            double level = MaxIntensity * 80.0 / 100;
            for (int i = 0; i < Width * Height; i++)
            {
                if (tmpData[i] < level)
                {
                    Result = false;
                    break;
                }
            }
            return Result;
        }
        /// <summary>
        /// Requires equal size, both luminance planes present and every value equal. An image that
        /// is identical but all zero still returns false.
        /// </summary>
        public unsafe bool isSame(ValvinexImage compare)
        {
            if (imageData == IntPtr.Zero || compare.imageData == IntPtr.Zero ||
                Width != compare.Width || Height != compare.Height)
                return false;

            double* tmpData = (double*)ImageData.ToPointer();
            double* tmpCData = (double*)compare.ImageData.ToPointer();
            bool AllBlack = true;
            for (int i = 0; i < Width * Height; i++)
            {
                if (tmpData[i] != tmpCData[i])
                    return false;
                if (tmpData[i] != 0)
                    AllBlack = false;
            }
            if (AllBlack)
                return false;
            return true;
        }
        /// <summary>
        /// Adds every 100th luminance sample truncated to int, 3072 samples for 640 x 480. Overflow
        /// wraps in the default unchecked context.
        /// </summary>
        public unsafe int CheckSum()
        {
            if (imageData == IntPtr.Zero)
                return 0;
            double* tmpData = (double*)ImageData.ToPointer();
            int Result = 0;
            for (int i = 0; i < Width * Height; i+=100)
            {
                Result += (int)tmpData[i];
            }
            return Result;
        }
        /// <summary>
        /// Neighbour offsets in row-major order from top-left to bottom-right, centre at index 4,
        /// matching the last index of pixColPos. The stride is Width, so they fit the planes only
        /// while pitch equals width.
        /// </summary>
        private int[] adjPix;
        /// <summary>
        /// Hold the chroma differences of the last pixel processed by ColorNTSC.
        /// </summary>
        double U;
        double V;
        #endregion
        #region FITSFileMeta
        /// <summary>
        /// Splitting "OBJECT  = 'M31     ' / note" on '=', quote and '/' gives the quoted text as
        /// the third piece, "M31     ", with its padding kept.
        /// </summary>
        public string objectName()
        {
            string TmpO = "";
            string h = cardFor("OBJECT");
            if (h.Length > 0)
            {
                string[] TmpC = h.Split(new char[] { '=', '\'', '/' });
                if (TmpC.Length > 2)
                    TmpO = TmpC[2];
            }
            return TmpO;
        }
        /// <summary>
        /// Same parsing as objectName, applied to the first card containing CTRRA.
        /// </summary>
        public string centerRightAscension()
        {
            string TmpO = "";
            string h = cardFor("CTRRA");
            if (h.Length > 0)
            {
                string[] TmpC = h.Split(new char[] { '=', '\'', '/' });
                if (TmpC.Length > 2)
                    TmpO = TmpC[2];
            }
            return TmpO;
        }
        /// <summary>
        /// Returns the first card that contains the keyword anywhere, so a card that merely
        /// mentions it in its comment also matches. It returns an empty string when nothing matches
        /// or there are no cards.
        /// </summary>
        public string cardFor(string keyWord)
        {
            string TmpO = "";
            if (mHeaderCards == null)
                return TmpO;
            int TmpJ = 0;
            for (; TmpJ < this.mHeaderCards.Length &&
                mHeaderCards[TmpJ].IndexOf(keyWord) < 0; TmpJ++) ;
            if (TmpJ < mHeaderCards.Length)
                TmpO = mHeaderCards[TmpJ];
            return TmpO;
        }
        public double doubleFor(string tag)
        {
            double TmpO = 0;
            string TmpK = this.cardFor(tag);
            if (TmpK.Length > 0)
            {
                string[] TmpC = TmpK.Split(new char[] { '=', '\'', '/' });
                if (TmpC.Length > 1)
                    TmpO = Convert.ToDouble(TmpC[1], System.Globalization.CultureInfo.InvariantCulture);
            }
            return TmpO;
        }
        /// <summary>
        /// Same parsing as objectName, applied to the first card containing CTRDEC.
        /// </summary>
        public string centerDeclination()
        {
            string TmpO = "";
            string h = cardFor("CTRDEC");
            if (h.Length > 0)
            {
                string[] TmpC = h.Split(new char[] { '=', '\'', '/' });
                if (TmpC.Length > 2)
                    TmpO = TmpC[2];
            }
            return TmpO;
        }
        #endregion
        /// <summary>
        /// Ignores its argument and installs an empty card list, so afterwards cardFor finds
        /// nothing and header prints only the FITS heading.
        /// </summary>
        public void getFITSParameters(Csfitsio fits)
        {
            mHeaderCards = new String[0];
        }
    }
}
