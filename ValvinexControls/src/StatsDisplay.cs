/*
 * Adds a statistics step to an image processing chain. ProcessImage hands each frame to a Stats
 * object, which does the computing and keeps the last image, and then writes its four results into
 * a label beside the fixed captions. Frames may arrive on a worker thread, so the label update is
 * posted to the UI thread.
 */
using System;
using System.Windows.Forms;
using System.Runtime.CompilerServices;

using Valvinex.Imaging;
using Valvinex.Imager;

namespace Valvinex.Controls
{
    /// <summary>
    /// Shows the maximum, minimum, mean and standard deviation of each image, within the tracking
    /// box when there is one.
    /// </summary>
    public class StatsDisplay : System.Windows.Forms.UserControl, IImageProcessable
    {
        #region Members
        private RedisplayImageHandler	redisplayHandler;
        public event RedisplayImageHandler OnRedisplay { [MethodImplAttribute(MethodImplOptions.Synchronized)] add { redisplayHandler += value; } [MethodImplAttribute(MethodImplOptions.Synchronized)] remove { redisplayHandler -= value; } }

        private ProcessingCompleteHandler	processCompleteHandler;
        public event ProcessingCompleteHandler OnProcessComplete { [MethodImplAttribute(MethodImplOptions.Synchronized)] add { processCompleteHandler += value; } [MethodImplAttribute(MethodImplOptions.Synchronized)] remove { processCompleteHandler -= value; } }

        private AImager.StatusHandler	statusHandler;
        public event AImager.StatusHandler OnStatus { [MethodImplAttribute(MethodImplOptions.Synchronized)] add { statusHandler += value; } [MethodImplAttribute(MethodImplOptions.Synchronized)] remove { statusHandler -= value; } }

        private Valvinex.Imaging.Stats stats;
        private System.Windows.Forms.Label StatsLabel;
        private System.Windows.Forms.Label ValuesLabel;
        #endregion

        public StatsDisplay()
        {
            InitializeComponent();
            stats = new Stats();
        }

        #region Layout
        private void InitializeComponent()
        {
            this.StatsLabel = new System.Windows.Forms.Label();
            this.ValuesLabel = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // StatsLabel
            // 
            this.StatsLabel.Location = new System.Drawing.Point(0, 0);
            this.StatsLabel.Name = "StatsLabel";
            this.StatsLabel.Size = new System.Drawing.Size(56, 64);
            this.StatsLabel.TabIndex = 0;
            this.StatsLabel.Text = "Max\nMin\nMean\nStd Dev";
            // 
            // ValuesLabel
            // 
            this.ValuesLabel.Location = new System.Drawing.Point(56, 0);
            this.ValuesLabel.Name = "ValuesLabel";
            this.ValuesLabel.Size = new System.Drawing.Size(80, 64);
            this.ValuesLabel.TabIndex = 1;
            this.ValuesLabel.Text = "";
            // 
            // StatsDisplay
            // 
            this.Controls.Add(this.ValuesLabel);
            this.Controls.Add(this.StatsLabel);
            this.Name = "StatsDisplay";
            this.Size = new System.Drawing.Size(136, 64);
            this.ResumeLayout(false);
        }
        #endregion

        #region IImageProcessable Members
        public ValvinexImage LastImage { get { return stats.LastImage; } }

        public int InitProcess()
        {
            return stats.InitProcess();
        }

        public void ProcessImage(ref ValvinexImage image, ROI roi)
        {
            // Because image is passed by ref, any image Stats assigns is what the caller gets
            // back.
            stats.ProcessImage(ref image, roi);
            ShowValues();
        }
        #endregion

        private delegate void ShowValuesDelegate();
        private void ShowValues()
        {
            if (this.InvokeRequired)
            {
                // BeginInvoke returns at once, so the processing thread never waits on the UI. The
                // label then shows whatever Stats holds when the UI thread runs, which can be a
                // later frame's values.
                BeginInvoke(new ShowValuesDelegate(this.ShowValues));
                return;
            }
            // Writes one value per caption line: max and min as stored, mean and standard
            // deviation to one decimal, for example 150, 50, 100.0, 29.2.
            ValuesLabel.Text = string.Format("{0}\n{1}\n{2:F1}\n{3:F1}", stats.MaxValue, stats.MinValue, stats.Avg, stats.StdDev);
        }
    }
}
