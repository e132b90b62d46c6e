using System;
using System.Windows.Forms;
using Valvinex.Controls;
using Valvinex.Imaging;
using Valvinex.ScopeConnect;

namespace LANRITOR
{
	/// <summary>
	/// Checks the telescope and guides it on the star in the tracking box: the AutoGuide runs
	/// as a pre-processor of the image manager, calibrating first when it has not yet.
	/// </summary>
	public class TelescopeControl : System.Windows.Forms.UserControl, IScopeTracking
	{
		private System.Windows.Forms.GroupBox groupBox1;
		private System.Windows.Forms.Button checkButton;
		private Valvinex.Controls.IndicatorButton guideButton;
		private System.Windows.Forms.Label statusLabel;

		private delegate void StatusDelegate(string stat);

		public AutoGuide AutoTracker;
		public ImageManagerControl ImageManager;
		private bool tracking = false;

		public TelescopeControl()
		{
			InitializeComponent();

			AutoTracker = new AutoGuide();
			AutoTracker.TheScope = new Autostar();
			AutoTracker.Name = "AutoGuide";
			// the cell size of the camera in mm
			AutoTracker.PixSize = 0.0074;
			AutoTracker.OnStatus += new Valvinex.Imager.AImager.StatusHandler(ShowStatus);
		}

		#region Component Designer generated code
		private void InitializeComponent()
		{
			this.groupBox1 = new System.Windows.Forms.GroupBox();
			this.checkButton = new System.Windows.Forms.Button();
			this.guideButton = new Valvinex.Controls.IndicatorButton();
			this.statusLabel = new System.Windows.Forms.Label();
			this.groupBox1.SuspendLayout();
			this.SuspendLayout();
			// 
			// groupBox1
			// 
			this.groupBox1.Controls.Add(this.checkButton);
			this.groupBox1.Controls.Add(this.guideButton);
			this.groupBox1.Controls.Add(this.statusLabel);
			this.groupBox1.Location = new System.Drawing.Point(0, 0);
			this.groupBox1.Name = "groupBox1";
			this.groupBox1.Size = new System.Drawing.Size(136, 88);
			this.groupBox1.TabIndex = 0;
			this.groupBox1.TabStop = false;
			this.groupBox1.Text = "Telescope";
			// 
			// checkButton
			// 
			this.checkButton.Location = new System.Drawing.Point(8, 16);
			this.checkButton.Name = "checkButton";
			this.checkButton.Size = new System.Drawing.Size(56, 24);
			this.checkButton.TabIndex = 1;
			this.checkButton.Text = "Check";
			this.checkButton.Click += new System.EventHandler(this.checkButton_Click);
			// 
			// guideButton
			// 
			this.guideButton.Location = new System.Drawing.Point(72, 16);
			this.guideButton.Name = "guideButton";
			this.guideButton.Size = new System.Drawing.Size(56, 24);
			this.guideButton.TabIndex = 2;
			this.guideButton.Text = "Guide";
			this.guideButton.CheckedChanged += new System.EventHandler(this.guideButton_CheckedChanged);
			// 
			// statusLabel
			// 
			this.statusLabel.Location = new System.Drawing.Point(8, 44);
			this.statusLabel.Name = "statusLabel";
			this.statusLabel.Size = new System.Drawing.Size(120, 40);
			this.statusLabel.TabIndex = 3;
			// 
			// TelescopeControl
			// 
			this.Controls.Add(this.groupBox1);
			this.Name = "TelescopeControl";
			this.Size = new System.Drawing.Size(136, 88);
			this.groupBox1.ResumeLayout(false);
			this.ResumeLayout(false);
		}
		#endregion

		public bool Tracking
		{
			get { return tracking; }
		}

		public double TargetDistance
		{
			get { return AutoTracker.DifPix; }
		}

		/// <summary>
		/// Moves the guide reference, so the guider brings the star to x,y.
		/// </summary>
		public void SetTargetLocation(double x, double y)
		{
			AutoTracker.RefX = x;
			AutoTracker.RefY = y;
		}

		private void checkButton_Click(object sender, System.EventArgs e)
		{
			AutoTracker.CheckTelescope();
		}

		/// <summary>
		/// Guiding starts on the main tracking box once the telescope is connected; otherwise the
		/// button springs back.
		/// </summary>
		private void guideButton_CheckedChanged(object sender, System.EventArgs e)
		{
			if (guideButton.Checked == tracking)
				return;
			if (guideButton.Checked)
			{
				AutoTracker.Cent = ImageManager.Cent;
				AutoTracker.Roi = ImageManager.MainROI;
				if (AutoTracker.InitProcess() == 0)
				{
					// The guider goes ahead of a Drizzle or Stack already running, so it measures the
					// camera frame and not the combined canvas they hand on.
					lock (ImageManager)
					{
						if (ImageManager.ThePreImageProcessorList == null)
							ImageManager.preProcAdd(AutoTracker);
						else
							ImageManager.ThePreImageProcessorList.Insert(0, AutoTracker);
					}
					tracking = true;
				}
				else
				{
					ShowStatus("Check the telescope and draw a box around a star");
					guideButton.Checked = false;
				}
			}
			else
			{
				tracking = false;
				ImageManager.preProcRemove(AutoTracker);
				AutoTracker.GoIdle();
			}
		}

		private void ShowStatus(string stat)
		{
			if (this.InvokeRequired)
			{
				BeginInvoke(new StatusDelegate(this.ShowStatus), new object[] {stat});
				return;
			}
			statusLabel.Text = stat;
		}
	}
}
