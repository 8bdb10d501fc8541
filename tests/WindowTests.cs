/*
 * Tests run a real SaltboundWindow in --local mode against the WebView2 stubs, so the window's
 * page text is plain text. Every window is built and checked on one background STA thread running
 * a single message loop. OnWindow posts the window there, runs the check from its Shown event and
 * passes any failure back to the test thread. The environment variables OnWindow sets belong to
 * the whole process, so tests must not run in parallel, which the assembly attribute enforces.
 * Raise and Post call the stub's event delegates through reflection, as the runtime would.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SaltboundIsles.Tests
{
	public class WindowTests
	{
		static readonly string seaServer = Path.Combine(Local.Root, "stubs", "sea-server", "sea-server");

		// Mono's Windows Forms runs one message loop well, so every window of the tests shares it.
		static readonly SynchronizationContext ui = StartMessageLoop();

		static SynchronizationContext StartMessageLoop()
		{
			SynchronizationContext context = null;
			using (ManualResetEventSlim started = new ManualResetEventSlim())
			{
				Thread thread = new Thread(() =>
				{
					// Creating a control installs the Windows Forms synchronization context on
					// this thread, which is captured before the loop starts.
					using (new Control()) { context = SynchronizationContext.Current; }
					started.Set();
					// Run with no form keeps the loop alive for the whole test run, and the thread
					// is a background thread so it does not keep the process alive.
					Application.Run();
				}) { IsBackground = true };
				thread.SetApartmentState(ApartmentState.STA);
				thread.Start();
				started.Wait();
			}
			return context;
		}

		// Shows a real SaltboundWindow in --local mode, runs the check on its UI thread, then
		// closes the window; returns the sea's port.
		static int OnWindow(string seaServerProgram, Func<SaltboundWindow, string, Task> check)
		{
			int port = Local.FreePort();
			// Each window gets a fresh home, so the webview and sea folders of one test never leak
			// into another.
			Environment.SetEnvironmentVariable("SALTBOUND_DESKTOP_HOME", Local.TempFolder());
			Environment.SetEnvironmentVariable("SALTBOUND_SEA_SERVER", seaServerProgram);
			Exception failure = null;
			using (ManualResetEventSlim closed = new ManualResetEventSlim())
			{
				ui.Post(state =>
				{
					SaltboundWindow window = new SaltboundWindow(port, true);
					window.Shown += async (sender, args) =>
					{
						try { await check(window, "http://127.0.0.1:" + port + "/"); }
						catch (Exception exception) { failure = exception; }
						// A check may already have closed the window, for example through
						// close-game.
						if (!window.IsDisposed) { window.Close(); }
						closed.Set();
					};
					window.Show();
				}, null);
				// The 90-second limit covers the window's own waits on the sea server.
				Assert.True(closed.Wait(90000), "the check did not end");
			}
			if (failure != null) { ExceptionDispatchInfo.Capture(failure).Throw(); }
			return port;
		}

		static async Task Until(Func<bool> condition)
		{
			// Polls up to 300 times at 100 ms, about 30 seconds, then asserts once more so a late
			// success still passes.
			for (int wait = 0; wait < 300 && !condition(); wait++) { await Task.Delay(100); }
			Assert.True(condition(), "timed out");
		}

		static HarborStartup Startup(Form window) { return window.Controls.OfType<HarborStartup>().Single(); }
		static WebView2 Game(Form window) { return window.Controls.OfType<WebView2>().Single(); }
		static Button Retry(Form window) { return Startup(window).Controls.OfType<Button>().Single(); }
		static Task Opened(Form window) { return Until(() => !Startup(window).Visible && Game(window).Visible); }
		static Task Failed(Form window) { return Until(() => Startup(window).Visible && Retry(window).Visible); }

		// Raises a stand-in event as the runtime would.
		static void Raise(CoreWebView2 core, string name, EventArgs args)
		{
			((Delegate)typeof(CoreWebView2).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(core)).DynamicInvoke(core, args);
		}

		static void Post(Form window, string source, object message)
		{
			// The source is the page address the message claims to come from, which the window
			// compares with the sea's address.
			Raise(Game(window).CoreWebView2, "WebMessageReceived", new CoreWebView2WebMessageReceivedEventArgs(source, message));
		}

		[Fact]
		public void OpensTheLocalSeaItStartsInFullscreen()
		{
			OnWindow(seaServer, async (window, sea) =>
			{
				await Opened(window);
				Assert.StartsWith("Saltbound Isles: the local sea", Game(window).Text);
				// Fullscreen means the window covers the whole screen it is on.
				Assert.Equal(Screen.FromControl(window).Bounds, window.Bounds);
				Assert.True(Directory.Exists(Path.Combine(Environment.GetEnvironmentVariable("SALTBOUND_DESKTOP_HOME"), "webview")));
			});
		}

		[Fact]
		public void TheGameStartsTheLocalSeaOnTheGivenPort()
		{
			// touch stands in for the sea server here: it leaves a file named after its argument.
			string home = Local.TempFolder();
			ProcessStartInfo info = new ProcessStartInfo("mono", "\"" + Path.Combine(Local.Bin, "Saltbound Isles.exe") + "\" --local 8123") { UseShellExecute = false };
			info.EnvironmentVariables["SALTBOUND_DESKTOP_HOME"] = home;
			// With touch as the server program, the port argument becomes a file name inside the
			// sea working folder.
			info.EnvironmentVariables["SALTBOUND_SEA_SERVER"] = "touch";
			using (Process game = Process.Start(info))
			{
				// Waits about 10 seconds for the file home/sea/8123 before killing the game.
				for (int wait = 0; wait < 100 && !File.Exists(Path.Combine(home, "sea", "8123")); wait++) { Thread.Sleep(100); }
				game.Kill();
			}
			Assert.True(File.Exists(Path.Combine(home, "sea", "8123")));
		}

		[Fact]
		public void FailureScreenShowsWhyAndTryAgainLaunchesAgain()
		{
			// /bin/false exits at once, so the window shows the server-stopped message, which
			// names SALTBOUND_SEA_SERVER.
			OnWindow("/bin/false", async (window, sea) =>
			{
				await Failed(window);
				Assert.Contains("SALTBOUND_SEA_SERVER", Startup(window).Controls.OfType<Label>().Single().Text);
				// LocalSea reads the variable again when no server is running, so the retry starts
				// the working server.
				Environment.SetEnvironmentVariable("SALTBOUND_SEA_SERVER", seaServer);
				Retry(window).PerformClick();
				await Opened(window);
				// An HTTP error status fails even though a page loaded.
				Game(window).CoreWebView2.Navigate(sea + "missing");
				await Failed(window);
				Assert.Equal("Could not reach the sea server. Try again in a moment.", Startup(window).Controls.OfType<Label>().Single().Text);
			});
		}

		[Fact]
		public void FullscreenTogglesRestoreBoundsAndTellThePage()
		{
			OnWindow(seaServer, async (window, sea) =>
			{
				await Opened(window);
				Rectangle screen = window.Bounds;
				// A fullscreen message from the sea's own page switches to a sizable window of the
				// expected client size.
				Post(window, sea, "fullscreen");
				Assert.Equal(FormBorderStyle.Sizable, window.FormBorderStyle);
				Assert.Equal(new Size(1220, 714), window.ClientSize);
				// The stub appends what the window posts to the page text, so the reply to the
				// page shows at its end.
				Assert.EndsWith("{\"fullscreen\":false}", Game(window).Text);
				object[] f11 = { new Message(), Keys.F11 };
				// F11 sent through ProcessCmdKey must report it handled and return to the earlier
				// full-screen bounds.
				Assert.True((bool)typeof(SaltboundWindow).GetMethod("ProcessCmdKey", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(window, f11));
				Assert.Equal(screen, window.Bounds);
				Assert.EndsWith("{\"fullscreen\":true}", Game(window).Text);
			});
		}

		[Fact]
		public void CloseGameFromTheSeaOnlyClosesAndEndsTheLocalSea()
		{
			int port = OnWindow(seaServer, async (window, sea) =>
			{
				await Opened(window);
				// A close request from another origin is ignored, as is a message that is not a
				// string.
				Post(window, "http://127.0.0.2/", "close-game");
				Post(window, sea, 42);
				Assert.False(window.IsDisposed);
				Post(window, sea, "close-game");
				Assert.True(window.IsDisposed);
			});
			// Waits up to 5 seconds for the sea port to stop answering, showing that closing the
			// window ended the server.
			for (int wait = 0; wait < 50 && Local.Answers(port); wait++) { Thread.Sleep(100); }
			Assert.False(Local.Answers(port));
		}

		[Fact]
		public void OnlyTheSeasPagesLoadAndStaleNavigationsNeverFail()
		{
			OnWindow(seaServer, async (window, sea) =>
			{
				await Opened(window);
				CoreWebView2 core = Game(window).CoreWebView2;
				bool cancelled = false, failed = false;
				int completed = 0;
				// This handler is added after the window's own, so it sees the Cancel value the
				// window set.
				core.NavigationStarting += (sender, args) => cancelled = args.Cancel;
				core.NavigationCompleted += (sender, args) => { completed++; failed |= Startup(window).Visible; };
				core.Navigate("http://127.0.0.2/");
				Assert.True(cancelled);
				var newWindow = new CoreWebView2NewWindowRequestedEventArgs();
				// A request for a new window must be marked handled.
				Raise(core, "NewWindowRequested", newWindow);
				Assert.True(newWindow.Handled);
				// The failing navigation is superseded before it completes.
				core.Navigate(sea + "missing");
				core.Navigate(sea);
				// Both loads run at once in the stub; the failing one belongs to the older
				// navigation, so the startup screen must stay hidden when it completes.
				await Until(() => completed == 2);
				Assert.False(failed);
			});
		}
	}
}
