/*
 * Runs the built Updated.dll end to end through `script`, which gives it a terminal, with
 * XDG_DATA_HOME set to a fresh temporary folder and HOME_DATA set to a loopback HTTP server that
 * each test starts. Record seeds the CaltaZa folder with an info line and, if asked, the game
 * executable. Launch drives the process and collects its output up to the echoed exit code.
 * AssertInstalled then checks what the run left on disk, and Dispose deletes the folder, so no
 * state on disk carries from one test to the next.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace OnePiece.Tests
{
    // Each test runs the built launcher as users do, in a terminal that `script` gives it,
    // with its own data folder and a small update server of the test's own on loopback.
    public class LauncherTests : IDisposable
    {
        /// <summary>
        /// Package zips this file and Record copies it, so an installed game and a seeded one are
        /// the same bytes.
        /// </summary>
        private static readonly string Stub = Path.Combine(AppContext.BaseDirectory, "OnePieceOnline.exe");
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own temporary folder.
        /// </summary>
        private readonly string _data = Directory.CreateTempSubdirectory().FullName;
        private string Local => Path.Combine(_data, "CaltaZa");
        private string GameFolder => Path.Combine(Local, "Game");
        /// <summary>
        /// Holds one comma-separated line, such as "link,old" after Record("old", ...).
        /// </summary>
        private string Info => Path.Combine(Local, "info");

        public void Dispose()
        {
            Directory.Delete(_data, true);
        }

        // Answers window.jsp with the package's URL (Version) and any other path with the package, announcing `length` bytes
        // and pausing `pause` ms after its first half.
        private sealed class Server
        {
            /// <summary>
            /// Port 0 lets the OS choose a free port, which is read back once Start has run.
            /// </summary>
            private readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, 0);
            public readonly string Url;
            /// <summary>
            /// Settable so a test can point the package URL somewhere else after construction.
            /// </summary>
            public string Version;
            public string HomeData => Url + "window.jsp";

            public Server(byte[] package, long length = -1, int pause = 0)
            {
                _listener.Start();
                Url = "http://127.0.0.1:" + ((IPEndPoint)_listener.LocalEndpoint).Port + "/";
                Version = Url + "package.zip";
                Task.Run(async () =>
                {
                    while (true)
                    {
                        using var client = await _listener.AcceptTcpClientAsync();
                        var stream = client.GetStream();
                        var reader = new StreamReader(stream);
                        // Only the request line decides the answer: a path without "/window.jsp"
                        // gets the package.
                        var version = reader.ReadLine().Contains("/window.jsp");
                        var body = version ? Encoding.UTF8.GetBytes(Version) : package;
                        // Drains the request headers up to the blank line before answering.
                        while (reader.ReadLine() is { Length: > 0 }) { }
                        // A given length can exceed the body: 1L << 62 with an empty body
                        // announces about 4.6e18 bytes while sending none.
                        var head = "HTTP/1.1 200 OK\r\nContent-Length: " + (version || length < 0 ? body.Length : length) + "\r\nConnection: close\r\n\r\n";
                        stream.Write(Encoding.ASCII.GetBytes(head));
                        // A 1000-byte package goes out as 500 bytes, then the pause, then 500, so
                        // the download stays in progress while a key is sent.
                        stream.Write(body, 0, body.Length / 2);
                        Thread.Sleep(version ? 0 : pause);
                        stream.Write(body, body.Length / 2, body.Length - body.Length / 2);
                    }
                });
            }
        }

        private static byte[] Package()
        {
            var zip = new MemoryStream();
            // leaveOpen keeps the MemoryStream usable, and disposing the archive writes the zip's
            // central directory, so ToArray has to come after this block.
            using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
            {
                archive.CreateEntryFromFile(Stub, "OnePieceOnline.exe");
            }
            return zip.ToArray();
        }

        private void Record(string version, bool game)
        {
            // Also creates Local, so the info file below can be written.
            Directory.CreateDirectory(GameFolder);
            File.WriteAllText(Info, "link," + version);
            if (game)
            {
                File.Copy(Stub, Path.Combine(GameFolder, "OnePieceOnline.exe"));
            }
        }

        /// <summary>
        /// Lists file names only, so subfolders are not counted. GetFiles throws if Game is
        /// missing.
        /// </summary>
        private string[] GameFiles() => Directory.GetFiles(GameFolder).Select(Path.GetFileName).ToArray();

        // `script` waits for its input to close even after the launcher has ended, so the command
        // prints the launcher's exit code, and the input is closed once that is read.
        private (string Output, int Code) Launch(string homeData, string keyAfter = null)
        {
            // -q suppresses script's banner, -e makes script return the child's exit code, and
            // /dev/null discards the typescript. The echo prints dotnet's status as a marker line.
            var start = new ProcessStartInfo("script", new[] { "-qec", "dotnet Updated.dll; echo launcher-exit=$?", "/dev/null" })
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                WorkingDirectory = AppContext.BaseDirectory
            };
            start.Environment["XDG_DATA_HOME"] = _data;
            start.Environment["HOME_DATA"] = homeData;
            using var script = Process.Start(start);
            // After 60 s the whole process tree is killed, so a hung launcher ends the read loop
            // instead of blocking the run.
            using var timeout = new Timer(_ => script.Kill(true), null, 60000, Timeout.Infinite);
            var output = new StringBuilder();
            string line;
            // The loop leaves the marker line in `line`. If output ends before the marker, `line`
            // is null and the parse below throws, which fails the test.
            while ((line = script.StandardOutput.ReadLine()) != null && !line.Contains("launcher-exit="))
            {
                output.AppendLine(line);
                // Sends 'x' as a key press each time a line contains the given text.
                if (keyAfter != null && line.Contains(keyAfter))
                {
                    script.StandardInput.Write('x');
                }
            }
            script.StandardInput.Close();
            script.WaitForExit();
            // "launcher-exit=0" yields the text after the last '=', which parses to 0.
            return (output.ToString(), int.Parse(line.Substring(line.LastIndexOf('=') + 1)));
        }

        // What an install leaves: the game unzipped and started, the zip gone, the version recorded.
        private void AssertInstalled(string output, int code, string info)
        {
            Assert.Contains("Unzip success, await delete file zip", output);
            Assert.Contains("stand-in game started", output);
            // Exactly one file must be left, so both the zip and any old files have to be gone.
            Assert.Equal(new[] { "OnePieceOnline.exe" }, GameFiles());
            Assert.Equal(info, File.ReadAllText(Info));
            Assert.Equal(0, code);
        }

        [Fact]
        public void InstallsIntoAnEmptyDataFolderAndStartsTheGameEvenWhenAKeyIsPressedDuringTheDownload()
        {
            var server = new Server(Package(), pause: 2000);
            // "% (" matches progress lines such as "Updated 100.00% (", so the key arrives during
            // the 2000 ms pause in the download.
            var (output, code) = Launch(server.HomeData, "% (");
            Assert.Contains("Updated 100.00% (", output);
            // With no seeded record, the first field of the info line is HomeData rather than
            // "link".
            AssertInstalled(output, code, server.HomeData + "," + server.Version);
        }

        [Fact]
        public void ANewVersionClearsTheGameFolderAndUpdates()
        {
            var server = new Server(Package());
            Record("old", false);
            File.WriteAllText(Path.Combine(GameFolder, "old.txt"), "old");
            var (output, code) = Launch(server.HomeData);
            // The seeded first field "link" is kept, and only the version changes to the server's.
            AssertInstalled(output, code, "link," + server.Version);
        }

        [Fact]
        public void TheNewestVersionStartsTheGameWithoutDownloading()
        {
            var server = new Server(Package());
            // The recorded version matches the server's and the executable is present.
            Record(server.Version, true);
            var (output, code) = Launch(server.HomeData);
            Assert.Contains("Updated success. The version's is the newest.", output);
            Assert.Contains("stand-in game started", output);
            Assert.DoesNotContain("Unzip", output);
            Assert.Equal(0, code);
        }

        [Fact]
        public void AMissingGameResetsTheVersionAndInstallsAgain()
        {
            var server = new Server(Package());
            // The version is current but the executable is missing.
            Record(server.Version, false);
            var (output, code) = Launch(server.HomeData);
            Assert.Contains("Game is crash, await updated", output);
            AssertInstalled(output, code, "link," + server.Version);
        }

        [Fact]
        public void APackageThatIsNoZipEndsInTheUnzipErrorAndWaitsForAKey()
        {
            var server = new Server(Encoding.UTF8.GetBytes("not a zip"));
            var (output, code) = Launch(server.HomeData, "Error when unzip file: ");
            Assert.Contains("Error when unzip file: ", output);
            // A failed unzip still leaves the info file rewritten with HomeData and " ver".
            Assert.Equal(server.HomeData + ", ver", File.ReadAllText(Info));
            Assert.Equal(0, code);
        }

        [Fact]
        public void APackageOverTheFreeSpaceIsNotDownloaded()
        {
            var server = new Server(new byte[0], 1L << 62);
            var (output, code) = Launch(server.HomeData, "Can not download, you need free space: ");
            Assert.Contains("Can not download, you need free space: ", output);
            // This also requires Game to exist, since GetFiles would throw without it.
            Assert.Empty(GameFiles());
            Assert.Equal(0, code);
        }

        [Fact]
        public void AnUnreachableVersionOrPackageServerIsReported()
        {
            // Binding and then stopping yields a port that nothing listens on, so connections to
            // it are refused.
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            var port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            Record("1", false);
            var (output, code) = Launch("http://127.0.0.1:" + port + "/window.jsp");
            Assert.Contains("Error, dont check version Game.", output);
            // A failed version check leaves the seeded info line unchanged.
            Assert.Equal("link,1", File.ReadAllText(Info));
            Assert.Equal(0, code);

            // The version check now succeeds, but it names a package on the closed port, so only
            // the download fails.
            var server = new Server(Package()) { Version = "http://127.0.0.1:" + port + "/package.zip" };
            (output, code) = Launch(server.HomeData, "Error when download file: ");
            Assert.Contains("Error when download file: ", output);
            Assert.Equal("link,1", File.ReadAllText(Info));
            Assert.Equal(0, code);
        }
    }
}
