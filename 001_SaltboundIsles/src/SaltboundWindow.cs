/*
 * Hosts the game page in a WebView2 control inside a Windows Forms window. When the window is
 * shown, a launch overlay appears briefly, and then OpenSea starts the local server if the
 * loopback address is in use, creates the browser environment once, wires up its navigation and
 * message handlers, and navigates. The HarborStartup panel stays in front until the tracked
 * navigation finishes, which either reveals the game or shows an error. The launching flag stops
 * OpenSea runs from overlapping. F11, whether pressed in the form or in the page, toggles
 * fullscreen, and the page is told the new state through JSON messages.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Drawing;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace SaltboundIsles
{
	internal sealed class SaltboundWindow : Form
	{
		static readonly Uri publicAddress = new Uri("https://play.saltbound.example");
		readonly WebView2 game;
		readonly HarborStartup startup;
		readonly Color ink;
		readonly LocalSea localSea;
		readonly Uri localAddress;
		readonly string dataFolder;
		readonly Uri address;
		/// <summary>
		/// Set while OpenSea runs and cleared in its finally block, so a retry that arrives during
		/// a run is ignored.
		/// </summary>
		bool launching;
		bool fullscreen;
		/// <summary>
		/// Saved on entering fullscreen and restored on leaving it.
		/// </summary>
		Rectangle oldBounds;
		FormWindowState oldWindowState;

		public SaltboundWindow(int port, bool local)
		{
			game = new WebView2 { Dock = DockStyle.Fill, Visible = false };
			ink = Color.FromArgb(8, 23, 29);
			string overrideFolder = Environment.GetEnvironmentVariable("SALTBOUND_DESKTOP_HOME");
			// An override folder set in the environment is made absolute; otherwise the data goes
			// under the user's local application data.
			dataFolder = string.IsNullOrWhiteSpace(overrideFolder)
				? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Saltbound Isles")
				: Path.GetFullPath(overrideFolder);
			Directory.CreateDirectory(dataFolder);
			localAddress = new Uri("http://127.0.0.1:" + port);
			address = local ? localAddress : publicAddress;
			localSea = new LocalSea(dataFolder);
			Text = "Saltbound Isles";
			Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
			BackColor = ink;
			ClientSize = new Size(1220, 714);
			MinimumSize = new Size(820, 523);
			StartPosition = FormStartPosition.CenterScreen;
			KeyPreview = true;
			Opacity = 0;
			// The startup panel's callback retries without the studio screen.
			startup = new HarborStartup(async () => await OpenSea());
			game.DefaultBackgroundColor = ink;
			Controls.Add(startup);
			Controls.Add(game);
			// The flag starts false, so this first toggle opens the window in fullscreen.
			Load += (sender, args) => ToggleFullscreen();
			Shown += async (sender, args) => await OpenFromLauncher();
			FormClosed += (sender, args) => localSea.Dispose();
		}

		bool SameOrigin(string source)
		{
			Uri uri;
			return Uri.TryCreate(source, UriKind.Absolute, out uri) && uri.GetLeftPart(UriPartial.Authority) == address.GetLeftPart(UriPartial.Authority);
		}

		async Task OpenFromLauncher()
		{
			LaunchOverlay launchOverlay = new LaunchOverlay(Icon);
			try
			{
				launchOverlay.Show();
				// The finally block disposes the overlay even when the form closes during this
				// delay.
				await Task.Delay(700);
				if (IsDisposed)
				{
					return;
				}
				startup.ShowStudio();
				startup.BringToFront();
				Opacity = 1;
				launchOverlay.Close();
				Activate();
			}
			finally
			{
				launchOverlay.Dispose();
			}
			await OpenSea(true);
		}

		async Task OpenSea(bool showStudio = false)
		{
			if (launching)
			{
				return;
			}
			launching = true;
			game.Visible = false;
			if (!showStudio)
			{
				startup.ShowConnection();
			}
			startup.BringToFront();
			try
			{
				// The local server starts at once, so it runs alongside the studio delay.
				Task localServer = address == localAddress ? localSea.Open(address) : Task.FromResult(true);
				if (showStudio)
				{
					await Task.Delay(1000);
					if (!IsDisposed)
					{
						startup.ShowConnection();
					}
				}
				// With the studio screen, the connection view shows for at least 330 ms, about
				// 1330 ms in total.
				await Task.WhenAll(localServer, showStudio ? Task.Delay(330) : Task.FromResult(true));
				if (IsDisposed)
				{
					return;
				}
				// The environment and handlers are created only once, and later retries reuse
				// them.
				if (game.CoreWebView2 == null)
				{
					var options = new CoreWebView2EnvironmentOptions(additionalBrowserArguments: "--autoplay-policy=no-user-gesture-required");
					CoreWebView2Environment environment = await CoreWebView2Environment.CreateAsync(null, Path.Combine(dataFolder, "webview"), options);
					if (IsDisposed)
					{
						return;
					}
					await game.EnsureCoreWebView2Async(environment);
					if (IsDisposed)
					{
						return;
					}
					CoreWebView2 core = game.CoreWebView2;
					core.Settings.AreDefaultContextMenusEnabled = false;
					core.Settings.AreDevToolsEnabled = false;
					core.Settings.AreBrowserAcceleratorKeysEnabled = false;
					// Only the latest navigation that was allowed is tracked, so completions of
					// older or cancelled ones are ignored.
					ulong activeNavigation = 0;
					core.NavigationStarting += (sender, args) =>
					{
						args.Cancel = !SameOrigin(args.Uri);
						if (!args.Cancel)
						{
							activeNavigation = args.NavigationId;
						}
					};
					core.NewWindowRequested += (sender, args) => args.Handled = true;
					core.NavigationCompleted += (sender, args) =>
					{
						if (args.NavigationId != activeNavigation)
						{
							return;
						}
						// An HTTP status of 400 or above counts as a failure, even when the load
						// itself succeeded.
						if (args.IsSuccess && args.HttpStatusCode < 400)
						{
							game.Visible = true;
							game.BringToFront();
							startup.Finish();
							game.Focus();
						}
						else
						{
							game.Visible = false;
							startup.ShowConnection();
							startup.BringToFront();
							startup.Fail("Could not reach the sea server. Try again in a moment.");
						}
					};
					core.WebMessageReceived += HandleWebMessage;
					// Marks the page as running in the desktop app and turns the page's F11 into a
					// "fullscreen" message for HandleWebMessage. Key repeats are skipped so that
					// holding the key toggles only once.
					await core.AddScriptToExecuteOnDocumentCreatedAsync(@"
                        Object.defineProperty(window, 'saltboundDesktop', { value: true });
                        addEventListener('keydown', event => {
                            if (event.code === 'F11' && !event.repeat) {
                                event.preventDefault();
                                window.chrome.webview.postMessage('fullscreen');
                            }
                        });");
				}
				// The startup panel stays in front until NavigationCompleted decides what to show.
				game.Visible = true;
				startup.BringToFront();
				game.CoreWebView2.Navigate(address.AbsoluteUri);
			}
			catch (WebView2RuntimeNotFoundException)
			{
				if (!IsDisposed)
				{
					startup.Fail("Install the Microsoft Edge WebView2 Runtime and reopen Saltbound Isles.");
				}
			}
			catch (Exception exception)
			{
				if (!IsDisposed)
				{
					// An InvalidOperationException shows its own message; any other exception
					// shows a generic one.
					startup.Fail(exception is InvalidOperationException ? exception.Message : "Saltbound Isles could not open. Check the server and WebView2 runtime.");
				}
			}
			finally
			{
				launching = false;
			}
		}

		void HandleWebMessage(object sender, CoreWebView2WebMessageReceivedEventArgs args)
		{
			if (!SameOrigin(args.Source))
			{
				return;
			}
			string message;
			// Messages that are not strings are dropped.
			try { message = args.TryGetWebMessageAsString(); } catch (ArgumentException) { return; }
			if (message == "fullscreen") { ToggleFullscreen(); }
			if (message == "display-state") { SendDisplayMode(); }
			if (message == "close-game") { Close(); }
			if (message == "sign-in-browser")
			{
				try
				{
					// The leading slash replaces any path in the address.
					Uri browserUri = new Uri(address, "/?desktop=1");
					Process.Start(new ProcessStartInfo(browserUri.AbsoluteUri) { UseShellExecute = true });
				}
				catch (System.ComponentModel.Win32Exception)
				{
					MessageBox.Show(this, "Open the sea server in your browser and add /?desktop=1 to its address.", "Saltbound Isles", MessageBoxButtons.OK, MessageBoxIcon.Information);
				}
			}
		}

		protected override bool ProcessCmdKey(ref Message message, Keys keys)
		{
			if (keys == Keys.F11)
			{
				ToggleFullscreen();
				return true;
			}
			return base.ProcessCmdKey(ref message, keys);
		}

		void ToggleFullscreen()
		{
			if (fullscreen)
			{
				FormBorderStyle = FormBorderStyle.Sizable;
				Bounds = oldBounds;
				WindowState = oldWindowState;
			}
			else
			{
				oldWindowState = WindowState;
				// When the window is maximized, RestoreBounds keeps its normal size, so leaving
				// fullscreen later restores a sensible size.
				oldBounds = WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;
				WindowState = FormWindowState.Normal;
				FormBorderStyle = FormBorderStyle.None;
				Bounds = Screen.FromControl(this).Bounds;
			}
			fullscreen = !fullscreen;
			SendDisplayMode();
			game.Focus();
		}

		void SendDisplayMode()
		{
			// Before the browser exists nothing is sent; the page can ask again later with
			// "display-state".
			if (game.CoreWebView2 != null)
			{
				game.CoreWebView2.PostWebMessageAsJson(fullscreen ? "{\"fullscreen\":true}" : "{\"fullscreen\":false}");
			}
		}
	}
}
