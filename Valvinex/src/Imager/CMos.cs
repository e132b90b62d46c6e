/*
 * Drives a camera through a native library and presents it as an AImager. The constructor reads
 * the API version, revision, date and description, and sets ready only when the version fits the
 * supported range. InitImager connects from offline mode and turns each control's range into an
 * offset and scale; Gain and Offset use these to map between a 0 to 1 value and the camera's raw
 * units. imageThread loops while live, filling two alternating image objects from the native
 * buffer and waiting out repeated or settling frames. It then runs the raw processors, dark
 * subtraction and the normal processors before raising the new-image event.
 */
#define CAmote
using System;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using System.Threading;
using Valvinex.Imaging;

namespace Valvinex.Imager
{
	/// <summary>
	/// CMos implementation of the IImager Interface
	/// </summary>
	public partial class CMos :AImager
	{

		/// <summary>
		/// Together with maxVersionSupported this forms an inclusive range, so with both at 1 the
		/// constructor accepts API version 1 only.
		/// </summary>
		private static readonly uint minVersionSupported = 1;
		private static readonly uint maxVersionSupported = 1;

		// these are from cmosImager.h enum CONTROLS
		enum Control {Offset=0, Gain, Binning, ROI, Exposure, ControlDialog, ResolutionDialog };
		//
		// DLL stuff
		//
		const string dll="cmosImagerMFC.dll";

		// version information
		//
		// get API version
		[DllImport(dll)]
		static extern uint GetApiVersion();

		// get API revision
		[DllImport(dll)]
		static extern uint GetApiRevision();

		// get additional info on API and hardware implementation
		[DllImport(dll)]
		static extern unsafe bool GetApiDate(sbyte*  buffer,
			uint bufLeng, uint* copied);
		[DllImport(dll)]
		static extern unsafe bool GetApiDescription(sbyte*  buffer,
			uint bufLeng, uint* copied);
		//
		// Fundamental functions
		//

		//
		// probe for hardware
		//connect directly
		[DllImport(dll)]
		static extern uint InitImagerDirect();

		// shutdown hardware
		[DllImport(dll)]
		static extern void ShutdownImager();

		// get image from the hardware
		[DllImport(dll)]
		static extern unsafe uint GetImage(ulong* buffer, uint* width, 
			uint* height, uint* bpp);
		// get/set control values
		[DllImport(dll)]
		static extern unsafe bool GetImagerControl( uint control, int* val,
			sbyte* auto);
		[DllImport(dll)]
		static extern bool SetImagerControl( uint control, int val,
			sbyte  auto);

		// get information about limits of control values
		[DllImport(dll)]
		static extern unsafe bool GetImagerControlRange( uint control, int* min,
			int* max);


		/// <summary>
		/// Backing delegate for OnStatus. Synchronized accessors lock on this instance, the same
		/// monitor imageThread takes around its processor lists, so subscribing waits while a
		/// processor chain is running.
		/// </summary>
		AImager.StatusHandler statusHandler;
		public override event AImager.StatusHandler OnStatus
		{
			[System.Runtime.CompilerServices.MethodImpl(
				System.Runtime.CompilerServices.MethodImplOptions.Synchronized )]
			add{ statusHandler += value; }
			[System.Runtime.CompilerServices.MethodImpl(
				System.Runtime.CompilerServices.MethodImplOptions.Synchronized )]
			remove{ statusHandler -= value; }
		}


		public override string Name
		{
			get{ return "LANRITOR"; }
		}

		/// <summary>
		/// Set only by the constructor, and only when both the version and revision queries
		/// succeeded and the version is in range.
		/// </summary>
		bool ready;
		public bool Ready{get{return ready;}}

		uint version;
		uint revision;
		string date;
		string description;

		public uint Revision{get{return revision;}}
		public string Date{get{return date;}}
		public string Description{get{return description;}}

		// these are conversion constants to convert values to imager units
		// *G means gain conversion
		// *O means offset conversion
		// *Fac is the factor to scale the argument
		// *Os is the offset to add to the scaled argument to get the imager argument
		private double gainOs;
		private double gainFac;
		private double offsetOs;
		private double offsetFac;
		private double expOs;
		private double expFac;


