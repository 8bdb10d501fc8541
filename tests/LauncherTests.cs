/*
 * Tests the launcher from outside and from inside. From outside, they run the built setup program
 * under mono with a temporary home and a download address. From inside, they call the private
 * static methods of Distribution through reflection. Local supplies temporary folders, free
 * loopback ports, a connection probe and a python3 http.server that serves a folder as the
 * download site. Manifests are built by Signed and signed with a fresh 2048-bit RSA key made for
 * each run, and Read gives WindowsRelease.Read only that key's public half. Zip packs files from
 * the test output folder, so the game files must sit beside the tests.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace SaltboundIsles.Tests
{
	static class Local
	{
		internal static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
		/// <summary>
		/// Root is taken as four folders above the test output folder, where the tests expect the
		/// 002_SaltboundIsles and stubs folders.
		/// </summary>
		internal static readonly string Root = Path.GetFullPath(Path.Combine(Bin, "..", "..", "..", ".."));

		internal static string TempFolder()
		{
			string folder = Path.Combine(Path.GetTempPath(), "saltbound-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(folder);
			return folder;
		}

		internal static int FreePort()
		{
			// Binding port 0 lets the system pick an unused port, which is read back and then
			// released for the caller to use.
			TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			int port = ((IPEndPoint)listener.LocalEndpoint).Port;
			listener.Stop();
			return port;
		}

		internal static bool Answers(int port)
		{
			using (TcpClient client = new TcpClient())
			{
				// A single connection attempt: a refused connection gives false at once, with no
				// retry.
				try { client.Connect(IPAddress.Loopback, port); return true; }
				catch (SocketException) { return false; }
			}
		}

		// The download server: python3's http.server over a folder, on loopback.
		internal static Process Serve(string folder, out string address)
		{
			int port = FreePort();
			// The folder is quoted so paths with spaces survive, and the port is the last
			// argument; the server's error output is redirected so its request log stays out of
			// the test console.
			Process server = Process.Start(new ProcessStartInfo("python3", "-m http.server --bind 127.0.0.1 --directory \"" + folder + "\" " + port) { UseShellExecute = false, RedirectStandardError = true });
			// Waits up to 100 × 100 ms, about 10 seconds, for the port to answer, and returns the
			// process even if it never does.
			for (int wait = 0; wait < 100 && !Answers(port); wait++) { Thread.Sleep(100); }
			address = "http://127.0.0.1:" + port + "/";
			return server;
		}
	}

	public class LauncherTests
	{
		static readonly string setup = Path.Combine(Local.Bin, "Saltbound Isles Setup.exe");
		static readonly string[] gameFiles = { "Saltbound Isles.exe", "Microsoft.Web.WebView2.Core.dll", "Microsoft.Web.WebView2.WinForms.dll", "WebView2Loader.dll", "LICENSE-WebView2.txt" };
		static readonly RSACryptoServiceProvider key = new RSACryptoServiceProvider(2048);

		// Runs the built launcher as the user would, with nothing to update from unless downloads is given.
		static int Launch(string launcher, string home, string downloads = null, string args = "--install-only")
		{
			// The default "--install-only" argument makes the launcher install without starting
			// the game.
			ProcessStartInfo info = new ProcessStartInfo("mono", "\"" + launcher + "\" " + args) { UseShellExecute = false };
			info.EnvironmentVariables["SALTBOUND_DESKTOP_HOME"] = home;
			// With no downloads given, the address is a just-freed port that nothing listens on,
			// so any update check fails to connect.
			info.EnvironmentVariables["SALTBOUND_DOWNLOADS"] = downloads ?? "http://127.0.0.1:" + Local.FreePort() + "/";
			using (Process process = Process.Start(info))
			{
				// A launcher still running after 60 seconds fails the test instead of hanging it.
				Assert.True(process.WaitForExit(60000));
				return process.ExitCode;
			}
		}

		static object Call(string method, params object[] args)
		{
			// Rethrowing the inner exception with its original stack lets Assert.Throws see the
			// real exception type rather than TargetInvocationException; the plain throw after it
			// only meets the language's rule that every path returns or throws.
			try { return typeof(Distribution).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, args); }
			catch (TargetInvocationException exception) { ExceptionDispatchInfo.Capture(exception.InnerException).Throw(); throw; }
		}

		static byte[] Zip(IEnumerable<string> files)
		{
			MemoryStream zip = new MemoryStream();
			using (ZipArchive archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
			{
				foreach (string file in files)
				{
					archive.CreateEntryFromFile(Path.Combine(Local.Bin, file), file);
				}
			}
			// The archive is disposed before ToArray so its central directory is written, and it
			// was opened with leaveOpen so the stream is still readable here.
			return zip.ToArray();
		}

		static string Signed(string version, byte[] zip)
		{
			// For version "1.0.0" and a 1234-byte archive this gives
			// "saltbound-windows-v1\n1.0.0\n1234\n" followed by 64 upper-case hex digits of the
			// SHA-256 and a newline.
			return "saltbound-windows-v1\n" + version + "\n" + zip.Length + "\n" + BitConverter.ToString(SHA256.Create().ComputeHash(zip)).Replace("-", "") + "\n";
		}

		static WindowsRelease Read(string signed, string signature = null)
		{
			// The base64 signature follows the text directly, and by default it signs exactly that
			// text with SHA-256.
			return WindowsRelease.Read(Encoding.UTF8.GetBytes(signed + (signature ?? Convert.ToBase64String(key.SignData(Encoding.UTF8.GetBytes(signed), "SHA256")))), key.ToXmlString(false));
		}

		[Fact]
		public void InstallsTheBundledRelease()
		{
			string home = Local.TempFolder();
			Assert.Equal(0, Launch(setup, home));
			// Every game file must land in the folder of the bundled version, and the launcher
			// itself must be copied to the root of installed.
			Assert.All(gameFiles, file => Assert.True(File.Exists(Path.Combine(home, "installed", "versions", "1.0.0", file))));
			Assert.True(File.Exists(Path.Combine(home, "installed", "Saltbound Isles.exe")));
		}

		[Fact]
		public void UpdatesFromTheDownloadServerButNotToATamperedArchive()
		{
			string downloads = Path.Combine(Local.Root, "002_SaltboundIsles", "bin", "downloads");
			string tampered = Local.TempFolder();
			File.Copy(Path.Combine(downloads, "windows-release.txt"), Path.Combine(tampered, "windows-release.txt"));
			byte[] archive = File.ReadAllBytes(Path.Combine(downloads, "Saltbound-Isles-Windows-x64-1.0.0.zip"));
			// Flipping one bit keeps the archive's length, so only the hash check in the copied
			// manifest can reject it.
			archive[archive.Length / 2] ^= 1;
			File.WriteAllBytes(Path.Combine(tampered, "Saltbound-Isles-Windows-x64-1.0.0.zip"), archive);
			foreach (bool genuine in new[] { true, false })
			{
				// The installed release is made to look older, so the served one is newer.
				string home = Local.TempFolder();
				string versions = Path.Combine(home, "installed", "versions");
				Assert.Equal(0, Launch(setup, home));
				// With 1.0.0 renamed to 0.9.0, the served 1.0.0 is the only way that folder can
				// come back.
				Directory.Move(Path.Combine(versions, "1.0.0"), Path.Combine(versions, "0.9.0"));
				string address;
				Process server = Local.Serve(genuine ? downloads : tampered, out address);
				// The installed launcher is run, not the setup, pointed at the test download
				// server.
				try { Assert.Equal(0, Launch(Path.Combine(home, "installed", "Saltbound Isles.exe"), home, address)); }
				finally { server.Kill(); }
				// The update is expected only for the genuine archive, and neither run may leave
				// an incoming-* folder behind.
				Assert.Equal(genuine, Directory.Exists(Path.Combine(versions, "1.0.0")));
				Assert.Empty(Directory.GetDirectories(versions, "incoming-*"));
			}
		}

		[Fact]
		public void StartsTheNewestCompleteVersion()
		{
			string home = Local.TempFolder();
			Assert.Equal(0, Launch(setup, home));
			// An empty 2.0.0 folder is newer but holds no game files, so the launcher is expected
			// to pass over it.
			Directory.CreateDirectory(Path.Combine(home, "installed", "versions", "2.0.0"));
			Assert.Equal(0, Launch(setup, home, args: ""));
			string game = Path.Combine(home, "installed", "versions", "1.0.0", "Saltbound Isles.exe");
			int[] running = { };
			for (int wait = 0; wait < 100 && running.Length == 0; wait++)
			{
				Thread.Sleep(100);
				// Running processes are found through Linux's /proc command lines; processes that
				// vanish or can't be read count as 0 and are dropped.
				running = Directory.GetDirectories("/proc").Select(folder =>
				{
					try { return File.ReadAllText(Path.Combine(folder, "cmdline")).Contains(game) ? int.Parse(Path.GetFileName(folder)) : 0; }
					catch (Exception) { return 0; }
				}).Where(id => id != 0).ToArray();
			}
			Assert.NotEmpty(running);
			foreach (int id in running) { Process.GetProcessById(id).Kill(); }
		}

		[Fact]
		public void ASecondLauncherGivesUpOnTheLockAndFailuresExitOne()
		{
			using (ManualResetEventSlim held = new ManualResetEventSlim())
			using (ManualResetEventSlim release = new ManualResetEventSlim())
			{
				Thread holder = new Thread(() =>
				{
					// The named mutex belongs to the thread that takes it, so a separate thread
					// holds it and is also the one to release it.
					using (Mutex gate = new Mutex(true, "Local\\Britevan.SaltboundIsles.Install"))
					{
						held.Set();
						release.Wait();
						gate.ReleaseMutex();
					}
				});
				holder.Start();
				held.Wait();
				Stopwatch waited = Stopwatch.StartNew();
				// Main runs in this process while the mutex is held, and must give up with exit
				// code 1.
				Assert.Equal(1, Call("Main", (object)new[] { "--install-only" }));
				// The launcher is expected to wait at least 4.4 seconds for the lock before giving
				// up.
				Assert.True(waited.ElapsedMilliseconds >= 4400);
				release.Set();
				holder.Join();
			}
			// A home that is a file cannot be installed into.
			Assert.Equal(1, Launch(setup, Path.GetTempFileName()));
		}

		[Fact]
		public void ManifestsAreReadOnlyWhenWellFormedAndSigned()
		{
			byte[] zip = Zip(gameFiles);
			string signed = Signed("1.0.0", zip);
			// The malformed manifests are a changed header, a two-part version, an out-of-range
			// length, a missing length line and a non-hex last hash digit.
			foreach (string malformed in new[] { signed.Replace("-v1", "-v2"), signed.Replace("1.0.0", "1.0"), signed.Replace("\n" + zip.Length + "\n", "\n16777217\n"), signed.Replace("\n" + zip.Length + "\n", "\n"), signed.Substring(0, signed.Length - 2) + "g\n" })
			{
				Assert.Throws<InvalidDataException>(() => Read(malformed));
			}
			// A signature over the text plus one space must fail verification.
			Assert.Throws<CryptographicException>(() => Read(signed, Convert.ToBase64String(key.SignData(Encoding.UTF8.GetBytes(signed + " "), "SHA256"))));
			Assert.Throws<FormatException>(() => Read(signed, "not base64!"));
			// CRLF line endings and trailing blank lines are still expected to read, even though
			// the signature covers the LF-only text.
			WindowsRelease release = Read(signed.Replace("\n", "\r\n"), Convert.ToBase64String(key.SignData(Encoding.UTF8.GetBytes(signed), "SHA256")) + "\r\n\r\n");
			Assert.Equal(new Version(1, 0, 0), release.Version);
			Assert.True(release.Matches(zip));
			// Matches must reject an archive one byte short and one with a single flipped bit.
			Assert.False(release.Matches(zip.Take(zip.Length - 1).ToArray()));
			zip[0] ^= 1;
			Assert.False(release.Matches(zip));
		}

		[Fact]
		public void DeployRefusesAllButTheExactReleaseAndMovesIncompleteFoldersAside()
		{
			string versions = Local.TempFolder();
			byte[] zip = Zip(gameFiles);
			byte[] tampered = (byte[])zip.Clone();
			tampered[tampered.Length / 2] ^= 1;
			// The archive is tampered, so it fails the hash in a manifest made for the intact
			// archive.
			Assert.Throws<CryptographicException>(() => Call("Deploy", versions, Read(Signed("1.0.0", zip)), tampered));
			// The three bad sets are an extra file, a duplicated entry and a missing launcher
			// executable, each with a manifest that matches it.
			foreach (IEnumerable<string> files in new[] { gameFiles.Concat(new[] { "xunit.core.dll" }), gameFiles.Concat(new[] { gameFiles[3] }), gameFiles.Skip(1) })
			{
				byte[] bad = Zip(files);
				Assert.Throws<InvalidDataException>(() => Call("Deploy", versions, Read(Signed("1.0.0", bad)), bad));
			}
			Assert.Throws<InvalidDataException>(() => Call("Deploy", versions, Read(Signed("1.0.1", zip)), zip));
			// None of the refused deployments may leave anything in the versions folder.
			Assert.Empty(Directory.EnumerateFileSystemEntries(versions));
			// A 1.0.0 folder holding only a partial executable imitates an interrupted earlier
			// install.
			File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(versions, "1.0.0")).FullName, gameFiles[0]), "partial");
			Call("Deploy", versions, Read(Signed("1.0.0", zip)), zip);
			Assert.All(gameFiles, file => Assert.Equal(File.ReadAllBytes(Path.Combine(Local.Bin, file)), File.ReadAllBytes(Path.Combine(versions, "1.0.0", file))));
			// The partial folder is expected to be moved aside as incomplete-*, leaving exactly it
			// and the fresh 1.0.0.
			Assert.Single(Directory.GetDirectories(versions, "incomplete-*"));
			Assert.Equal(2, Directory.GetDirectories(versions).Length);
		}

		[Fact]
		public void LatestTakesOnlyCompleteCanonicallyNamedVersions()
		{
			string versions = Local.TempFolder();
			// Each folder holds every game file, but only 1.2.0 has three plain numeric parts with
			// no leading zeros and no prefix.
			foreach (string name in new[] { "1.2.0", "1.10", "01.3.0", "1.4.0.0", "incoming-1.5.0" })
			{
				foreach (string file in gameFiles)
				{
					File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(versions, name)).FullName, file), "");
				}
			}
			// 2.0.0 is the highest version but empty, so it must not count.
			Directory.CreateDirectory(Path.Combine(versions, "2.0.0"));
			Assert.Equal(new Version(1, 2, 0), Call("Latest", versions));
		}

		[Fact]
		public async Task DownloadStopsPastItsLimit()
		{
			string folder = Local.TempFolder();
			// An archive of exactly 100 bytes puts the limit test on the boundary.
			File.WriteAllBytes(Path.Combine(folder, "release.zip"), new byte[100]);
			string address;
			Process server = Local.Serve(folder, out address);
			try
			{
				using (HttpClient http = new HttpClient())
				{
					// A limit equal to the size passes, while a limit one byte lower must throw.
					Assert.Equal(100, (await (Task<byte[]>)Call("Download", http, address + "release.zip", 100, CancellationToken.None)).Length);
					await Assert.ThrowsAsync<InvalidDataException>(() => (Task<byte[]>)Call("Download", http, address + "release.zip", 99, CancellationToken.None));
				}
			}
			finally { server.Kill(); }
		}
	}
}
