/*
 * Provides the shared base for camera drivers: it holds exposure, gain, stretch and color
 * settings, most of them as overridable properties, and runs the subclass's imageThread on a
 * background thread. BeginImaging sets the live and abort flags before starting the thread, and
 * AbortImaging clears live and sets abort, then waits for the thread. Both flags are shared
 * between the calling thread and the imaging thread. Finished frames go to subscribers through
 * SendOnNewImage.
 */
using System;
using System.Collections;
using System.Threading;
using System.Windows.Forms;
using Valvinex.Imaging;

namespace Valvinex.Imager
{
	/// <summary>
	/// Base of the imagers: the camera state, the imaging thread and the processor lists that
	/// each frame runs through on its way to OnNewImage.
	/// </summary>
	public abstract class AImager
	{
		public delegate void StatusHandler(string status);
		public delegate void ImageHandler(object sender, ImageEventArgs e);

		public enum ErrorCode {NoError, BadConnection, ImagerError, CommandTimeout};
		public enum ImagerStatusType {OfflineMode, Idle, Imaging, Error};
		public enum ExposureType {None, Timed, AutoExposure};
		public enum ADCtype {Default};

		protected const string NoName = "NoName";

		protected ImagerStatusType imagerStatus = ImagerStatusType.OfflineMode;
		protected bool abort = false;
		protected bool live = false;
		protected double loStretch = 0;
		protected double hiStretch = 255;
		protected double gamma = 1.0;
		protected UserSettings userSettings;
		protected bool isColor = false;
		protected double exposureTime = 0.1;
		protected ExposureType exposureSetting = ExposureType.Timed;
		protected double gain = 1.0;
		protected double offset = 0.5;
		protected bool darkSubEnabled = false;
		protected DarkSub darkSub = new DarkSub();
		protected bool colorBalNextImage = false;
		protected double redGreenScl = 1.0;
		protected double blueGreenScl = 1.0;
		/// <summary>
		/// Starts as an unstarted thread with an empty body, so IsAlive is false and the first
		/// BeginImaging or AbortImaging call needs no null check.
		/// </summary>
		protected Thread myThread = new Thread(new ThreadStart(delegate {}));
		protected string name = "";
		protected bool Mono = false;
		private ADCtype adcSelect = ADCtype.Default;
		private string ccdNumber = "";
		private ArrayList rawImageProcessorList;
		private ArrayList imageProcessorList;

		public event ImageHandler OnNewImage;
		public virtual event StatusHandler OnStatus;

		public abstract string Version { get; }
		public abstract ValvinexImage CurrentImage { get; }
		public abstract void ControlDialog(Form parent);
		public abstract string[] ImagerList();
		public abstract ErrorCode InitImager(string ImagerName);
		protected abstract void imageThread();

		public virtual string Name
		{
			get{return name;}
			set{name = value;}
		}

		public virtual void Dispose()
		{
		}

		public virtual ulong SerialNum
		{
			// Imagers that don't override this report zero.
			get{return 0;}
		}

		public virtual double ExposureTime
		{
			get{return exposureTime;}
			set{exposureTime = value;}
		}

		public virtual ExposureType ExposureSetting
		{
			get{return exposureSetting;}
			set{exposureSetting = value;}
		}

		public virtual double Gain
		{
			get{return gain;}
			set{gain = value;}
		}

		public virtual double Offset
		{
			get{return offset;}
			set{offset = value;}
		}

		public virtual bool IsColor
		{
			get{return isColor;}
		}

		public virtual void disconnect()
		{
		}

		public virtual ADCtype ADCSelect
		{
			get{return adcSelect;}
			set{adcSelect = value;}
		}

		public virtual bool ColorBalNextImage
		{
			get{return colorBalNextImage;}
			set{colorBalNextImage = value;}
		}

		public virtual double RedGreenScl
		{
			get{return redGreenScl;}
			set{redGreenScl = value;}
		}

		public virtual double BlueGreenScl
		{
			get{return blueGreenScl;}
			set{blueGreenScl = value;}
		}

		public virtual string CCDNumber
		{
			get{return ccdNumber;}
			set{ccdNumber = value;}
		}

		public bool DarkSubEnabled
		{
			get{return darkSubEnabled;}
			set{darkSubEnabled = value;}
		}

		/// <summary>
		/// Starts imageThread on a thread of its own: one frame, or frames until AbortImaging
		/// when live.
		/// </summary>
		public void BeginImaging(bool live)
		{
			// A call while a thread is still running is ignored, including its live argument, so a
			// single-frame request can't interrupt a live run.
			if(myThread.IsAlive)
				return;
			this.live = live;
			// Cleared before the new thread starts, so an abort set by an earlier AbortImaging
			// doesn't carry over into this run.
			abort = false;
			imagerStatus = ImagerStatusType.Imaging;
			// A new Thread is made each time because a Thread object that has ended can't be
			// started again.
			myThread = new Thread(new ThreadStart(imageThread));
			// As a background thread, it doesn't keep the process alive at exit.
			myThread.IsBackground = true;
			myThread.Start();
		}

		/// <summary>
		/// Stops the imaging thread and waits up to 3 s for it to end.
		/// </summary>
		public virtual ErrorCode AbortImaging()
		{
			if(myThread.IsAlive)
			{
				live = false;
				abort = true;
				// The Join is skipped when AbortImaging is called from the imaging thread itself,
				// because a thread joining itself would wait forever. From any other thread, if
				// the imaging thread is still running after 3000 ms, CommandTimeout is returned
				// with abort left set.
				if(Thread.CurrentThread != myThread && !myThread.Join(3000))
					return ErrorCode.CommandTimeout;
			}
			return ErrorCode.NoError;
		}

		public virtual bool Abortable
		{
			get{return true;}
		}

		public bool Live
		{
			get{return live;}
		}

		public double LoStretch
		{
			get{return loStretch;}
			set{loStretch = value;}
		}

		public double HiStretch
		{
			get{return hiStretch;}
			set{hiStretch = value;}
		}

		public double Gamma
		{
			get{return gamma;}
			set{gamma = value;}
		}

		protected void SendOnNewImage(object sender, ImageEventArgs e)
		{
			// Copying the event to a local means a handler removed on another thread between the
			// null check and the call can't cause a NullReferenceException.
			ImageHandler handler = OnNewImage;
			if(handler != null)
				handler(sender, e);
		}

		/// <summary>
		/// Processors run on each frame before dark subtraction and colour conversion.
		/// </summary>
		public ArrayList TheRawImageProcessorList
		{
			get{return rawImageProcessorList;}
			// The assignment takes a lock on this instance; the getter takes no lock.
			set{lock(this) rawImageProcessorList = value;}
		}

		/// <summary>
		/// Processors run on each finished frame before it is sent.
		/// </summary>
		public ArrayList TheImageProcessorList
		{
			get{return imageProcessorList;}
			set{lock(this) imageProcessorList = value;}
		}
	}
}