		/// <summary>
		/// Restores the identification fields to their defaults, so a native query that fails in
		/// the constructor leaves blanks and a version of 0, which keeps ready false.
		/// </summary>
		void InitMembers(bool constructing)
		{
			ready = false;
			version = 0;
			revision = 0;
			date = "";
			description = "";
			isColor = true;
		}

		/// <summary>
		/// Two frame slots that imageThread alternates between; cI is the slot holding the newest
		/// frame, which CurrentImage returns.
		/// </summary>
		Valvinex.Imaging.ValvinexImage []currentImage = null;
		/// <summary>
		/// Holds the checksum of the last delivered frame, not an image; imageThread compares new
		/// frames against it to spot a repeat.
		/// </summary>
		int lastImage;
		int cI;

		System.DateTime lastTime = System.DateTime.Now;
		/// <summary>
		/// Count of changed frames imageThread still has to discard after a long exposure is set;
		/// the ExposureTime setter sets it to 6.
		/// </summary>
		int skipImage = 0;

		public CMos()
		{
			userSettings = new UserSettings();
			InitMembers(true);

			// The wrappers catch exceptions, so a missing or failing native library gives false
			// here instead of throwing, and ready stays false.
			bool fineV = CallGetApiVersion(ref version);
			bool fineR = CallGetApiRevision(ref revision);
			CallGetApiDate(ref date, 50);
			CallGetApiDescription(ref description, 100);

			// The nested conditions mean all four must hold: both queries succeeded and
			// minVersionSupported <= version <= maxVersionSupported.
			if(fineV)
				if(fineR)
					if(version >= minVersionSupported)
						if(version <= maxVersionSupported)
							ready = true;
		}
		/// <summary>
		/// Calls the get of the ControlDialog control id. The returned value, the auto flag and
		/// success are all discarded.
		/// </summary>
		public override void ControlDialog(System.Windows.Forms.Form parent)
		{
            bool success = true;
			bool auto;
			int val;

			CallGetImagerControl(ref success, (uint)Control.ControlDialog, out val, out auto);

		}


		/// <summary>
		/// Shuts the hardware down through the wrapper, so an exception from the native library is
		/// swallowed.
		/// </summary>
		public override void Dispose()
		{
			CallShutdownImager();
		}


		public override string Version
		{
			get{
				// The detailed string is built only after a successful version check; otherwise a
				// fixed error text is returned.
				if(ready)
				{
					return "Ver:"+version+" Rev:" + revision + " On:" + date + " What:" + description;
				}
				else
					return "Bad cmosImagerMFC dll";
			}
		}

        public override Valvinex.Imaging.ValvinexImage CurrentImage
        {
            get
            {
                // Null before the first frame arrives, because currentImage is still null.
                return currentImage == null ? null : currentImage[cI];
            }
        }

		public override ulong SerialNum
		{
			get
			{
				return 0;
			}
		}
		public override double ExposureTime
		{	
			get
			{
                return exposureTime;
			}
			set
			{
                // The value is cached in seconds even when offline, so it is sent on the next
                // online set.
                exposureTime = value;
				bool success=true;
				if(imagerStatus != AImager.ImagerStatusType.OfflineMode)
				{
				// imager wants the time in millisec
                    int exp = (int)Math.Round(exposureTime * 1000, 0);
					// The value goes out in milliseconds with the current auto flag: for example,
					// 2.5 s is rounded to 2500. Offline, nothing is sent.
					CallSetImagerControl(ref success, (uint)CMos.Control.Exposure,
						exp, exposureSetting == AImager.ExposureType.AutoExposure );
				    // After a change to more than one second, imageThread keeps refetching until
				    // six frames differ from the last delivered one, so frames still exposed under
				    // the old setting are dropped.
				    if (exposureTime > 1.0)
				        skipImage = 6;
				}
			}
		}

