// Stand-in for the Microsoft Edge WebView2 runtime (Microsoft.Web.WebView2.Core), which needs a Windows
// host. It has only the members that the game calls: it fetches a page over HTTP and shows its title or
// text as plain text, with no script engine.
using System;
using System.IO;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Microsoft.Web.WebView2.Core
{
	public class WebView2RuntimeNotFoundException : Exception
	{
	}

	public class CoreWebView2EnvironmentOptions
	{
		/// <summary>
		/// The real class keeps this value as its extra browser arguments; this stub ignores it.
		/// </summary>
		public CoreWebView2EnvironmentOptions(string additionalBrowserArguments = null)
		{
		}
	}

	public class CoreWebView2Environment
	{
		public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder, string userDataFolder, CoreWebView2EnvironmentOptions options)
		{
			// Unlike the real runtime, this stub ignores the browser folder and options and starts
			// no browser; it only creates the user data folder.
			Directory.CreateDirectory(userDataFolder);
			return Task.FromResult(new CoreWebView2Environment());
		}
	}

	public class CoreWebView2Settings
	{
		public bool AreDefaultContextMenusEnabled { get; set; }
		public bool AreDevToolsEnabled { get; set; }
		public bool AreBrowserAcceleratorKeysEnabled { get; set; }
	}

	public class CoreWebView2NavigationStartingEventArgs : EventArgs
	{
		internal CoreWebView2NavigationStartingEventArgs(string uri, ulong navigationId) { Uri = uri; NavigationId = navigationId; }
		public string Uri { get; private set; }
		public ulong NavigationId { get; private set; }
		public bool Cancel { get; set; }
	}

	public class CoreWebView2NavigationCompletedEventArgs : EventArgs
	{
		internal CoreWebView2NavigationCompletedEventArgs(ulong navigationId, bool isSuccess, int httpStatusCode) { NavigationId = navigationId; IsSuccess = isSuccess; HttpStatusCode = httpStatusCode; }
		public ulong NavigationId { get; private set; }
		public bool IsSuccess { get; private set; }
		public int HttpStatusCode { get; private set; }
	}

	public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
	{
		public bool Handled { get; set; }
	}

	public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
	{
		readonly object message;
		internal CoreWebView2WebMessageReceivedEventArgs(string source, object message) { Source = source; this.message = message; }
		public string Source { get; private set; }

		public string TryGetWebMessageAsString()
		{
			if (!(message is string))
			{
				throw new ArgumentException("The web message is not a string.");
			}
			return (string)message;
		}
	}

	public class CoreWebView2
	{
		/// <summary>
		/// Unlike a browser, this client follows no redirects, so a redirect completes with its own
		/// 3xx status.
		/// </summary>
		static readonly HttpClient http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromSeconds(20) };
		readonly Control view;
		ulong lastNavigation;
		string page = "";
		string lastMessage;

		internal CoreWebView2(Control view)
		{
			this.view = view;
			Settings = new CoreWebView2Settings();
		}

		public CoreWebView2Settings Settings { get; private set; }
		public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
		public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
		public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
		public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;

		// Scripts need a script engine, which the stand-in does not have.
		public Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string javaScript)
		{
			return Task.FromResult(Guid.NewGuid().ToString());
		}

		public void Navigate(string uri)
		{
			var starting = new CoreWebView2NavigationStartingEventArgs(uri, ++lastNavigation);
			NavigationStarting?.Invoke(this, starting);
			if (!starting.Cancel)
			{
				Load(uri, starting.NavigationId);
			}
		}

		// Called on the UI thread, so each await comes back to it and the completion is raised there.
		async void Load(string uri, ulong navigationId)
		{
			int status = 0;
			try
			{
				using (HttpResponseMessage response = await http.GetAsync(uri))
				{
					status = (int)response.StatusCode;
					string html = await response.Content.ReadAsStringAsync();
					Match title = Regex.Match(html, "<title>(.*?)</title>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
					page = title.Success ? title.Groups[1].Value : Regex.Replace(html, "<[^>]*>", " ").Trim();
				}
			}
			catch (HttpRequestException) { }
			catch (TaskCanceledException) { }
			Show();
			NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(navigationId, status != 0, status));
		}

		public void PostWebMessageAsJson(string webMessageAsJson)
		{
			// The real method hands the JSON to the page's scripts; this stub only appends it to
			// the shown text.
			lastMessage = webMessageAsJson;
			Show();
		}

		void Show()
		{
			view.Text = page + (lastMessage == null ? "" : "\n\n" + lastMessage);
		}
	}
}
