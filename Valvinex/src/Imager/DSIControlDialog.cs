/*
 * Shows and edits a DSI imager's white balance, colour algorithm and name in a fixed,
 * always-on-top dialog. Assigning DsiImager binds the dialog to one imager and loads its state
 * into the controls. After that, sliders, presets and algorithm buttons write to the imager, and
 * SetColors writes the imager's scales back onto the sliders and labels. A manual slider move or
 * an auto-balance result unchecks the presets through ClearPresets. The control handlers read
 * dsiImager without a null check, so DsiImager is set before the user can act.
 */
namespace Valvinex.Imager {
	using System;
	using System.Drawing;
	using System.ComponentModel;
	using System.Windows.Forms;

	/// <summary>
	/// White-balance dialog for a DSI imager. Slider positions are the imager's red/green and
	/// blue/green scales times 100, so position 100 means a scale of 1.0.
	/// </summary>
	public class DSIControlDialog : System.Windows.Forms.Form {
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.Button autoButton;
		private System.Windows.Forms.RadioButton colorPresetRadioButton1;
		private System.Windows.Forms.RadioButton colorPresetRadioButton2;
		private System.Windows.Forms.GroupBox groupBox1;
		private System.Windows.Forms.GroupBox groupBox2;
		private System.Windows.Forms.RadioButton algorithmRadioButton1;
		private System.Windows.Forms.TrackBar redTrackBar;
		private System.Windows.Forms.TrackBar blueTrackBar;
		private System.Windows.Forms.Button hideButton;
		private System.Windows.Forms.RadioButton algorithmRadioButton2;
		private System.Windows.Forms.Label redLabel;
		private System.Windows.Forms.Label blueLabel;
		private System.Windows.Forms.Label label2;
		private System.Windows.Forms.Label serialNumLabel;
		private System.Windows.Forms.TextBox nameTextBox;
		private System.Windows.Forms.Label label3;

		/// <summary>
		/// Has the same signature as dsiImager_OnColorBalChange, so BeginInvoke can re-post that
		/// handler onto the UI thread.
		/// </summary>
		private delegate void ColorBalChangeDelegate();

		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;

		public DSIControlDialog()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();
		}