		public override AImager.ExposureType ExposureSetting
		{
			get
			{
			   // The getter reads the camera and updates both exposureTime and exposureSetting. A
			   // raw 2500 ms becomes 2.5 s, rounded to three decimals. A failed query or offline
			   // mode returns the cached setting unchanged.
			   int val;
               bool auto;
               bool success = true;

               if (imagerStatus != AImager.ImagerStatusType.OfflineMode)
               {
                   CallGetImagerControl(ref success, (uint)CMos.Control.Exposure, out val, out auto);
                   if (success)
                   {
                       exposureTime = Math.Round(val / 1000.0, 3);
                       if (auto)
                           exposureSetting = AImager.ExposureType.AutoExposure;
                       else
                           exposureSetting = AImager.ExposureType.Timed;
                   }
               }
               return exposureSetting;
            }
			set
			{
				// Changing the mode sends the cached exposureTime again with the new auto flag, so
				// the time should be set before the mode.
				exposureSetting = value;

                bool success = true;
				if(imagerStatus != AImager.ImagerStatusType.OfflineMode)
				{
				// imager wants the time in millisec
                    int exp = (int)Math.Round(exposureTime * 1000, 0);
                    CallSetImagerControl(ref success, (uint)CMos.Control.Exposure,
						         exp, exposureSetting == AImager.ExposureType.AutoExposure );
				}
			}
		}

		public override double Gain
		{	
			get
			{
                int val;
				bool auto;
				bool success = true;

				if(imagerStatus != AImager.ImagerStatusType.OfflineMode)
				{
					CallGetImagerControl(ref success, (uint)CMos.Control.Gain,
						out val ,out auto);
                    // Inverse of the setter mapping: a raw value equal to the range minimum reads
                    // back as 0 and the maximum as 1. Before InitImager fills gainOs and gainFac
                    // both are zero, so this divides by zero. A failed query keeps the last gain.
                    if (success)
                        gain = (val - gainOs) / gainFac;
				}
                return gain;
			}
			set
			{
                gain = value;
				bool success = true;
				if(imagerStatus != AImager.ImagerStatusType.OfflineMode)
				{
					// Maps the 0 to 1 gain into raw units, and the cast truncates: with a range of
					// 16 to 63, gainOs is 16 and gainFac is 47, so 0.5 gives (int)39.5 = 39.
					CallSetImagerControl(ref success, (uint)CMos.Control.Gain,
                        (int)(gain * gainFac + gainOs) , false);
				}
			}
		}
		public override double Offset
		{	
			get
			{
                int val;
				bool auto;
				bool success = true;

				if(imagerStatus != AImager.ImagerStatusType.OfflineMode)
				{
					CallGetImagerControl(ref success, (uint)CMos.Control.Offset,
						out val,out auto);
                    // Same inverse mapping as Gain, using the offset range that InitImager stores
                    // in offsetOs and offsetFac.
                    if (success)
                        offset = (val - offsetOs) / offsetFac;
				}
                return offset;
			}
			set
			{
                offset = value;
				bool success = true;
				if(imagerStatus != AImager.ImagerStatusType.OfflineMode)
				{
					// Same forward mapping as the Gain setter; the raw offset is offset *
					// offsetFac + offsetOs, truncated toward zero.
					CallSetImagerControl(ref success, (uint)CMos.Control.Offset,
                        (int)(offset * offsetFac + offsetOs), false);
				}
			}
		}

		public override ErrorCode InitImager(string ImagerName)
		{
			bool success = true;

			// Only an offline imager connects. BadConnection means the native call threw, and
			// ImagerError means it returned 0.
			if(imagerStatus == ImagerStatusType.OfflineMode)
			{
				if(!CallInitImagerDirect(ref success))
				{
					return ErrorCode.BadConnection;
				}
				if(!success)
				{
					return ErrorCode.ImagerError;
				}
				imagerStatus = ImagerStatusType.Idle;

                int min, max;
                // Each range becomes an offset (min) and a scale (max - min), so 0 maps to min and
                // 1 maps to max for gain and offset.
                CallGetImagerControlRange(ref success, (uint)CMos.Control.Gain, out min, out max);
                gainOs = min;
                gainFac = max - min;
                CallGetImagerControlRange(ref success, (uint)CMos.Control.Offset, out min, out max);
                offsetOs = min;
                offsetFac = max - min;
                CallGetImagerControlRange(ref success, (uint)CMos.Control.Exposure, out min, out max);
                expOs = min;
                expFac = max - min;

                return AImager.ErrorCode.NoError;
			}
			else 
				if(imagerStatus ==  ImagerStatusType.Error)
				return ErrorCode.ImagerError;	// complete reset needed
				// This return belongs to the outer else: any status other than OfflineMode or
				// Error, such as an imager already connected, reports NoError without
				// reconnecting.
				return ErrorCode.NoError;
		}

