/*
 * Paces a time-lapse run by alternating an imaging period, in which frames pass through, with a
 * waiting period, in which frames are replaced by null, until an optional total duration runs out.
 * Each frame advances the state. Start arms the first period, and imaging and wait compare the
 * clock with their end times. When a wait ends, every other processor in the shared list is
 * re-initialised before imaging resumes.
 */
using System;
using System.Collections;
using Valvinex.Imager;

namespace Valvinex.Imaging
{
	/// <summary>
	/// Summary description for TimeLapse.
	/// </summary>
	public class TimeLaps : IImageProcessable
	{
		private TimeSpan FrameTime;
		private TimeSpan WaitTime;
		private TimeSpan TotalTime;

		private ArrayList pList;

		public enum state { start=0, imaging, wait, end};
		private state curState;

		private DateTime TotalEndTime;
		private DateTime FrameEndTime;
		private DateTime WaitEndTime;
		private DateTime StartTime;
		
		private ValvinexImage lastImage;

		public event RedisplayImageHandler OnRedisplay;
		public event ProcessingCompleteHandler OnProcessComplete;
		public event Valvinex.Imager.AImager.StatusHandler OnStatus;
		
		public TimeLaps(TimeSpan Frame, TimeSpan Wait, TimeSpan Total, ArrayList List)
		{
			FrameTime = Frame;
			WaitTime = Wait;
			TotalTime = Total;
			pList = List;

			InitProcess();
		}

		public state CurState
		{
			get{return curState;}
		}

		public int InitProcess()
		{
			// A zero total means no limit, marked by DateTime.MinValue; the status then shows
			// elapsed time instead of time remaining.
			if( TotalTime != new TimeSpan(0,0,0))
				TotalEndTime = DateTime.Now + TotalTime;
			else
				TotalEndTime = DateTime.MinValue;
			curState = state.start;

			StartTime = DateTime.Now;
			return 0;
		}

		public void ProcessImage(ref ValvinexImage image, ROI roi)
		{
			switch( curState )
			{
				case state.start:
				{
					FrameEndTime = DateTime.Now + FrameTime;
					curState = state.imaging;
				}break;
				case state.imaging:
				{
					if( DateTime.Now > FrameEndTime )
					{
						WaitEndTime = DateTime.Now + WaitTime;
						// Ends instead of waiting when the next wait would overrun the total; for
						// example, with a 10-minute total, a period ending at 9:45 and a 30-second
						// wait, the wait would end at 10:15, so the run ends.
						if( TotalEndTime != DateTime.MinValue && WaitEndTime > TotalEndTime)
							curState = state.end;
						else
							curState = state.wait;
					}
					else
					{
						if( OnStatus != null )
						{
							TimeSpan timeLeft = FrameEndTime - DateTime.Now;
							TimeSpan totalTimeLeft;
							if( TotalEndTime == DateTime.MinValue )
								totalTimeLeft = DateTime.Now - StartTime;
							else
								totalTimeLeft = TotalEndTime - DateTime.Now;
							// Minutes and Seconds are components rather than totals, so 1 h 5 min
							// shows as 05:00.
							OnStatus(string.Format("Time Laps\nImaging {0}:{1}\nTotal   {2}:{3}",
								timeLeft.Minutes.ToString("00"),
								timeLeft.Seconds.ToString("00"),
								totalTimeLeft.Minutes.ToString("00"),
								totalTimeLeft.Seconds.ToString("00")));
						}

					}
				}break;
				case state.wait:
				{
					if( DateTime.Now > WaitEndTime )
					{
						FrameEndTime = DateTime.Now + FrameTime;
						foreach(IImageProcessable p in pList)
						{
							// The pacer itself is skipped so that its own state and end times are
							// not reset.
							if(!(p is TimeLaps))
							{
								// Any processor that fails to initialise ends the run.
								if(p.InitProcess() != 0)
								{
									curState = state.end;
									goto case state.end;
								}
							}
						}
						curState = state.imaging;
					}
					else
					{
						image = null;
						if( OnStatus != null )
						{
							TimeSpan timeLeft = WaitEndTime - DateTime.Now;
							TimeSpan totalTimeLeft;
							if( TotalEndTime == DateTime.MinValue )
								totalTimeLeft = DateTime.Now - StartTime;
							else
								totalTimeLeft = TotalEndTime - DateTime.Now;
							OnStatus(string.Format("Time Laps\nWaiting {0}:{1}\nTotal   {2}:{3}",
								timeLeft.Minutes.ToString("00"),
								timeLeft.Seconds.ToString("00"),
								totalTimeLeft.Minutes.ToString("00"),
								totalTimeLeft.Seconds.ToString("00")));
						}
					}
				}break;
				case state.end:
				{
					// Completion is raised on every frame that arrives in this state, with null
					// event arguments.
					if( OnProcessComplete != null )
						OnProcessComplete(this,null);
					image = null;
				}break;
			}	//end switch
			// Records what was passed on, which is null for frames dropped while waiting or after
			// the end.
			lastImage = image;
		}

		public ValvinexImage LastImage
		{
			get{return lastImage;}
		}
	}
}
