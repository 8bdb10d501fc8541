/*
 * Installs, updates and starts a game on Windows from a per-user folder of version-named
 * subfolders. The entry point takes a named mutex and deploys the archive embedded in the
 * executable when needed. It then asks a download server for a signed manifest and fetches a newer
 * archive if one is announced. WindowsRelease parses and RSA-verifies a manifest and later checks
 * an archive's length and SHA-256 against it, and Deploy accepts only archives that pass that
 * check. Each archive is unpacked into a staging folder and renamed into place, and the highest
 * complete version folder is the one launched.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace SaltboundIsles
{
    /// <summary>
    /// Signature-checked description of one release: its three-part version, the exact archive size
    /// in bytes, and the hex SHA-256 of the archive. Instances come only from Read and cannot be
    /// changed afterwards.
    /// </summary>
    internal sealed class WindowsRelease
    {
        /// <summary>
        /// Upper bound of 16 × 1024 × 1024 bytes, used both for the manifest's declared archive
        /// length and for each unpacked zip entry.
        /// </summary>
        internal const int MaxArchive = 16777216;

        internal Version Version { get; private set; }

        internal int Length { get; private set; }

        internal string Hash { get; private set; }

        /// <summary>
        /// Parses a five-line manifest and throws unless the format is exact and the RSA signature
        /// over the first four lines verifies with the given XML public key. CRLF endings and
        /// trailing newlines are normalised first, so a manifest saved with Windows line endings or
        /// ending in blank lines still parses.
        /// </summary>
        internal static WindowsRelease Read(byte[] bytes, string publicKey)
        {
            string text = Encoding.UTF8.GetString(bytes).Replace("\r\n", "\n").TrimEnd('\n');

            string[] lines = text.Split('\n');
            Version version;
            int length;

            if (lines.Length != 5 ||
                lines[0] != "saltbound-windows-v1" ||
                !Version.TryParse(lines[1], out version) ||
                version.Revision != -1 ||
                version.Build == -1 ||
                version.ToString(3) != lines[1] ||
                !int.TryParse(lines[2], System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out length) ||
                length < 1 ||
                length > MaxArchive ||
                lines[3].Length != 64 ||
                !lines[3].All(Uri.IsHexDigit))
            {
                throw new InvalidDataException("Invalid Windows release manifest.");
            }

            // The signed bytes are the first four normalised lines, each followed by a newline, so
            // this rebuild must match what was signed byte for byte; the fifth line is the base64
            // signature itself.
            byte[] signedLines = Encoding.UTF8.GetBytes(string.Join("\n", lines, 0, 4) + "\n");
            using (RSACryptoServiceProvider provider = new RSACryptoServiceProvider(new CspParameters(24)))
            {
                // Keeps the imported public key out of any persistent key container; it is held
                // only for this one verification.
                provider.PersistKeyInCsp = false;
                provider.FromXmlString(publicKey);
                // A malformed base64 signature throws FormatException from Convert here rather
                // than returning false from VerifyData.
                if (!provider.VerifyData(signedLines, "SHA256", Convert.FromBase64String(lines[4])))
                {
                    throw new CryptographicException("The Windows release signature could not be verified.");
                }
            }

            return new WindowsRelease { Version = version, Length = length, Hash = lines[3] };
        }

        /// <summary>
        /// Compares the length first, then the digest. BitConverter yields uppercase pairs joined
        /// by dashes, so the dashes are stripped and the comparison ignores case to accept
        /// lowercase hex in the manifest.
        /// </summary>
        internal bool Matches(byte[] archive)
        {
            if (archive.Length != Length)
            {
                return false;
            }

            using (SHA256 sha256 = SHA256.Create())
            {
                string actual = BitConverter.ToString(sha256.ComputeHash(archive)).Replace("-", "");
                return Hash.Equals(actual, StringComparison.OrdinalIgnoreCase);
            }
        }
    }

    internal static class Distribution
    {
        /// <summary>
        /// An environment variable replaces the default download base when it is set to non-blank
        /// text. The trailing slash matters because Download resolves file names relative to this
        /// URI.
        /// </summary>
        private static readonly Uri Origin = new Uri(string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("SALTBOUND_DOWNLOADS")) ? "https://play.britevan.nl/downloads/" : Environment.GetEnvironmentVariable("SALTBOUND_DOWNLOADS"));
        private const string AppName = "Saltbound Isles";
        private const string AppFile = "Saltbound Isles.exe";
        private const string ReleasePrefix = "Saltbound-Isles-Windows-x64-";
        /// <summary>
        /// The exact set of top-level files a version folder must hold to count as installed, and
        /// also the exact set of entries a release zip may contain.
        /// </summary>
        private static readonly string[] RequiredFiles =
        {
            AppFile,
            "Microsoft.Web.WebView2.Core.dll",
            "Microsoft.Web.WebView2.WinForms.dll",
            "WebView2Loader.dll",
            "LICENSE-WebView2.txt"
        };

        /// <summary>
        /// Returns 0 after a successful run and 1 when the install mutex cannot be taken within 4.5
        /// seconds or when installing or launching throws. With the single argument --install-only
        /// it installs and updates but starts nothing and shows no error box.
        /// </summary>
        [STAThread]
        private static int Main(string[] args)
        {
            // Forces TLS 1.2 for the HTTP calls made in Update.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            bool installOnly = args.Length == 1 && args[0] == "--install-only";
            string overridden = Environment.GetEnvironmentVariable("SALTBOUND_DESKTOP_HOME");
            // The default home is under the user's local application data. An override directory
            // gets an "installed" subfolder instead and also suppresses shortcut creation below.
            string home = string.IsNullOrWhiteSpace(overridden)
                ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", AppName)
                : Path.Combine(Path.GetFullPath(overridden), "installed");
            // The session-local named mutex serialises concurrent launcher runs, so two processes
            // never stage or rename version folders at the same time.
            using (Mutex gate = new Mutex(false, "Local\\Britevan.SaltboundIsles.Install"))
            {
                bool locked;
                // An abandoned mutex is still acquired by this thread, so the run continues as if
                // the wait had succeeded.
                try { locked = gate.WaitOne(4500); }
                catch (AbandonedMutexException) { locked = true; }
                if (!locked) { return 1; }
                try
                {
                    string versions = Path.Combine(home, "versions");
                    Directory.CreateDirectory(versions);
                    string launcher = Path.Combine(home, AppFile);
                    string self = Application.ExecutablePath;
                    string publicKey = Encoding.UTF8.GetString(Resource("release-key"));
                    // The embedded release is deployed when this executable is not the installed
                    // launcher copy, as on a first run from a download, or when no complete
                    // version folder exists yet. Deploy returns early if that version is already
                    // complete, so rerunning the installer does not unpack again.
                    if (!string.Equals(self, launcher, StringComparison.OrdinalIgnoreCase) || Latest(versions) == null)
                    {
                        Deploy(versions, WindowsRelease.Read(Resource("bundled-manifest"), publicKey), Resource("bundled-archive"));
                        if (!File.Exists(launcher))
                        {
                            File.Copy(self, launcher);
                        }
                        if (string.IsNullOrWhiteSpace(overridden))
                        {
                            CreateShortcut(Environment.SpecialFolder.DesktopDirectory, launcher);
                            CreateShortcut(Environment.SpecialFolder.Programs, launcher);
                        }
                    }

                    Version installed = Latest(versions);
                    // Update failures of these kinds are swallowed so the installed game still
                    // starts offline or when the server replies badly; any other exception reaches
                    // the outer handler and ends the run with 1.
                    try { Update(versions, installed, publicKey).GetAwaiter().GetResult(); }
                    catch (HttpRequestException) { }
                    catch (OperationCanceledException) { }
                    catch (IOException) { }
                    catch (InvalidDataException) { }
                    catch (CryptographicException) { }
                    catch (FormatException) { }

                    if (!installOnly)
                    {
                        // Latest is queried again because Update may have just added a newer
                        // folder.
                        string folder = Path.Combine(versions, Latest(versions).ToString(3));
                        ProcessStartInfo info = new ProcessStartInfo(Path.Combine(folder, AppFile));
                        info.WorkingDirectory = folder;
                        info.UseShellExecute = false;
                        // The process handle is disposed at once; the launcher does not wait for
                        // the game to exit.
                        using (Process.Start(info)) { }
                    }
                    return 0;
                }
                catch (Exception)
                {
                    if (!installOnly)
                    {
                        MessageBox.Show("Saltbound Isles could not be installed or opened. Download a fresh copy from britevan.nl.", AppName, MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                    return 1;
                }
                finally { gate.ReleaseMutex(); }
            }
        }

        /// <summary>
        /// Reads a named embedded resource fully into memory; used for the public key, the bundled
        /// manifest and the bundled archive.
        /// </summary>
        private static byte[] Resource(string name)
        {
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(name))
            using (MemoryStream copy = new MemoryStream())
            {
                stream.CopyTo(copy);
                return copy.ToArray();
            }
        }

        /// <summary>
        /// Returns the highest version among subfolders whose name is a canonical three-part
        /// version and that hold every required file, or null if none qualifies. Staging and
        /// "incomplete-" folders never parse as versions, and folders missing a required file fail
        /// HasGame, so neither can be picked.
        /// </summary>
        private static Version Latest(string folder)
        {
            Version result = null;
            foreach (string path in Directory.EnumerateDirectories(folder))
            {
                Version version;
                if (Version.TryParse(Path.GetFileName(path), out version) && version.Build >= 0 && version.Revision < 0 && version.ToString(3) == Path.GetFileName(path) && HasGame(path) && (result == null || version > result))
                {
                    result = version;
                }
            }
            return result;
        }

        private static bool HasGame(string folder)
        {
            return RequiredFiles.All(file => File.Exists(Path.Combine(folder, file)));
        }

        /// <summary>
        /// Fetches the signed manifest capped at 4096 bytes, stops unless it announces a version
        /// newer than the installed one, then downloads the named zip capped at the manifest's
        /// length and deploys it. Both requests share one nine-second timeout.
        /// </summary>
        private static async Task Update(string versions, Version installed, string publicKey)
        {
            // Redirects are not followed, so a 3xx reply fails EnsureSuccessStatusCode in Download
            // and aborts the update.
            using (HttpClientHandler handler = new HttpClientHandler { AllowAutoRedirect = false })
            using (HttpClient http = new HttpClient(handler))
            using (CancellationTokenSource timeout = new CancellationTokenSource(TimeSpan.FromSeconds(9)))
            {
                // The no-cache header asks caches along the way for a fresh manifest rather than a
                // stored copy.
                http.DefaultRequestHeaders.CacheControl = new System.Net.Http.Headers.CacheControlHeaderValue { NoCache = true };
                WindowsRelease release = WindowsRelease.Read(await Download(http, "windows-release.txt", 4096, timeout.Token).ConfigureAwait(false), publicKey);
                if (release.Version <= installed)
                {
                    return;
                }

                // For release 1.4.0 the requested name is ReleasePrefix followed by "1.4.0.zip";
                // the byte cap is the manifest's exact length.
                byte[] archive = await Download(http, ReleasePrefix + release.Version.ToString(3) + ".zip", release.Length, timeout.Token).ConfigureAwait(false);
                Deploy(versions, release, archive);
            }
        }

        /// <summary>
        /// Downloads a file relative to Origin into memory and throws InvalidDataException once it
        /// would exceed limit bytes. A declared Content-Length over the limit fails before the body
        /// is read. Without a declared length the comparison is false and only the streaming check
        /// applies, which also catches bodies longer than declared.
        /// </summary>
        private static async Task<byte[]> Download(HttpClient http, string file, int limit, CancellationToken token)
        {
            using (HttpResponseMessage response = await http.GetAsync(new Uri(Origin, file), HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false))
            {
                response.EnsureSuccessStatusCode();
                long? size = response.Content.Headers.ContentLength;
                if (size > limit)
                {
                    throw new InvalidDataException("Windows update is too large.");
                }
                using (Stream source = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                using (MemoryStream bytes = new MemoryStream())
                {
                    byte[] buffer = new byte[16384];
                    for (int count; (count = await source.ReadAsync(buffer, 0, buffer.Length, token).ConfigureAwait(false)) != 0; )
                    {
                        // Checked before writing, so the stream never grows past limit; with limit
                        // 4096, a 5000-byte body throws on the read that crosses 4096.
                        if (bytes.Length + count > limit)
                        {
                            throw new InvalidDataException("Windows update is too large.");
                        }
                        bytes.Write(buffer, 0, count);
                    }
                    return bytes.ToArray();
                }
            }
        }

        /// <summary>
        /// Installs a verified archive as versions/major.minor.build. The archive must match the
        /// manifest's length and hash, contain exactly the required files once each, and carry an
        /// executable whose file version matches; only then is the staging folder renamed into
        /// place.
        /// </summary>
        private static void Deploy(string versions, WindowsRelease release, byte[] bytes)
        {
            if (!release.Matches(bytes))
            {
                throw new CryptographicException("The Windows download is incomplete or modified.");
            }

            string final = Path.Combine(versions, release.Version.ToString(3));
            // A folder for this version that already holds every required file is kept as it is.
            if (HasGame(final))
            {
                return;
            }

            // Install from a staging folder so an interrupted update
            // cannot leave a folder that simply "looks" installed.
            string staging = Path.Combine(versions, "incoming-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(staging);
            try
            {
                // Removing each entry name from this set rejects unknown names, duplicates and
                // paths with folders in one test, since only bare required names are members;
                // anything left afterwards is missing from the zip.
                HashSet<string> remaining = new HashSet<string>(RequiredFiles, StringComparer.Ordinal);
                using (ZipArchive archive = new ZipArchive(new MemoryStream(bytes, false), ZipArchiveMode.Read))
                {
                    foreach (ZipArchiveEntry entry in archive.Entries)
                    {
                        if (!remaining.Remove(entry.FullName) || entry.Length < 1 || entry.Length > WindowsRelease.MaxArchive)
                        {
                            throw new InvalidDataException("Unexpected file in Windows release.");
                        }
                        string output = Path.Combine(staging, entry.FullName);
                        using (Stream input = entry.Open())
                        using (FileStream writer = new FileStream(output, FileMode.CreateNew))
                        {
                            input.CopyTo(writer);
                        }
                    }
                }

                if (remaining.Count != 0)
                {
                    throw new InvalidDataException("Windows release is missing files.");
                }
                Version shipped;
                if (!Version.TryParse(FileVersionInfo.GetVersionInfo(Path.Combine(staging, AppFile)).FileVersion, out shipped) || shipped.ToString(3) != release.Version.ToString(3))
                {
                    throw new InvalidDataException("Wrong Windows release version.");
                }

                // A folder with this name can only exist here if it failed HasGame. It is moved
                // aside under a unique name rather than deleted, which frees the name for the
                // rename.
                if (Directory.Exists(final))
                {
                    Directory.Move(final, Path.Combine(versions, "incomplete-" + Guid.NewGuid().ToString("N")));
                }
                Directory.Move(staging, final);
            }
            finally
            {
                // After a successful rename the staging folder no longer exists, so this cleanup
                // only acts after a failure. Deleting files and then the folder is enough because
                // entries are bare names and staging never holds subfolders.
                if (Directory.Exists(staging))
                {
                    foreach (string file in Directory.EnumerateFiles(staging))
                    {
                        File.Delete(file);
                    }
                    Directory.Delete(staging);
                }
            }
        }

        /// <summary>
        /// Creates a .lnk pointing at the launcher in the given special folder through the
        /// late-bound WScript.Shell COM object. It does nothing when the folder path is empty or
        /// the ProgID is not registered.
        /// </summary>
        private static void CreateShortcut(Environment.SpecialFolder folder, string launcher)
        {
            string locationPath = Environment.GetFolderPath(folder);
            if (string.IsNullOrEmpty(locationPath))
            {
                return;
            }

            string shortcut = Path.Combine(locationPath, "Saltbound Isles.lnk");

            Type shellType = Type.GetTypeFromProgID("WScript.Shell");
            if (shellType == null)
            {
                return;
            }

            // Both COM objects are released in finally blocks, so an exception from a late-bound
            // call still drops the references.
            object shell = Activator.CreateInstance(shellType);
            try
            {
                object link = shellType.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { shortcut });
                try
                {
                    Type linkType = link.GetType();
                    linkType.InvokeMember("TargetPath", BindingFlags.SetProperty, null, link, new object[] { launcher });
                    linkType.InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, link, new object[] { Path.GetDirectoryName(launcher) });
                    linkType.InvokeMember("Description", BindingFlags.SetProperty, null, link, new object[] { AppName });
                    linkType.InvokeMember("Save", BindingFlags.InvokeMethod, null, link, null);
                }
                finally { Marshal.ReleaseComObject(link); }
            }
            finally { Marshal.ReleaseComObject(shell); }
        }
    }
}