		/// <summary>
		/// Stays null until DsiImager is set, and every event handler below reads it.
		/// </summary>
		DSI dsiImager;
		public DSI DsiImager {
			get { return dsiImager; }
			set {
				// Unsubscribing from the previous imager first keeps it from updating the sliders
				// after a switch.
				if (dsiImager != null)
					dsiImager.OnColorBalChange -= new DSI.ColorBalHandler(dsiImager_OnColorBalChange);
				dsiImager = value;
				// Subscribing lets the sliders follow scales that the imager sets itself, for
				// example after an auto balance; the handler is removed again at Dispose.
				dsiImager.OnColorBalChange +=
					new DSI.ColorBalHandler(dsiImager_OnColorBalChange);
				// Only ColorHoot selects the Sharp button, and any other algorithm shows as Soft.
				// Checking a button raises its CheckedChanged with the button as sender, so the
				// same algorithm is written back to the imager.
				if (dsiImager.ColorAlg ==
					Valvinex.Imaging.ValvinexImage.mathType.ColorHoot) {
					algorithmRadioButton1.Checked = true;
				}
				else {
					algorithmRadioButton2.Checked = true;
				}
				// A non-colour imager has no balance to adjust, so every colour control is
				// disabled.
				if (dsiImager.IsColor) {
					// A mono imager keeps its earlier slider positions, since SetColors runs only
					// here.
					SetColors(dsiImager.RedGreenScl, dsiImager.BlueGreenScl);
					colorPresetRadioButton1.Enabled = true;
					colorPresetRadioButton2.Enabled = true;
					algorithmRadioButton1.Enabled = true;
					algorithmRadioButton2.Enabled = true;
					blueTrackBar.Enabled = true;
					redTrackBar.Enabled = true;
					autoButton.Enabled = true;
				}
				else {
					colorPresetRadioButton1.Enabled = false;
					colorPresetRadioButton2.Enabled = false;
					algorithmRadioButton1.Enabled = false;
					algorithmRadioButton2.Enabled = false;
					blueTrackBar.Enabled = false;
					redTrackBar.Enabled = false;
					autoButton.Enabled = false;
				}
				// The serial number is shown in hexadecimal, so 255 displays as "ff".
				serialNumLabel.Text =
					string.Format("Ser#\n{0}",dsiImager.SerialNum.ToString("x"));
				nameTextBox.Text = dsiImager.Name;
			}
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if(dsiImager != null)
					dsiImager.OnColorBalChange -= new DSI.ColorBalHandler(dsiImager_OnColorBalChange);
				if(components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		private void InitializeComponent() {
			this.redTrackBar = new System.Windows.Forms.TrackBar();
			this.blueTrackBar = new System.Windows.Forms.TrackBar();
			this.label1 = new System.Windows.Forms.Label();
			this.redLabel = new System.Windows.Forms.Label();
			this.blueLabel = new System.Windows.Forms.Label();
			this.autoButton = new System.Windows.Forms.Button();
			this.colorPresetRadioButton1 = new System.Windows.Forms.RadioButton();
			this.colorPresetRadioButton2 = new System.Windows.Forms.RadioButton();
			this.groupBox1 = new System.Windows.Forms.GroupBox();
			this.groupBox2 = new System.Windows.Forms.GroupBox();
			this.algorithmRadioButton2 = new System.Windows.Forms.RadioButton();
			this.algorithmRadioButton1 = new System.Windows.Forms.RadioButton();
			this.hideButton = new System.Windows.Forms.Button();
			this.label2 = new System.Windows.Forms.Label();
			this.serialNumLabel = new System.Windows.Forms.Label();
			this.nameTextBox = new System.Windows.Forms.TextBox();
			this.label3 = new System.Windows.Forms.Label();
			((System.ComponentModel.ISupportInitialize)(this.redTrackBar)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.blueTrackBar)).BeginInit();
			this.groupBox1.SuspendLayout();
			this.groupBox2.SuspendLayout();
			this.SuspendLayout();
			// 
			// redTrackBar
			// 
			this.redTrackBar.Location = new System.Drawing.Point(0, 24);
			this.redTrackBar.Minimum = 1;
			this.redTrackBar.Maximum = 200;
			this.redTrackBar.Name = "redTrackBar";
			this.redTrackBar.Orientation = System.Windows.Forms.Orientation.Vertical;
			this.redTrackBar.RightToLeft = System.Windows.Forms.RightToLeft.No;
			this.redTrackBar.Size = new System.Drawing.Size(42, 136);
			this.redTrackBar.TabIndex = 0;
			this.redTrackBar.TickFrequency = 20;
			this.redTrackBar.Value = 100;
			this.redTrackBar.Scroll += new System.EventHandler(this.redTrackBar_Scroll);
			// 
			// blueTrackBar
			// 
			this.blueTrackBar.Location = new System.Drawing.Point(48, 24);
			this.blueTrackBar.Minimum = 1;
			this.blueTrackBar.Maximum = 200;
			this.blueTrackBar.Name = "blueTrackBar";
			this.blueTrackBar.Orientation = System.Windows.Forms.Orientation.Vertical;
			this.blueTrackBar.RightToLeft = System.Windows.Forms.RightToLeft.No;
			this.blueTrackBar.Size = new System.Drawing.Size(42, 136);
			this.blueTrackBar.TabIndex = 1;
			this.blueTrackBar.TickFrequency = 20;
			this.blueTrackBar.Value = 100;
			this.blueTrackBar.Scroll += new System.EventHandler(this.blueTrackBar_Scroll);
			// 
			// label1
			// 
			this.label1.ImageAlign = System.Drawing.ContentAlignment.BottomCenter;
			this.label1.Location = new System.Drawing.Point(0, 0);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(48, 23);
			this.label1.TabIndex = 2;
			this.label1.Text = "Cyan";
			this.label1.TextAlign = System.Drawing.ContentAlignment.BottomLeft;
			// 
			// redLabel
			// 
			this.redLabel.Location = new System.Drawing.Point(0, 160);
			this.redLabel.Name = "redLabel";
			this.redLabel.Size = new System.Drawing.Size(48, 24);
			this.redLabel.TabIndex = 3;
			this.redLabel.Text = "Red";
			// 
			// blueLabel
			// 
			this.blueLabel.Location = new System.Drawing.Point(48, 160);
			this.blueLabel.Name = "blueLabel";
			this.blueLabel.Size = new System.Drawing.Size(56, 23);
			this.blueLabel.TabIndex = 4;
			this.blueLabel.Text = "Blue";
			// 
			// autoButton
			// 
			this.autoButton.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.autoButton.Location = new System.Drawing.Point(96, 0);
			this.autoButton.Name = "autoButton";
			this.autoButton.Size = new System.Drawing.Size(96, 23);
			this.autoButton.TabIndex = 5;
			this.autoButton.Text = "Auto";
			this.autoButton.Click += new System.EventHandler(this.autoButton_Click);
			// 
			// colorPresetRadioButton1
			// 
			this.colorPresetRadioButton1.Location = new System.Drawing.Point(8, 16);
			this.colorPresetRadioButton1.Name = "colorPresetRadioButton1";
			this.colorPresetRadioButton1.Size = new System.Drawing.Size(80, 24);
			this.colorPresetRadioButton1.TabIndex = 6;
			this.colorPresetRadioButton1.Text = "Daylight";
			this.colorPresetRadioButton1.CheckedChanged += new System.EventHandler(this.colorPresetRadioButton1_CheckedChanged);
			// 
			// colorPresetRadioButton2
			// 
			this.colorPresetRadioButton2.Location = new System.Drawing.Point(8, 40);
			this.colorPresetRadioButton2.Name = "colorPresetRadioButton2";
			this.colorPresetRadioButton2.Size = new System.Drawing.Size(80, 24);
			this.colorPresetRadioButton2.TabIndex = 8;
			this.colorPresetRadioButton2.Text = "Reset";
			this.colorPresetRadioButton2.CheckedChanged += new System.EventHandler(this.colorPresetRadioButton2_CheckedChanged);
			// 
			// groupBox1
			// 
			this.groupBox1.Controls.Add(this.colorPresetRadioButton1);
			this.groupBox1.Controls.Add(this.colorPresetRadioButton2);
			this.groupBox1.Location = new System.Drawing.Point(96, 32);
			this.groupBox1.Name = "groupBox1";
			this.groupBox1.Size = new System.Drawing.Size(96, 72);
			this.groupBox1.TabIndex = 9;
			this.groupBox1.TabStop = false;
			this.groupBox1.Text = "Presets";
			// 
			// groupBox2
			// 
			this.groupBox2.Controls.Add(this.algorithmRadioButton2);
			this.groupBox2.Controls.Add(this.algorithmRadioButton1);
			this.groupBox2.Location = new System.Drawing.Point(96, 112);
			this.groupBox2.Name = "groupBox2";
			this.groupBox2.Size = new System.Drawing.Size(96, 72);
			this.groupBox2.TabIndex = 10;
			this.groupBox2.TabStop = false;
			this.groupBox2.Text = "Algorithm";
			// 
			// algorithmRadioButton2
			// 
			this.algorithmRadioButton2.Location = new System.Drawing.Point(8, 40);
			this.algorithmRadioButton2.Name = "algorithmRadioButton2";
			this.algorithmRadioButton2.Size = new System.Drawing.Size(80, 24);
			this.algorithmRadioButton2.TabIndex = 1;
			this.algorithmRadioButton2.Text = "Soft";
			this.algorithmRadioButton2.CheckedChanged += new System.EventHandler(this.algorithmRadioButton2_CheckedChanged);
			// 
			// algorithmRadioButton1
			// 
			this.algorithmRadioButton1.Location = new System.Drawing.Point(8, 16);
			this.algorithmRadioButton1.Name = "algorithmRadioButton1";
			this.algorithmRadioButton1.Size = new System.Drawing.Size(80, 24);
			this.algorithmRadioButton1.TabIndex = 0;
			this.algorithmRadioButton1.Text = "Sharp";
			this.algorithmRadioButton1.CheckedChanged += new System.EventHandler(this.algorithmRadioButton1_CheckedChanged);
			// 
			// hideButton
			// 
			this.hideButton.Location = new System.Drawing.Point(0, 248);
			this.hideButton.Name = "hideButton";
			this.hideButton.TabIndex = 11;
			this.hideButton.Text = "Ok";
			this.hideButton.Click += new System.EventHandler(this.hideButton_Click);
			// 
			// label2
			// 
			this.label2.Location = new System.Drawing.Point(48, 0);
			this.label2.Name = "label2";
			this.label2.Size = new System.Drawing.Size(48, 24);
			this.label2.TabIndex = 12;
			this.label2.Text = "Yellow";
			this.label2.TextAlign = System.Drawing.ContentAlignment.BottomLeft;
			// 
			// serialNumLabel
			// 
			this.serialNumLabel.Location = new System.Drawing.Point(88, 240);
			this.serialNumLabel.Name = "serialNumLabel";
			this.serialNumLabel.Size = new System.Drawing.Size(112, 32);
			this.serialNumLabel.TabIndex = 13;
			// 
			// nameTextBox
			// 
			this.nameTextBox.Location = new System.Drawing.Point(80, 208);
			this.nameTextBox.Name = "nameTextBox";
			this.nameTextBox.Size = new System.Drawing.Size(112, 20);
			this.nameTextBox.TabIndex = 14;
			this.nameTextBox.Text = "name";
			this.nameTextBox.TextChanged += new System.EventHandler(this.nameTextBox_TextChanged);
			// 
			// label3
			// 
			this.label3.Location = new System.Drawing.Point(80, 184);
			this.label3.Name = "label3";
			this.label3.TabIndex = 15;
			this.label3.Text = "Imager Name";
			this.label3.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			// 
			// DSIControlDialog
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(202, 279);
			this.ControlBox = false;
			this.Controls.Add(this.label3);
			this.Controls.Add(this.nameTextBox);
			this.Controls.Add(this.serialNumLabel);
			this.Controls.Add(this.label2);
			this.Controls.Add(this.hideButton);
			this.Controls.Add(this.groupBox2);
			this.Controls.Add(this.groupBox1);
			this.Controls.Add(this.autoButton);
			this.Controls.Add(this.blueLabel);
			this.Controls.Add(this.redLabel);
			this.Controls.Add(this.label1);
			this.Controls.Add(this.blueTrackBar);
			this.Controls.Add(this.redTrackBar);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "DSIControlDialog";
			this.ShowInTaskbar = false;
			this.Text = "White Balance";
			this.TopMost = true;
			((System.ComponentModel.ISupportInitialize)(this.redTrackBar)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.blueTrackBar)).EndInit();
			this.groupBox1.ResumeLayout(false);
			this.groupBox2.ResumeLayout(false);
			this.ResumeLayout(false);

		}

