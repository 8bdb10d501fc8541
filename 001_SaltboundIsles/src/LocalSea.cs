using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace SaltboundIsles
{
	/// <summary>
	/// Starts and ends the local sea server for "--local": the program that SALTBOUND_SEA_SERVER
	/// names, given the port as its one argument.
	/// </summary>
	internal sealed class LocalSea : IDisposable
	{
		readonly string dataFolder;
		Process server;

		public LocalSea(string dataFolder)
		{
			this.dataFolder = dataFolder;
		}

		// The window shows these messages as they are, so each tells the user what to do.
		public async Task Open(Uri address)
		{
			// A retry while the server started earlier still runs starts no second one.
			if (server == null || server.HasExited)
			{
				string program = Environment.GetEnvironmentVariable("SALTBOUND_SEA_SERVER");
				if (string.IsNullOrWhiteSpace(program))
				{
					throw new InvalidOperationException("Set SALTBOUND_SEA_SERVER to the local sea server program and try again.");
				}
				string folder = Path.Combine(dataFolder, "sea");
				Directory.CreateDirectory(folder);
				try
				{
					server = Process.Start(new ProcessStartInfo(program, address.Port.ToString(CultureInfo.InvariantCulture)) { UseShellExecute = false, WorkingDirectory = folder });
				}
				catch (Win32Exception)
				{
					throw new InvalidOperationException("The local sea server could not start. Check SALTBOUND_SEA_SERVER and try again.");
				}
			}
			// The server answers within 15 seconds or counts as failed.
			for (int attempt = 0; attempt < 60; attempt++)
			{
				if (server.HasExited)
				{
					throw new InvalidOperationException("The local sea server stopped. Check its output and SALTBOUND_SEA_SERVER, then try again.");
				}
				using (TcpClient client = new TcpClient())
				{
					try
					{
						await client.ConnectAsync(address.Host, address.Port);
						return;
					}
					catch (SocketException) { }
				}
				await Task.Delay(250);
			}
			throw new InvalidOperationException("The local sea server did not answer on port " + address.Port + ". Try again in a moment.");
		}

		public void Dispose()
		{
			if (server != null)
			{
				if (!server.HasExited)
				{
					server.Kill();
				}
				server.Dispose();
			}
		}
	}
}
