using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace SaltboundIsles
{
	/// <summary>
	/// The startup screen over the game view: the studio card, the connecting screen and the
	/// failure screen with its retry button.
	/// </summary>
	internal sealed class HarborStartup : UserControl
	{
		readonly Label message;
		readonly Button retry;

		public HarborStartup(Func<Task> retryLaunch)
		{
			// The background is left unset so that the window's ink colour shows through.
			Dock = DockStyle.Fill;
			message = new Label { ForeColor = Color.White, Font = new Font(FontFamily.GenericSansSerif, 16), TextAlign = ContentAlignment.BottomCenter };
			retry = new Button { Text = "Try again", ForeColor = Color.White, BackColor = Color.FromArgb(22, 82, 96), FlatStyle = FlatStyle.Flat, Size = new Size(160, 40), Visible = false };
			// The retry launch puts the connecting screen back itself.
			retry.Click += async (sender, args) => await retryLaunch();
			Controls.Add(message);
			Controls.Add(retry);
		}

		protected override void OnLayout(LayoutEventArgs args)
		{
			base.OnLayout(args);
			message.SetBounds(20, 0, Width - 40, Height / 2);
			retry.Location = new Point((Width - retry.Width) / 2, Height / 2 + 30);
		}

		public void ShowStudio()
		{
			Show("Britevan presents\nSaltbound Isles", false);
		}

		public void ShowConnection()
		{
			Show("Connecting to the sea…", false);
		}

		public void Fail(string text)
		{
			Show(text, true);
		}

		// Hides the startup screen so that the game view shows.
		public void Finish()
		{
			Visible = false;
		}

		// A navigation may fail after Finish, so each screen makes the startup screen visible again.
		void Show(string text, bool failed)
		{
			message.Text = text;
			retry.Visible = failed;
			Visible = true;
		}
	}
}
