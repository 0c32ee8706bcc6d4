/*
 * Tests the network side of Patcher against FolderServer, a small HTTP server that serves one
 * temporary folder on a loopback port. Each test writes patch files into the server's folder, and
 * where needed a table of contents whose lines hold base version, new version, location and MD5
 * separated by ▼. It then calls Patcher.NeedsToUpdate, DoPatching or DownloadPatch with the
 * server's URL. Patch and folder helpers come from PatcherTests through the using static import,
 * and each test disposes its server, which closes the listener and ends the serving loop.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Xunit;
using static PPatch.Tests.PatcherTests;

namespace PPatch.Tests
{
    /// <summary>
    /// Serves a folder over HTTP on loopback: 404 for missing files, "Range: bytes=N-" answered with 206
    /// </summary>
    internal sealed class FolderServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        public readonly string Folder = NewFolder();
        public readonly string Url;

        public FolderServer()
        {
            // Binding port 0 lets the system pick a free port; the probe is stopped again so that
            // HttpListener can take that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            // HttpListener prefixes must end with a slash, and the same trailing slash lets tests
            // append file names directly, as in Url + "toc.txt".
            Url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
            probe.Stop();
            _listener.Prefixes.Add(Url);
            _listener.Start();
            // Serving runs in the background, so the constructor returns as soon as the listener
            // has started.
            Task.Run(Serve);
        }

        private async Task Serve()
        {
            while (true)
            {
                HttpListenerContext context;
                // Once Dispose closes the listener, GetContextAsync throws, and returning here is
                // how the loop ends.
                try { context = await _listener.GetContextAsync(); }
                catch (Exception) { return; }
                // Disposing the response sends it, so the 404 path only needs to set the status
                // before continue.
                using (var response = context.Response)
                {
                    // The leading slash is trimmed so that Path.Combine does not treat the request
                    // path as rooted; "/full.zip" maps to Folder/full.zip.
                    var path = Path.Combine(Folder, context.Request.Url.AbsolutePath.TrimStart('/'));
                    if (!File.Exists(path))
                    {
                        response.StatusCode = 404;
                        continue;
                    }
                    var data = File.ReadAllBytes(path);
                    var range = context.Request.Headers["Range"];
                    // Only the open-ended form is parsed: "bytes=50000-" becomes "50000-" after
                    // the prefix and 50000 after trimming the dash.
                    var start = range == null ? 0 : int.Parse(range.Substring("bytes=".Length).TrimEnd('-'));
                    response.AddHeader("Accept-Ranges", "bytes");
                    if (range != null)
                    {
                        response.StatusCode = 206;
                        // For 100000 bytes resumed at 50000 this gives "bytes 50000-99999/100000".
                        response.AddHeader("Content-Range", $"bytes {start}-{data.Length - 1}/{data.Length}");
                    }
                    response.ContentLength64 = data.Length - start;
                    response.OutputStream.Write(data, start, data.Length - start);
                }
            }
        }

        public void Dispose() => _listener.Close();
    }

    public class DownloadTests
    {
        /// <summary>
        /// Gives lowercase hex, the form the table of contents lines carry.
        /// </summary>
        private static string Md5(byte[] data) => Convert.ToHexStringLower(MD5.HashData(data));

        [Fact]
        public void DoPatchingInstallsThenUpgradesFromParts()
        {
            using var server = new FolderServer();
            var full = MakePatch("-1.0", ("a.txt", "+", Text("a")), ("diff.txt", "+", Text(Original)));
            var upgrade = MakePatch("1.0-1.1", ("a.txt", "-", new byte[0]), ("diff.txt", "*", Delta));
            File.WriteAllBytes(Path.Combine(server.Folder, "full.zip"), full);
            // The upgrade is split at byte 100 and the table lists only the first part, with the
            // MD5 of the whole upgrade, so the test passes only if the parts are joined before
            // checking.
            File.WriteAllBytes(Path.Combine(server.Folder, "up.00000000.zip"), upgrade[..100]);
            File.WriteAllBytes(Path.Combine(server.Folder, "up.00000001.zip"), upgrade[100..]);
            // The first entry has an empty base version, which makes it the full install for a
            // folder without a version; the "# versions" line is a comment line.
            File.WriteAllText(Path.Combine(server.Folder, "toc.txt"),
                $"# versions\n▼1.0▼{server.Url}full.zip▼{Md5(full)}\n1.0▼1.1▼{server.Url}up.00000000.zip▼{Md5(upgrade)}\n");
            var toc = server.Url + "toc.txt";
            var dir = NewFolder();
            var log = new List<string>();

            Assert.True(Patcher.NeedsToUpdate(dir, toc));
            Patcher.DoPatching(dir, toc, log.Add);
            // After the upgrade the folder is at 1.1, for which the table has no entry.
            Assert.False(Patcher.NeedsToUpdate(dir, toc));

            // a.txt is gone because the upgrade removes it with "-".
            Assert.Equal(new[] { "diff.txt", "v.vers" }, Files(dir));
            Assert.Equal(Target, File.ReadAllText(Path.Combine(dir, "diff.txt")));
            Assert.Equal("1.1", File.ReadAllText(Path.Combine(dir, Patcher.VersionFile)));
            Assert.Contains("Getting update information", log);
            Assert.Contains("Downloading part 1", log);
            Assert.Contains("Applying...", log);
        }

        [Fact]
        public void DoPatchingWithoutStartFileFails()
        {
            using var server = new FolderServer();
            // The only entry starts at 1.0, while the new folder has no version, so there is no
            // entry to start from.
            File.WriteAllText(Path.Combine(server.Folder, "toc.txt"), $"1.0▼1.1▼{server.Url}up.zip▼00\n");

            var error = Assert.Throws<Exception>(() => Patcher.DoPatching(NewFolder(), server.Url + "toc.txt"));
            Assert.Equal("Could not find start file", error.Message);
        }

        [Fact]
        public void DownloadPatchChecksMd5AndResumes()
        {
            using var server = new FolderServer();
            var data = new byte[100000];
            // A fixed seed keeps the data the same on every run.
            new Random(1).NextBytes(data);
            File.WriteAllBytes(Path.Combine(server.Folder, "patch.zip"), data);
            var url = server.Url + "patch.zip";
            var folder = NewFolder();

            // The expected MD5 is that of an empty array, so the 100000 served bytes cannot match
            // it.
            Assert.Throws<ChecksumException>(() =>
                Patcher.DownloadPatch(new VersionToC.VersionInfo("1.1", url, Md5(new byte[0])), Path.Combine(folder, "wrong.zip")));

            var resumed = Path.Combine(folder, "resumed.zip");
            // Half of the file already sits in the .part file, so the full result depends on the
            // rest being fetched through the server's 206 Range path.
            File.WriteAllBytes(resumed + ".part", data[..50000]);
            Patcher.DownloadPatch(new VersionToC.VersionInfo("1.1", url, Md5(data)), resumed);
            Assert.Equal(data, File.ReadAllBytes(resumed));
        }
    }
}
