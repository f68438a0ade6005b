/*
 * Runs a single-instance desktop window where typing a number from 1 to 6 fetches one of six
 * packages, copies it to its target path, records its SHA-256 in a log file and opens it. Submit
 * validates the number and queues a thread-pool job that takes one of these paths: reuse an
 * existing valid file, extract an embedded resource checked against a fixed hash, open a browser
 * for manual download, or download directly with a browser fallback. Worker threads report back
 * only through Ui, which posts to the UI thread. The per-number DownloadState records are shared
 * between the UI thread and workers, and the closing flag stops all late work.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;

internal sealed class NumberDownloaderForm : Form
{
    private readonly string Folder;
    private readonly Action<string, bool> launch;
    /// <summary>
    /// One slot per selectable number; slot i serves input i + 1.
    /// </summary>
    private readonly DownloadState[] states = new DownloadState[6];
    private readonly TextBox input = new TextBox();
    private readonly TextBox log = new TextBox();
    /// <summary>
    /// One browser runner per browser executable path, compared case-insensitively, created lazily
    /// in InBrowser and disposed when the form closes; guarded by browserLock.
    /// </summary>
    private readonly Dictionary<string, BrowserDownloads> browsers = new Dictionary
        <string, BrowserDownloads>(StringComparer.OrdinalIgnoreCase);
    private readonly object browserLock = new object();
    /// <summary>
    /// Set first in FormClosing; workers, Ui and Finished check it so nothing touches disposed
    /// controls or starts browsers after shutdown begins.
    /// </summary>
    private bool closing;

    /// <summary>
    /// Every parameter is optional: folder and desktop default to fixed locations and launch
    /// defaults to LaunchFile, so another opener can be passed in.
    /// </summary>
    public NumberDownloaderForm(string folder = null, string desktop = null,
        Action<string, bool> launch = null)
    {
        Folder = folder ?? @"D:\app";
        this.launch = launch ?? LaunchFile;
        Text = "软件下载与启动 · 数字选择";
        Font = new Font("Microsoft YaHei UI", 10F);
        ClientSize = new Size(860, 680);
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Color.FromArgb(247, 249, 252);

        Controls.Add(new Label {
            Text = "输入编号，下载完成自动打开",
            Location = new Point(25, 20),
            Size = new Size(810, 42),
            Font = new Font(Font.FontFamily, 22F, FontStyle.Bold),
            ForeColor = Color.FromArgb(24, 45, 72)
        });
        Controls.Add(new Label {
            Text = "EXE 保存到 D:\\app；代理关闭 BAT 保存到桌面。可连续输入多个编号。",
            Location = new Point(28, 72),
            Size = new Size(812, 28)
        });

        var packages = Package.Defaults();
        // Slot 3 (input 4) always gets this package, whose flag is true, and its downloads go only
        // through InBrowser.
        packages[3] = new Package("Google Chrome", "https://www.google.cn/chrome/",
            "ChromeSetup.exe", true);
        desktop = desktop ?? Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        for (var i = 0; i < states.Length; i++) {
            // If Package.Defaults has fewer entries than there are slots, the remaining slots get
            // the embedded cleaner package.
            var package = i < packages.Length
                ? packages[i]
                : new Package("PopupAdCleaner 残留清理工具", "", "PopupAdCleaner.exe", true);
            states[i] = new DownloadState {
                Package = package,
                Target = Path.GetFullPath(Path.Combine(i == 4 ? desktop : Folder, package.FileName))
            };
            // Rows are 64 pixels apart, so the sixth row starts at y = 115 + 5 * 64 = 435, above
            // the input at 509.
            var y = 115 + i * 64;
            Controls.Add(new Label {
                Text = (i + 1) + "   " + package.Name,
                Location = new Point(28, y),
                Size = new Size(290, 26),
                Font = new Font(Font.FontFamily, 11F, FontStyle.Bold)
            });
            states[i].Status = new Label {
                Text = i == 5 ? "已内置，输入 6 即可释放并打开" :
                    i == 3 ? "通过 Edge 打开官网，点击下载" : "等待输入编号",
                Location = new Point(322, y),
                Size = new Size(510, 27)
            };
            states[i].Bar = new ProgressBar {
                Location = new Point(28, y + 31),
                Size = new Size(804, 12)
            };
            Controls.Add(states[i].Status);
            Controls.Add(states[i].Bar);
        }

        Controls.Add(new Label {
            Text = "编号（1–6）",
            Location = new Point(28, 516),
            Size = new Size(112, 30)
        });
        input.Location = new Point(146, 509);
        input.Size = new Size(110, 34);
        input.Font = new Font(Font.FontFamily, 15F);
        // SuppressKeyPress stops the Enter key from beeping or reaching the single-line box, so
        // Enter behaves like the button.
        input.KeyDown += (sender, e) => {
            if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; Submit(); }
        };

        var go = new Button { Text = "回车 / 开始", Location = new Point(272, 507),
            Size = new Size(138, 37) };
        go.Click += (sender, e) => Submit();
        var open = new Button { Text = "打开 D:\\app", Location = new Point(680, 507),
            Size = new Size(152, 37) };
        open.Click += (sender, e) => {
            try { Directory.CreateDirectory(Folder); Process.Start("explorer.exe", Folder); }
            catch (Exception ex) { AddLog(ex.Message); }
        };
        log.Location = new Point(28, 560);
        log.Size = new Size(804, 92);
        log.ReadOnly = true;
        log.Multiline = true;
        log.BackColor = Color.White;
        log.ScrollBars = ScrollBars.Vertical;
        log.Font = new Font(Font.FontFamily, 9F);
        Controls.Add(input);
        Controls.Add(go);
        Controls.Add(open);
        Controls.Add(log);

        // The drive check runs when the window is shown, so a failure appears in the log instead
        // of preventing the form from opening.
        Shown += (sender, e) => {
            input.Focus();
            try { if (!Directory.Exists(@"D:\")) throw new IOException("未找到 D 盘，请连接 D 盘后重试。"); Directory.CreateDirectory(Folder); }
            catch (Exception ex) { AddLog("无法创建下载目录：" + ex.Message); }
            AddLog("输入一个编号后按回车，可立即输入下一个。下载完成后自动运行。验证码请在浏览器里完成。");
        };
        FormClosing += (sender, e) => {
            closing = true;
            // The worker's using block may dispose the engine at the same moment, so an
            // ObjectDisposedException from Cancel is swallowed. The field is read once, as the
            // worker's finally block may clear it between a check and the call.
            foreach (var state in states) { var engine = state.Engine; if (engine != null)
                try { engine.Cancel(); } catch (ObjectDisposedException) { } }
            // Taken under browserLock so InBrowser, which checks closing under the same lock,
            // cannot add a runner after this loop.
            lock (browserLock) foreach (var browser in browsers.Values) browser.Dispose();
        };
    }

    /// <summary>
    /// Marshals work to the UI thread asynchronously. It is dropped once closing starts or before
    /// the handle exists, and an InvalidOperationException is swallowed for a handle destroyed
    /// between the check and BeginInvoke.
    /// </summary>
    private void Ui(Action action)
    {
        if (closing || IsDisposed || !IsHandleCreated) return;
        try { BeginInvoke(action); }
        catch (InvalidOperationException) { }
    }

    private void AddLog(string text) {
        log.AppendText(DateTime.Now.ToString("HH:mm:ss") + "  " + text + Environment.NewLine);
    }

    /// <summary>
    /// Runs on the UI thread. It clears and refocuses the input so several numbers can be entered
    /// in quick succession, validates the number and queues one job per number.
    /// </summary>
    private void Submit()
    {
        var raw = input.Text.Trim();
        input.Clear();
        input.Focus();
        int number;
        // For example, "7" or "abc" is rejected with a hint, because only 1 to states.Length (6)
        // is accepted.
        if (!int.TryParse(raw, out number) || number < 1 || number > states.Length) {
            AddLog("请输入 1 到 " + states.Length + " 的一个数字，再按回车。");
            return;
        }
        var state = states[number - 1];
        if (state.Busy) { AddLog(state.Package.Name + " 正在处理，已忽略重复编号。"); return; }
        // A completed slot is re-run only if its target file has since been removed.
        if (state.Complete && File.Exists(state.Target)) { AddLog(state.Package.Name + " 已完成，已忽略重复编号。"); return; }
        try {
            if (!Directory.Exists(@"D:\")) throw new IOException("未找到 D 盘，请连接 D 盘后重试。");
            Directory.CreateDirectory(Folder);
            Directory.CreateDirectory(Path.GetDirectoryName(state.Target));
        }
        catch (Exception ex) { AddLog(ex.Message); return; }
        // Busy is set before the work is queued, so the next Enter sees it immediately. Launched is
        // cleared, so that the file of this new job is opened even if an earlier job opened one.
        state.Busy = true;
        state.Launched = false;
        state.Status.ForeColor = Color.FromArgb(24, 45, 72);
        state.Status.Text = "准备处理…";
        AddLog("已加入：" + state.Package.Name);
        ThreadPool.QueueUserWorkItem(_ => {
            try {
                // An existing target that DownloadEngine accepts is reused. For input 6 it must
                // also match the embedded file's hash, or the job fails instead of opening a
                // different file.
                if (File.Exists(state.Target) &&
                    DownloadEngine.IsValidFile(state.Target, state.Package.Executable)) {
                    if (number == 6 && HashFile(state.Target) !=
                        "7ba2c58f7ee3568ea19617863a9105c66cb0185bdcbcf5150c354d949106c827")
                        throw new IOException("已有 PopupAdCleaner.exe 与内置文件不一致，请先移走已有文件再输入 6。");
                    Finished(state, state.Target, true); return;
                }
                if (number == 6) { ExtractCleaner(state); return; }
                if (number == 4) { InBrowser(state, true); return; }
                var path = Path.Combine(Folder, state.Package.FileName);
                // Input 5 downloads into Folder but targets the desktop, so an earlier download
                // left in Folder is reused and copied over by Finished.
                if (number == 5 && File.Exists(path) && DownloadEngine.IsValidFile(path, false))
                { Finished(state, path, true); return; }
                using (var engine = new DownloadEngine()) {
                    state.Engine = engine;
                    engine.Progress = (phase, received, total) => Update(state, phase,
                        received, total);
                    // A cancellation comes only from Cancel in FormClosing, so it ends quietly
                    // without a status update. Any other IOException falls back to the browser
                    // path unless the form is closing.
                    try { engine.Download(state.Package, Folder); Finished(state, path, false); }
                    catch (OperationCanceledException) { }
                    catch (IOException ex) {
                        if (closing) return;
                        Ui(() => AddLog(state.Package.Name + 
                            " 直连未完成，切换浏览器：" + ex.Message));
                        InBrowser(state, false);
                    }
                    finally { state.Engine = null; }
                }
            } catch (Exception ex) { Failed(state, ex.Message); }
        });
    }

    /// <summary>
    /// Returns the SHA-256 of the file as lowercase hex without separators, the form compared
    /// against the fixed hash and written to the record file.
    /// </summary>
    private static string HashFile(string path)
    {
        using (var sha = SHA256.Create())
        using (var input = File.OpenRead(path))
            return BitConverter.ToString(sha.ComputeHash(input))
                .Replace("-", "").ToLowerInvariant();
    }

    /// <summary>
    /// Streams the embedded resource into a uniquely named .part file beside the target and reports
    /// progress after each chunk of up to 8192 bytes. It verifies the hash before CommitFile puts
    /// the file in place, and the finally block removes the temp file on every path.
    /// </summary>
    private void ExtractCleaner(DownloadState state)
    {
        var temp = state.Target + "." + Guid.NewGuid().ToString("N") + ".part";
        try {
            using (var input = Assembly.GetExecutingAssembly()
                .GetManifestResourceStream("PopupAdCleaner.exe")) {
                if (input == null) throw new IOException("内置文件不存在。");
                using (var output = File.Create(temp)) {
                    var buffer = new byte[8192]; long read = 0; int count;
                    while ((count = input.Read(buffer, 0, buffer.Length)) > 0) {
                        output.Write(buffer, 0, count); read += count;
                        Update(state, "正在释放内置文件", read, input.Length);
                    }
                }
            }
            if (HashFile(temp) !=
                "7ba2c58f7ee3568ea19617863a9105c66cb0185bdcbcf5150c354d949106c827")
                throw new IOException("内置文件校验失败。");
            DownloadEngine.CommitFile(state.Package, temp, state.Target);
            Finished(state, state.Target, false);
        } finally { if (File.Exists(temp)) File.Delete(temp); }
    }

    private void InBrowser(DownloadState state, bool edgeOnly)
    {
        // The runner is chosen under the lock, but Start and the UI message happen outside it, so
        // a slow start does not block other jobs or closing.
        var browser = BrowserDownloads.FindBrowser(edgeOnly);
        BrowserDownloads runner;
        lock (browserLock) {
            if (closing) return;
            if (!browsers.TryGetValue(browser, out runner)) {
                // The profile folder name depends only on whether the executable's file name
                // starts with the given prefix, giving each of the two browsers its own profile.
                var name = Path.GetFileName(browser)
                    .StartsWith("msedge", StringComparison.OrdinalIgnoreCase) ? "Edge" : "Chrome";
                var profile = Path.Combine(Environment.GetFolderPath(
                    Environment.SpecialFolder.LocalApplicationData),
                    "NumberAppDownloader", name);
                runner = new BrowserDownloads(browser, profile, Folder, false);
                browsers.Add(browser, runner);
            }
        }
        runner.Start(new BrowserJob {
            Package = state.Package,
            Progress = (phase, received, total) =>
                Update(state, phase, received, total),
            Completed = path => {
                // Finished runs on the runner's callback, so its copy, commit or hash errors are
                // caught here and shown as a failure on the slot.
                try { Finished(state, path, false); }
                catch (Exception ex) { Failed(state, ex.Message); }
            },
            Failed = message => Failed(state, message)
        });
        Ui(() => { AddLog(state.Package.Name + 
            " 已打开浏览器。完成验证/点击下载后，程序自动跟踪并打开文件。");
            input.Focus(); });
    }

    /// <summary>
    /// For example, received 5242880 and total 10485760 show "phase  5.0 MB / 10.0 MB" with the bar
    /// at 50. An unknown total of 0 switches to a marquee bar at 0, and the percentage is capped at
    /// 100.
    /// </summary>
    private void Update(DownloadState state, string phase, long received, long total)
    {
        Ui(() => {
            var size = received > 0 ? string.Format("  {0:0.0} MB", received / 1048576.0) : "";
            if (total > 0)
                size += string.Format(" / {0:0.0} MB", total / 1048576.0);
            state.Status.Text = phase + size;
            state.Bar.Style = total > 0 ? ProgressBarStyle.Continuous
                : ProgressBarStyle.Marquee;
            state.Bar.Value = total > 0
                ? (int)Math.Min(100d, received * 100d / total) : 0;
        });
    }

    /// <summary>
    /// Called on worker or browser threads. source may differ from Target, as with a Folder
    /// download for a desktop target or a browser download; existing only changes the status
    /// wording.
    /// </summary>
    private void Finished(DownloadState state, string source, bool existing)
    {
        if (closing) return;
        // Copying to a unique .part file first means CommitFile gets a complete file. The original
        // is then deleted on a best-effort basis, and a locked or protected source is left behind.
        if (!string.Equals(Path.GetFullPath(source), state.Target,
            StringComparison.OrdinalIgnoreCase)) {
            var temp = state.Target + "." + Guid.NewGuid().ToString("N") + ".part";
            try {
                File.Copy(source, temp);
                DownloadEngine.CommitFile(state.Package, temp, state.Target);
            } finally { if (File.Exists(temp)) File.Delete(temp); }
            try { File.Delete(source); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
        var hash = HashFile(state.Target);
        try {
            // Locking on the states array serializes record appends from concurrent jobs; failures
            // to write the record do not fail the job.
            lock (states) File.AppendAllText(Path.Combine(Folder, "下载记录.txt"),
                DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + state.Target +
                " SHA256=" + hash + Environment.NewLine, Encoding.UTF8);
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
        // Complete and Busy are set on the UI thread, where Submit reads them, so a new Enter sees
        // either the old or the new state as a whole.
        Ui(() => {
            state.Complete = true;
            state.Busy = false;
            state.Bar.Style = ProgressBarStyle.Continuous;
            state.Bar.Value = 100;
            state.Status.ForeColor = Color.FromArgb(24, 122, 75);
            state.Status.Text = existing ? "已有文件，跳过下载，正在打开" : "已完成，正在打开";
            // Launched stops a second Finished of the same job from opening the file again. The
            // status and log still update on a repeat call.
            if (!state.Launched) try {
                launch(state.Target, state.Package.Executable);
                state.Launched = true;
                state.Status.Text = "已完成并打开";
                AddLog("已打开：" + state.Target);
            } catch (Exception ex) {
                state.Status.Text = "已保存，自动打开失败";
                AddLog("文件已保存到 " + state.Target + "；打开失败：" + ex.Message);
            }
        });
    }

    /// <summary>
    /// Clearing Busy is what allows the same number to be entered again as a retry; the bar keeps
    /// its last value.
    /// </summary>
    private void Failed(DownloadState state, string message)
    {
        Ui(() => {
            state.Busy = false;
            state.Status.Text = "未完成，输入同一编号重试";
            state.Status.ForeColor = Color.Firebrick;
            state.Bar.Style = ProgressBarStyle.Continuous;
            AddLog(state.Package.Name + "：" + message);
        });
    }

    /// <summary>
    /// Executables are started through the shell in their own folder. Other files go through
    /// cmd.exe with /d, which skips AutoRun commands, and with the path wrapped in an extra pair of
    /// quotes that cmd's /c quote rule strips, leaving the quoted path intact.
    /// </summary>
    private static void LaunchFile(string path, bool executable)
    {
        if (executable) {
            Process.Start(new ProcessStartInfo(path) {
                UseShellExecute = true,
                WorkingDirectory = Path.GetDirectoryName(path)
            });
            return;
        }
        Process.Start(new ProcessStartInfo(Path.Combine(Environment.GetFolderPath(
            Environment.SpecialFolder.System), "cmd.exe"), "/d /c \"\"" + path + "\"\"") {
            UseShellExecute = true,
            WorkingDirectory = Path.GetDirectoryName(path)
        });
    }
}

internal static class NumberProgram
{
    [STAThread]
    private static void Main()
    {
        // Limits HTTPS connections made through ServicePointManager to TLS 1.2.
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        bool created;
        // A named mutex in the Local namespace allows one instance per session. created is true
        // only when this process made it and so owns it, which is why ReleaseMutex in finally is
        // reached only in that case.
        using (var mutex = new Mutex(true, "Local\\NumberAppDownloader_D_app_v2",
            out created)) {
            if (!created) {
                MessageBox.Show("软件下载器已在运行，请在现有窗口输入编号。");
                return;
            }
            try { Application.Run(new NumberDownloaderForm()); }
            finally { mutex.ReleaseMutex(); }
        }
    }
}