        protected override unsafe void imageThread()
        {
            // Runs until live is cleared or abort is set. A failed or aborted native get clears
            // live, which ends the loop after the current pass.
            do
            {
                uint width, height, bpp;
                unsafe
                {
                    void* imagePtr;
                    bool goodGet;
                    goodGet = CallGetImage(out imagePtr, out width, out height, out bpp);

                    if (goodGet && !abort)
                    {
                        // The slots are rebuilt on the first frame and whenever the size changes,
                        // and stretch and gamma go back to 0, 255 and 1.
                        if (currentImage == null || currentImage[0].Width != width || currentImage[0].Height != height)
                        {
                            // new image frames need to be created
                            currentImage = new Valvinex.Imaging.ValvinexImage[2];
                            currentImage[0] = new Valvinex.Imaging.ValvinexImage((int)width, (int)height, (int)width);
                            currentImage[1] = new Valvinex.Imaging.ValvinexImage((int)width, (int)height, (int)width);
                            lastImage = 0;
                            cI = 0;
                            loStretch = 0;
                            hiStretch = 255;
                            gamma = 1;
                        }
                        else
                        {
                            // Flips between the two slots, so the image handed out for the
                            // previous frame is not given new data until the frame after.
                            if (cI == 0)
                                cI = 1;
                            else
                                cI = 0;
                        }


                        // Points the slot at the buffer the native GetImage returned, then stamps
                        // it with the cached exposure and a stack count of 1.
                        currentImage[cI].Format32ImageData = (IntPtr)imagePtr;
                        currentImage[cI].theStats.Exposure = exposureTime;
                        currentImage[cI].theStats.numStacked = 1;
                        currentImage[cI].theStats.camera = "LANRITOR";

                        lastTime = System.DateTime.Now;
                        int tries = 0;
                        // Refetches every 100 ms while the frame repeats the last checksum (a
                        // checksum of 0 never counts as a repeat) or frames are still to be
                        // skipped. Each refetch that differs from the last checksum lowers
                        // skipImage. tries caps this at 10 refetches, about one second, so a
                        // leftover skipImage carries into the next frame.
                        while (((currentImage[cI].CheckSum() != 0 && currentImage[cI].CheckSum() == lastImage) ||
                             skipImage > 0) && tries < 10)
                        {
                            if (abort)
                                break;
                            tries++;
                            Thread.Sleep(100);
                            CallGetImage(out imagePtr, out width, out height, out bpp);
                            currentImage[cI].Format32ImageData = (IntPtr)imagePtr;
                            if (skipImage > 0 && currentImage[cI].CheckSum() != lastImage)
                                skipImage--;
                        }
                        // Records the checksum of the frame about to be delivered for the next
                        // pass's repeat test.
                        lastImage = currentImage[cI].CheckSum();
                        Valvinex.Imaging.ValvinexImage image = currentImage[cI];
                        image.LoStretch = loStretch;
                        image.HiStretch = hiStretch;
                        image.Gamma = gamma;

                        //    RAW Processors
                        if (TheRawImageProcessorList != null && !abort)
                            {
                                // Holds the instance lock while the raw list runs. A processor
                                // that sets image to null stops the chain, and the continue below
                                // then skips delivery and jumps to the loop condition.
                                lock (this)
                                {

                                    foreach (IImageProcessable f in TheRawImageProcessorList)
                                    {
                                        f.ProcessImage(ref image, null);
                                        if (image == null)
                                            break;
                                    }
                                }
                            }
                        if (image == null)
                            continue;
                        // Marks the slot object, not any replacement a raw processor returned, as
                        // monochrome.
                        if (Mono)
                            currentImage[cI].IsColor = false;
                        // dark sub
                        if (darkSubEnabled)
                        {
                            // Dark subtraction runs after the raw processors and before the normal
                            // ones, outside the lock.
                            darkSub.ProcessImage(ref image, null);
                        }
                        // normal processors
                            if (TheImageProcessorList != null && !abort)
                                {
                                    lock (this)
                                    {
                                        foreach (IImageProcessable fit in TheImageProcessorList)
                                        {
                                            fit.ProcessImage(ref image, null);
                                            if (image == null)
                                                break;
                                        }
                                    }
                                }

                        {
                            if (!abort)
                            {
                                ImageEventArgs eArgs = new ImageEventArgs(image);
                                // The image goes out only when no abort is pending; a frame
                                // finished after an abort request is dropped.
                                SendOnNewImage(this, eArgs);
                            }                  
                            
                        }
                    }
                    else
                        live = false;
                }

                Thread.Sleep(0);
            } while (live && !abort);
            // On exit the status, abort and live are reset, so a later start begins from a clean
            // state.
            imagerStatus = ImagerStatusType.Idle;
            abort = false;
            live = false;

        }
		public override string[] ImagerList()
		{
			// only one camera of this kind is supported, so only one name is returned
			string[] strs;

			// Builds the list by calling InitImager, which connects to the hardware as a side
			// effect. A NoError result, including the case of an already-connected imager, yields
			// one fixed name.
			if(InitImager(null) == AImager.ErrorCode.NoError)
			{
				strs = new string[1];
				strs[0] = "LANRITOR1";
			}
			else
				strs = new string[0];
			return strs;
		}

