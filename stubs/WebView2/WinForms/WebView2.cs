// Stand-in for the WebView2 control (Microsoft.Web.WebView2.WinForms), which needs the Microsoft Edge
// WebView2 runtime on a Windows host: it shows as plain text what the stand-in CoreWebView2 loads.
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
	public class WebView2 : Label
	{
		public WebView2()
		{
			ForeColor = Color.White;
			TextAlign = ContentAlignment.MiddleCenter;
		}

		public Color DefaultBackgroundColor
		{
			get { return BackColor; }
			set { BackColor = value; }
		}

		public CoreWebView2 CoreWebView2 { get; private set; }

		public Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
		{
			if (CoreWebView2 == null)
			{
				CoreWebView2 = new CoreWebView2(this);
			}
			return Task.CompletedTask;
		}
	}
}
