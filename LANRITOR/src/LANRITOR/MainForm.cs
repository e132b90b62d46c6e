/*
 * Wires one image manager control to the tab control, preview box, statistics display and
 * telescope control, then lets the menus choose an imager that feeds it frames: a list of files,
 * the LANRITOR camera or the DSI. SetImager is the one path that swaps imagers. It stops and
 * disposes the old imager, initialises the new one and subscribes to its frame and status events,
 * so theImager stays null until a camera answers. Take and Time Lapse install a saving processor
 * list on the manager, while Stack, Drizzle and the kernel filters add or remove processors on the
 * manager's other chains. Frame, completion and status events are posted back to the window with
 * BeginInvoke before they touch controls.
 */
using System;
using System.IO;
using System.Windows.Forms;
using Valvinex;
using Valvinex.Imager;
using Valvinex.Imaging;
using Valvinex.Controls;
using Crownwood.DotNetMagic.Controls;
using TabPage = Crownwood.DotNetMagic.Controls.TabPage;
using TabControl = Crownwood.DotNetMagic.Controls.TabControl;
using ImageProcessingCollection = Valvinex.Imaging.ImageProcessingCollection;

namespace LANRITOR
{
    #region Delegates
    /// <summary>
    /// Lock or unlock the tracking box
    /// </summary>
    public delegate void LockTrackRegion(bool lockit);
    #endregion

	/// <summary>
	/// The main window: the live and image tabs, the histogram, preview, statistics and
	/// telescope controls, and the menus that choose the imager and what is done with its frames.
	/// </summary>
	public class MainForm : System.Windows.Forms.Form
	{
		private System.Windows.Forms.MainMenu mainMenu1;
		private System.Windows.Forms.MenuItem cameraMenuItem;
		private System.Windows.Forms.MenuItem imageFilesMenuItem;
		private System.Windows.Forms.MenuItem cmosMenuItem;
		private System.Windows.Forms.MenuItem dsiMenuItem;
		private System.Windows.Forms.MenuItem menuItem1;
		private System.Windows.Forms.MenuItem controlsMenuItem;
		private System.Windows.Forms.MenuItem longerMenuItem;
		private System.Windows.Forms.MenuItem shorterMenuItem;
		private System.Windows.Forms.MenuItem menuItem2;
		private System.Windows.Forms.MenuItem takeDarksMenuItem;
		private System.Windows.Forms.MenuItem darkSubMenuItem;
		private System.Windows.Forms.MenuItem imageMenuItem;
		private System.Windows.Forms.MenuItem openMenuItem;
		private System.Windows.Forms.MenuItem takeMenuItem;
		private System.Windows.Forms.MenuItem timeLapseMenuItem;
		private System.Windows.Forms.MenuItem stopMenuItem;
		private System.Windows.Forms.MenuItem saveMenuItem;
		private System.Windows.Forms.MenuItem closeMenuItem;
		private System.Windows.Forms.MenuItem processMenuItem;
		private System.Windows.Forms.MenuItem stackMenuItem;
		private System.Windows.Forms.MenuItem drizzleMenuItem;
		private System.Windows.Forms.MenuItem menuItem3;
		private System.Windows.Forms.MenuItem edgeHardMenuItem;
		private System.Windows.Forms.MenuItem edgeMedMenuItem;
		private System.Windows.Forms.MenuItem edgeLowMenuItem;
		private System.Windows.Forms.MenuItem edgesOnlyMenuItem;
		private Crownwood.DotNetMagic.Controls.TabControl images;
		private Valvinex.Imaging.ImageManagerControl imageManager;
		private Valvinex.Controls.HistogramDisplay histogramDisplay;
		private System.Windows.Forms.PictureBox previewPictureBox;
		private Valvinex.Controls.StatsDisplay statsDisplay;
		private LANRITOR.TelescopeControl telescopeControl;
		private Valvinex.Controls.IndicatorButton liveButton;
		private System.Windows.Forms.Label gainLabel;
		private Valvinex.Controls.IntUpDown gainUpDown;
		private System.Windows.Forms.Label imagingLabel;
		private Valvinex.Controls.IntUpDown imagingUpDown;
		private System.Windows.Forms.Label waitingLabel;
		private Valvinex.Controls.IntUpDown waitingUpDown;
		private System.Windows.Forms.Label totalLabel;
		private Valvinex.Controls.IntUpDown totalUpDown;
		private System.Windows.Forms.Label objectLabel;
		private System.Windows.Forms.TextBox objectTextBox;

		/// <summary>
		/// Lets ShowStatus re-post itself onto the window's thread.
		/// </summary>
		private delegate void StatusDelegate(string stat);