        #region CMos API Calls
        /// <summary>
        /// Returns false only when the native call threw, for example when the DLL can't be loaded.
        /// success separately reports whether InitImagerDirect returned nonzero.
        /// </summary>
        protected bool CallInitImagerDirect(ref bool success)
        {
            bool gtg = true;
            try
            {
                if (CMos.InitImagerDirect() != 0)
                    success = true;
                else
                    success = false;
            }
            catch (System.Exception)
            {
                gtg = false;
            }
            return gtg;
        }
        /// <summary>
        /// Returns false when ShutdownImager throws; the exception itself is discarded.
        /// </summary>
        protected bool CallShutdownImager()
        {

            bool gtg = true;
            try
            {
                CMos.ShutdownImager();
            }
            catch (System.Exception)
            {
                gtg = false;
            }
            return gtg;
        }

        /// <summary>
        /// Same pattern as the other wrappers: the ref argument is left untouched when the call
        /// throws, and the return value says whether the call completed.
        /// </summary>
        protected bool CallGetApiVersion(ref uint version)
        {
            bool gtg = true;
            try
            {
                version = CMos.GetApiVersion();
            }
            catch (System.Exception)
            {
                gtg = false;
            }
            return gtg;
        }

        protected bool CallGetApiRevision(ref uint revision)
        {
            bool gtg = true;
            try
            {
                revision = CMos.GetApiRevision();
            }
            catch (System.Exception)
            {
                gtg = false;
            }
            return gtg;
        }

        protected bool CallSetImagerControl(ref bool success, uint control, int val, bool auto)
        {
            bool gtg = true;
            // The native side takes the auto flag as a signed byte, so true becomes 1 and false
            // becomes 0.
            sbyte sa = unchecked((sbyte)((auto == true) ? 1 : 0));
            try
            {
                // success mirrors the native boolean result; the return value is false only when
                // the call threw.
                if (CMos.SetImagerControl(control, val, sa))
                    success = true;
                else
                    success = false;
            }
            catch (System.Exception)
            {
                gtg = false;
            }
            return gtg;
        }

        public override bool IsColor
        {
            // Read-only here; the value comes from the field that InitMembers sets to true.
            get { return isColor; }
        }
        #endregion
    }
}
