// Stand-in for DotNetMagic's tab control, a commercial control library: WinForms' own TabControl
// and TabPage with the members the program calls. A page's Title is its tab text and its
// ToolTip the tab's tool tip; the tab colours are kept, and SelectBackColor colours the page.
using System.Drawing;
using System.Windows.Forms;

namespace Crownwood.DotNetMagic.Controls
{
	public class TabControl : System.Windows.Forms.TabControl
	{
		public TabControl()
		{
			// Every tab stays in view, so MakePageVisible has nothing to scroll.
			Multiline = true;
			ShowToolTips = true;
		}

		public void MakePageVisible(System.Windows.Forms.TabPage page)
		{
		}
	}

	public class TabPage : System.Windows.Forms.TabPage
	{
		public Color InactiveBackColor;
		public Color InactiveTextBackColor;
		public Color InactiveTextColor;
		public Color SelectTextBackColor;
		public Color SelectTextColor;

		public TabPage()
		{
		}

		public TabPage(string title, Control control)
		{
			Text = title;
			control.Dock = DockStyle.Fill;
			Controls.Add(control);
		}

		public string Title
		{
			get{return Text;}
			set{Text = value;}
		}

		public string ToolTip
		{
			get{return ToolTipText;}
			set{ToolTipText = value;}
		}

		public Color SelectBackColor
		{
			get{return BackColor;}
			set{BackColor = value;}
		}
	}
}
