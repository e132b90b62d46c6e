/*
 * Shows frames from an imager in a live picture box, lets the user drag boxes that become tracking
 * regions with centroids, and runs each frame through three processor chains before it is
 * displayed. Frames enter through ImageHandler, which TheImager's setter subscribes. It recentres
 * the regions, runs the pre, take and display chains on currentImage under lock(this), and then
 * hands off to AssignImage, which updates the pictures on the UI thread. A box dragged on the
 * preview window sets a zoom region that both paint handlers use to crop what they draw.
 * CreateImageTab with a null image starts a capture tab, and StopTakingImage stores a copy of the
 * last processed frame under the tab's title. The same lock(this) guards the processor lists and
 * image fields that the imager's thread and the UI share.
 */
using System;
using System.Drawing;
using System.Diagnostics;
using System.Collections;
using System.ComponentModel;
using System.Windows.Forms;
using Valvinex.Imager;
using Valvinex.Imaging;
using Valvinex.Controls;
using Valvinex;
using LANRITOR;
using Crownwood.DotNetMagic.Controls;
using TabPage = Crownwood.DotNetMagic.Controls.TabPage;
using TabControl = Crownwood.DotNetMagic.Controls.TabControl;

namespace Valvinex.Imaging
{
	public partial class ImageManagerControl : System.Windows.Forms.UserControl
	{
		/// <summary>
		/// Read only by SaveImage, which takes its file type and image directory at save time.
		/// </summary>
		private UserSettings settings;
		private System.Windows.Forms.GroupBox groupBox1;
		private System.Windows.Forms.Label QualityLabel;
		private System.Windows.Forms.CheckBox darkSpotCheckBox;
		private System.Windows.Forms.PictureBox livePictureBox;

		public delegate void TrackingStatus(string stat);
		private delegate void AssignImageDelegate();

		private TabPage LiveImageTab;
		private PictureBox previewWindow;
		private StatsDisplay statsDisp;
		private TabControl images;
		private ValvinexImageCollection pics;
		private PictureBoxCollection pBoxes;
		/// <summary>
		/// While true, the paint handlers draw a rubber-band rectangle from ptBeg to ptEnd, and the
		/// next mouse-up turns the drag into a region and clears the flag.
		/// </summary>
		private bool bBlocking;
		private bool bValidBox;
		private Point ptBeg;
		private Point ptEnd;
		private Rectangle rectBox;
		/// <summary>
		/// Ratio of the displayed image's width to the preview window's width, recomputed on each
		/// paint while a zoom region exists.
		/// </summary>
		private double windowScale;
		public Centroid sacCent;
		/// <summary>
		/// Each centroid is created together with its region in MainWindowMouseUp, so a non-null
		/// m_Cent means tracking is active.
		/// </summary>
		private Centroid  m_Cent, m_Cent2;
		public TelescopeControl ScopeControl;

		public event TrackingStatus OnTrackingStatus;

		/// <summary>
		/// curROI and curROI2 are the first and second tracking boxes in image coordinates; pvwROI
		/// is the zoom box in preview-window coordinates.
		/// </summary>
		private ROI curROI, curROI2, pvwROI;
		/// <summary>
		/// Frame being processed; a chain receives it by ref and may replace it or set it to null.
		/// </summary>
		private ValvinexImage currentImage;
		public bool dontTouch = false;
		public bool track = false;
		private bool darkSpot = false;
		public ShftAndComb sac;
		/// <summary>
		/// Last frame that came out of all chains non-null, kept so StopTakingImage has something
		/// to store.
		/// </summary>
		private ValvinexImage lastCurrentImage;
		private RedisplayImageHandler RedisplayHandler;
		private ArrayList takeImageProcessorList;
		private ArrayList theImageProcessorList;
		private ArrayList thePreImageProcessorList;
		private HistogramDisplay hist;
		private ValvinexImage editImage;
		private string selectedImage;
		private bool currentImageSelected;
		public ValvinexImage.FileType FileType;
		private bool liveSelected;
		/// <summary>
		/// Keeps the reference received from the imager even when a chain replaces currentImage,
		/// and is the source for live redisplay.
		/// </summary>
		private ValvinexImage lastImage;
		private TabPage CurrentImageTab;
		public PictureBox CurrentPictureBox;
		Valvinex.Imager.AImager theImager = null;
		/// <summary>
		/// True from CreateImageTab with a null image until StopTakingImage.
		/// </summary>
		private bool TakingImage = false;
		private string CurrentObjName;
		Font defFont;
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;