		/// <summary>
		/// Daylight scale values depend on the colour algorithm in use.
		/// </summary>
		private void colorPresetRadioButton1_CheckedChanged(object sender, System.EventArgs e) {
			if (colorPresetRadioButton1.Checked) {
				if (dsiImager.ColorAlg ==
				    Valvinex.Imaging.ValvinexImage.mathType.ColorHoot) {
					// These give slider positions 63 and 83 under the Sharp algorithm, against 103
					// and 139 under Soft.
					dsiImager.BlueGreenScl = 0.63;
					dsiImager.RedGreenScl = 0.83;
				}
				else {
					dsiImager.BlueGreenScl = 1.03;
					dsiImager.RedGreenScl = 1.39;
				}
				// The sliders are filled from the imager's stored scales rather than from the
				// constants, so they show whatever the imager holds.
				SetColors(dsiImager.RedGreenScl, dsiImager.BlueGreenScl);
						
			}
		}

		/// <summary>
		/// Pushes two scales onto the sliders and their labels. Setting Value in code does not
		/// raise Scroll, so this never writes back to the imager. A blue scale of 2.5 gives 250,
		/// which raises Maximum from 200 to 250 before Value is set.
		/// </summary>
		private void SetColors(double red, double blue) {
			int blueVal;
			int redVal;

			// Scales are stored as hundredths and the fraction is truncated, so 1.39 becomes 139.
			blueVal = (int)(blue*100);
			redVal = (int)(red*100);

			// A TrackBar throws if Value falls outside Minimum..Maximum, so the range is widened
			// first. The range only ever grows.
			if (blueVal > blueTrackBar.Maximum) {
				blueTrackBar.Maximum = blueVal;
			}
			else if (blueVal < blueTrackBar.Minimum) {
				blueTrackBar.Minimum = blueVal;
			}
			blueTrackBar.Value = blueVal;
			blueLabel.Text =
				string.Format("Blue:{0}",blueVal.ToString());

			if (redVal > redTrackBar.Maximum) {
				redTrackBar.Maximum = redVal;
			}
			else if (redVal < redTrackBar.Minimum) {
				redTrackBar.Minimum = redVal;
			}
			redTrackBar.Value = redVal;
			redLabel.Text =
				string.Format("Red:{0}",redVal.ToString());
		}

