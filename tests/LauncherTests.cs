/*
 * These tests drive the PetPos launcher in two ways: by reflection on Program's non-public static
 * members inside the test process, and by running PetPos.exe as a child process and reading the
 * launcher.log it writes. The constructor points Program at the test output folder, deletes the
 * log and checks that port 8790 is free, so each test reads only its own launch's lines. Tests
 * that start a server end it afterwards, either as a Process they hold or by the pid the launcher
 * logged. This keeps the port free for the next test.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace PetPos.Tests
{
    // One class, so the tests run one at a time: they share port 8790 and the launcher.log
    // beside PetPos.exe.
    public class LauncherTests
    {
        /// <summary>
        /// The throwOnError argument makes a missing PetPos assembly fail at type initialisation
        /// instead of leaving P null.
        /// </summary>
        private static readonly Type P = Type.GetType("PetPos.Program, PetPos", true);
        private static readonly string BaseDir = AppDomain.CurrentDomain.BaseDirectory;
        private static readonly string LogPath = Path.Combine(BaseDir, "launcher.log");

        /// <summary>
        /// xUnit builds a new instance for each test, so this setup runs before every test. The
        /// port check makes a leftover server fail the test at once, rather than letting the test
        /// pass against it.
        /// </summary>
        public LauncherTests()
        {
            // Program's own fields, set as Main sets them.
            P.GetField("_baseDir", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, BaseDir);
            P.GetField("_logPath", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, LogPath);
            File.Delete(LogPath);
            Assert.False(Ready(), "something already answers on 8790");
        }

        private static object Call(string name)
        {
            // This reaches only parameterless non-public static methods. An exception thrown
            // inside one arrives wrapped in TargetInvocationException.
            return P.GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
        }

        private static bool Ready()
        {
            return (bool)Call("OurServerReady");
        }

        private static string ReadLog()
        {
            return File.Exists(LogPath) ? File.ReadAllText(LogPath) : "";
        }

        private static bool WaitFor(Func<bool> done, int seconds)
        {
            // This polls every 200 ms and gives up only once the elapsed time passes the limit, so
            // a limit of 5 allows about 26 checks.
            var t0 = Stopwatch.StartNew();
            while (!done())
            {
                if (t0.Elapsed.TotalSeconds > seconds) return false;
                Thread.Sleep(200);
            }
            return true;
        }

        // Runs PetPos.exe as a user would, with one environment variable set.
        private static Process Launch(string variable, string value, string workingDir)
        {
            var psi = new ProcessStartInfo(Path.Combine(BaseDir, "PetPos.exe"))
            {
                UseShellExecute = false,
                WorkingDirectory = workingDir
            };
            // With a null variable the child inherits the test process's environment unchanged.
            if (variable != null) psi.EnvironmentVariables[variable] = value;
            return Process.Start(psi);
        }

        private static void KillLoggedNode()
        {
            // This takes the first logged pid. That pid belongs to this test's launch, because the
            // log was deleted in setup.
            Match m = Regex.Match(ReadLog(), @"node pid: (\d+)");
            if (!m.Success) return;
            // GetProcessById throws ArgumentException when no process has that pid, so a server
            // that is already gone is ignored. The wait that follows gets up to 5 s for the port
            // to stop answering, and its result is not checked.
            try { Process.GetProcessById(int.Parse(m.Groups[1].Value)).Kill(); } catch (ArgumentException) { }
            WaitFor(() => !Ready(), 5);
        }

        [Fact]
        public void LaunchStartsServerAndLoadsCashierPage()
        {
            using (Process app = Launch(null, null, BaseDir))
            {
                try
                {
                    // The whole log is the failure message, so a timeout shows how far the
                    // launcher got.
                    Assert.True(WaitFor(() => ReadLog().Contains("已加载收银台页面（服务已就绪）"), 60), ReadLog());
                    string log = ReadLog();
                    Assert.Contains("启动本地服务", log);
                    Assert.Contains("服务就绪: True", log);
                    Assert.DoesNotContain("WebView2 初始化失败", log);
                    Assert.True(Ready());
                    // The resize 120 ms after showing: min(1440, 86%) x min(900, 88%), centred,
                    // also where 86% is under the 1180 minimum (xvfb-run's 1280-wide screen).
                    using (var form = new Form())
                    {
                        P.GetMethod("AnimateWindowIn", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { form });
                        Rectangle wa = Screen.PrimaryScreen.WorkingArea;
                        // For example, on a 1280x1024 working area at the origin: w = min(1440,
                        // 1100) = 1100 and h = min(900, 901) = 900, so the expected bounds are
                        // (90, 62, 1100, 900).
                        int w = Math.Min(1440, (int)(wa.Width * 0.86)), h = Math.Min(900, (int)(wa.Height * 0.88));
                        Assert.Equal(new Rectangle(wa.X + (wa.Width - w) / 2, wa.Y + (wa.Height - h) / 2, w, h), form.Bounds);
                    }
                }
                finally
                {
                    // The server is ended separately, by its logged pid, so the next test finds
                    // 8790 free.
                    app.Kill();
                    KillLoggedNode();
                }
            }
        }

        [Fact]
        public void OsGateRefusesOldSystemBeforeStartingAnything()
        {
            using (Process app = Launch("PETPOS_MIN_OS", "win10", BaseDir))
            {
                try
                {
                    Assert.True(WaitFor(() => ReadLog().Contains("系统版本太低"), 30), ReadLog());
                    // The absence of the server-start line shows that the refusal comes before any
                    // server is started.
                    Assert.DoesNotContain("启动本地服务", ReadLog());
                }
                finally { app.Kill(); }
            }
        }

        [Fact]
        public void BrowserModeOpensPosAddressInAppWindow()
        {
            string dir = Path.Combine(Path.GetTempPath(), "petpos-browser-" + Guid.NewGuid().ToString("N"));
            string script = Path.Combine(dir, "Microsoft/Edge/Application/msedge.exe");
            Directory.CreateDirectory(Path.GetDirectoryName(script));
            // The script writes its arguments, joined by spaces and with no newline, to args.txt
            // in its own current directory.
            File.WriteAllText(script, "#!/bin/sh\nprintf '%s' \"$*\" > args.txt\n");
            Process.Start("chmod", "+x " + script).WaitForExit();
            // The name that File.Exists sees under Mono, whose Program Files folder is empty.
            File.WriteAllText(Path.Combine(dir, @"Microsoft\Edge\Application\msedge.exe"), "");
            string data = Path.Combine(BaseDir, "webview2-data");
            if (Directory.Exists(data)) Directory.Delete(data, true);
            // A plain file at this path stops the WebView2 data folder from being created.
            File.WriteAllText(data, "");
            try
            {
                using (Process app = Launch("PETPOS_BROWSER_MODE", "1", dir))
                {
                    // The launcher in browser mode is expected to exit by itself within 60 s.
                    Assert.True(app.WaitForExit(60000), ReadLog());
                }
                string args = Path.Combine(dir, "args.txt");
                // The script can still be running after the launcher exits, so the test waits for
                // its output.
                Assert.True(WaitFor(() => File.Exists(args), 10), ReadLog());
                Assert.Equal("--app=http://127.0.0.1:8790/#/pos --window-size=1360,900", File.ReadAllText(args));

                // The same path when WebView2 fails in the window's Load: here its data folder
                // beside PetPos.exe can't be made, as a file stands there (browser mode never
                // gets that far).
                File.Delete(args);
                // This launch is not in browser mode, so it reaches the window and the blocked
                // data folder.
                using (Process app = Launch(null, null, dir))
                {
                    try { Assert.True(WaitFor(() => File.Exists(args), 30), ReadLog()); }
                    finally { app.Kill(); }
                }
                Assert.Equal("--app=http://127.0.0.1:8790/#/pos --window-size=1360,900", File.ReadAllText(args));
            }
            finally
            {
                // Removing the file lets later launches create the data folder.
                File.Delete(data);
                KillLoggedNode();
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void CloseStopsOnlyTheServerThisLaunchStarted()
        {
            FieldInfo proc = P.GetField("_serverProc", BindingFlags.NonPublic | BindingFlags.Static);
            // StartServer runs inside the test process, so _serverProc holds the node Process the
            // test can inspect.
            Call("StartServer");
            var node = (Process)proc.GetValue(null);
            try
            {
                Assert.True(WaitFor(Ready, 20), ReadLog());
                // A reused server: _serverProc stays null, and StopServer leaves it running.
                proc.SetValue(null, null);
                Call("StopServer");
                Assert.True(Ready());
                // The server this launch started is ended, and the port stops answering.
                proc.SetValue(null, node);
                Call("StopServer");
                Assert.True(node.HasExited);
                Assert.False((bool)Call("PortReady"));
            }
            finally
            {
                if (!node.HasExited) node.Kill();
            }
        }

        [Fact]
        public void ReadinessNeedsOkInA200Answer()
        {
            using (var listener = new HttpListener())
            {
                // The listener stands in for the server on the same port, so the test controls
                // each answer.
                listener.Prefixes.Add("http://127.0.0.1:8790/");
                listener.Start();
                Func<int, string, bool> answered = (status, body) =>
                {
                    // Each request is served on a background task because Ready blocks this thread
                    // until it gets an answer.
                    Task serve = Task.Run(() =>
                    {
                        HttpListenerContext ctx = listener.GetContext();
                        Assert.Equal("/api/bootstrap", ctx.Request.Url.AbsolutePath);
                        byte[] bytes = Encoding.UTF8.GetBytes(body);
                        ctx.Response.StatusCode = status;
                        ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
                        ctx.Response.Close();
                    });
                    bool ready = Ready();
                    // If the serving task faulted, for example on a wrong request path, Wait
                    // rethrows the error as an AggregateException.
                    serve.Wait(5000);
                    return ready;
                };
                // Only a 200 answer whose body carries ok counts as ready. A 200 answer without
                // ok, or a 404 answer with ok, does not.
                Assert.True(answered(200, "{\"ok\":true}"));
                Assert.False(answered(200, "{\"status\":\"up\"}"));
                Assert.False(answered(404, "{\"ok\":true}"));
            }
            // Once the listener is disposed nothing answers on 8790, so readiness is false.
            Assert.False(Ready());
        }
    }
}