		/// <summary>
		/// The active imager. It is null until SetImager succeeds, and every handler checks it
		/// before use.
		/// </summary>
		private AImager theImager;
		private UserSettings settings = new UserSettings();
		private ExposureInc expInc = new ExposureInc();
		/// <summary>
		/// The stack and drizzle instances are kept so that unchecking the menu removes the same
		/// object that was added.
		/// </summary>
		private ShftAndComb stack;
		private Drizzle drizzle;
		/// <summary>
		/// True from StartTaking until StopTaking. It blocks a second start and stops the capture
		/// tab from being closed.
		/// </summary>
		private bool taking = false;
		/// <summary>
		/// The name of the current capture tab, which closeMenuItem_Click compares against.
		/// </summary>
		private string captureName;

		public MainForm()
		{
			InitializeComponent();

			// The manager and the telescope control hold references to each other. Stats and
			// histogram join the display chain of the Live tab, since InitializeComponent sets
			// imageManager.Name to "Live".
			imageManager.Images = images;
			imageManager.PreviewWindow = previewPictureBox;
			imageManager.StatsDisp = statsDisplay;
			imageManager.ScopeControl = telescopeControl;
			telescopeControl.ImageManager = imageManager;
			imageManager.dispProcAdd(statsDisplay, imageManager.Name);
			imageManager.dispProcAdd(histogramDisplay, imageManager.Name);
			// Subscribed after InitializeComponent, so the histogram follows whichever tab is
			// selected.
			images.SelectedIndexChanged += new System.EventHandler(this.images_SelectedIndexChanged);

			// Each filter item carries its own KernelFilter in Tag, so filterMenuItem_Click passes
			// the same object to Add and to Remove.
			edgeHardMenuItem.Tag = new KernelFilter(KernelFilter.filterType.EdgeEnhanceHard, 0);
			edgeMedMenuItem.Tag = new KernelFilter(KernelFilter.filterType.EdgeEnhanceMed, 0);
			edgeLowMenuItem.Tag = new KernelFilter(KernelFilter.filterType.EdgeEnhanceLow, 0);
			edgesOnlyMenuItem.Tag = new KernelFilter(KernelFilter.filterType.EdgesOnly, 0);
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			// The imager is stopped and released only on an explicit dispose, before the base form
			// disposes its controls.
			if( disposing && theImager != null )
			{
				theImager.AbortImaging();
				theImager.Dispose();
				theImager = null;
			}
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.mainMenu1 = new System.Windows.Forms.MainMenu();
			this.cameraMenuItem = new System.Windows.Forms.MenuItem();
			this.imageFilesMenuItem = new System.Windows.Forms.MenuItem();
			this.cmosMenuItem = new System.Windows.Forms.MenuItem();
			this.dsiMenuItem = new System.Windows.Forms.MenuItem();
			this.menuItem1 = new System.Windows.Forms.MenuItem();
			this.controlsMenuItem = new System.Windows.Forms.MenuItem();
			this.longerMenuItem = new System.Windows.Forms.MenuItem();
			this.shorterMenuItem = new System.Windows.Forms.MenuItem();
			this.menuItem2 = new System.Windows.Forms.MenuItem();
			this.takeDarksMenuItem = new System.Windows.Forms.MenuItem();
			this.darkSubMenuItem = new System.Windows.Forms.MenuItem();
			this.imageMenuItem = new System.Windows.Forms.MenuItem();
			this.openMenuItem = new System.Windows.Forms.MenuItem();
			this.takeMenuItem = new System.Windows.Forms.MenuItem();
			this.timeLapseMenuItem = new System.Windows.Forms.MenuItem();
			this.stopMenuItem = new System.Windows.Forms.MenuItem();
			this.saveMenuItem = new System.Windows.Forms.MenuItem();
			this.closeMenuItem = new System.Windows.Forms.MenuItem();
			this.processMenuItem = new System.Windows.Forms.MenuItem();
			this.stackMenuItem = new System.Windows.Forms.MenuItem();
			this.drizzleMenuItem = new System.Windows.Forms.MenuItem();
			this.menuItem3 = new System.Windows.Forms.MenuItem();
			this.edgeHardMenuItem = new System.Windows.Forms.MenuItem();
			this.edgeMedMenuItem = new System.Windows.Forms.MenuItem();
			this.edgeLowMenuItem = new System.Windows.Forms.MenuItem();
			this.edgesOnlyMenuItem = new System.Windows.Forms.MenuItem();
			this.images = new Crownwood.DotNetMagic.Controls.TabControl();
			this.imageManager = new Valvinex.Imaging.ImageManagerControl();
			this.histogramDisplay = new Valvinex.Controls.HistogramDisplay();
			this.previewPictureBox = new System.Windows.Forms.PictureBox();
			this.statsDisplay = new Valvinex.Controls.StatsDisplay();
			this.telescopeControl = new LANRITOR.TelescopeControl();
			this.liveButton = new Valvinex.Controls.IndicatorButton();
			this.gainLabel = new System.Windows.Forms.Label();
			this.gainUpDown = new Valvinex.Controls.IntUpDown();
			this.imagingLabel = new System.Windows.Forms.Label();
			this.imagingUpDown = new Valvinex.Controls.IntUpDown();
			this.waitingLabel = new System.Windows.Forms.Label();
			this.waitingUpDown = new Valvinex.Controls.IntUpDown();
			this.totalLabel = new System.Windows.Forms.Label();
			this.totalUpDown = new Valvinex.Controls.IntUpDown();
			this.objectLabel = new System.Windows.Forms.Label();
			this.objectTextBox = new System.Windows.Forms.TextBox();
			this.SuspendLayout();
			// 
			// mainMenu1
			// 
			this.mainMenu1.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
				this.cameraMenuItem,
				this.imageMenuItem,
				this.processMenuItem});
			// 
			// cameraMenuItem
			// 
			this.cameraMenuItem.Index = 0;
			this.cameraMenuItem.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
				this.imageFilesMenuItem,
				this.cmosMenuItem,
				this.dsiMenuItem,
				this.menuItem1,
				this.controlsMenuItem,
				this.longerMenuItem,
				this.shorterMenuItem,
				this.menuItem2,
				this.takeDarksMenuItem,
				this.darkSubMenuItem});
			this.cameraMenuItem.Text = "&Camera";
			// 
			// imageFilesMenuItem
			// 
			this.imageFilesMenuItem.Index = 0;
			this.imageFilesMenuItem.Text = "Image &Files...";
			this.imageFilesMenuItem.Click += new System.EventHandler(this.imageFilesMenuItem_Click);
			// 
			// cmosMenuItem
			// 
			this.cmosMenuItem.Index = 1;
			this.cmosMenuItem.Text = "&LANRITOR Camera";
			this.cmosMenuItem.Click += new System.EventHandler(this.cmosMenuItem_Click);
			// 
			// dsiMenuItem
			// 
			this.dsiMenuItem.Index = 2;
			this.dsiMenuItem.Text = "&DSI Camera";
			this.dsiMenuItem.Click += new System.EventHandler(this.dsiMenuItem_Click);
			// 
			// menuItem1
			// 
			this.menuItem1.Index = 3;
			this.menuItem1.Text = "-";
			// 
			// controlsMenuItem
			// 
			this.controlsMenuItem.Index = 4;
			this.controlsMenuItem.Text = "&Controls...";
			this.controlsMenuItem.Click += new System.EventHandler(this.controlsMenuItem_Click);
			// 
			// longerMenuItem
			// 
			this.longerMenuItem.Index = 5;
			this.longerMenuItem.Text = "Lon&ger Exposure";
			this.longerMenuItem.Click += new System.EventHandler(this.longerMenuItem_Click);
			// 
			// shorterMenuItem
			// 
			this.shorterMenuItem.Index = 6;
			this.shorterMenuItem.Text = "&Shorter Exposure";
			this.shorterMenuItem.Click += new System.EventHandler(this.shorterMenuItem_Click);
			// 
			// menuItem2
			// 
			this.menuItem2.Index = 7;
			this.menuItem2.Text = "-";
			// 
			// takeDarksMenuItem
			// 
			this.takeDarksMenuItem.Index = 8;
			this.takeDarksMenuItem.Text = "Take Dar&ks";
			this.takeDarksMenuItem.Click += new System.EventHandler(this.takeDarksMenuItem_Click);
			// 
			// darkSubMenuItem
			// 
			this.darkSubMenuItem.Index = 9;
			this.darkSubMenuItem.Text = "Dark Su&btract";
			this.darkSubMenuItem.Click += new System.EventHandler(this.darkSubMenuItem_Click);
			// 
			// imageMenuItem
			// 
			this.imageMenuItem.Index = 1;
			this.imageMenuItem.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
				this.openMenuItem,
				this.takeMenuItem,
				this.timeLapseMenuItem,
				this.stopMenuItem,
				this.saveMenuItem,
				this.closeMenuItem});
			this.imageMenuItem.Text = "&Image";
			// 
			// openMenuItem
			// 
			this.openMenuItem.Index = 0;
			this.openMenuItem.Text = "&Open...";
			this.openMenuItem.Click += new System.EventHandler(this.openMenuItem_Click);
			// 
			// takeMenuItem
			// 
			this.takeMenuItem.Index = 1;
			this.takeMenuItem.Text = "&Take";
			this.takeMenuItem.Click += new System.EventHandler(this.takeMenuItem_Click);
			// 
			// timeLapseMenuItem
			// 
			this.timeLapseMenuItem.Index = 2;
			this.timeLapseMenuItem.Text = "Time &Lapse";
			this.timeLapseMenuItem.Click += new System.EventHandler(this.timeLapseMenuItem_Click);
			// 
			// stopMenuItem
			// 
			this.stopMenuItem.Index = 3;
			this.stopMenuItem.Text = "Sto&p Taking";
			this.stopMenuItem.Click += new System.EventHandler(this.stopMenuItem_Click);
			// 
			// saveMenuItem
			// 
			this.saveMenuItem.Index = 4;
			this.saveMenuItem.Text = "&Save";
			this.saveMenuItem.Click += new System.EventHandler(this.saveMenuItem_Click);
			// 
			// closeMenuItem
			// 
			this.closeMenuItem.Index = 5;
			this.closeMenuItem.Text = "&Close";
			this.closeMenuItem.Click += new System.EventHandler(this.closeMenuItem_Click);
			// 
			// processMenuItem
			// 
			this.processMenuItem.Index = 2;
			this.processMenuItem.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
				this.stackMenuItem,
				this.drizzleMenuItem,
				this.menuItem3,
				this.edgeHardMenuItem,
				this.edgeMedMenuItem,
				this.edgeLowMenuItem,
				this.edgesOnlyMenuItem});
			this.processMenuItem.Text = "&Process";
			// 
			// stackMenuItem
			// 
			this.stackMenuItem.Index = 0;
			this.stackMenuItem.Text = "&Stack";
			this.stackMenuItem.Click += new System.EventHandler(this.stackMenuItem_Click);
			// 
			// drizzleMenuItem
			// 
			this.drizzleMenuItem.Index = 1;
			this.drizzleMenuItem.Text = "&Drizzle";
			this.drizzleMenuItem.Click += new System.EventHandler(this.drizzleMenuItem_Click);
			// 
			// menuItem3
			// 
			this.menuItem3.Index = 2;
			this.menuItem3.Text = "-";
			// 
			// edgeHardMenuItem
			// 
			this.edgeHardMenuItem.Index = 3;
			this.edgeHardMenuItem.Text = "Edge Enhance &Hard";
			this.edgeHardMenuItem.Click += new System.EventHandler(this.filterMenuItem_Click);
			// 
			// edgeMedMenuItem
			// 
			this.edgeMedMenuItem.Index = 4;
			this.edgeMedMenuItem.Text = "Edge Enhance &Med";
			this.edgeMedMenuItem.Click += new System.EventHandler(this.filterMenuItem_Click);
			// 
			// edgeLowMenuItem
			// 
			this.edgeLowMenuItem.Index = 5;
			this.edgeLowMenuItem.Text = "Edge Enhance &Low";
			this.edgeLowMenuItem.Click += new System.EventHandler(this.filterMenuItem_Click);
			// 
			// edgesOnlyMenuItem
			// 
			this.edgesOnlyMenuItem.Index = 6;
			this.edgesOnlyMenuItem.Text = "&Edges Only";
			this.edgesOnlyMenuItem.Click += new System.EventHandler(this.filterMenuItem_Click);
			// 
			// images
			// 
			this.images.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
				| System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right)));
			this.images.Location = new System.Drawing.Point(0, 0);
			this.images.Name = "images";
			this.images.Size = new System.Drawing.Size(720, 600);
			this.images.TabIndex = 0;
			// 
			// imageManager
			// 
			this.imageManager.Name = "Live";
			this.imageManager.Size = new System.Drawing.Size(640, 528);
			this.imageManager.TabIndex = 0;
			// 
			// histogramDisplay
			// 
			this.histogramDisplay.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
			this.histogramDisplay.Location = new System.Drawing.Point(728, 0);
			this.histogramDisplay.Name = "histogramDisplay";
			this.histogramDisplay.Size = new System.Drawing.Size(136, 232);
			this.histogramDisplay.TabIndex = 1;
			// 
			// previewPictureBox
			// 
			this.previewPictureBox.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
			this.previewPictureBox.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
			this.previewPictureBox.Cursor = System.Windows.Forms.Cursors.Cross;
			this.previewPictureBox.Location = new System.Drawing.Point(728, 240);
			this.previewPictureBox.Name = "previewPictureBox";
			this.previewPictureBox.Size = new System.Drawing.Size(162, 122);
			this.previewPictureBox.SizeMode = System.Windows.Forms.PictureBoxSizeMode.StretchImage;
			this.previewPictureBox.TabIndex = 2;
			this.previewPictureBox.TabStop = false;
			// 
			// statsDisplay
			// 
			this.statsDisplay.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
			this.statsDisplay.Location = new System.Drawing.Point(728, 368);
			this.statsDisplay.Name = "statsDisplay";
			this.statsDisplay.Size = new System.Drawing.Size(136, 64);
			this.statsDisplay.TabIndex = 3;
			// 
			// telescopeControl
			// 
			this.telescopeControl.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
			this.telescopeControl.Location = new System.Drawing.Point(728, 440);
			this.telescopeControl.Name = "telescopeControl";
			this.telescopeControl.Size = new System.Drawing.Size(136, 88);
			this.telescopeControl.TabIndex = 4;
			// 
			// liveButton
			// 
			this.liveButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
			this.liveButton.Location = new System.Drawing.Point(904, 8);
			this.liveButton.Name = "liveButton";
			this.liveButton.Size = new System.Drawing.Size(96, 24);
			this.liveButton.TabIndex = 5;
			this.liveButton.Text = "Live";
			this.liveButton.CheckedChanged += new System.EventHandler(this.liveButton_CheckedChanged);
			// 
			// gainLabel
			// 
			this.gainLabel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
			this.gainLabel.Location = new System.Drawing.Point(904, 40);
			this.gainLabel.Name = "gainLabel";
			this.gainLabel.Size = new System.Drawing.Size(96, 16);
			this.gainLabel.TabIndex = 6;
			this.gainLabel.Text = "Gain %";
			// 
			// gainUpDown
			// 
			this.gainUpDown.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
			this.gainUpDown.Location = new System.Drawing.Point(904, 56);
			this.gainUpDown.max = 100;
			this.gainUpDown.min = 0;
			this.gainUpDown.Name = "gainUpDown";
			this.gainUpDown.Size = new System.Drawing.Size(96, 20);
			this.gainUpDown.TabIndex = 7;
			this.gainUpDown.Value = 100;
			this.gainUpDown.OnValueChanged += new System.EventHandler(this.gainUpDown_OnValueChanged);
			// 
			// imagingLabel
			// 
			this.imagingLabel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
			this.imagingLabel.Location = new System.Drawing.Point(904, 88);
			this.imagingLabel.Name = "imagingLabel";
			this.imagingLabel.Size = new System.Drawing.Size(96, 16);
			this.imagingLabel.TabIndex = 8;
			this.imagingLabel.Text = "Imaging s";
			// 
			// imagingUpDown
			// 
			this.imagingUpDown.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
			this.imagingUpDown.Location = new System.Drawing.Point(904, 104);
			this.imagingUpDown.max = 3600;
			this.imagingUpDown.min = 1;
			this.imagingUpDown.Name = "imagingUpDown";
			this.imagingUpDown.Size = new System.Drawing.Size(96, 20);
			this.imagingUpDown.TabIndex = 9;
			this.imagingUpDown.Value = 10;
			// 
			// waitingLabel
			// 
			this.waitingLabel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
			this.waitingLabel.Location = new System.Drawing.Point(904, 128);
			this.waitingLabel.Name = "waitingLabel";
			this.waitingLabel.Size = new System.Drawing.Size(96, 16);
			this.waitingLabel.TabIndex = 10;
			this.waitingLabel.Text = "Waiting s";
			// 
			// waitingUpDown
			// 
			this.waitingUpDown.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
			this.waitingUpDown.Location = new System.Drawing.Point(904, 144);
			this.waitingUpDown.max = 86400;
			this.waitingUpDown.min = 0;
			this.waitingUpDown.Name = "waitingUpDown";
			this.waitingUpDown.Size = new System.Drawing.Size(96, 20);
			this.waitingUpDown.TabIndex = 11;
			this.waitingUpDown.Value = 60;
			// 
			// totalLabel
			// 
			this.totalLabel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
			this.totalLabel.Location = new System.Drawing.Point(904, 168);
			this.totalLabel.Name = "totalLabel";
			this.totalLabel.Size = new System.Drawing.Size(104, 16);
			this.totalLabel.TabIndex = 12;
			this.totalLabel.Text = "Total min (0: no end)";
			// 
			// totalUpDown
			// 
			this.totalUpDown.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
			this.totalUpDown.Location = new System.Drawing.Point(904, 184);
			this.totalUpDown.max = 1440;
			this.totalUpDown.min = 0;
			this.totalUpDown.Name = "totalUpDown";
			this.totalUpDown.Size = new System.Drawing.Size(96, 20);
			this.totalUpDown.TabIndex = 13;
			this.totalUpDown.Value = 0;
			// 
			// objectLabel
			// 
			this.objectLabel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
			this.objectLabel.Location = new System.Drawing.Point(904, 208);
			this.objectLabel.Name = "objectLabel";
			this.objectLabel.Size = new System.Drawing.Size(96, 16);
			this.objectLabel.TabIndex = 14;
			this.objectLabel.Text = "Object";
			// 
			// objectTextBox
			// 
			this.objectTextBox.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
			this.objectTextBox.Location = new System.Drawing.Point(904, 224);
			this.objectTextBox.Name = "objectTextBox";
			this.objectTextBox.Size = new System.Drawing.Size(96, 20);
			this.objectTextBox.TabIndex = 15;
			this.objectTextBox.Text = "";
			// 
			// MainForm
			// 
			this.ClientSize = new System.Drawing.Size(1008, 600);
			this.Controls.Add(this.objectTextBox);
			this.Controls.Add(this.objectLabel);
			this.Controls.Add(this.totalUpDown);
			this.Controls.Add(this.totalLabel);
			this.Controls.Add(this.waitingUpDown);
			this.Controls.Add(this.waitingLabel);
			this.Controls.Add(this.imagingUpDown);
			this.Controls.Add(this.imagingLabel);
			this.Controls.Add(this.gainUpDown);
			this.Controls.Add(this.gainLabel);
			this.Controls.Add(this.liveButton);
			this.Controls.Add(this.telescopeControl);
			this.Controls.Add(this.statsDisplay);
			this.Controls.Add(this.previewPictureBox);
			this.Controls.Add(this.histogramDisplay);
			this.Controls.Add(this.images);
			this.Menu = this.mainMenu1;
			this.Name = "MainForm";
			this.Text = "LANRITOR";
			this.ResumeLayout(false);

		}
		#endregion

		#region Camera
		/// <summary>
		/// Stops the imager in use and hands frames from the new one to the image manager.
		/// </summary>
		private void SetImager(AImager imager, string imagerName)
		{
			// Unchecking Live runs liveButton_CheckedChanged while the old imager is still set, so
			// that handler aborts it too.
			liveButton.Checked = false;
			if (theImager != null)
			{
				theImager.AbortImaging();
				theImager.Dispose();
				theImager = null;
			}
			// On failure theImager stays null, leaving the form with no imager, and the new
			// object's events are never subscribed.
			if (imager.InitImager(imagerName) != AImager.ErrorCode.NoError)
			{
				MessageBox.Show(imager.Name + " did not answer", "Imager");
				return;
			}
			theImager = imager;
			imageManager.TheImager = imager;
			imager.OnNewImage += new AImager.ImageHandler(imager_OnNewImage);
			imager.OnStatus += new AImager.StatusHandler(ShowStatus);
			imager.DarkSubEnabled = darkSubMenuItem.Checked;
			// Gain is shown as a percentage: 0.75 becomes 75. If setting Value raises
			// OnValueChanged, 75 / 100.0 is written back to the imager, which is already set.
			gainUpDown.Value = (int)Math.Round(imager.Gain * 100);
			ShowStatus(imager.Name + " " + imager.Version);
		}

		private void imageFilesMenuItem_Click(object sender, System.EventArgs e)
		{
			OpenFileDialog dlg = new OpenFileDialog();
			dlg.Multiselect = true;
			dlg.InitialDirectory = settings.ImageDir;
			if (dlg.ShowDialog(this) == DialogResult.OK)
			{
				// Plays back the chosen files as frames. No imager name is passed.
				FileImager files = new FileImager();
				files.FileList = dlg.FileNames;
				SetImager(files, null);
			}
		}

		private void cmosMenuItem_Click(object sender, System.EventArgs e)
		{
			SetImager(new CMos(), "LANRITOR1");
		}

		private void dsiMenuItem_Click(object sender, System.EventArgs e)
		{
			SetImager(new DSI(), "0");
		}

		private void controlsMenuItem_Click(object sender, System.EventArgs e)
		{
			if (theImager != null)
				theImager.ControlDialog(this);
		}

		private void longerMenuItem_Click(object sender, System.EventArgs e)
		{
			// expInc maps the current exposure to the next longer step. Without an imager the item
			// does nothing.
			if (theImager != null)
				theImager.ExposureTime = expInc.incExp(theImager.ExposureTime);
		}

		private void shorterMenuItem_Click(object sender, System.EventArgs e)
		{
			if (theImager != null)
				theImager.ExposureTime = expInc.decExp(theImager.ExposureTime);
		}

		/// <summary>
		/// Dark frames are taken from the raw frames of the live imager until TakeDarks reports
		/// that the series is done. Imaging starts first: the DSI re-sends its last frame when its
		/// colour scales are set while it is not streaming.
		/// </summary>
		private void takeDarksMenuItem_Click(object sender, System.EventArgs e)
		{
			if (theImager == null)
				return;
			TakeDarks darks = new TakeDarks(theImager);
			darks.Name = "Take Darks";
			darks.OnStatus += new AImager.StatusHandler(ShowStatus);
			darks.OnProcessComplete += new ProcessingCompleteHandler(darks_OnProcessComplete);
			// Checking Live also reaches BeginImaging through liveButton_CheckedChanged.
			liveButton.Checked = true;
			theImager.BeginImaging(true);
			darks.InitProcess();
			ImageProcessingCollection list = new ImageProcessingCollection("Darks");
			list.Add(darks);
			// The list is installed only after InitProcess, so raw frames reach the darks
			// processor once it has been initialised.
			theImager.TheRawImageProcessorList = list;
		}

		private void darks_OnProcessComplete(object source, ImageEventArgs eventArgs)
		{
			// Clearing the raw list ends dark collection, and later raw frames pass with no raw
			// processing.
			theImager.TheRawImageProcessorList = null;
		}

		private void darkSubMenuItem_Click(object sender, System.EventArgs e)
		{
			// The menu check holds the setting, and SetImager copies it into each new imager.
			darkSubMenuItem.Checked = !darkSubMenuItem.Checked;
			if (theImager != null)
				theImager.DarkSubEnabled = darkSubMenuItem.Checked;
		}

		private void liveButton_CheckedChanged(object sender, System.EventArgs e)
		{
			// With no imager the button is pushed back off. The nested CheckedChanged lands in
			// this same branch with Checked already false, so it stops there.
			if (theImager == null)
				liveButton.Checked = false;
			else if (liveButton.Checked)
				theImager.BeginImaging(true);
			else
				theImager.AbortImaging();
		}

		private void gainUpDown_OnValueChanged(object sender, System.EventArgs e)
		{
			// Percent to fraction: 40 becomes 0.4.
			if (theImager != null)
				theImager.Gain = gainUpDown.Value / 100.0;
		}

		/// <summary>
		/// A run that ends by itself, as a list of files does, ends with no event arguments and
		/// releases the Live button.
		/// </summary>
		private void imager_OnNewImage(object sender, ImageEventArgs e)
		{
			// BeginInvoke posts the work to the control's thread. Events that carry arguments but
			// no image are ignored.
			if (e == null)
				liveButton.BeginInvoke(new MethodInvoker(LiveEnded));
			else if (e.theImage != null)
				previewPictureBox.BeginInvoke(new MethodInvoker(ShowPreview));
		}

		private void LiveEnded()
		{
			// Live is checked again, so a run restarted before this posted call runs keeps the
			// button on.
			if (theImager != null && !theImager.Live)
				liveButton.Checked = false;
		}

		private void ShowPreview()
		{
			// CurrentImage is read when the posted call runs, which may be a later frame than the
			// one that raised the event.
			if (theImager != null)
				previewPictureBox.Image = theImager.CurrentImage.TheBitmap;
		}
		#endregion

		#region Image
		private void openMenuItem_Click(object sender, System.EventArgs e)
		{
			OpenFileDialog dlg = new OpenFileDialog();
			dlg.InitialDirectory = settings.ImageDir;
			if (dlg.ShowDialog(this) == DialogResult.OK)
			{
				ValvinexImage pic = new ValvinexImage(dlg.FileName);
				// The tab is named after the file without its extension: "M42.fits" gives "M42".
				if (pic.isValid)
					imageManager.CreateImageTab(Path.GetFileNameWithoutExtension(dlg.FileName), pic);
				else
					MessageBox.Show(dlg.FileName + " is not an image", "Open");
			}
		}

		private void takeMenuItem_Click(object sender, System.EventArgs e)
		{
			StartTaking(false);
		}

		private void timeLapseMenuItem_Click(object sender, System.EventArgs e)
		{
			StartTaking(true);
		}

		/// <summary>
		/// Opens a capture tab named after the object and saves each frame, numbered, in the
		/// image directory; a time lapse drops the frames of its waiting spans first.
		/// </summary>
		private void StartTaking(bool timeLapse)
		{
			if (theImager == null || taking)
				return;
			// Empty or whitespace-only text gives the name "Image". Settings still store the
			// trimmed text, even when it is empty.
			captureName = objectTextBox.Text.Trim();
			if (captureName == "")
				captureName = "Image";
			settings.ObjectName = objectTextBox.Text.Trim();
			ImageProcessingCollection take = new ImageProcessingCollection("Take");
			if (timeLapse)
			{
				// The label reads a total of 0 minutes as no end. For example, 10 s imaging, 60 s
				// waiting and 0 min total give TimeSpan.Zero for the total. The lapse is handed
				// the take list that holds it.
				TimeLaps lapse = new TimeLaps(TimeSpan.FromSeconds(imagingUpDown.Value), TimeSpan.FromSeconds(waitingUpDown.Value),
					TimeSpan.FromMinutes(totalUpDown.Value), take);
				lapse.OnStatus += new AImager.StatusHandler(ShowStatus);
				lapse.OnProcessComplete += new ProcessingCompleteHandler(lapse_OnProcessComplete);
				// Added ahead of ContinSave, so the lapse sees each frame before it is saved.
				take.Add(lapse);
			}
			take.Add(new ContinSave(captureName, settings.FileType, false));
			// The capture tab starts with no image and is filled by the take list.
			imageManager.CreateImageTab(captureName, null);
			imageManager.TakeImageProcessorList = take;
			// Set before Live is checked, so the guard above already blocks a second start.
			taking = true;
			liveButton.Checked = true;
			theImager.BeginImaging(true);
		}

		private void lapse_OnProcessComplete(object source, ImageEventArgs eventArgs)
		{
			// Completion is posted to the window before the take list is cleared.
			BeginInvoke(new MethodInvoker(StopTaking));
		}

		private void stopMenuItem_Click(object sender, System.EventArgs e)
		{
			StopTaking();
		}

		private void StopTaking()
		{
			// The guard makes a second call harmless, whether it comes from the menu or from the
			// lapse finishing. The imager keeps running; only the take list is removed.
			if (!taking)
				return;
			taking = false;
			imageManager.StopTakingImage();
			imageManager.TakeImageProcessorList = null;
		}

		private void saveMenuItem_Click(object sender, System.EventArgs e)
		{
			// The selected tab's name identifies the image to the manager.
			if (images.SelectedTab != null)
				imageManager.SaveImage(images.SelectedTab.Name);
		}

		/// <summary>
		/// Closes a stored image's tab; the live and capture tabs stay.
		/// </summary>
		private void closeMenuItem_Click(object sender, System.EventArgs e)
		{
			System.Windows.Forms.TabPage tab = images.SelectedTab;
			// The Live tab's name equals imageManager.Name. The capture tab is protected only
			// while taking.
			if (tab == null || tab.Name == imageManager.Name || (taking && tab.Name == captureName))
				return;
			imageManager.RemoveImage(tab.Name);
			images.TabPages.Remove(tab);
		}

		private void images_SelectedIndexChanged(object sender, System.EventArgs e)
		{
			if (images.SelectedTab == null)
				return;
			// Removed, then added again for the selected tab, so the histogram is attached to one
			// tab at a time.
			imageManager.dispProcRemove(histogramDisplay);
			imageManager.dispProcAdd(histogramDisplay, images.SelectedTab.Name);
		}
		#endregion

		#region Process
		private void stackMenuItem_Click(object sender, System.EventArgs e)
		{
			// Each check builds a new ShftAndComb using the manager's Cent and MainROI as they are
			// at that moment.
			if (stackMenuItem.Checked)
			{
				imageManager.preProcRemove(stack);
				stackMenuItem.Checked = false;
				return;
			}
			stack = new ShftAndComb();
			stack.Name = "Stack";
			stack.OnStatus += new AImager.StatusHandler(ShowStatus);
			stack.Cent = imageManager.Cent;
			stack.Roi = imageManager.MainROI;
			imageManager.preProcAdd(stack);
			stackMenuItem.Checked = true;
		}

		/// <summary>
		/// Drizzle moves the telescope through its mosaic when the telescope control is guiding.
		/// </summary>
		private void drizzleMenuItem_Click(object sender, System.EventArgs e)
		{
			if (drizzleMenuItem.Checked)
			{
				imageManager.preProcRemove(drizzle);
				drizzleMenuItem.Checked = false;
				return;
			}
			drizzle = new Drizzle();
			drizzle.Name = "Drizzle";
			drizzle.OnStatus += new AImager.StatusHandler(ShowStatus);
			drizzle.ScopeTrack = telescopeControl;
			// Pixel fraction, output scale and mosaic scale all start at 1.0.
			drizzle.PixFrac = 1.0;
			drizzle.Scale = 1.0;
			drizzle.MosaicScale = 1.0;
			drizzle.Cent = imageManager.Cent;
			drizzle.Cent2 = imageManager.Cent2;
			drizzle.Roi = imageManager.MainROI;
			drizzle.Roi2 = imageManager.SecondROI;
			// Drizzle is added and the item checked only when InitProcess returns 0. Otherwise the
			// menu stays unchecked.
			if (drizzle.InitProcess() == 0)
			{
				imageManager.preProcAdd(drizzle);
				drizzleMenuItem.Checked = true;
			}
		}

		/// <summary>
		/// Each filter kind goes on or off at the end of the display chain.
		/// </summary>
		private void filterMenuItem_Click(object sender, System.EventArgs e)
		{
			MenuItem item = (MenuItem)sender;
			// A new collection is built from a copy of the current list and assigned whole, rather
			// than editing the manager's list in place.
			ImageProcessingCollection list = new ImageProcessingCollection("Display");
			if (imageManager.TheImageProcessorList != null)
				list.AddRange(imageManager.TheImageProcessorList);
			if (item.Checked)
				list.Remove(item.Tag);
			else
				list.Add(item.Tag);
			item.Checked = !item.Checked;
			imageManager.TheImageProcessorList = list;
		}
		#endregion

		private void ShowStatus(string stat)
		{
			// Events from imagers and processors call this method, and the title may only be
			// changed on the window's thread.
			if (this.InvokeRequired)
			{
				BeginInvoke(new StatusDelegate(this.ShowStatus), new object[] {stat});
				return;
			}
			// Newlines become spaces, so a multi-line status fits the title bar.
			this.Text = "LANRITOR - " + stat.Replace("\n", " ");
		}
	}
}