		/// <summary>
		/// Unchecking raises CheckedChanged, but the preset handlers act only when Checked is true,
		/// so no scales change here.
		/// </summary>
		private void ClearPresets() {
			colorPresetRadioButton1.Checked = false;
			colorPresetRadioButton2.Checked = false;
		}

		private void autoButton_Click(object sender, System.EventArgs e) {
			// The balance itself is computed from the next image and arrives through
			// OnColorBalChange. This call only shows the current values.
			dsiImager.ColorBalNextImage = true;
			SetColors(dsiImager.RedGreenScl, dsiImager.BlueGreenScl);
			ClearPresets();
		}

		private void redTrackBar_Scroll(object sender, System.EventArgs e) {
			// A Scroll event carries the track bar as sender, so a user move always passes. Only a
			// call that passes the form itself is skipped.
			if (sender != this) {
                // Slider range 1..200 maps to scales 0.01..2.00.
                dsiImager.RedGreenScl = redTrackBar.Value/100.0;
                redLabel.Text = string.Format("Red:{0}",redTrackBar.Value.ToString());
				// A hand-set value no longer matches a preset, so the preset buttons are
				// unchecked.
				ClearPresets();
			}
		}

		private void blueTrackBar_Scroll(object sender, System.EventArgs e) {
			if (sender != this) {
                dsiImager.BlueGreenScl = blueTrackBar.Value/100.0;
                blueLabel.Text = string.Format("Blue:{0}",blueTrackBar.Value.ToString());
				ClearPresets();
			}
		}


