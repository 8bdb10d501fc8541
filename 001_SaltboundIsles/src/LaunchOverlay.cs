using System.Drawing;
using System.Windows.Forms;

namespace SaltboundIsles
{
	/// <summary>
	/// The icon shown centred on the screen while the main window is still invisible.
	/// </summary>
	internal sealed class LaunchOverlay : Form
	{
		public LaunchOverlay(Icon icon)
		{
			FormBorderStyle = FormBorderStyle.None;
			ShowInTaskbar = false;
			StartPosition = FormStartPosition.CenterScreen;
			ClientSize = new Size(160, 160);
			BackColor = Color.FromArgb(8, 23, 29);
			Controls.Add(new PictureBox { Dock = DockStyle.Fill, Image = icon.ToBitmap(), SizeMode = PictureBoxSizeMode.CenterImage });
		}
	}
}
