using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace PetPos
{
    internal static class Program
    {
        /// <summary>
        /// Used for the server's PORT variable, the readiness probe and every URL; the startup
        /// failure message in Main spells the number out separately.
        /// </summary>
        private const int Port = 8790;
        /// <summary>
        /// Set only by StartServer; stays null when a server was already running, and is cleared
        /// when the WebView2 failure path hands the server over to the browser.
        /// </summary>
        private static Process _serverProc;
        private static string _baseDir;
        private static string _logPath;

        [DllImport("user32.dll")] private static extern bool SetForegroundWindow(IntPtr hWnd);
        [DllImport("user32.dll")] private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct RTL_OSVERSIONINFOEX
        {
            public uint dwOSVersionInfoSize, dwMajorVersion, dwMinorVersion, dwBuildNumber, dwPlatformId;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string szCSDVersion;
        }
        [DllImport("ntdll.dll")] private static extern int RtlGetVersion(ref RTL_OSVERSIONINFOEX info);
        /// <summary>
        /// Sets the struct's own size before RtlGetVersion, which the call requires, then maps
        /// major, minor and build into a Version; an exception from the interop call falls back to
        /// Environment.OSVersion.
        /// </summary>
        private static Version RealOS()
        {
            try
            {
                var v = new RTL_OSVERSIONINFOEX();
                v.dwOSVersionInfoSize = (uint)Marshal.SizeOf(v);
                RtlGetVersion(ref v);
                return new Version((int)v.dwMajorVersion, (int)v.dwMinorVersion, (int)v.dwBuildNumber);
            }
            catch { return Environment.OSVersion.Version; }
        }
        [DllImport("user32.dll")] private static extern bool AnimateWindow(IntPtr hWnd, int dwTime, int dwFlags);

        private delegate bool EnumProc(IntPtr hWnd, IntPtr lParam);
        [DllImport("user32.dll")] private static extern bool EnumWindows(EnumProc cb, IntPtr p);
        [DllImport("user32.dll")] private static extern bool IsWindowVisible(IntPtr hWnd);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int GetWindowTextW(IntPtr hWnd, StringBuilder sb, int max);
        [DllImport("user32.dll")] private static extern int GetWindowTextLength(IntPtr hWnd);

        private const int AW_CENTER = 0x00000010, AW_BLEND = 0x00080000, AW_ACTIVATE = 0x00020000;
        private const int SW_RESTORE = 9;

        // 没有 WebView2 或 WebView2 启动不了时：用 Chromium 浏览器开本机地址（不复用用户的浏览器窗口）
        private static void OpenInBrowser(string url)
        {
            // Each candidate is checked in list order. The first one that exists and starts wins,
            // and a start failure moves on to the next; --app opens a window without browser
            // chrome, sized 1360×900.
            string pf = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            string pf86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
            string[] cands = {
                Path.Combine(pf86, @"Microsoft\Edge\Application\msedge.exe"),
                Path.Combine(pf, @"Microsoft\Edge\Application\msedge.exe"),
                Path.Combine(pf, @"Google\Chrome\Application\chrome.exe"),
                Path.Combine(pf86, @"Google\Chrome\Application\chrome.exe"),
                Path.Combine(pf86, @"360\360se6\Application\360se.exe"),
                Path.Combine(pf, @"360\360Chrome\Chrome\Application\360chrome.exe"),
                Path.Combine(pf, @"Tencent\QQBrowser\QQBrowser.exe"),
                Path.Combine(pf86, @"SogouExplorer\SogouExplorer.exe"),
            };
            foreach (string exe in cands)
            {
                if (File.Exists(exe))
                {
                    try { Process.Start(exe, "--app=" + url + " --window-size=1360,900"); Log("用浏览器应用模式打开: " + exe); }
                    catch (Exception e) { Log("浏览器启动失败: " + e.Message); continue; }
                    return;
                }
            }
            Log("没找到 Chromium 浏览器（Edge/Chrome/360/QQ/搜狗）");
            MessageBox.Show("这台电脑上没找到能用的浏览器（Edge / Chrome / 360 / QQ 浏览器都可以）。" +
                "\n\nWindows 7 自带的 IE 太旧，显示不了这个界面。" +
                "\n\n解决办法：装一个 Chrome 或 Edge（Win7 请装 109 版），装好后重新打开本程序。" +
                "\n\n现在先帮你打开：http://127.0.0.1:" + Port,
                "zaldatra", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            // This last resort goes through the shell's default handler and opens the site root,
            // not the /#/pos route.
            try { Process.Start("http://127.0.0.1:" + Port); } catch (Exception e) { Log("默认浏览器启动失败: " + e.Message); }
        }

        private static string AppUrl()
        {
            // The hash route is the same for the WebView2 window and both browser fallbacks.
            return "http://127.0.0.1:" + Port + "/#/pos";
        }

        [STAThread]
        private static void Main()
        {
            // This must run before the first Log call, because Log writes to _logPath.
            _baseDir = AppDomain.CurrentDomain.BaseDirectory;
            _logPath = Path.Combine(_baseDir, "launcher.log");
            // 诊断模式：在 WebView2 外的普通浏览器中打开（远程协助时先开窗口，光标好看）
            bool browserMode = Environment.GetEnvironmentVariable("PETPOS_BROWSER_MODE") == "1";
            Log("=== 启动(WebView2) === " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));

            // 0) 系统版本（看"真实系统版本"，忽略兼容性伪装）
            Version real = RealOS();
            // The gate only applies when PETPOS_MIN_OS is win10; otherwise older systems carry on.
            // Example: Windows 7 reports 6.1, so the message names it "Windows 7".
            if (real.Major < 10 && Environment.GetEnvironmentVariable("PETPOS_MIN_OS") == "win10")
            {
                string ver = (real.Major == 6 && real.Minor == 1) ? "Windows 7"
                           : (real.Major == 6 && real.Minor == 2) ? "Windows 8"
                           : (real.Major == 6 && real.Minor == 3) ? "Windows 8.1"
                           : Environment.OSVersion.VersionString;
                Log("系统版本太低: " + ver);
                MessageBox.Show(
                    "本软件需要 Windows 10 或 Windows 11。\n\n" +
                    "你这台电脑是：" + ver + "\n\n" +
                    "解决办法：\n" +
                    "1) 把电脑系统升级到 Windows 10 / 11（推荐，一次解决）\n" +
                    "2) 换一台 Win10/Win11 的电脑\n" +
                    "3) 临时用网页版：联系服务商要「网页版」文件，双击就能用\n\n" +
                    "说明：软件本身没问题，是旧系统缺少必需的运行库。",
                    "zaldatra · 系统版本太低", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            bool createdNew;
            // initiallyOwned true gives the first process ownership. The using block keeps the
            // mutex alive until Main returns, which covers the whole message loop, so a second
            // launch gets createdNew false.
            using (var mutex = new System.Threading.Mutex(true, "PetPosWebView2_Single", out createdNew))
            {
                if (!createdNew)
                {
                    Log("已有实例，激活旧窗口");
                    // Needs an exact full-string match with the Text set in RunWindow; changing
                    // one without the other breaks reactivation.
                    var h = FindWindowByTitle("ellebex · 收银台");
                    if (h != IntPtr.Zero) { ShowWindow(h, SW_RESTORE); SetForegroundWindow(h); }
                    else MessageBox.Show("收银系统已经在运行，请查看任务栏。", "zaldatra");
                    return;
                }
                try
                {
                    // Anything on the port that passes the probe is reused as is, and _serverProc
                    // then stays null.
                    if (!OurServerReady())
                    {
                        Log("启动本地服务");
                        StartServer();
                        bool ok = false;
                        // Up to 60 polls 300 ms apart, so at least 18 s of sleeping, plus each
                        // probe's own timeout of up to 2.5 s.
                        for (int i = 0; i < 60; i++) { Thread.Sleep(300); if (OurServerReady()) { ok = true; break; } }
                        Log("服务就绪: " + ok);
                        if (!ok)
                        {
                            MessageBox.Show("本地服务没能启动（8790）。\n\n常见原因：\n" +
                                "1) 系统版本太低（需要 Windows 10 以上）\n" +
                                "2) 杀毒软件拦截了 node.exe\n" +
                                "3) 8790 端口被别的程序占用\n\n日志：" + _logPath,
                                "zaldatra", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                            return;
                        }
                    }
                    else
                    {
                        Log("服务已在运行");
                    }

                    // This path returns without StopServer, so a node process started above keeps
                    // running after the launcher exits.
                    if (browserMode)
                    {
                        // 诊断模式：外部浏览器打开，光标/编辑框可正常显示
                        OpenInBrowser(AppUrl());
                        return;
                    }
                    // Exceptions thrown while creating the WebView2 control fall back to an
                    // external browser; failures inside the async Load handler are caught there,
                    // show a message and fall back the same way.
                    try { RunWindow(); }
                    catch (Exception we)
                    {
                        Log("WebView2 不可用，改用浏览器模式: " + we.Message);
                        OpenInBrowser(AppUrl());
                    }
                }
                catch (Exception ex)
                {
                    Log("异常: " + ex);
                    MessageBox.Show("启动失败：" + ex.Message + "\n\n日志：" + _logPath,
                        "zaldatra", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }

        /// <summary>
        /// Runs from the Shown timer. It grows the window from its initial 1036×648 to 86% by 88%
        /// of the primary work area, capped at 1440×900 and centred, then makes the form opaque.
        /// </summary>
        private static void AnimateWindowIn(Form form)
        {
            try
            {
                Rectangle wa = Screen.PrimaryScreen.WorkingArea;
                // 使用 86% 宽度和 88% 高度,确保在不同分辨率下都居中
                int windowWidth = Math.Min(1440, (int)(wa.Width * 0.86));
                // Example, work area 1920×1040: 1440×900 placed at 240,70. For 1366×728:
                // (int)1174.76=1174 wide and (int)640.64=640 high, so MinimumSize also becomes
                // 1174×640.
                int windowHeight = Math.Min(900, (int)(wa.Height * 0.88));
                int stdX = wa.X + (wa.Width - windowWidth) / 2;
                int stdY = wa.Y + (wa.Height - windowHeight) / 2;
                form.SetBounds(stdX, stdY, windowWidth, windowHeight);
                // Set after SetBounds and capped at the applied size, so a small work area keeps
                // the centred bounds; it also limits later user resizing.
                form.MinimumSize = new Size(Math.Min(1180, windowWidth), Math.Min(720, windowHeight));
                // 不用 AnimateWindow，直接显示一次即可，窗口打开瞬间完成、不闪烁。
                form.Opacity = 1;
                // Repaints at once after opacity changes from 0 to 1, so the first visible frame
                // is already drawn.
                form.Refresh();
                Log("窗口显示（无动画，避免掉帧）");
            }
            catch (Exception ex) { Log("显示失败: " + ex.Message); }
        }

        // 启动页：浅灰底 + 爪印 + 进度条（WebView2 启动期间显示）
        private static string SplashHtml()
        {
            // Static splash page; the bar is a plain full-width fill with no animation.
            return @"<!DOCTYPE html><html><head><meta charset=""utf-8"">
<style>
  html,body{height:100%;margin:0;background:#f5f5f7;font-family:'Microsoft YaHei','PingFang SC',sans-serif}
  .wrap{height:100%;display:flex;flex-direction:column;align-items:center;justify-content:center;gap:14px}
  .logo{font-size:30px}
  .name{font-size:16px;font-weight:600;color:#1d1d1f}
  .sub{font-size:12.5px;color:#8e8e93}
  .bar{width:150px;height:3px;border-radius:2px;background:#e3e3e8;overflow:hidden;margin-top:6px}
  .bar i{display:block;height:100%;width:100%;background:#d7d7de;border-radius:2px}
  
</style></head><body><div class=""wrap"">
  <div class=""logo"">🐾</div><div class=""name"">正在启动…</div>
  <div class=""sub"">宠物生活馆收银系统</div>
  <div class=""bar""><i></i></div>
</div></body></html>";
        }

        private static void RunWindow()
        {
            // Opacity 0 keeps the window invisible until AnimateWindowIn. The explicit SetBounds
            // below replaces the CenterScreen placement.
            var form = new Form
            {
                Text = "ellebex · 收银台",
                StartPosition = FormStartPosition.CenterScreen,
                BackColor = Color.FromArgb(245, 245, 247),
                AutoScaleMode = AutoScaleMode.Dpi,
                Opacity = 0,
                ShowInTaskbar = true
            };
            Rectangle wa = Screen.PrimaryScreen.WorkingArea;
            int w = 1036;
            int h = 648;
            // Adds the work area's X and Y, so centring still holds when the taskbar sits on the
            // left or top.
            form.SetBounds(wa.X + (wa.Width - w) / 2, wa.Y + (wa.Height - h) / 2, w, h);
            form.MinimumSize = new Size(849, 518);

            string ico = Path.Combine(_baseDir, "icon.ico");
            if (File.Exists(ico)) { try { form.Icon = new Icon(ico); } catch { } }

            // Matches the form colour, so no different colour shows before the splash page loads.
            var web = new WebView2 { Dock = DockStyle.Fill, DefaultBackgroundColor = Color.FromArgb(245, 245, 247) };
            form.Controls.Add(web);

            // The WinForms timer ticks on the UI thread, so the tick can touch the form directly.
            // Stopping and disposing it in the first tick makes it fire once.
            form.Shown += (s, e) =>
            {
                Log("窗口已显示");
                // 延后 120ms 再调整窗口，避免和 WebView2 初始化抢 CPU
                var delay = new System.Windows.Forms.Timer { Interval = 120 };
                delay.Tick += (s2, e2) =>
                {
                    delay.Stop(); delay.Dispose();
                    AnimateWindowIn(form);
                };
                delay.Start();
            };

            // Load fires before Shown. The awaits resume on the UI thread, so the CoreWebView2
            // calls after them run there.
            form.Load += async (s, e) =>
            {
                try
                {
                    // The profile folder lives beside the executable; CreateDirectory does nothing
                    // if it already exists.
                    string userData = Path.Combine(_baseDir, "webview2-data");
                    Directory.CreateDirectory(userData);
                    // A null browser folder means the installed WebView2 runtime is used.
                    var env = await CoreWebView2Environment.CreateAsync(null, userData);
                    await web.EnsureCoreWebView2Async(env);
                    web.CoreWebView2.Settings.AreDevToolsEnabled = false;
                    web.CoreWebView2.Settings.IsStatusBarEnabled = false;
                    web.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
                    // Handled true stops WebView2 from opening its own popup; the link goes to the
                    // shell's default handler instead, and launch errors are ignored.
                    web.CoreWebView2.NewWindowRequested += (ss, ee) =>
                    {
                        ee.Handled = true;
                        try { Process.Start(new ProcessStartInfo { FileName = ee.Uri, UseShellExecute = true }); } catch { }
                    };
                    // 窗口显示后立刻设成启动页（极快内存导航，几乎不吃 CPU；再轮询服务）
                    web.CoreWebView2.NavigateToString(SplashHtml());
                    Log("已显示启动页");
                    // Polling on the thread pool keeps the blocking HttpWebRequest off the UI
                    // thread, so the splash stays responsive. It checks every 120 ms for at most
                    // 60 s.
                    await Task.Run(async () =>
                    {
                        var t0 = System.Diagnostics.Stopwatch.StartNew();
                        while (t0.ElapsedMilliseconds < 60000)
                        {
                            if (OurServerReady()) break;
                            await Task.Delay(120);          // 每 120ms 查一次
                        }
                    });
                    // Runs once the loop ends, whether it ended by readiness or by the 60-second
                    // limit.
                    web.CoreWebView2.Navigate(AppUrl());      // 服务一就绪立即切进 POS
                    Log("已加载收银台页面（服务已就绪）");
                }
                catch (Exception ex)
                {
                    Log("WebView2 初始化失败: " + ex);
                    // The browser opens before the modal message, so the app is already available
                    // while the message is on screen.
                    OpenInBrowser(AppUrl());
                    MessageBox.Show("WebView2 初始化失败：" + ex.Message +
                        "\n\n请确认系统已安装 WebView2 运行时。\n日志：" + _logPath,
                        "zaldatra", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    // 服务留给浏览器用：关掉空窗口时不停它
                    _serverProc = null;
                    // Closing raises FormClosed, whose StopServer now sees null and leaves the
                    // server running.
                    form.Close();
                }
            };

            // Stops only a server this launcher started itself.
            form.FormClosed += (s, e) => StopServer();
            Log("进入消息循环");
            // Blocks until the form closes; the Load and Shown handlers run inside this loop.
            Application.Run(form);
            Log("窗口关闭，退出");
        }

        // -------- 通用工具 --------
        private static void Log(string msg)
        {
            // Any IO failure is swallowed, so a locked or read-only log never aborts startup.
            try { File.AppendAllText(_logPath, msg + Environment.NewLine); } catch { }
        }

        private static bool PortReady()
        {
            try
            {
                using (var c = new TcpClient())
                {
                    var ar = c.BeginConnect("127.0.0.1", Port, null, null);
                    if (!ar.AsyncWaitHandle.WaitOne(400)) return false;
                    c.EndConnect(ar);
                    return true;
                }
            }
            catch { return false; }
        }

        /// <summary>
        /// Tells this system apart from any other listener on the port by an HTTP probe, not just
        /// an open socket.
        /// </summary>
        private static bool OurServerReady()
        {
            // 以 /api/bootstrap 的返回内容是否含 ok 识别本系统
            try
            {
                var req = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:" + Port + "/api/bootstrap");
                // 2.5 s timeout per attempt; connection refused, timeouts and non-success statuses
                // raised by GetResponse all end in the catch as false.
                req.Timeout = 2500;
                req.Method = "GET";
                using (var resp = (HttpWebResponse)req.GetResponse())
                {
                    if (resp.StatusCode != HttpStatusCode.OK) return false;
                    using (var sr = new StreamReader(resp.GetResponseStream()))
                    {
                        string txt = sr.ReadToEnd();
                        // True for any 200 body containing the substring ok, which includes the
                        // JSON form "ok":true.
                        return txt.IndexOf("\"ok\":true") >= 0 || txt.IndexOf("ok") >= 0;
                    }
                }
            }
            catch { return false; }
        }

        private static void StartServer()
        {
            string node = Path.Combine(_baseDir, "node.exe");
            // Prefers a node.exe bundled beside the launcher; otherwise the bare name is resolved
            // through the system's executable search.
            if (!File.Exists(node)) node = "node.exe";
            var psi = new ProcessStartInfo
            {
                FileName = node,
                Arguments = "server.js",
                WorkingDirectory = _baseDir,
                UseShellExecute = false,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden
            };
            // Passes the port to the server; the working directory set above lets the relative
            // server.js resolve.
            psi.EnvironmentVariables["PORT"] = Port.ToString();
            _serverProc = Process.Start(psi);
            Log("node pid: " + (_serverProc != null ? _serverProc.Id.ToString() : "?"));
        }

        private static void StopServer()
        {
            try
            {
                if (_serverProc != null && !_serverProc.HasExited)
                {
                    Log("关闭 node pid: " + _serverProc.Id);
                    _serverProc.Kill();
                    // Waits up to 3 s so the process is gone before the launcher exits.
                    _serverProc.WaitForExit(3000);
                }
            }
            catch (Exception ex) { Log("停止服务失败: " + ex.Message); }
        }

        /// <summary>
        /// Walks top-level windows, skipping hidden and untitled ones, and returns the first whose
        /// title matches exactly, or IntPtr.Zero if none does.
        /// </summary>
        private static IntPtr FindWindowByTitle(string title)
        {
            IntPtr found = IntPtr.Zero;
            EnumWindows((h, l) =>
            {
                if (!IsWindowVisible(h)) return true;
                int len = GetWindowTextLength(h);
                if (len == 0) return true;
                // Two extra characters leave room for the terminator, so the title is not cut
                // short.
                var sb = new StringBuilder(len + 2);
                GetWindowTextW(h, sb, sb.Capacity);
                // Returning false ends the enumeration at the first match.
                if (sb.ToString() == title) { found = h; return false; }
                return true;
            }, IntPtr.Zero);
            return found;
        }
    }
}
