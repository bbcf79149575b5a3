/*
 * Runs a console updater for a game kept under a per-user local application data folder. Run makes
 * sure the game folder and an "info" file exist; Main then fetches a version string from the home
 * URL. On a mismatch it clears the game folder and uses that same string as the download address
 * of a zip, which is extracted and then launched. On a match it launches the installed executable.
 * "info" holds "homeData,version", and its second field is what gets compared and rewritten after
 * a successful update.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Security.AccessControl;
using System.Threading.Tasks;
using System.IO.Compression;

namespace OnePiece
{
    class Program
    {
        static void Main(string[] args)
        {
            Updated t = new Updated();
            t.Run();
        }
    }
    public class Updated
    {
        private string _nameCompany = "CaltaZa";
        /// <summary>
        /// The HOME_DATA environment variable, when set, replaces the default version address.
        /// </summary>
        private string _homeData = Environment.GetEnvironmentVariable("HOME_DATA") ?? "https://cdn.example/window.jsp";
        private string _FolderGame = "Game";

        /// <summary>
        /// Set from the server response just before a download; written into "info" once the unzip
        /// succeeds.
        /// </summary>
        private string _newVersion = "";
        /// <summary>
        /// Delay in milliseconds before exiting after the game starts. It is 0 unless a download or
        /// ResetVersion has run, so on the up-to-date path the process exits straight away.
        /// </summary>
        private int _settimeout;
        /// <summary>
        /// Builds a string of length characters, each drawn uniformly from the 62 letters and
        /// digits; Main uses 10 of them so each version request has a different query string.
        /// </summary>
        private string RandomString(int length)
        {
            var chars = "abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";
            var stringChars = "";
            var random = new Random();
            for (var i = 0; i < length; i++)
            {
                stringChars += chars[random.Next(0, chars.Length)];
            }
            return stringChars;
        }
        public void Run()
        {
            Log("Check Updated Game....");
            if (!CheckFolder(_FolderGame))
            {
                CreateFolder(_FolderGame);
            }
            if (!CheckFile("info"))
            {
                CreateFirstInfo();
            }
            if (ReadFile("info").Split(',').Length < 2)
            {
                CreateFirstInfo();
            }
            Main();
        }
        /// <summary>
        /// GetContent returns an already completed task, so the await below continues synchronously
        /// and Run does not return until this method has finished.
        /// </summary>
        private async void Main()
        {
            string[] datas = ReadFile("info").Split(',');
            // A freshly created "info" holds " ver" (with a leading space), so it differs from any
            // server reply other than that exact text and forces a download.
            string ver = datas[1];
            string link = _homeData + "?v=" + RandomString(10);
            string version = await GetContent(link);
            if (version == null)
            {
                Danger("Error, dont check version Game.");
                return;
            }
            if (version != ver)
            {
                // The game folder is emptied before the zip is saved into it, so extraction later
                // starts from a folder holding only updated.zip.
                DeleteAllFileInFolder(_FolderGame);
                _newVersion = version;
                try
                {
                    // The version text itself is used as the download URL; GetResult blocks here
                    // until the download, unzip and launch have finished.
                    DownloadFileWithProgress(_newVersion, _FolderGame + "/updated.zip").GetAwaiter().GetResult();
                }
                catch (Exception e)
                {
                    Danger("Error when download file: " + e.Message);
                }
            }
            else
            {
                OpenGame();
            }
            PressKey();
        }
        /// <summary>
        /// Uses integer division, so the value is truncated: 1536 gives "1 KB" and 5000000 gives
        /// 5000000/1024 = 4882, then /1024 = 4, so "4 MB".
        /// </summary>
        private string FormatSize(long size)
        {
            if (size < 1024) { return size + " B"; }
            else if (size < 1048576) { return (size / 1024) + " KB"; }
            else { return (size / 1024 / 1024) + " MB"; }
        }
        private async Task DownloadFileWithProgress(string url, string destinationPath)
        {
            // The relative game path is rooted under GetLocal, which is also where Unzip extracts.
            destinationPath = GetLocal() + "/" + destinationPath;
            using (var httpClient = new HttpClient())
            {
                using (var response = await httpClient.GetAsync(url, HttpCompletionOption.ResponseHeadersRead))
                {
                    response.EnsureSuccessStatusCode();
                    using (var stream = await response.Content.ReadAsStreamAsync())
                    {
                        // Content-Length can be absent, in which case -1 switches off both the
                        // free-space check and the percentage display.
                        long _totalBytes = response.Content.Headers.ContentLength ?? -1L;
                        long _bytesRead = 0L;
                        if (_totalBytes > 0)
                        {
                            var freeSpace = new DriveInfo(Path.GetPathRoot(destinationPath)).AvailableFreeSpace;
                            if (_totalBytes > freeSpace)
                            {
                                // Reports only the shortfall; for example, 500 MB needed with 300
                                // MB free prints "200 MB". The method then returns without writing
                                // a file or updating "info".
                                Danger("Can not download, you need free space: " + FormatSize(_totalBytes - freeSpace)); return;
                            }
                        }
                        var buffer = new byte[8192];
                        var isMoreToRead = true;
                        using (var fileStream = new FileStream(destinationPath, FileMode.Create, FileAccess.Write, FileShare.None))
                        {
                            do
                            {
                                var read = await stream.ReadAsync(buffer, 0, buffer.Length);
                                if (read == 0)
                                {
                                    isMoreToRead = false;
                                }
                                else
                                {
                                    await fileStream.WriteAsync(buffer, 0, read);
                                    _bytesRead += read;
                                    // For example, 4096 bytes read of 8192 gives 50.00. When the
                                    // total is -1, the value is computed but the ternary below
                                    // never shows it.
                                    double percentComplete = ((double)_bytesRead / _totalBytes) * 100;
                                    Info(_totalBytes > 0 ? string.Format("Updated {0:0.00}% ({1} of {2})",percentComplete, FormatSize(_bytesRead), FormatSize(_totalBytes)) : "Updated " + FormatSize(_bytesRead));
                                }
                            } while (isMoreToRead);
                        }
                    }
                }
            }
            try
            {
                FileSecurity fs = new FileSecurity(destinationPath, AccessControlSections.Access);
                fs.AddAccessRule(
                    new FileSystemAccessRule("Everyone",
                        FileSystemRights.ReadAttributes | FileSystemRights.WriteExtendedAttributes | 
                        FileSystemRights.ReadExtendedAttributes | FileSystemRights.AppendData | 
                        FileSystemRights.CreateFiles | FileSystemRights.ListDirectory | FileSystemRights.ReadPermissions|
                        FileSystemRights.WriteAttributes,
                        AccessControlType.Allow
                    )
                );
                fs.SetAccessRuleProtection(false, false);
            }
            catch (Exception e)
            {
                Danger("Please run Administrator for app when updated new Version Onepiece Online. :  " + e.Message);
            }
            // Gives OpenGame, which runs inside Unzip, a 4 second delay before exit, so the
            // version write after Unzip returns can complete first.
            _settimeout = 4000;
            Success("Updated success, await Unzip");
            if (!Unzip(destinationPath))
            {
                return;
            }
            // This runs only after a successful extraction. A failed download or unzip leaves the
            // old version in "info", so the next run tries again.
            string[] datas = ReadFile("info").Split(',');
            datas[1] = _newVersion;
            CreateFile("info", datas[0] + "," + datas[1]);
        }
        /// <summary>
        /// Extracts into the game folder, deletes the zip, and then launches the game. It returns
        /// false on any exception so the caller skips the version update.
        /// </summary>
        private bool Unzip(string path)
        {
            try
            {
                string _path = GetLocal() + "/" + _FolderGame;
                ZipFile.ExtractToDirectory(path, _path);
                Success("Unzip success, await delete file zip");
                File.Delete(path);
                Success("Delete file zip success, await reset version");
                OpenGame();
                return true;
            }
            catch (Exception ex)
            {
                Danger("Error when unzip file: " + ex.Message);
                return false;
            }
        }

        private void OpenGame()
        {
            // The executable's presence is the only check that the install is usable.
            if (CheckFile(_FolderGame + "/OnePieceOnline.exe"))
            {
                Success("Updated success. The version's is the newest.");
                Process.Start(GetLocal() + "/" + _FolderGame + "/OnePieceOnline.exe");
                setTimeout(()=> Exit(), _settimeout);
            }
            else
            {
                Danger("Game is crash, await updated");
                // Setting the version to "0" makes the re-entered Main see a mismatch and download
                // again.
                ResetVersion();
                Main();
            }
        }
        private void Exit()
        {
            System.Environment.Exit(0);
        }
        /// <summary>
        /// Runs action on a new thread after timeout milliseconds. Such threads are foreground by
        /// default, so the process stays alive until the action calls Exit.
        /// </summary>
        private void setTimeout(Action action, int timeout)
        {
            
            var t = new Thread(() =>
            {
                Thread.Sleep(timeout);
                action();
            });
            t.Start();
        }

        /// <summary>
        /// Removes files first and then each subdirectory recursively, leaving the folder itself in
        /// place; it throws if the folder does not exist.
        /// </summary>
        private void DeleteAllFileInFolder(string folderName)
        {
            folderName = GetLocal() + "/" + folderName;
            DirectoryInfo dic = new DirectoryInfo(folderName);
            foreach (FileInfo info in dic.GetFiles())
            {
                info.Delete();
            }
            foreach (DirectoryInfo d in dic.GetDirectories())
            {
                d.Delete(true);
            }
        }
        private void ResetVersion() {
            _settimeout = 4000;
            string[] datas = ReadFile("info").Split(',');
            datas[1] = "0";
            CreateFile("info", datas[0] + "," + datas[1]);
        }
        /// <summary>
        /// Blocks on the request and wraps the body in a completed task. Any failure, including a
        /// non-success status, becomes null, which Main reports as a version-check error.
        /// </summary>
        private Task<string> GetContent(string url)
        {
            using (HttpClient cl = new HttpClient())
            {
                try
                {
                    var response = cl.GetAsync(url).Result;
                    response.EnsureSuccessStatusCode();
                    return Task.FromResult(response.Content.ReadAsStringAsync().Result);
                }
                catch (Exception)
                {
                    return Task.FromResult<string>(null);
                }
            }
        }

        /// <summary>
        /// Every relative name in this class is joined to this folder, which is created on demand
        /// on each call.
        /// </summary>
        private string GetLocal()
        {
            var p = System.Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "/" + _nameCompany;
            if (!Directory.Exists(p))
            {
                Directory.CreateDirectory(p);
            }
            return p;
        }
        private void CreateFirstInfo()
        {
            // Writes "homeData, ver". The placeholder second field guarantees a mismatch on the
            // first check.
            CreateFile("info", _homeData + ", ver");
        }
        private string ReadFile(string t)
        {
            t = GetLocal() + "/" + t;
            return File.ReadAllText(t);
        }
        private void CreateFile(string t, string content)
        {
            t = GetLocal() + "/" + t;
            File.WriteAllText(t, content);
        }
        private void CreateFolder(string name)
        {
            name = GetLocal() + "/" + name;
            Directory.CreateDirectory(name);
        }
        private bool CheckFile(string name)
        {
            name = GetLocal() + "/" + name;
            if (!File.Exists(name))
            {
                return false;
            }
            return true;
        }
        private bool CheckFolder(string name)
        {
            name = GetLocal() + "/" + name;
            if (!Directory.Exists(name))
            {
                return false;
            }
            return true;
        }


        public void PressKey()
        {
            Console.ReadKey();
        }
        public void Log(string t)
        {
            Console.ForegroundColor = ConsoleColor.White;
            Console.WriteLine(t);
            Console.ResetColor();
        }
        public void Danger(string t)
        {
            Console.ForegroundColor = ConsoleColor.Red;
            Console.WriteLine(t);
            Console.ResetColor();
        }
        public void Success(string t)
        {
            Console.ForegroundColor = ConsoleColor.Green;
            Console.WriteLine(t);
            Console.ResetColor();
        }
        public void Info(string t)
        {
            Console.ForegroundColor = ConsoleColor.Blue;
            Console.WriteLine(t);
            Console.ResetColor();
        }

    }
}
