using System;
using System.Windows.Forms;

namespace SaltboundIsles
{
	internal static class Program
	{
		[STAThread]
		static void Main(string[] args)
		{
			Application.EnableVisualStyles();
			Application.SetCompatibleTextRenderingDefault(false);
			// "--local" opens the sea server that the window starts itself, on port 8080 unless
			// a port number follows; no arguments open the public sea.
			bool local = args.Length > 0 && args[0] == "--local";
			int port;
			if (!local || args.Length < 2 || !int.TryParse(args[1], out port))
			{
				port = 8080;
			}
			Application.Run(new SaltboundWindow(port, local));
		}
	}
}
