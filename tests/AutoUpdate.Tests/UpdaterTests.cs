/*
 * Tests the updater end to end. Each test gets its own root with an app folder, holding copies of
 * the built updater files, and a server folder. It writes matching update lists and data files
 * into both, may start the web server and a compiled MainApp, then runs the updater and checks
 * file contents, the stored version, the temp folder and which processes remain. Dispose stops
 * leftover processes and deletes the root.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace AutoUpdate.Tests
{
    // Each test runs the built AutoUpdate.exe under mono in a fresh folder, as a user does,
    // against a python3 http.server on 127.0.0.1 serving a folder that the test writes.
    public class UpdaterTests : IDisposable
    {
        /// <summary>
        /// The random name gives each test instance its own tree. xUnit builds a new instance for
        /// every test, and Dispose deletes the tree.
        /// </summary>
        readonly string root = Path.Combine(Path.GetTempPath(), "AutoUpdate.Tests." + Path.GetRandomFileName());
        readonly string app, server;
        Process httpServer, updater;

        public UpdaterTests()
        {
            app = Directory.CreateDirectory(Path.Combine(root, "app")).FullName;
            server = Directory.CreateDirectory(Path.Combine(root, "server")).FullName;
            string built = AppDomain.CurrentDomain.BaseDirectory;
            // The pattern matches every file whose name starts with AutoUpdate.exe, plus the
            // System dlls beside it, so the updater can run from the app folder.
            foreach (string file in Directory.GetFiles(built, "AutoUpdate.exe*").Concat(Directory.GetFiles(built, "System.*.dll")))
                File.Copy(file, Path.Combine(app, Path.GetFileName(file)));
        }

        [Fact]
        public void NewerVersionFetchesChangedFilesAndRestartsMainProgram()
        {
            string url = StartServer();
            Write(app, "UpdateList.xml", UpdateList(url, "1.0", "a|1.0", "b|1.0"));
            Write(app, "a", "local a");
            Write(app, "b", "local b");
            // The list version rises to 1.1. File a keeps 1.0 and stays local, b is bumped and c
            // is new. The name ../outside resolves to the root, one level above app.
            Write(server, "UpdateList.xml", UpdateList(url, "1.1", "a|1.0", "b|1.1", "c|1.0", "../outside|1.0"));
            Write(server, "a", "server a");
            Write(server, "b", "server b");
            Write(server, "c", "server c");
            Write(server, "outside", "server outside");
            Process oldMain = StartMainApp();

            Assert.True(RunUpdater().WaitForExit(60000));

            Assert.Equal("local a", Read("a"));
            Assert.Equal("server b", Read("b"));
            Assert.Equal("server c", Read("c"));
            // This is where ../outside would land relative to app. The test requires no file
            // there.
            Assert.False(File.Exists(Path.Combine(root, "outside")));
            Assert.Contains("<Version>1.1</Version>", Read("UpdateList.xml"));
            // Directory.GetFiles throws if the folder is missing, so this requires app/temp to
            // exist and be empty.
            Assert.Empty(Directory.GetFiles(Path.Combine(app, "temp")));
            // The old MainApp must exit, and exactly one MainApp, the restarted one, must be left.
            Assert.True(oldMain.WaitForExit(10000));
            Assert.Single(Process.GetProcessesByName("MainApp"));
        }

        [Fact]
        public void SameVersionClosesAndChangesNothing()
        {
            string url = StartServer();
            string localList = UpdateList(url, "1.0", "a|1.0");
            Write(app, "UpdateList.xml", localList);
            Write(app, "a", "local a");
            // Only file a's version differs while the list version stays 1.0. The asserts below
            // expect no download and an untouched list.
            Write(server, "UpdateList.xml", UpdateList(url, "1.0", "a|1.1"));
            Write(server, "a", "server a");
            Process main = StartMainApp();

            Assert.True(RunUpdater().WaitForExit(60000));

            Assert.Equal("local a", Read("a"));
            Assert.Equal(localList, Read("UpdateList.xml"));
            Assert.False(main.HasExited);
        }

        [Fact]
        public void UnreachableServerShowsErrorBox()
        {
            // The port was just released and no server is started on it, so every request to this
            // URL fails to connect.
            string localList = UpdateList("http://127.0.0.1:" + FreePort() + "/", "1.0", "a|1.0");
            Write(app, "UpdateList.xml", localList);
            Write(app, "a", "local a");

            Process run = RunUpdater();

            // WaitFor polls for up to about 20 seconds. xwininfo prints window names in double
            // quotes, so the quotes are part of the search text.
            Assert.True(WaitFor(() => WindowTitles().Contains("\"错误\"")));
            // ^OK$ matches only a window named exactly OK. The click at 5,5 inside it closes the
            // error box so the updater can exit.
            Process.Start("xdotool", "search --name ^OK$ mousemove --window %1 5 5 click 1").WaitForExit();
            Assert.True(run.WaitForExit(10000));
            Assert.Equal(0, run.ExitCode);
            Assert.Equal("local a", Read("a"));
            Assert.Equal(localList, Read("UpdateList.xml"));
        }

        /// <summary>
        /// Each entry is name|version. For example, "b|1.1" becomes &lt;File Name="b" Ver="1.1"
        /// /&gt;.
        /// </summary>
        static string UpdateList(string url, string version, params string[] files)
        {
            return "<AutoUpdater><UpdateUrl>" + url + "</UpdateUrl><Version>" + version + "</Version><MainProcess>MainApp</MainProcess><Files>"
                + string.Concat(files.Select(f => "<File Name=\"" + f.Split('|')[0] + "\" Ver=\"" + f.Split('|')[1] + "\" />"))
                + "</Files></AutoUpdater>";
        }

        static void Write(string folder, string name, string text)
        {
            File.WriteAllText(Path.Combine(folder, name), text);
        }

        string Read(string name)
        {
            return File.ReadAllText(Path.Combine(app, name));
        }

        static int FreePort()
        {
            // Port 0 lets the system pick a free port. Stopping the listener frees the port but
            // does not reserve it.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        static bool WaitFor(Func<bool> condition)
        {
            // The sleep runs after each failed check, so there are at most 200 checks about 100 ms
            // apart.
            for (int i = 0; i < 200; i++, Thread.Sleep(100))
                if (condition()) return true;
            return false;
        }

        string StartServer()
        {
            int port = FreePort();
            httpServer = Process.Start(new ProcessStartInfo("python3", "-m http.server " + port + " --bind 127.0.0.1")
            {
                WorkingDirectory = server,
                UseShellExecute = false,
            });
            // A successful TCP connect shows the server is listening before its URL is handed out.
            Assert.True(WaitFor(() =>
            {
                try { using (new TcpClient("127.0.0.1", port)) return true; }
                catch (SocketException) { return false; }
            }));
            return "http://127.0.0.1:" + port + "/";
        }

        Process StartMainApp()
        {
            string source = AppDomain.CurrentDomain.BaseDirectory;
            // Walks up the parent folders from the output folder until one contains
            // stubs/MainApp.c.
            while (!File.Exists(Path.Combine(source, "stubs", "MainApp.c")))
                source = Path.GetDirectoryName(source.TrimEnd(Path.DirectorySeparatorChar));
            // The output name MainApp.exe gives a process named MainApp, matching MainProcess in
            // every list.
            Process cc = Process.Start(new ProcessStartInfo("cc", "-o MainApp.exe \"" + Path.Combine(source, "stubs", "MainApp.c") + "\"")
            {
                WorkingDirectory = app,
                UseShellExecute = false,
            });
            cc.WaitForExit();
            Assert.Equal(0, cc.ExitCode);
            return Process.Start(new ProcessStartInfo(Path.Combine(app, "MainApp.exe")) { UseShellExecute = false });
        }

        // The updater's output is not redirected: the main program that it restarts inherits it.
        Process RunUpdater()
        {
            var info = new ProcessStartInfo("mono", "AutoUpdate.exe") { WorkingDirectory = app, UseShellExecute = false };
            // MONO_IOMAP=all makes mono ignore case and backslashes in file paths.
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            return updater = Process.Start(info);
        }

        static string WindowTitles()
        {
            var info = new ProcessStartInfo("xwininfo", "-root -tree")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                StandardOutputEncoding = Encoding.UTF8,
            };
            // Makes xwininfo print non-ASCII window names as UTF-8 so the Chinese title can be
            // matched.
            info.EnvironmentVariables["LC_ALL"] = "C.UTF-8";
            using (Process xwininfo = Process.Start(info))
            {
                // Reading all output before waiting keeps xwininfo from blocking on a full pipe.
                string titles = xwininfo.StandardOutput.ReadToEnd();
                xwininfo.WaitForExit();
                return titles;
            }
        }

        public void Dispose()
        {
            // Either field is still null in tests that never started that process.
            foreach (Process p in new[] { updater, httpServer }.Where(p => p != null && !p.HasExited))
                p.Kill();
            // MainApp processes are found by name because the restarted one has no Process object
            // here.
            foreach (Process p in Process.GetProcessesByName("MainApp"))
                p.Kill();
            // Waiting for them to end keeps stray MainApps from breaking the next test's
            // Assert.Single.
            WaitFor(() => Process.GetProcessesByName("MainApp").Length == 0);
            Directory.Delete(root, true);
        }
    }
}
