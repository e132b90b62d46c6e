namespace Valvinex.Imaging {
	using System;

	public delegate void RedisplayImageHandler(object source, ImageEventArgs eventArgs);
	public delegate void ProcessingCompleteHandler(object source, ImageEventArgs eventArgs);

	/// <summary>
	/// Carries a frame from an imager or a processor to its listeners.
	/// </summary>
	public class ImageEventArgs : EventArgs {
		public ValvinexImage theImage;
		public bool Reprocess;

		public ImageEventArgs(ValvinexImage image) {
			theImage = image;
		}

		public ImageEventArgs(ValvinexImage image, bool reprocess) {
			theImage = image;
			Reprocess = reprocess;
		}
	}

	/// <summary>
	/// A step of the frame processing chains of the imagers and the image manager.
	/// </summary>
	public interface IImageProcessable {
		event RedisplayImageHandler OnRedisplay;
		event ProcessingCompleteHandler OnProcessComplete;
		event Valvinex.Imager.AImager.StatusHandler OnStatus;
		ValvinexImage LastImage { get; }
		int InitProcess();
		void ProcessImage(ref ValvinexImage image, ROI roi);
	}

	/// <summary>
	/// A processor that follows the tracking box and its centroid.
	/// </summary>
	public interface ITrackRegion {
		Centroid Cent { get; set; }
		ROI Roi { get; set; }
	}

	/// <summary>
	/// A telescope that keeps a star on a target location of the frame.
	/// </summary>
	public interface IScopeTracking {
		bool Tracking { get; }
		double TargetDistance { get; }
		void SetTargetLocation(double x, double y);
	}
}
