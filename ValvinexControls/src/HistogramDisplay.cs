/*
 * Shows an intensity histogram for each image passed to ProcessImage and lets the user set low and
 * high stretch bounds and a gamma, which are written back onto that image. ProcessImage stores the
 * image, then runImage has the Histogram compute its tables, ChangeControlValues rescales the
 * track bars and number boxes to 0..MaxIntensity, CheckAutoStretch may pick new bounds from the
 * histogram statistics, and the bounds and gamma are copied onto the image. LoStretchNum and
 * HiStretchNum are the shared state kept in step with the LoStretch/HiStretch track bars and the
 * Minimum/Maximum boxes. When an image is present, user changes update it and raise OnRedisplay.
 * OnPaint draws the histogram into a back buffer, coloured by the stretch window, and copies it to
 * the panel.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows;
using System.Windows.Forms;
using System.Runtime.CompilerServices;

using Valvinex.Imaging;
using Valvinex.Imager;

namespace Valvinex.Controls
{
    /// <summary>
    /// The Histogram control.  Displays histogram of image data and provides tools to contrast the image.
    /// </summary>
    public class HistogramDisplay : System.Windows.Forms.UserControl, IImageProcessable
    {
        #region Members

        /// <summary>
        /// Delegates and event definitions.
        /// </summary>
        private RedisplayImageHandler	redisplayHandler;
        /// <summary>
        /// Synchronized accessors lock on this instance, so handlers can be added or removed from
        /// other threads; reDisplayImage copies the field before invoking it.
        /// </summary>
        public event RedisplayImageHandler OnRedisplay { [MethodImplAttribute(MethodImplOptions.Synchronized)] add { redisplayHandler += value; } [MethodImplAttribute(MethodImplOptions.Synchronized)] remove { redisplayHandler -= value; } }

        private ProcessingCompleteHandler	processCompleteHandler;
        public event ProcessingCompleteHandler OnProcessComplete { [MethodImplAttribute(MethodImplOptions.Synchronized)] add { processCompleteHandler += value; } [MethodImplAttribute(MethodImplOptions.Synchronized)] remove { processCompleteHandler -= value; } }
		
        private AImager.StatusHandler	statusHandler;
        public event AImager.StatusHandler OnStatus { [MethodImplAttribute(MethodImplOptions.Synchronized)] add { statusHandler += value; } [MethodImplAttribute(MethodImplOptions.Synchronized)] remove { statusHandler -= value; } }


        /// <summary>
        /// Image from the last ProcessImage call, cleared by InitProcess; while it is null, stretch
        /// changes only move the controls and paint blanks the panel.
        /// </summary>
        private ValvinexImage	theImage;
        /// <summary>
        /// An accessor to the last image processed by the control.
        /// </summary>
        public ValvinexImage LastImage { get { return theImage; } }


        private System.ComponentModel.Container components = null;
        /// <summary>
        /// Supplies MonoTable, Min/MaxMonoTableValue, MaxSlotValue, Avg and StdDev, which auto
        /// contrast and OnPaint read; runImage refreshes them for each image.
        /// </summary>
        private Valvinex.Imaging.Histogram histoBoy;
        private System.Windows.Forms.Label HistorgramLabel;
        private System.Windows.Forms.Label PeakCount;
        private System.Windows.Forms.TrackBar LoStretch;
        private System.Windows.Forms.TrackBar HiStretch;
        private System.Windows.Forms.Panel histogramPanel;
        private System.Windows.Forms.CheckBox AutoStretchCheckbox;
        /// <summary>
        /// Range of the controls and of the drawn x axis; ChangeControlValues sets it to
        /// 0..MaxIntensity for each image.
        /// </summary>
        private int theMax = 0;
        private int theMin = 0;
        private System.Windows.Forms.Label MaxIntensity;
        private System.Windows.Forms.NumericUpDown	Minimum;
        private System.Windows.Forms.NumericUpDown	Maximum;
        /// <summary>
        /// Back buffer taking the panel's size at construction; OnPaint draws into it through
        /// offScreenGfx, and Dispose releases both.
        /// </summary>
        private System.Drawing.Bitmap offScreenBmp;
        private System.Windows.Forms.Label MinIntensity;
        private System.Windows.Forms.NumericUpDown autoStretchUpDown;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.NumericUpDown gammaUpDown;
        private System.Drawing.Graphics offScreenGfx;
        private int loStretchNum;
        private int hiStretchNum;
        private Valvinex.Imaging.ROI	theROI;
        private bool autoChanging = false;
        #endregion


        #region Properties
        /// <summary>
        /// The setter only stores the number; it moves neither the track bar, the number box nor
        /// the image.
        /// </summary>
        public int LoStretchNum
        {
            get {
                return loStretchNum;
            }
            set {
                loStretchNum = value;
            }
        }

        public int HiStretchNum
        {
            get {
                return hiStretchNum;
            }
            set {
                hiStretchNum = value;
            }
        }
        #endregion

        /// <summary>
        /// InitializeComponent must run first, since every later step uses the controls it creates.
        /// </summary>
        public HistogramDisplay()
        {
            // This call is required by the Windows.Forms Designer.
            InitializeComponent();

            // Class init
            histoBoy = new Histogram();
            theImage = null;
			
            // Wire up the controls
            LoStretch.Scroll += new System.EventHandler(this.trackBar_Scroll);
            HiStretch.Scroll += new System.EventHandler(this.trackBar_Scroll);
            AutoStretchCheckbox.CheckedChanged +=new EventHandler(this.CheckChangedHandler);
            // HiStretch starts at its maximum, 255 from the designer, so the initial window spans
            // the full range and the Maximum box matches it.
            this.HiStretch.Value = HiStretchNum = this.HiStretch.Maximum;
            this.Maximum.Value = HiStretch.Maximum;
            // Created after InitializeComponent so it takes the panel's designer size of 120 by
            // 72.
            this.offScreenBmp = new System.Drawing.Bitmap(histogramPanel.Width, histogramPanel.Height); 
            this.offScreenGfx = System.Drawing.Graphics.FromImage(this.offScreenBmp);
            // Pressing any manual stretch control unchecks Auto Contrast, so the next
            // CheckAutoStretch leaves the user's choice alone.
            LoStretch.MouseDown += new MouseEventHandler(CancelAutoStretch);
            HiStretch.MouseDown += new MouseEventHandler(CancelAutoStretch);
            Minimum.MouseDown += new MouseEventHandler(CancelAutoStretch);
            Maximum.MouseDown += new MouseEventHandler(CancelAutoStretch);
        }


        /// <summary>
        /// Repaints when Auto Contrast toggles; it runs alongside
        /// AutoStretchCheckbox_CheckedChanged, which InitializeComponent wires to the same event.
        /// </summary>
        private void CheckChangedHandler(Object sender, EventArgs e) { 
            Invalidate(false);
        }

        private void reDisplayImage()
        {
            // Copying the delegate to a local means an unsubscribe on another thread can't null it
            // between the check and the call.
            RedisplayImageHandler handler = this.redisplayHandler;
            if (theImage!=null && handler != null)
            {
                ImageEventArgs iea = new ImageEventArgs( this.theImage );
                handler( this, iea );
            }
        }

        /// <summary>
        /// Copies the moved bar's value into its number box, its stretch property and the image.
        /// When the box's value differs, setting it also runs Minimum_ValueChanged or
        /// Maximum_ValueChanged, which repeat these assignments and raise OnRedisplay as well.
        /// </summary>
        private void trackBar_Scroll(object sender, EventArgs e)
        {
            TrackBar tb = (TrackBar)sender;

            if (tb == LoStretch)
            {
                Minimum.Value = LoStretchNum = LoStretch.Value;
                if (theImage != null)
                {
                    theImage.LoStretch = LoStretch.Value;
                }
            }
            else
            {
                Maximum.Value = HiStretchNum = HiStretch.Value;
                if (theImage != null)
                {
                    theImage.HiStretch = HiStretch.Value;
                }
            }

            reDisplayImage();
        }

        protected override void Dispose( bool disposing )
        {
            if( disposing )
            {
                if(components != null)
                {
                    components.Dispose();
                }
                // The Graphics draws into the Bitmap, so it is released first.
                offScreenGfx.Dispose();
                offScreenBmp.Dispose();
            }
            base.Dispose( disposing );
        }

        #region Layout
        /// <summary>
        /// Track bars and number boxes start at 0..255, Auto Contrast checked, autoStretchUpDown at
        /// 1..5 and gammaUpDown at 1..50; ChangeControlValues later replaces the 0..255 range with
        /// the image's.
        /// </summary>
        private void InitializeComponent()
        {
            this.HistorgramLabel = new System.Windows.Forms.Label();
            this.PeakCount = new System.Windows.Forms.Label();
            this.LoStretch = new System.Windows.Forms.TrackBar();
            this.HiStretch = new System.Windows.Forms.TrackBar();
            this.histogramPanel = new System.Windows.Forms.Panel();
            this.AutoStretchCheckbox = new System.Windows.Forms.CheckBox();
            this.MaxIntensity = new System.Windows.Forms.Label();
            this.Minimum = new System.Windows.Forms.NumericUpDown();
            this.Maximum = new System.Windows.Forms.NumericUpDown();
            this.MinIntensity = new System.Windows.Forms.Label();
            this.autoStretchUpDown = new System.Windows.Forms.NumericUpDown();
            this.gammaUpDown = new System.Windows.Forms.NumericUpDown();
            this.label1 = new System.Windows.Forms.Label();
            ((System.ComponentModel.ISupportInitialize)(this.LoStretch)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.HiStretch)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.Minimum)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.Maximum)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.autoStretchUpDown)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.gammaUpDown)).BeginInit();
            this.SuspendLayout();
            // 
            // HistorgramLabel
            // 
            this.HistorgramLabel.Location = new System.Drawing.Point(0, 0);
            this.HistorgramLabel.Name = "HistorgramLabel";
            this.HistorgramLabel.Size = new System.Drawing.Size(72, 24);
            this.HistorgramLabel.TabIndex = 1;
            this.HistorgramLabel.Text = "Histogram";
            this.HistorgramLabel.TextAlign = System.Drawing.ContentAlignment.BottomLeft;
            // 
            // PeakCount
            // 
            this.PeakCount.Location = new System.Drawing.Point(80, 0);
            this.PeakCount.Name = "PeakCount";
            this.PeakCount.Size = new System.Drawing.Size(56, 24);
            this.PeakCount.TabIndex = 2;
            this.PeakCount.Text = "999999";
            this.PeakCount.TextAlign = System.Drawing.ContentAlignment.BottomLeft;
            // 
            // LoStretch
            // 
            this.LoStretch.AutoSize = false;
            this.LoStretch.BackColor = System.Drawing.SystemColors.ControlText;
            this.LoStretch.Location = new System.Drawing.Point(0, 120);
            this.LoStretch.Maximum = 255;
            this.LoStretch.Name = "LoStretch";
            this.LoStretch.Size = new System.Drawing.Size(136, 16);
            this.LoStretch.TabIndex = 3;
            this.LoStretch.TickStyle = System.Windows.Forms.TickStyle.None;
            this.LoStretch.Scroll += new System.EventHandler(this.LoStretch_Scroll);
            // 
            // HiStretch
            // 
            this.HiStretch.AutoSize = false;
            this.HiStretch.BackColor = System.Drawing.SystemColors.HighlightText;
            this.HiStretch.Location = new System.Drawing.Point(0, 136);
            this.HiStretch.Maximum = 255;
            this.HiStretch.Name = "HiStretch";
            this.HiStretch.RightToLeft = System.Windows.Forms.RightToLeft.No;
            this.HiStretch.Size = new System.Drawing.Size(136, 16);
            this.HiStretch.TabIndex = 4;
            this.HiStretch.TickStyle = System.Windows.Forms.TickStyle.None;
            this.HiStretch.Value = 255;
            // 
            // histogramPanel
            // 
            this.histogramPanel.BackColor = System.Drawing.SystemColors.GrayText;
            this.histogramPanel.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
            this.histogramPanel.ForeColor = System.Drawing.SystemColors.InfoText;
            this.histogramPanel.Location = new System.Drawing.Point(8, 24);
            this.histogramPanel.Name = "histogramPanel";
            this.histogramPanel.Size = new System.Drawing.Size(120, 72);
            this.histogramPanel.TabIndex = 7;
            // 
            // AutoStretchCheckbox
            // 
            this.AutoStretchCheckbox.Checked = true;
            this.AutoStretchCheckbox.CheckState = System.Windows.Forms.CheckState.Checked;
            this.AutoStretchCheckbox.Location = new System.Drawing.Point(8, 176);
            this.AutoStretchCheckbox.Name = "AutoStretchCheckbox";
            this.AutoStretchCheckbox.Size = new System.Drawing.Size(72, 32);
            this.AutoStretchCheckbox.TabIndex = 8;
            this.AutoStretchCheckbox.Text = "Auto Contrast";
            this.AutoStretchCheckbox.TextAlign = System.Drawing.ContentAlignment.BottomLeft;
            this.AutoStretchCheckbox.CheckedChanged += new System.EventHandler(this.AutoStretchCheckbox_CheckedChanged);
            // 
            // MaxIntensity
            // 
            this.MaxIntensity.Location = new System.Drawing.Point(72, 104);
            this.MaxIntensity.Name = "MaxIntensity";
            this.MaxIntensity.Size = new System.Drawing.Size(56, 16);
            this.MaxIntensity.TabIndex = 9;
            this.MaxIntensity.Text = "65535";
            this.MaxIntensity.TextAlign = System.Drawing.ContentAlignment.BottomRight;
            // 
            // Minimum
            // 
            this.Minimum.Location = new System.Drawing.Point(8, 152);
            this.Minimum.Maximum = new decimal(new int[] {
            255,
            0,
            0,
            0});
            this.Minimum.Name = "Minimum";
            this.Minimum.Size = new System.Drawing.Size(56, 20);
            this.Minimum.TabIndex = 10;
            this.Minimum.ValueChanged += new System.EventHandler(this.Minimum_ValueChanged);
            // 
            // Maximum
            // 
            this.Maximum.Location = new System.Drawing.Point(72, 152);
            this.Maximum.Maximum = new decimal(new int[] {
            255,
            0,
            0,
            0});
            this.Maximum.Name = "Maximum";
            this.Maximum.Size = new System.Drawing.Size(56, 20);
            this.Maximum.TabIndex = 11;
            this.Maximum.Value = new decimal(new int[] {
            255,
            0,
            0,
            0});
            this.Maximum.ValueChanged += new System.EventHandler(this.Maximum_ValueChanged);
            // 
            // MinIntensity
            // 
            this.MinIntensity.Location = new System.Drawing.Point(8, 104);
            this.MinIntensity.Name = "MinIntensity";
            this.MinIntensity.Size = new System.Drawing.Size(48, 16);
            this.MinIntensity.TabIndex = 13;
            this.MinIntensity.Text = "0";
            this.MinIntensity.TextAlign = System.Drawing.ContentAlignment.BottomLeft;
            // 
            // autoStretchUpDown
            // 
            this.autoStretchUpDown.Location = new System.Drawing.Point(8, 208);
            this.autoStretchUpDown.Maximum = new decimal(new int[] {
            5,
            0,
            0,
            0});
            this.autoStretchUpDown.Minimum = new decimal(new int[] {
            1,
            0,
            0,
            0});
            this.autoStretchUpDown.Name = "autoStretchUpDown";
            this.autoStretchUpDown.Size = new System.Drawing.Size(56, 20);
            this.autoStretchUpDown.TabIndex = 14;
            this.autoStretchUpDown.Value = new decimal(new int[] {
            1,
            0,
            0,
            0});
            this.autoStretchUpDown.ValueChanged += new System.EventHandler(this.autoStretchUpDown_ValueChanged);
            // 
            // gammaUpDown
            // 
            this.gammaUpDown.Location = new System.Drawing.Point(72, 208);
            this.gammaUpDown.Maximum = new decimal(new int[] {
            50,
            0,
            0,
            0});
            this.gammaUpDown.Minimum = new decimal(new int[] {
            1,
            0,
            0,
            0});
            this.gammaUpDown.Name = "gammaUpDown";
            this.gammaUpDown.Size = new System.Drawing.Size(56, 20);
            this.gammaUpDown.TabIndex = 15;
            this.gammaUpDown.Value = new decimal(new int[] {
            1,
            0,
            0,
            0});
            this.gammaUpDown.ValueChanged += new System.EventHandler(this.gammaUpDown_ValueChanged);
            // 
            // label1
            // 
            this.label1.Location = new System.Drawing.Point(72, 176);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(56, 32);
            this.label1.TabIndex = 16;
            this.label1.Text = "Shadow Enhance";
            this.label1.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // HistogramDisplay
            // 
            this.BackColor = System.Drawing.SystemColors.Control;
            this.Controls.Add(this.label1);
            this.Controls.Add(this.gammaUpDown);
            this.Controls.Add(this.autoStretchUpDown);
            this.Controls.Add(this.MinIntensity);
            this.Controls.Add(this.Maximum);
            this.Controls.Add(this.Minimum);
            this.Controls.Add(this.MaxIntensity);
            this.Controls.Add(this.AutoStretchCheckbox);
            this.Controls.Add(this.histogramPanel);
            this.Controls.Add(this.HiStretch);
            this.Controls.Add(this.LoStretch);
            this.Controls.Add(this.HistorgramLabel);
            this.Controls.Add(this.PeakCount);
            this.Location = new System.Drawing.Point(0, 24);
            this.Name = "HistogramDisplay";
            this.Size = new System.Drawing.Size(136, 232);
            ((System.ComponentModel.ISupportInitialize)(this.LoStretch)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.HiStretch)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.Minimum)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.Maximum)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.autoStretchUpDown)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.gammaUpDown)).EndInit();
            this.ResumeLayout(false);

        }
        #endregion

        #region Properties
        /// <summary>
        /// Overwritten by ChangeControlValues for each image; setting it does not rescale the
        /// controls.
        /// </summary>
        public int TheMax
        {
            get {
                return theMax;
            }
            set {
                theMax = value;
            }
        }

        public int TheMin
        {
            get {
                return theMin;
            }
            set {
                theMin = value;
            }
        }
        #endregion

        #region Callback delegates
        private delegate void ChangeControlValuesDelegate();
        private void ChangeControlValues()
        {
            // Off the UI thread it queues itself with BeginInvoke and returns at once, so a caller
            // such as runImage goes on before the controls change.
            if (this.InvokeRequired)
            {
                BeginInvoke(new ChangeControlValuesDelegate(this.ChangeControlValues)); 
                return;
            }
            
            // Any exception from the control updates is swallowed, keeping whatever values were
            // already set.
            try
            {
                if (this.theImage != null)
                {
                    theMax = (int)this.theImage.MaxIntensity;
                    theMin = 0;
                    // Clamps both bounds into 0..MaxIntensity before the ranges shrink; e.g.
                    // MaxIntensity 4095 and HiStretchNum 5000 give HiStretchNum 4095.
                    if (LoStretchNum < theMin)
                    {
                        LoStretchNum = theMin;
                    }
                    else if (LoStretchNum  > theMax)
                    {
                        LoStretchNum  = theMax;
                    }

                    if (HiStretchNum  > theMax)
                    {
                        HiStretchNum   = theMax;
                    }
                    else if (HiStretchNum < theMin)
                    {
                        HiStretchNum  = theMin;
                    }
                    // Saved first because lowering a NumericUpDown or TrackBar range can move its
                    // Value and fire ValueChanged, which writes back into LoStretchNum and
                    // HiStretchNum.
                    int iHi = HiStretchNum;
                    int iLo = LoStretchNum;
					
                    SuspendLayout ();
                    Minimum.Maximum = Maximum.Maximum = LoStretch.Maximum = HiStretch.Maximum = theMax;
                    Minimum.Minimum = Maximum.Minimum = LoStretch.Minimum = HiStretch.Minimum = theMin;

                    // Assigning Minimum.Value and Maximum.Value runs their ValueChanged handlers
                    // when the value differs, which also set the image's stretch and raise
                    // OnRedisplay.
                    Minimum.Value = LoStretch.Value = LoStretchNum = iLo;
                    Maximum.Value = HiStretch.Value = HiStretchNum = iHi;
                    ResumeLayout (true);
                }
            } 
            catch (Exception)
            {}
        }
        #endregion

        #region IImageProcessable Members

        /// <summary>
        /// Drops the current image so later control changes stop writing to it and the next paint
        /// blanks the panel; returns 0.
        /// </summary>
        public int InitProcess()
        {
            theImage = null;
            return 0;
        }

        public void ProcessImage(ref ValvinexImage image, ROI roi )
        {
            this.theImage = image;
            this.theROI = roi;
            this.runImage();
        }
        #endregion

        /// <summary>
        /// The histogram must run first so ChangeControlValues and CheckAutoStretch read the new
        /// MaxIntensity and statistics; the stretch values reach the image only after both have
        /// clamped or replaced them.
        /// </summary>
        private void runImage()
        {
            if (theImage != null)
            {
                this.histoBoy.ProcessImage( ref theImage, null );
                this.ChangeControlValues();
                this.CheckAutoStretch();
                                
                theImage.LoStretch = LoStretchNum;
                theImage.HiStretch = HiStretchNum;
                // Maps the box's 1..50 to 1.0..5.9 in steps of 0.1; e.g. 6 gives 1.0 + 5 × 0.1 =
                // 1.5.
                theImage.Gamma = 1.0 + ((double)this.gammaUpDown.Value - 1 ) * 0.1;
            }
            this.Invalidate(false);
        }

        /// <summary>
        /// Finds the most probable min and max stretch values for the image based on histogram data.
        /// </summary>
        protected void CheckAutoStretch()
        {
            if (this.AutoStretchCheckbox.Checked && this.theImage != null)
            {
                double range = histoBoy.MaxMonoTableValue-histoBoy.MinMonoTableValue;
                // The designer limits autoStretchUpDown to 1..5, so this branch runs and the
                // switch picks one of its cases.
                if (autoStretchUpDown.Value <= 5)
                {
                    LoStretchNum = (int)(range*0.01+histoBoy.MinMonoTableValue);
					
                    // Levels 2 to 5 set a window of Avg ± k·StdDev with k = 5, 2, 1 and 0.5,
                    // narrowing as the level rises; e.g. Avg 1000 and StdDev 200 at level 4 give
                    // 800..1200. Level 1 uses the histogram's min and max table values.
                    switch ((int)autoStretchUpDown.Value)
                    {
                        case 5:  
                        { // Semi slight
                            LoStretchNum = (int)(histoBoy.Avg-histoBoy.StdDev*0.5);
                            HiStretchNum = (int)(histoBoy.Avg+histoBoy.StdDev*0.5);
                        } break;
                        case 4:  
                        { // Semi normal 
                            LoStretchNum = (int)(histoBoy.Avg-histoBoy.StdDev);
                            HiStretchNum = (int)(histoBoy.Avg+histoBoy.StdDev);
                        } break;
                        case 3:   
                        { // Semi strong
                            LoStretchNum = (int)(histoBoy.Avg-histoBoy.StdDev*2.0);
                            HiStretchNum = (int)(histoBoy.Avg+histoBoy.StdDev*2.0);
                        } break;
                        case 2:   
                        { // Semi extreme
                            LoStretchNum = (int)(histoBoy.Avg-histoBoy.StdDev*5.0);
                            HiStretchNum = (int)(histoBoy.Avg+histoBoy.StdDev*5.0);
                        } break;
                        case 1:   
                        { // Fixed and intelligent
                            LoStretchNum = histoBoy.MinMonoTableValue;
                            HiStretchNum = histoBoy.MaxMonoTableValue;
                        } break; 
                    }
                }
                else 
                { // Fixed and dumb
                    LoStretchNum = histoBoy.MinMonoTableValue;
                    HiStretchNum = histoBoy.MaxMonoTableValue;
                }

                // Keeps the window inside the histogram's occupied range; e.g. level 2 with Avg
                // 1000 and StdDev 300 gives -500, raised to MinMonoTableValue.
                if (LoStretchNum < histoBoy.MinMonoTableValue)
                    LoStretchNum  = histoBoy.MinMonoTableValue;
				
                if (HiStretchNum > histoBoy.MaxMonoTableValue)
                    HiStretchNum =  histoBoy.MaxMonoTableValue;

                // Pushes the bounds into the controls, clamped again to 0..MaxIntensity; the image
                // gets them through the ValueChanged handlers or from runImage afterwards.
                ChangeControlValues();
            } 
        }

        protected override void OnPaint( PaintEventArgs pea )
        {
            // Draws on the panel through CreateGraphics rather than pea.Graphics; the control's
            // Invalidate(false) calls are what trigger it.
            Graphics histoGfx = this.histogramPanel.CreateGraphics();
            if (this.theImage != null)
            {
                this.offScreenGfx.Clear( SystemColors.GrayText );
                bool isLogging = true;
                int[] valuesTable = histoBoy.MonoTable;

                Pen myPen = new Pen( SystemColors.InfoText );
                System.Drawing.Rectangle imageRect = histogramPanel.ClientRectangle;
                PeakCount.Text = histoBoy.MaxSlotValue.ToString();
                MaxIntensity.Text = histoBoy.MaxMonoTableValue.ToString();
                MinIntensity.Text = histoBoy.MinMonoTableValue.ToString();
                // Heights use a log10 scale because isLogging is true, so the tallest bin,
                // MaxSlotValue, spans the panel; e.g. a bottom of 68 and a peak of 10000 give 17
                // pixels per decade.
                double yScaleFactor = imageRect.Bottom / (isLogging?Math.Log10( histoBoy.MaxSlotValue ):histoBoy.MaxSlotValue);
                // Intensity levels per pixel column; e.g. theMax 4095 over 116 columns is about
                // 35.3, so column 10 maps to level 353.
                double xScaleFactor = ((double)theMax - (double)theMin)/((double)imageRect.Right);

                // Starting at theMax keeps column 0 from being mistaken for a repeat of the
                // previous level.
                int lastX = theMax;
                int lastY = 0;
                double lastHeight = 0;

                for (int x = 0; x < imageRect.Right; ++x)
                {
                    // When several levels share one column, the while loop below takes the highest
                    // bin among them.
                    int xVal = (int)(x * xScaleFactor)+theMin;
                    // Skips a column mapping to the same level as the last one when that level was
                    // empty; a repeated non-empty level is redrawn at the previous height.
                    if (!(xVal == lastX && lastHeight == 0))
                    {
                        // Levels beyond the end of MonoTable are not drawn.
                        if (xVal < valuesTable.Length )
                        {
                            if (xVal != lastX)
                            {
                                lastX = xVal;
                                lastHeight = valuesTable[xVal];

                                // When a column covers several levels, walks down from xVal
                                // through the levels that belong to this column, keeping the
                                // largest count; xVal ends below lastX, and the colour test uses
                                // that lowered value.
                                while (xScaleFactor > 1 && xVal != 0 && (xVal-theMin) / xScaleFactor > x - 1)
                                {
                                    --xVal;
                                    if (valuesTable[xVal] > lastHeight )
                                        lastHeight = valuesTable[xVal];
                                }

                                // An empty column draws nothing, leaving the cleared background.
                                if (lastHeight == 0) 
                                    continue;

                                // Bars are measured from 2 pixels above the bottom; a count of 1
                                // has log 0, so its bar is 2 pixels tall.
                                lastY = imageRect.Bottom -2 - (int)((isLogging?Math.Log10( lastHeight):lastHeight) * yScaleFactor);
                            }
                            if (lastY < 0) 
                                lastY = 0;

                            // Levels below the image's LoStretch are black, above HiStretch white,
                            // and inside the window green, showing what the stretch clips.
                            if (xVal < this.theImage.LoStretch)
                                offScreenGfx.DrawLine( Pens.Black, x, imageRect.Bottom, x, lastY);
                            else if (xVal > this.theImage.HiStretch)
                                offScreenGfx.DrawLine( Pens.White, x, imageRect.Bottom, x, lastY);
                            else
                                offScreenGfx.DrawLine( Pens.Green, x, imageRect.Bottom, x, lastY);
                        }
                    }
                }
                //All done.  Just draw it in one quick blast now that all calculations have been made in memory.
                histoGfx.DrawImageUnscaled( this.offScreenBmp, 0, 0 ); 
                myPen.Dispose();
            }
            else 
            {
                histoGfx.Clear( SystemColors.GrayText );
            }
            // Graphics from CreateGraphics belongs to the caller and is released after each paint.
            histoGfx.Dispose();
        }

        /// <summary>
        /// Keeps the bar and LoStretchNum in step with the box; setting TrackBar.Value in code does
        /// not raise Scroll, so this does not loop back into trackBar_Scroll.
        /// </summary>
        private void Minimum_ValueChanged(object sender, EventArgs e)
        {
            NumericUpDown num = (NumericUpDown) sender;
            LoStretch.Value = LoStretchNum = (int)num.Value;
            if (theImage != null)
            {
                this.theImage.LoStretch = (int)num.Value;
                reDisplayImage();
            }
        }

        private void Maximum_ValueChanged(object sender, EventArgs e)
        {
            NumericUpDown num = (NumericUpDown) sender;
            HiStretch.Value = HiStretchNum = (int)num.Value;
            if (theImage != null)
            {
                this.theImage.HiStretch = (int)num.Value;
                reDisplayImage();
            }
        }

        private void ROICheck_CheckedChanged(object sender, System.EventArgs e)
        {
            runImage();
            Invalidate(false);
        }

        /// <summary>
        /// CheckAutoStretch only acts while the box is checked; the redisplay happens either way.
        /// </summary>
        private void AutoStretchCheckbox_CheckedChanged(object sender, System.EventArgs e)
        {
            CheckAutoStretch();
            reDisplayImage();
        }

        private void LoStretch_Scroll(object sender, System.EventArgs e)
        {
            // Coded inline above in the "trackBar_Scroll" method.
        }

        /// <summary>
        /// A new auto-contrast level takes effect at once when Auto Contrast is checked.
        /// </summary>
        private void autoStretchUpDown_ValueChanged(object sender, System.EventArgs e)
        {
            CheckAutoStretch(); 
            reDisplayImage();
        }

        #region Values

        /// <summary>
        /// The setter inverts the getter's mapping, so 1.5 goes back to 6; values outside 1.0..5.9
        /// fall outside the box's 1..50, which NumericUpDown rejects with an exception.
        /// </summary>
        public double Gamma 
        {
            get { 
                return 1.0 + ((double)this.gammaUpDown.Value - 1 ) * 0.1;
            } 
            set {
                gammaUpDown.Value = (decimal)((value - 0.9)/0.1);
            }
        }
        #endregion

        /// <summary>
        /// Also runs when the Gamma setter moves the box, so the image follows either path.
        /// </summary>
        private void gammaUpDown_ValueChanged(object sender, System.EventArgs e)
        {

            if (theImage!=null)
            {
                theImage.Gamma = 1.0 + ((double)this.gammaUpDown.Value - 1 ) * 0.1;	
                reDisplayImage();
            }
        }

        /// <summary>
        /// Unchecking fires AutoStretchCheckbox_CheckedChanged, which then finds auto contrast off and only
        /// redisplays.
        /// </summary>
        private void CancelAutoStretch(object sender, MouseEventArgs e)
        {
            this.AutoStretchCheckbox.Checked = false;
        }
    }
}
