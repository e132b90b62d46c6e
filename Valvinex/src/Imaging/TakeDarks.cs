/*
 * Drives a camera through a series of exposures to build one averaged dark frame per exposure, as
 * a state machine advanced by each incoming frame. InitProcess sets timed exposure, unity gain and
 * neutral colour scales, remembering the settings it changes. It also prepares the dark directory
 * and can delete earlier darks. The findOffset state then nudges the camera offset until the
 * darkest histogram value sits near a floor. ExposureSettle and Acquire sum NumPerExp frames.
 * Acquire then averages them, subtracts the minimum, saves the result and steps the exposure up
 * until it passes LastExp, at which point the saved exposure is restored and completion is
 * reported.
 */
using System;
using System.IO;
using Valvinex.Imager;

namespace Valvinex.Imaging
{
	/// <summary>
	/// Summary description for TakeDarks.
	/// </summary>
	public class TakeDarks : IImageProcessable
	{
        public string Name;
		private Histogram histo;
		public AImager Imager;
		private double firstExp;
		private double lastExp;
		private bool deleteExisting = false;
		public int NumPerExp;
		private double currExp;
		private double restoreExp;
		private int currNum;
		private int settleCount;
		private ExposureInc expInc;
		private DateTime lastTime;
		
		public string ImagerName="";


		/// <summary>
		/// Processing stage; each incoming frame can move it on, and Idle ignores further frames.
		/// </summary>
		private enum states
		{
			findOffset=0,
			ExposureSettle,
			Acquire,
			Done,
			Idle
		}
		private states currState;

		private ValvinexImage currDarkFrame;

		private UserSettings userSettings;

		public event RedisplayImageHandler OnRedisplay;
		public event ProcessingCompleteHandler OnProcessComplete;
		public event Valvinex.Imager.AImager.StatusHandler OnStatus;
	
		public override string ToString()
		{
			if( Name != null )
				return Name;
			else
				return base.ToString();
		}

		public ValvinexImage LastImage
		{
			get{return currDarkFrame;}
		}
		
		public TakeDarks(AImager im, double First, double Last, int Num)
		{
			expInc = new ExposureInc();
			expInc.IncVal = 0.5;
			histo = new Histogram();
			this.Imager = im;
			this.FirstExp = First;
			this.LastExp = Last;
			this.NumPerExp = Num;
		}

		public TakeDarks(AImager im)
		{
			
			expInc = new ExposureInc();
			expInc.IncVal = 0.5;
			histo = new Histogram();
			this.Imager = im;
			this.FirstExp = 1.0;
			this.LastExp = 30.0;
			this.NumPerExp = 5;
		}

		public double FirstExp
		{
			get{return firstExp;}
			set{firstExp = value;}
		}

		public double LastExp
		{
			get{return lastExp;}
			set{lastExp = value;}
		}

		public bool DeleteExisting
		{
			get{return deleteExisting;}
			set{deleteExisting = value;}
		}

		public int InitProcess()
		{
			userSettings = new UserSettings();
			
			currExp = this.FirstExp;
			currNum = 0;
			settleCount = 0;
			currState = states.findOffset;
			// oFact scales each offset step and shrinks as adjustments are made, which bounds how
			// long the offset search runs.
			oFact = 1.0;
			this.Imager.ExposureSetting = AImager.ExposureType.Timed;
			// The current exposure is kept so that it can be put back once all darks are taken.
			restoreExp = this.Imager.ExposureTime;
			this.Imager.ExposureTime = 1.0;
			this.Imager.Gain = 1.0; // can only do Darks for 100%
			saveRed = this.Imager.RedGreenScl;
			saveBlue = this.Imager.BlueGreenScl;
			this.Imager.RedGreenScl= 1.0;
			this.Imager.BlueGreenScl = 1.0;

			if(Directory.Exists(userSettings.DarkDir) == false)
				Directory.CreateDirectory(userSettings.DarkDir);
			
			if( deleteExisting == true)
			{
				//Delete all existing darks first
				DirectoryInfo deleteDir = new DirectoryInfo(userSettings.DarkDir);
				// Matches ImagerName, then "Dark", then anything, then the Fits3P extension, which
				// is the pattern genFileName produces.
				string filter = string.Format("{0}Dark*{1}",ImagerName, ValvinexImage.FileTypeExt(ValvinexImage.FileType.Fits3P));
				FileInfo[] files = deleteDir.GetFiles(filter);
				foreach( FileInfo file in files)
				{
					File.Delete(file.FullName);
				}
			}
			
			lastTime = DateTime.Now;
			histo.InitProcess();
			return 0;
		}