		/// <summary>
		/// pics and pBoxes are both keyed by the tab name, so a stored image and its picture box
		/// are looked up with the same string.
		/// </summary>
		public ImageManagerControl()
		{
			// This call is required by the Windows.Forms Designer.
			InitializeComponent();

			// add any initialization after the InitializeComponent() call
			this.livePictureBox.MouseDown += new MouseEventHandler(MainWindowMouseDown);
			this.livePictureBox.MouseMove += new MouseEventHandler(MainWindowMouseMove);
			this.livePictureBox.MouseUp += new MouseEventHandler(MainWindowMouseUp);
			this.livePictureBox.Paint += new PaintEventHandler(MainWindowPaint);

			pics = new ValvinexImageCollection();
			pBoxes = new PictureBoxCollection();
			// Only a default; SaveImage overwrites it from the settings before every save.
			FileType = ValvinexImage.FileType.BMP;
			settings = new UserSettings();
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if(components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Component Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.groupBox1 = new System.Windows.Forms.GroupBox();
			this.QualityLabel = new System.Windows.Forms.Label();
			this.darkSpotCheckBox = new System.Windows.Forms.CheckBox();
			this.livePictureBox = new System.Windows.Forms.PictureBox();
			this.groupBox1.SuspendLayout();
			this.SuspendLayout();
			// 
			// groupBox1
			// 
			this.groupBox1.Controls.Add(this.QualityLabel);
			this.groupBox1.Controls.Add(this.darkSpotCheckBox);
			this.groupBox1.Location = new System.Drawing.Point(8, 0);
			this.groupBox1.Name = "groupBox1";
			this.groupBox1.Size = new System.Drawing.Size(624, 40);
			this.groupBox1.TabIndex = 6;
			this.groupBox1.TabStop = false;
			this.groupBox1.Text = "Tracking";
			// 
			// QualityLabel
			// 
			this.QualityLabel.Location = new System.Drawing.Point(144, 16);
			this.QualityLabel.Name = "QualityLabel";
			this.QualityLabel.Size = new System.Drawing.Size(472, 16);
			this.QualityLabel.TabIndex = 5;
			this.QualityLabel.Text = "Quality";
			this.QualityLabel.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			// 
			// darkSpotCheckBox
			// 
			this.darkSpotCheckBox.Location = new System.Drawing.Point(56, 16);
			this.darkSpotCheckBox.Name = "darkSpotCheckBox";
			this.darkSpotCheckBox.Size = new System.Drawing.Size(80, 16);
			this.darkSpotCheckBox.TabIndex = 4;
			this.darkSpotCheckBox.Text = "Dark Spot";
			this.darkSpotCheckBox.CheckedChanged += new System.EventHandler(this.darkSpotCheckBox_CheckedChanged);
			// 
			// livePictureBox
			// 
			this.livePictureBox.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
				| System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right)));
			this.livePictureBox.Cursor = System.Windows.Forms.Cursors.Cross;
			this.livePictureBox.Location = new System.Drawing.Point(0, 48);
			this.livePictureBox.Name = "livePictureBox";
			this.livePictureBox.Size = new System.Drawing.Size(640, 480);
			this.livePictureBox.TabIndex = 7;
			this.livePictureBox.TabStop = false;
			// 
			// ImageManagerControl
			// 
			this.Controls.Add(this.livePictureBox);
			this.Controls.Add(this.groupBox1);
			this.Name = "ImageManagerControl";
			this.Size = new System.Drawing.Size(640, 528);
			this.groupBox1.ResumeLayout(false);
			this.ResumeLayout(false);

		}
		#endregion

		/// <summary>
		/// The setter adds mouse and paint handlers each time it runs and removes none from a
		/// previously assigned box.
		/// </summary>
		public PictureBox PreviewWindow
		{
			get { return previewWindow; }
			set 
			{
				previewWindow = value;
				previewWindow.MouseDown += new MouseEventHandler(PreviewWindowMouseDown);
				previewWindow.MouseMove += new MouseEventHandler(PreviewWindowMouseMove);
				previewWindow.MouseUp += new MouseEventHandler(PreviewWindowMouseUp);
				previewWindow.Paint += new PaintEventHandler(PreviewWindowPaint);
			}
		}

		public StatsDisplay StatsDisp
		{
			set { statsDisp = value;}
		}

		/// <summary>
		/// The setter builds the live tab around this control and makes it visible; it must run
		/// before SelectLive, CreateImageTab or StopTakingImage touch the tab control.
		/// </summary>
		public TabControl Images 
		{
			get { return images; }
			set 
			{
				images = value;

				//
				// LiveImageTab
				//
				this.LiveImageTab = new TabPage(this.Name,this);
				this.LiveImageTab.Name = this.Name;
				this.LiveImageTab.Enabled = true;
				this.LiveImageTab.InactiveBackColor = System.Drawing.Color.Empty;
				this.LiveImageTab.InactiveTextBackColor = System.Drawing.Color.Empty;
				this.LiveImageTab.InactiveTextColor = System.Drawing.Color.Empty;
				this.LiveImageTab.Location = new System.Drawing.Point(4, 22);
				this.LiveImageTab.SelectBackColor = this.BackColor;
				this.LiveImageTab.SelectTextBackColor = System.Drawing.Color.Empty;
				this.LiveImageTab.SelectTextColor = System.Drawing.Color.Empty;
				this.LiveImageTab.Size = new System.Drawing.Size(720, 478);
				this.LiveImageTab.ToolTip = "Live Image";

				this.images.TabPages.Add(this.LiveImageTab);
				this.images.MakePageVisible(this.LiveImageTab);
				this.LiveImageTab.AutoScroll = true;

			}		
		}

		/// <summary>
		/// Does nothing until Images has been set.
		/// </summary>
		public void SelectLive()
		{
			if(this.LiveImageTab !=  null) this.images.SelectedTab = this.LiveImageTab;
		}

		public Centroid Cent 
		{
			get { return m_Cent; }
		}

		public Centroid Cent2 
		{
			get { return m_Cent2; }
		}

		/// <summary>
		/// With a zoom region, the source rectangle is pvwROI scaled into image pixels and
		/// stretched onto the whole client area through the three-point parallelogram of
		/// upper-left, upper-right and lower-left corners. For example, a scale of 3.125 with XMin
		/// 32 and XSize 64 crops image columns 100 to 300.
		/// </summary>
		public void MainWindowPaint(object sender, System.Windows.Forms.PaintEventArgs pea)
		{
			Graphics grfx = pea.Graphics;
			if (livePictureBox.Image != null)
			{
				if (pvwROI != null)
				{
					Point[] destPara = {
										   new Point(0, 0),
										   new Point(this.livePictureBox.ClientSize.Width, 0),
										   new Point(0, this.livePictureBox.ClientSize.Height)
									   };
					// A 1000-wide image over a 320-wide preview gives 3.125.
					this.windowScale = (double)this.livePictureBox.Image.Width / this.previewWindow.ClientSize.Width;
					Rectangle rect = new Rectangle((int) (pvwROI.XMin * this.windowScale), (int) (this.pvwROI.YMin * this.windowScale), (int) (this.pvwROI.XSize * this.windowScale), (int) (this.pvwROI.YSize * this.windowScale));
					grfx.DrawImage(this.livePictureBox.Image, destPara, rect, GraphicsUnit.Pixel);
				}
				else
				{
					grfx.DrawImageUnscaled(this.livePictureBox.Image, 0, 0);
				}
			}

			// A committed region takes precedence over the rubber band of a drag in progress.
			if (curROI != null)
			{
				grfx.DrawRectangle(new Pen(Color.Red), this.Rect(curROI));
			}
			else
			{
				if (this.bBlocking)
					grfx.DrawRectangle(new Pen(Color.Red), this.Rect(ptBeg, ptEnd));
			}

			// The status text is rebuilt and OnTrackingStatus is raised on every paint while a
			// first centroid exists.
			if(this.m_Cent!=null) 
			{
				DrawCent(grfx,this.curROI, this.m_Cent);
				string stat=string.Format("1st Qual : {0}%",this.m_Cent.Quality);
				if(this.m_Cent2!=null) 
				{
					DrawCent(grfx, this.curROI2, this.m_Cent2);
					grfx.DrawLine(Pens.Turquoise,(float)this.m_Cent.XCentroid,(float)this.m_Cent.YCentroid,
						(float)this.m_Cent2.XCentroid,(float)this.m_Cent2.YCentroid);
					stat=string.Format("{0}      2nd Qual : {1}%",stat,this.m_Cent2.Quality);

				}
				else 
				{
					stat = stat + "     In drizzle you can draw another box for de-rotation";
				}

				QualityLabel.Text = stat;
				if(OnTrackingStatus !=null) OnTrackingStatus(stat);
			}
			else 
			{
				QualityLabel.Text = "Draw box around object for tracking";
			}
			//Draw tracking pointers
			if(this.ScopeControl!=null && this.ScopeControl.Tracking) 
			{
				int xstar=(int)this.ScopeControl.AutoTracker.RefX;
				int ystar=(int)this.ScopeControl.AutoTracker.RefY;
				grfx.DrawEllipse(Pens.Gold,xstar-15,ystar-15,30,30);
				grfx.DrawLine(Pens.Gold,xstar,ystar-15,xstar,ystar+15);
				grfx.DrawLine(Pens.Gold,xstar-15,ystar,xstar+15,ystar);
			}
		}

		/// <summary>
		/// Draws a cross through the centroid, clipped to the region's edges; callers pass the
		/// region created together with the centroid.
		/// </summary>
		private void DrawCent(Graphics grfx, ROI roi, Centroid cent) 
		{
			grfx.DrawLine(Pens.GreenYellow,
				new Point((int)(cent.XCentroid),roi.YMin),
				new Point((int)(cent.XCentroid),roi.YMax));

			grfx.DrawLine(Pens.GreenYellow,
				new Point(roi.XMin,(int)(cent.YCentroid)),
				new Point(roi.XMax,(int)(cent.YCentroid)));
		}

		/// <summary>
		/// Uses the same cropping as the live window, applied to the capture tab's picture box.
		/// </summary>
		public void CurrentImagePaint(object sender, System.Windows.Forms.PaintEventArgs pea)
		{
			Graphics grfx = pea.Graphics;
			if (CurrentPictureBox.Image != null)
			{
				if (this.pvwROI != null)
				{
					Point[] destPara = {
										   new Point(0, 0),
										   new Point(this.CurrentPictureBox.ClientSize.Width, 0),
										   new Point(0, this.CurrentPictureBox.ClientSize.Height)
									   };
					// Same scale as the live window, measured against the preview window's width, so
					// previewWindow must be set whenever pvwROI is non-null.
					this.windowScale = (double)this.CurrentPictureBox.Image.Width / this.previewWindow.ClientSize.Width;
					Rectangle rect = new Rectangle((int) (pvwROI.XMin * this.windowScale), (int) (this.pvwROI.YMin * this.windowScale), (int) (this.pvwROI.XSize * this.windowScale), (int) (this.pvwROI.YSize * this.windowScale));
					grfx.DrawImage(this.CurrentPictureBox.Image, destPara, rect, GraphicsUnit.Pixel);
				}
				else
				{
					grfx.DrawImageUnscaled(this.CurrentPictureBox.Image, 0, 0);
				}
			}
		}		

		/// <summary>
		/// Normalises a drag in any direction. For example, a drag from (50,40) to (20,10) gives x
		/// 20, y 10, width 30 and height 30.
		/// </summary>
		private Rectangle Rect(Point ptBeg, Point ptEnd)
		{
			return new Rectangle(Math.Min(ptBeg.X, ptEnd.X), Math.Min(ptBeg.Y, ptEnd.Y), Math.Abs(ptEnd.X - ptBeg.X), Math.Abs(ptEnd.Y - ptBeg.Y));
		}

		private Rectangle Rect(ROI roi)
		{
			return new Rectangle(roi.XMin, roi.YMin, roi.XSize, roi.YSize);
		}

		public ROI MainROI
		{
			get { return curROI; }
		}

		public ROI SecondROI
		{
			get { return curROI2; }
		}

		/// <summary>
		/// Turns a finished drag into a tracking region. The first valid box becomes curROI and any
		/// later one replaces curROI2. A box that is too small, or that starts outside the image,
		/// clears both regions.
		/// </summary>
		public void MainWindowMouseUp(object sender, System.Windows.Forms.MouseEventArgs mea)
		{
			if (bBlocking)
			{
				Graphics grfx = this.livePictureBox.CreateGraphics();
				rectBox = this.Rect(ptBeg, new Point(mea.X, mea.Y));
				grfx.DrawRectangle(new Pen(Color.Red), rectBox);
				grfx.Dispose();
				this.bBlocking = false;
				this.bValidBox = true;
				// The box must be wider and taller than this many pixels. When no frame has
				// arrived yet, 640 by 480 stands in for the image's size.
				int minBoxSize = 5;
				if (((rectBox.Width > minBoxSize) && ( rectBox.Height > minBoxSize)) && (( rectBox.Top < ((this.currentImage != null) ? this.currentImage.Height : 480)) && (rectBox.Left < ((this.currentImage != null) ? this.currentImage.Width : 640))) )
				{
					if (this.curROI ==null)
					{
						this.curROI = new ROI(rectBox.Left, rectBox.Top, rectBox.Right, rectBox.Bottom, (this.currentImage != null) ? this.currentImage.Width : 640, (this.currentImage != null) ? this.currentImage.Height : 480);
						m_Cent = new Centroid();
					} 
					else 
					{
						this.curROI2 = new ROI(rectBox.Left, rectBox.Top, rectBox.Right, rectBox.Bottom, (this.currentImage != null) ? this.currentImage.Width : 640, (this.currentImage != null) ? this.currentImage.Height : 480);
						m_Cent2 = new Centroid();
					}
					// Pushes the new region to the pre chain, then reruns the handler on the
					// current frame so the centroid appears without waiting for the next frame;
					// lock(this) is re-entrant on this thread.
					UpdateTrackRegionsInProcessLists();
					if(this.currentImage!=null)
						this.ImageHandler(null, new ImageEventArgs(this.currentImage, true));
					
				} 
				else 
				{
					// Clears both pairs together so the imager's thread never sees a region
					// without its centroid.
					lock(this) 
					{
						this.curROI = null;
						this.m_Cent = null;
						this.curROI2 = null;
						this.m_Cent2 = null;
						UpdateTrackRegionsInProcessLists();
					}
				}
				this.livePictureBox.Invalidate();
			}
		}

		/// <summary>
		/// Only the first centroid and region are pushed, and only into pre-chain processors that
		/// implement ITrackRegion.
		/// </summary>
		private void UpdateTrackRegionsInProcessLists()
		{
			if (this.thePreImageProcessorList !=null) 
			{
				foreach (object processor in this.thePreImageProcessorList)
				{
					if (processor is ITrackRegion)
					{
						((ITrackRegion) processor).Cent = this.m_Cent;
						((ITrackRegion) processor).Roi = this.curROI;
					}
				}				
			}
		}

		/// <summary>
		/// A committed zoom box hides any drag in progress on the preview window.
		/// </summary>
		public void PreviewWindowPaint(object sender, System.Windows.Forms.PaintEventArgs pea)
		{
			Graphics grfx = pea.Graphics;
			if (this.pvwROI != null)
			{
				grfx.DrawRectangle(new Pen(Color.Red), this.Rect(this.pvwROI));
				return;
			}
			if (this.bBlocking)
			{
				grfx.DrawRectangle(new Pen(Color.Red), this.Rect(ptBeg, ptEnd));
			}
		}

		/// <summary>
		/// The box ends at ptEnd rather than at the mouse-up point. A click without movement gives
		/// an empty size, which clears the zoom so both windows draw unscaled again.
		/// </summary>
		public void PreviewWindowMouseUp(object sender, System.Windows.Forms.MouseEventArgs mea)
		{
			if (this.bBlocking)
			{
				Graphics grfx = this.previewWindow.CreateGraphics();
				rectBox = this.Rect(ptBeg, ptEnd);
				grfx.DrawRectangle(new Pen(Color.Red), rectBox);
				grfx.Dispose();
				this.bBlocking = false;
				this.bValidBox = true;
				if (rectBox.Size.IsEmpty)
				{
					this.pvwROI = null;
				}
				else
				{
					this.pvwROI = new ROI(rectBox.Left, rectBox.Top, rectBox.Right, rectBox.Bottom, (this.currentImage != null) ? this.currentImage.Width : 640, (this.currentImage != null) ? this.currentImage.Height : 480);
				}
				if (this.previewWindow != null)
				{
					this.previewWindow.Invalidate();
				}
				this.livePictureBox.Invalidate();
			}
		}

		/// <summary>
		/// Each processor receives currentImage by ref along with the first region. A null result
		/// ends this chain and also skips the later chains, because every call checks currentImage
		/// on entry.
		/// </summary>
		private void ProcessImage(ArrayList ProcessList) 
		{
			if (ProcessList!=null && this.currentImage!=null) 
			{
				lock(this) 
				{
					foreach(IImageProcessable proc in ProcessList) 
					{
						proc.ProcessImage(ref this.currentImage, this.curROI);
						if(this.currentImage==null)
							break;
					}
				}
			}
		}

		/// <summary>
		/// Setting the property also updates the first centroid at once, while ImageHandler
		/// reapplies the value to both centroids on each frame.
		/// </summary>
		public bool DarkSpot
		{
			get { return this.darkSpot; }
			set { this.darkSpot = value;
				if(this.m_Cent!=null) this.m_Cent.Inverse = this.darkSpot;}
		}

		/// <summary>
		/// Perform track and star selection algorithms
		/// </summary>
		
		public void ImageHandler(object sender, ImageEventArgs e)
		{
			// Runs on the imager's thread; events without an image are ignored.
			if ((e != null) && (e.theImage != null))
			{
				lock (this)
				{
					//Do image evaluation
					//First get the best center position based on error function
					
					this.currentImage= lastImage = e.theImage;
					
					if ((this.m_Cent != null) && (this.curROI!= null))
					{
						this.m_Cent.Inverse = this.darkSpot;
						// Recentres the box on the star. The loop stops once the centroid lies
						// within 0.7 pixels of the box centre or after twelve passes. For example,
						// XMax 140 and XSize 40 give a centre of 120; a centroid at 123.4 is 3.4
						// off, so the box moves to 123 and the loop measures again. A centroid
						// outside the box leaves it in place.
						for(int i=0; ; i++) 
						{
							this.m_Cent.ProcessImage(ref this.currentImage, curROI);
							if( (i > 10) || ((Math.Abs(this.m_Cent.XCentroid - (this.curROI.XMax - this.curROI.XSize/2)) <= .7) &&
								(Math.Abs(this.m_Cent.YCentroid - (this.curROI.YMax - this.curROI.YSize/2)) <= .7))) 
							{
								break;
							}
							if(this.curROI.IsWithin((int)this.m_Cent.XCentroid,(int)this.m_Cent.YCentroid))
								this.curROI.MoveTo((int)this.m_Cent.XCentroid, (int)this.m_Cent.YCentroid);
						}
					}
					//here we recenter the second region...
					if ((this.m_Cent2 != null) && (this.curROI2 != null))
					{
						this.m_Cent2.Inverse = this.darkSpot;
						for(int i=0; ; i++) 
						{
							this.m_Cent2.ProcessImage(ref this.currentImage, curROI2);
							if( (i > 10) || ((Math.Abs(this.m_Cent2.XCentroid - (this.curROI2.XMax - this.curROI2.XSize/2)) <= .7) &&
								 (Math.Abs(this.m_Cent2.YCentroid - (this.curROI2.YMax - this.curROI2.YSize/2)) <= .7))) 
							{
								break;
							}
							if(this.curROI2.IsWithin((int)this.m_Cent2.XCentroid,(int)this.m_Cent2.YCentroid))
								this.curROI2.MoveTo((int)this.m_Cent2.XCentroid, (int)this.m_Cent2.YCentroid);
						}
					}
					
					//Process Image

					ProcessImage(thePreImageProcessorList);
					// The take chain runs after the pre chain and before the display chain.
					ProcessImage(this.TakeImageProcessorList);
					ProcessImage(this.theImageProcessorList);
				
					// A frame dropped by a chain leaves the previous good frame in place.
					if (this.currentImage != null) 
						this.lastCurrentImage = this.currentImage;
					// Called inside the lock; from the imager's thread it only queues itself with
					// BeginInvoke and returns.
					AssignImage();
				}
			}
		}
	
		/// <summary>
		/// Runs on the UI thread. While capturing, it copies the processed frame into the capture
		/// box and titles the tab after the current save file. It then shows the imager's own
		/// current bitmap in the live box.
		/// </summary>
		private void AssignImage() 
		{
			//If background thread checking image, do asynch invoke
			if(this.livePictureBox.InvokeRequired) 
			{
				this.livePictureBox.BeginInvoke(new AssignImageDelegate(this.AssignImage));
				return;
			}


			// Under the frame handler's lock, so the chains are not running on currentImage. The
			// handler only queues this, so it never waits on this thread while it holds the lock.
			lock(this)
			{
				if (this.currentImage != null && this.TakingImage)
				{
					if (this.CurrentPictureBox.Image != null)
					{
						// The old copy is disposed before it is replaced, so each frame holds only
						// one bitmap copy.
						this.CurrentPictureBox.Image.Dispose();
					}

					this.CurrentPictureBox.Image= new Bitmap(currentImage.TheBitmap);
					this.CurrentPictureBox.Size = new System.Drawing.Size(currentImage.Width,currentImage.Height);

					// The take chain's last entry is cast to ContinSave, so while capturing that
					// list must be non-empty and end with one.
					ContinSave contin = (ContinSave)takeImageProcessorList[takeImageProcessorList.Count - 1];
					if (contin != null)
					{
						CurrentImageTab.Font = new Font(CurrentImageTab.Font, CurrentImageTab.Font.Style | FontStyle.Bold);
						this.CurrentImageTab.Title = contin.FileName;
					}
				}

				// The live box gets the imager's current bitmap, not the processed currentImage,
				// on every call.
				this.livePictureBox.Image = theImager.CurrentImage.TheBitmap;
			}
		}

		public ArrayList TakeImageProcessorList
		{
			get {return takeImageProcessorList;}
			set {takeImageProcessorList = value;}
		}

		/// <summary>
		/// Moves the redisplay subscriptions from the old list to the new one under the lock, so no
		/// frame is processed mid-swap.
		/// </summary>
		public ArrayList TheImageProcessorList
		{
			get { return this.theImageProcessorList; }
			set 
			{
				lock(this) 
				{
					if(this.theImageProcessorList!=null) 
					{
						foreach(IImageProcessable proc in this.theImageProcessorList) 
						{
							proc.OnRedisplay -= new RedisplayImageHandler(this.OnRedisplayHandler);
						}
					}
					this.theImageProcessorList = value;
					if(value!=null) 
					{
						foreach(IImageProcessable proc in this.theImageProcessorList) 
						{
							proc.OnRedisplay += new RedisplayImageHandler(this.OnRedisplayHandler);
						}
					}
				}
			}
		}

		/// <summary>
		/// Same subscription handover for the pre chain.
		/// </summary>
		public ArrayList ThePreImageProcessorList
		{
			get { return this.thePreImageProcessorList; }
			set
			{
				lock(this) 
				{
					if(this.thePreImageProcessorList!=null) 
					{
						foreach(IImageProcessable proc in this.thePreImageProcessorList) 
						{
							proc.OnRedisplay -= new RedisplayImageHandler(this.OnRedisplayHandler);
						}
					}
					this.thePreImageProcessorList = value;
					if(value!=null) 
					{
						foreach(IImageProcessable proc in this.thePreImageProcessorList) 
						{
							proc.OnRedisplay += new RedisplayImageHandler(this.OnRedisplayHandler);
						}
					}
				}
			}
		}

		/// <summary>
		/// Adds the processor without subscribing to its redisplay event and without giving it a
		/// tracking region; the region arrives on the next box change.
		/// </summary>
		public void preProcAdd(IImageProcessable iProc)
		{
			lock(this)
			{
				if (this.thePreImageProcessorList == null)
				{
					this.thePreImageProcessorList = new ArrayList();
				}
				this.thePreImageProcessorList.Add(iProc);
			}
		}

		public void preProcRemove(IImageProcessable iProc)
		{
			lock(this)
			{
				if (this.thePreImageProcessorList == null)
				{
					return;
				}
				this.thePreImageProcessorList.Remove(iProc);
			}
		}

		/// <summary>
		/// Matches the live tab, the capture tab's current title while capturing, or a stored
		/// image's key.
		/// </summary>
		public bool DoesControl(string name)
		{
			if (name == this.Name) return true;
			if (TakingImage && (name == CurrentImageTab.Title)) return true;
			if (pics.Contains(name)) return true;
			return false;
		}

		/// <summary>
		/// Records which tab is selected and picks the image for the processor: a stored image by
		/// name, else lastImage for the live tab, else currentImage.
		/// </summary>
		public void dispProcAdd(IImageProcessable iProc, string name)
		{
			selectedImage = name;
			if (selectedImage == this.Name)
				liveSelected = true;
			else
				liveSelected = false;

			// The capture tab goes by its Name or, as DoesControl takes it, by its Title, which
			// AssignImage sets to the file name of each frame.
			if (TakingImage && (selectedImage == CurrentImageTab.Name || selectedImage == CurrentImageTab.Title))
				currentImageSelected = true;
			else
				currentImageSelected = false;

			ValvinexImage pic;
			if (pics.Contains(name))
			{
				editImage = pics[name];
				pic = editImage;
			}
			else if (liveSelected)
			{
				pic = lastImage;
			}
			else
			{
				pic = currentImage;
			}

			lock(this)
			{
				// A histogram is reset, loaded with the image's maximum, stretch and gamma, and
				// run once so it shows the current state.
				if(iProc is HistogramDisplay) 
				{
					hist = (HistogramDisplay) iProc;
					hist.InitProcess();
					if (pic != null) 
					{
						hist.TheMax = (int)pic.MaxIntensity;
						hist.LoStretchNum = (int)pic.LoStretch;
						hist.HiStretchNum = (int)pic.HiStretch;
						hist.Gamma = pic.Gamma;
						hist.ProcessImage(ref pic, null);
					}
				}
				// Only the live or capture tab puts the processor into the per-frame display
				// chain; a stored image is reached through redisplay alone.
				if(liveSelected || currentImageSelected) 
				{
					if(theImageProcessorList == null) 
					{
						theImageProcessorList = new ArrayList();
					}
					theImageProcessorList.Add(iProc);
				}
				iProc.OnRedisplay += new RedisplayImageHandler(OnRedisplayHandler);
			}
		}

		/// <summary>
		/// Also clears liveSelected, so redisplay stops driving the live box until the live tab is
		/// chosen again.
		/// </summary>
		public void dispProcRemove(IImageProcessable iProc)
		{
			lock(this)
			{
				liveSelected = false;
				iProc.OnRedisplay -= new RedisplayImageHandler(OnRedisplayHandler);

				if (theImageProcessorList == null)
				{
					return;
				}
				theImageProcessorList.Remove(iProc);
			}
		}

		/// <summary>
		/// While live or capturing, a redisplay writes the stretch and gamma back to the imager. A
		/// live view that is not streaming, or is abortable, is repainted from lastImage.
		/// Otherwise, when not capturing, the stored image's box under selectedImage shows
		/// editImage.
		/// </summary>
		public void OnRedisplayHandler(object source, ImageEventArgs eventArgs)
		{
			if (eventArgs != null)
			{
				if (liveSelected || TakingImage)
				{
					TheImager.LoStretch = eventArgs.theImage.LoStretch;
					TheImager.HiStretch = eventArgs.theImage.HiStretch;
					TheImager.Gamma = eventArgs.theImage.Gamma;
				}
			}

			if (!bBlocking && liveSelected && (!TheImager.Live || TheImager.Abortable))
			{
				Bitmap bmp;
				// putting up a static image so no need to process live.
				if (lastImage != null)
					bmp = lastImage.TheBitmap;
				else
					return;

				livePictureBox.Image = bmp;
				livePictureBox.Refresh();
				if (source is UserControl)
					((UserControl)source).Invalidate();

				// run the preview window as normal
				if (previewWindow != null)
				{
					previewWindow.Image = bmp;
					previewWindow.Refresh();
				}
			}
			else if (!TakingImage)
			{
				Bitmap bmp;
				if (editImage != null)
				    bmp = editImage.TheBitmap;
				else
				    return;

				if (pBoxes.Contains(selectedImage))
				{
					pBoxes[selectedImage].Image = bmp;
					pBoxes[selectedImage].Refresh();
					if (source is UserControl)
						((UserControl)source).Invalidate();
				}
			}
		}

		/// <summary>
		/// The path is the image directory, a backslash, the name and the type's extension, so
		/// "Obj1" is saved as Obj1 plus that extension inside the directory; names not in pics are
		/// ignored.
		/// </summary>
		public void SaveImage(string name)
		{
			FileType = settings.FileType;
			if (pics.Contains(name))
			{
				pics[name].SaveToFile(settings.ImageDir + "\\" + name + ValvinexImage.FileTypeExt(FileType), FileType);
			}
		}

		/// <summary>
		/// Each assignment adds another ImageHandler subscription to the imager's new-image event.
		/// </summary>
		public Valvinex.Imager.AImager TheImager
		{
			get { return theImager; }
			set { theImager = value;
				theImager.OnNewImage += new Valvinex.Imager.AImager.ImageHandler(this.ImageHandler);}
		}

		/// <summary>
		/// With an image, the tab stores it under ObjName in both pics and pBoxes. The tab is 80
		/// pixels wider than the image.
		/// </summary>
		public void CreateImageTab(string ObjName, ValvinexImage pic)
		{
			PictureBox pictureBox = new PictureBox();
			pictureBox.SuspendLayout();
			pictureBox.Anchor = ((System.Windows.Forms.AnchorStyles) ((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)));
			pictureBox.Cursor = System.Windows.Forms.Cursors.Cross;
			pictureBox.Name = ObjName + "PictureBox";
			if (pic != null)
				pictureBox.Size = new System.Drawing.Size(pic.Width, pic.Height);
			else
				pictureBox.Size = new System.Drawing.Size(640, 480);
			pictureBox.TabIndex = 0;
			pictureBox.TabStop = false;

			//
			// ComponentImageTab
			//
			TabPage ImageTab = new TabPage();
			ImageTab.SuspendLayout();
			ImageTab.Controls.Add(pictureBox);
			ImageTab.Location = new System.Drawing.Point(4, 22);
			ImageTab.Name = ObjName;
			if (pic != null)
				ImageTab.Size = new System.Drawing.Size(pic.Width + 80,pic.Height);
			else   
				ImageTab.Size = new System.Drawing.Size(720,480);
			ImageTab.TabIndex = 0;
			ImageTab.Title = ObjName;
			ImageTab.AutoScroll = true;

			images.TabPages.Add(ImageTab);

			// A null image opens a tab for an ongoing capture. Its frames arrive through
			// AssignImage, and the previous frames are cleared, under the lock the frame handler
			// holds while it processes currentImage, so nothing from an earlier capture gets saved.
			if (pic == null)
			{
				CurrentImageTab = ImageTab;
				CurrentPictureBox = pictureBox;
				CurrentObjName = ObjName;
				TakingImage = true;
				// The font is kept so StopTakingImage can undo the bold title.
				this.defFont=ImageTab.Font;
				ImageTab.Font = new Font(ImageTab.Font, ImageTab.Font.Style | System.Drawing.FontStyle.Bold);
				ImageTab.Title = ObjName;
				lock(this)
				{
					currentImage = null;
					lastImage = null;
					lastCurrentImage = null;
				}
			}
			else
			{
				pictureBox.Image = pic.TheBitmap;
				pics.Add(ObjName,pic);
				pBoxes.Add(ObjName,pictureBox);
			}

			// Each new tab becomes the selected one.
			images.SelectedTab = ImageTab;
			ImageTab.ResumeLayout(true);
			pictureBox.ResumeLayout(true);
		}

		/// <summary>
		/// Disposes the stored image and drops it from both collections; its tab page stays in the
		/// tab control.
		/// </summary>
		public void RemoveImage(string name)
		{
			if (pics.Contains(name))
			{
				pics[name].Dispose();
				pics.Remove(name);
				pBoxes.Remove(name);
			}
		}

		/// <summary>
		/// Clearing the flag first stops AssignImage from updating the capture box. If no frame
		/// survived the chains, the tab keeps its live-capture state and nothing is stored.
		/// </summary>
		public void StopTakingImage()
		{
			TakingImage = false;
			CurrentImageTab.Font = defFont;
			if (lastCurrentImage != null)
			{
				// The last processed frame is copied, under the frame handler's lock so that no
				// chain is rewriting it, and the stored image does not share a bitmap with the
				// capture path.
				ValvinexImage pic;
				lock(this) pic = new ValvinexImage(lastCurrentImage);
				// The tab is renamed to its last title, the final save file name, which is the key
				// used for pics and pBoxes.
				this.CurrentImageTab.Name = this.CurrentImageTab.Title;
				pics.Add(CurrentImageTab.Title, pic);
				pBoxes.Add(CurrentImageTab.Title, CurrentPictureBox);
				CurrentPictureBox.Image = pic.TheBitmap;
				CurrentPictureBox.Refresh();
				if(images.SelectedTab != this.CurrentImageTab) 
				{
					images.SelectedTab = CurrentImageTab;
				} 
				else 
				{
					// Passes through the live tab so that selecting the capture tab is a real
					// change even when it was already selected.
					this.images.SelectedTab  = this.LiveImageTab;
					this.images.SelectedTab  = this.CurrentImageTab;
				}
			}
		}

		/// <summary>
		/// Only the field changes; the centroids pick it up on the next frame in ImageHandler.
		/// </summary>
		private void darkSpotCheckBox_CheckedChanged(object sender, System.EventArgs e)
		{
			darkSpot = darkSpotCheckBox.Checked;
		}
	}
}
