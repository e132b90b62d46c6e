/*
 * Mouse-down in either the live picture or the preview puts both corners of one shared box at the
 * click point and starts a drag. While bBlocking is set, each move drags ptEnd and repaints the
 * window the mouse is in.
 */
using System.Drawing;
using System.Windows.Forms;

namespace Valvinex.Imaging
{
	/// <summary>
	/// Starting and dragging the boxes that the mouse-up and paint handlers finish and draw.
	/// </summary>
	public partial class ImageManagerControl
	{
		public void MainWindowMouseDown(object sender, System.Windows.Forms.MouseEventArgs mea)
		{
			// Both corners start equal, so a click with no movement leaves a box of zero size.
			this.ptBeg = this.ptEnd = new Point(mea.X, mea.Y);
			this.bBlocking = true;
		}

		public void MainWindowMouseMove(object sender, System.Windows.Forms.MouseEventArgs mea)
		{
			if (this.bBlocking)
			{
				this.ptEnd = new Point(mea.X, mea.Y);
				this.livePictureBox.Invalidate();
			}
		}

		public void PreviewWindowMouseDown(object sender, System.Windows.Forms.MouseEventArgs mea)
		{
			MainWindowMouseDown(sender, mea);
		}

		public void PreviewWindowMouseMove(object sender, System.Windows.Forms.MouseEventArgs mea)
		{
			if (this.bBlocking)
			{
				this.ptEnd = new Point(mea.X, mea.Y);
				this.previewWindow.Invalidate();
			}
		}
	}
}