		public void ProcessImage(ref ValvinexImage image, ROI roi)
		{
			int floor;
			switch(currState)
			{
				case states.findOffset:
				{

                    
					histo.ProcessImage(ref image, null);
					double offset = Imager.Offset;
					// The target band for the darkest histogram value is floor to twice floor:
					// 2000 to 4000 when MaxIntensity exceeds 256, otherwise 15 to 30.
					if( image.MaxIntensity > 256 )
						floor = 2000;
					else
						floor = 15;
					if( (histo.MinMonoTableValue < floor || histo.MinMonoTableValue > floor*2) )
					{
						// Adjustment stops once the offset reads zero or oFact has dropped to 0.5,
						// and the run moves on with the offset as it stands.
						if( offset != 0.0 && oFact > 0.5)
						{
							// A minimum of zero gives no measure of the distance below the floor,
							// so the offset rises by a fixed 0.1.
							if( histo.MinMonoTableValue == 0 )
							{
								offset += .1;
							}
                              				else
                                                        {
                                                            offset += (floor - histo.MinMonoTableValue)/image.MaxIntensity * oFact;
                                                        }
							// oFact is lowered only when the brightest histogram value is
							// non-zero.
							if( oFact > 0.5 && histo.MaxMonoTableValue != 0 )
								oFact -= .10;
							if( offset < 0.0 )
								offset = 0.0;
							Imager.Offset = offset;
							if( OnStatus != null )
								OnStatus("Adj offset:"+offset.ToString("F3"));
						}
						else
						{
							// The offset search is over: switch to the first dark exposure and
							// restore the colour scales saved by InitProcess.
							currState = states.ExposureSettle;
							Imager.ExposureTime = currExp;
							Imager.RedGreenScl = saveRed;
							Imager.BlueGreenScl = saveBlue;
							lastTime = DateTime.Now;
							if( OnStatus != null )
								OnStatus("Dark Frame :1");	
						}
					}
					else
					{
						currState = states.ExposureSettle;
						Imager.ExposureTime = currExp;
						Imager.RedGreenScl = saveRed;
						Imager.BlueGreenScl = saveBlue;
						lastTime = DateTime.Now;
						if( OnStatus != null )
							OnStatus("Dark Frame :1");
					}
				 }break;
				case states.ExposureSettle:
				{
					if( settleCount > 0 )
						settleCount--;
					
					this.Imager.ExposureTime = this.currExp;
					// This frame becomes the first of the stack, so the count starts at 1; with
					// NumPerExp 1 it goes straight on to averaging.
					currNum = 1;
					
					//create a dark frame in memory first
					if( currDarkFrame == null )
						currDarkFrame = new ValvinexImage(image.Width, image.Height, image.Width);
					currDarkFrame.math(ValvinexImage.mathType.Copy,image,0,0);
					currDarkFrame.MaxIntensity = image.MaxIntensity;
					currState = states.Acquire;
					if( OnStatus != null )
						OnStatus("Dark Frame :"+(currNum+1).ToString());	
					if( currNum != NumPerExp )
						break;
					goto case states.Acquire;
					
				}
				case states.Acquire:
				{
					if( currNum == NumPerExp )
					{
						//stack all the dark frames we have taken and average
						currDarkFrame.math(ValvinexImage.mathType.Div, currNum , false);
						
						//create a histogram
						histo.InitProcess();
						histo.ProcessImage(ref currDarkFrame,null);
									
                        // Removes the darkest histogram value of the averaged frame before it is
                        // saved.
                        currDarkFrame.math(ValvinexImage.mathType.Sub, histo.MinMonoTableValue, false);
                        currDarkFrame.theStats = image.theStats;
                        currDarkFrame.theStats.numStacked = currNum;

						//save file
						string fileName = genFileName();
						currDarkFrame.SaveToFile(fileName, ValvinexImage.FileType.FitsRaw, false);
						if( OnStatus != null )
							OnStatus("Saving :" + Path.GetFileName(fileName));
						//increment to next exposure and loop
						
						double nextExp = expInc.incExp(currExp); 
						// Keeps stepping while the next exposure is at most halfway from LastExp
						// to the step after it. It stops when incExp returns the same value.
						if( nextExp <= (lastExp + (expInc.incExp(lastExp)-lastExp)/2) && nextExp != currExp )
						{
							this.Imager.ExposureTime = currExp = nextExp;
							if( OnStatus != null )
								OnStatus("Exposure :"+currExp.ToString("F2"));	
							
							//initalize current dark frame
							currDarkFrame = new ValvinexImage(image.Width,image.Height,image.Width);
							currNum = 0;
							settleCount = 0;

							currState = states.ExposureSettle;
							break;
						}
						else
						{
							//restore exposure
							this.Imager.ExposureTime = restoreExp;

							if( OnStatus != null )
								OnStatus("Dark Frames Done");

							if( OnProcessComplete != null )
								OnProcessComplete(this, new ImageEventArgs(currDarkFrame));
							this.currState = states.Idle;
							break;
						}
					}
					else
					{
						// Frames are summed here, and the division waits until NumPerExp frames
						// are in.
						currDarkFrame.math(ValvinexImage.mathType.Add, image, 0, 0, true);
						currNum++;
						if( currNum == NumPerExp )
							goto case states.Acquire;
						if( OnStatus != null )
							OnStatus("Dark Frame :"+(currNum+1).ToString());
						break;
					}
					
				}
			}
		}
		private string genFileName()
		{
			// The path is DarkDir, a backslash, ImagerName, "Dark", the exposure and the
			// extension; an exposure of 2.5 formats as "002.5_".
			return string.Format("{0}\\{1}Dark{2}{3}",userSettings.DarkDir,ImagerName,currExp.ToString("000.0_"),ValvinexImage.FileTypeExt(ValvinexImage.FileType.Fits3P));
		}
		private void sendStatus(string stat)
		{
			if(this.OnStatus != null)
				OnStatus(stat);
		}

		private double saveRed;
		private double saveBlue;
		/// <summary>
		/// Factor applied to each offset step; InitProcess sets it to 1.0 and each counted
		/// adjustment lowers it by 0.1.
		/// </summary>
		private double oFact;	
	}
}