		private void dsiImager_OnColorBalChange() {
			// The event can be raised off the UI thread. Controls must be updated on their own
			// thread, so the call is re-posted there.
			if (this.InvokeRequired) {
				this.BeginInvoke(new ColorBalChangeDelegate(dsiImager_OnColorBalChange));
				return;
			}
			
			SetColors(dsiImager.RedGreenScl, dsiImager.BlueGreenScl);
			// A balance that the imager computed replaces any preset, so the presets are cleared
			// here as well.
			ClearPresets();
		}

		private void algorithmRadioButton1_CheckedChanged(object sender, System.EventArgs e) {
			// Unchecking the other button also raises this event, but the algorithm is written
			// only for the button that became checked.
			if ((sender != this) && (algorithmRadioButton1.Checked)) {
				dsiImager.ColorAlg =
					Valvinex.Imaging.ValvinexImage.mathType.ColorHoot;
			}
			
			// The Daylight values differ by algorithm, so an active Daylight preset is applied
			// again for the new algorithm.
			if (colorPresetRadioButton1.Checked) {
				// The preset handler ignores both arguments and reads the current algorithm, so
				// passing nulls is enough.
				colorPresetRadioButton1_CheckedChanged(null,null);
			}
		}

		private void algorithmRadioButton2_CheckedChanged(object sender, System.EventArgs e) {
			if ((sender != this) && (algorithmRadioButton2.Checked)) {
				dsiImager.ColorAlg =
					Valvinex.Imaging.ValvinexImage.mathType.ColorNTSC;
			}
			if (colorPresetRadioButton1.Checked) {
				colorPresetRadioButton1_CheckedChanged(null,null);
			}
		}

		private void hideButton_Click(object sender, System.EventArgs e) {
			// The form is hidden rather than closed, so it can be shown again.
			this.Hide();
		}

		private void colorPresetRadioButton2_CheckedChanged(object sender, System.EventArgs e) {
			if (colorPresetRadioButton2.Checked) {
				// Resetting both scales to 1.0 returns the sliders to position 100, their starting
				// value.
				dsiImager.BlueGreenScl = 1.00;
				dsiImager.RedGreenScl = 1.00;
				SetColors(dsiImager.RedGreenScl, dsiImager.BlueGreenScl);
			}
		}

		private void nameTextBox_TextChanged(object sender, System.EventArgs e) {
			// The imager name is updated on every keystroke.
			dsiImager.Name = nameTextBox.Text;
		}
	}
}
