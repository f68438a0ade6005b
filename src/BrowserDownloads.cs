/*
 * Drives a local Chrome or Edge through its DevTools WebSocket, so that package downloads happen
 * in a real browser while progress is reported back to jobs. Start connects to or launches the
 * browser, queues the job as pending and opens its URL in a new tab. A background receive loop
 * matches command replies by id, moves a pending job to the active table when a matching download
 * begins, forwards progress by download guid, and finishes the job on completion or cancellation.
 * The sync lock guards the pending, active and command tables, which callers and the receive
 * thread share. When the connection ends, every remaining job and outstanding command fails with
 * the same error text.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

internal sealed class BrowserDownloads : IDisposable {
    private readonly string executable;
    private readonly string profile;
    private readonly string folder;
    private readonly bool headless;
    private ClientWebSocket socket;
    /// <summary>
    /// Command ids start at 1 because nextId is pre-incremented under sync.
    /// </summary>
    private int nextId;
    private bool disposed;
    private readonly object sync = new object();
    private readonly object initialize = new object();
    /// <summary>
    /// Serializes SendAsync, since a ClientWebSocket allows only one send in progress at a time.
    /// </summary>
    private readonly object send = new object();
    /// <summary>
    /// Jobs whose tab is open but whose download the browser has not yet announced; Receive matches
    /// them by file name.
    /// </summary>
    private readonly List<BrowserJob> pending = new List<BrowserJob>();
    /// <summary>
    /// Jobs keyed by the browser's download guid once Browser.downloadWillBegin has matched them.
    /// </summary>
    private readonly Dictionary<string, BrowserJob> active = new Dictionary<string, BrowserJob>();
    private readonly Dictionary<int, TaskCompletionSource<Dictionary<string, object>>> commands = new Dictionary<int, TaskCompletionSource<Dictionary<string, object>>>();
    /// <summary>
    /// Shared by the sending and receiving threads, so every use locks on it.
    /// </summary>
    private readonly JavaScriptSerializer json = new JavaScriptSerializer();
    public BrowserDownloads(string executable, string profile, string folder, bool headless = false) { this.executable = executable; this.profile = profile; this.folder = folder; this.headless = headless; }
    /// <summary>
    /// Checks Program Files, Program Files (x86) and local app data in that order. Chrome is tried
    /// in all three before Edge, unless edgeOnly skips Chrome.
    /// </summary>
    public static string FindBrowser(bool edgeOnly) {
        string[] roots = new[] { Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) };
        if (!edgeOnly) foreach (string root in roots) {
            string chrome = Path.Combine(root, "Google\\Chrome\\Application\\chrome.exe");
            if (File.Exists(chrome)) return chrome;
        }
        foreach (string root in roots) {
            string edge = Path.Combine(root, "Microsoft\\Edge\\Application\\msedge.exe");
            if (File.Exists(edge)) return edge;
        }
        throw new IOException(edgeOnly ? "未找到 Microsoft Edge，请先安装 Edge。" : "未找到 Chrome 或 Edge 浏览器。");
    }
    /// <summary>
    /// Returns at once while the current socket is open. Otherwise it attaches to a browser already
    /// running on the profile, or launches one and polls for its port file.
    /// </summary>
    private void Connect() {
        lock (initialize) {
            if (disposed) throw new ObjectDisposedException("BrowserDownloads");
            if (socket != null && socket.State == WebSocketState.Open) return;
            // The browser writes DevToolsActivePort into the profile, and downloads go to folder,
            // so both must exist first.
            Directory.CreateDirectory(folder); Directory.CreateDirectory(profile);
            string portFile = Path.Combine(profile, "DevToolsActivePort"); bool attached = false;
            // 复用已启动的托管浏览器实例，避免打开的窗口忽略启动参数。
            if (File.Exists(portFile)) {
                // A stale port file left by a closed browser makes Attach fail; the error is
                // swallowed and a fresh launch follows.
                try { Attach(portFile); attached = true; } catch (Exception) { }
            }
            if (!attached) {
                // Removing the old file means any port file seen in the loop below comes from the
                // new process.
                try { if (File.Exists(portFile)) File.Delete(portFile); } catch (IOException) { }
                // Port 0 lets the browser pick a free port and write it to DevToolsActivePort; the
                // process handle is not needed afterwards.
                Process.Start(new ProcessStartInfo(executable) { UseShellExecute = false, Arguments = "--user-data-dir=\"" + profile + "\" --remote-debugging-port=0 --remote-debugging-address=127.0.0.1 --no-first-run --no-default-browser-check " + (headless ? "--headless=new " : "") + "about:blank" }).Dispose();
                Stopwatch timer = Stopwatch.StartNew();
                // Polls every 200 ms for up to 20 s. Attach can fail while the file is still being
                // written, so such failures are retried.
                while (timer.ElapsedMilliseconds < 20000) {
                    if (disposed) throw new ObjectDisposedException("BrowserDownloads");
                    if (File.Exists(portFile)) { try { Attach(portFile); attached = true; break; } catch (Exception) { } }
                    Thread.Sleep(200);
                }
                if (!attached) throw new IOException("无法连接浏览器下载进度，请关闭此下载器打开的浏览器后重试。企业浏览器策略可能禁用了调试连接。");
            }
            // Sent while initialize is still held, so Start cannot open a tab before downloads on
            // this connection are directed into folder with events enabled.
            Command("Browser.setDownloadBehavior", new Dictionary<string, object> { { "behavior", "allow" }, { "downloadPath", folder }, { "eventsEnabled", true } });
        }
    }
    private void Attach(string portFile) {
        string[] lines = File.ReadAllLines(portFile); int port; if (lines.Length < 2 || !int.TryParse(lines[0], out port) || port < 1 || port > 65535 || !lines[1].StartsWith("/devtools/browser/", StringComparison.Ordinal)) throw new IOException("浏览器连接信息未就绪。");
        ClientWebSocket connection = new ClientWebSocket(); connection.Options.Proxy = null;
        // Each connection gets its own receive thread, and a socket is stored only after its
        // handshake succeeds within 2.5 s; a connection whose handshake fails is disposed.
        using (CancellationTokenSource timeout = new CancellationTokenSource(2500)) try { connection.ConnectAsync(new Uri("ws://127.0.0.1:" + port + lines[1]), timeout.Token).GetAwaiter().GetResult(); } catch { connection.Dispose(); throw; }
        socket = connection;
        new Thread(() => Receive(connection)) { IsBackground = true }.Start();
    }
    /// <summary>
    /// Registers the reply slot before sending so a fast reply is never unmatched, then waits up to
    /// 10 s. A reply containing an error key becomes an IOException.
    /// </summary>
    private Dictionary<string, object> Command(string method, Dictionary<string, object> parameters) {
        TaskCompletionSource<Dictionary<string, object>> response = new TaskCompletionSource<Dictionary<string, object>>();
        int id; lock (sync) { id = ++nextId; commands[id] = response; }
        try {
            byte[] data; lock (json) data = Encoding.UTF8.GetBytes(json.Serialize(new Dictionary<string, object> { { "id", id }, { "method", method }, { "params", parameters } }));
            lock (send) socket.SendAsync(new ArraySegment<byte>(data), WebSocketMessageType.Text, true, CancellationToken.None).GetAwaiter().GetResult();
            if (!response.Task.Wait(10000)) throw new IOException("浏览器响应超时。");
            Dictionary<string, object> result = response.Task.Result; if (result.ContainsKey("error")) throw new IOException("浏览器不支持下载进度控制，请升级 Edge/Chrome。"); return result;
        } finally { lock (sync) commands.Remove(id); }
    }
    /// <summary>
    /// The job joins pending before the tab opens, so a download that begins at once can still be
    /// matched; it is removed again if opening fails.
    /// </summary>
    public void Start(BrowserJob job) {
        Connect(); lock (sync) { if (disposed) throw new ObjectDisposedException("BrowserDownloads"); pending.Add(job); }
        try { job.Progress("请在浏览器完成验证或点击下载", 0, -1); Command("Target.createTarget", new Dictionary<string, object> { { "url", job.Package.Url } }); } catch { lock (sync) pending.Remove(job); throw; }
    }
    /// <summary>
    /// Missing keys yield an empty string or 0 instead of throwing.
    /// </summary>
    private static string Value(Dictionary<string, object> data, string key) { object value; return data.TryGetValue(key, out value) ? Convert.ToString(value) : ""; }
    private static long Number(Dictionary<string, object> data, string key) { object value; return data.TryGetValue(key, out value) ? Convert.ToInt64(value) : 0; }
    /// <summary>
    /// A case-insensitive match on the package's FileName wins first. Otherwise a per-package rule
    /// applies to the lowercased name; for example, 7z2301-x64.exe matches the 7-Zip rule through
    /// its 7z prefix and .exe ending. The Chrome rule also requires a google.com or google.cn host,
    /// or a subdomain of either.
    /// </summary>
    internal static bool Matches(Package package, string filename, string url) {
        string value = filename.ToLowerInvariant(); Uri uri;
        if (string.Equals(package.FileName, filename, StringComparison.OrdinalIgnoreCase)) return true;
        switch (package.Name) {
            case "Clash": return value.Contains("clash") && value.EndsWith(".exe");
            case "7-Zip 解压软件": return (value.Contains("7-zip") || value.Contains("7zip") || value.StartsWith("7z")) && value.EndsWith(".exe");
            case "Geek 卸载工具": return value.StartsWith("geek") && value.EndsWith(".exe");
            case "Google Chrome": return value.Contains("chrome") && value.EndsWith(".exe") && Uri.TryCreate(url, UriKind.Absolute, out uri) && (uri.Host == "google.com" || uri.Host.EndsWith(".google.com", StringComparison.OrdinalIgnoreCase) || uri.Host == "google.cn" || uri.Host.EndsWith(".google.cn", StringComparison.OrdinalIgnoreCase));
            case "代理关闭脚本": return value.Contains("代理关闭") && value.EndsWith(".bat");
        }
        return false;
    }
    /// <summary>
    /// Runs on one background thread per connection until a Close frame, an error or Dispose.
    /// </summary>
    private void Receive(ClientWebSocket connection) {
        string error = "浏览器已关闭或连接中断，输入相同编号可重试。"; byte[] buffer = new byte[32768];
        try {
            while (!disposed && connection.State == WebSocketState.Open) {
                using (MemoryStream stream = new MemoryStream()) {
                    WebSocketReceiveResult result;
                    // Frames are appended until EndOfMessage, and messages over 4 MiB abort the
                    // connection. A Close frame returns straight into the finally block.
                    do { result = connection.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None).GetAwaiter().GetResult(); if (result.MessageType == WebSocketMessageType.Close) return; stream.Write(buffer, 0, result.Count); if (stream.Length > 4 * 1024 * 1024) throw new IOException("浏览器消息过大。"); } while (!result.EndOfMessage);
                    Dictionary<string, object> message; lock (json) message = json.Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(stream.ToArray()));
                    // A reply to a command that has already timed out finds no entry and is
                    // dropped.
                    if (message.ContainsKey("id")) { lock (sync) { TaskCompletionSource<Dictionary<string, object>> response; if (commands.TryGetValue(Convert.ToInt32(message["id"]), out response)) response.TrySetResult(message); } continue; }
                    if (!message.ContainsKey("params")) continue; Dictionary<string, object> parameters = message["params"] as Dictionary<string, object>; if (parameters == null) continue;
                    string method = Value(message, "method");
                    // Names with directory parts are rejected. The first pending job that Matches
                    // is claimed, so two jobs for the same package are served in queue order.
                    if (method == "Browser.downloadWillBegin") { string name = Value(parameters, "suggestedFilename"); if (string.IsNullOrEmpty(name) || Path.GetFileName(name) != name) continue; BrowserJob job = null; lock (sync) { job = pending.Find(candidate => Matches(candidate.Package, name, Value(parameters, "url"))); if (job != null) { pending.Remove(job); job.Guid = Value(parameters, "guid"); job.DownloadName = name; active[job.Guid] = job; } } if (job != null) job.Progress("浏览器正在下载", 0, -1); continue; }
                    if (method != "Browser.downloadProgress") continue;
                    // Progress for downloads no job claimed, such as ones started by hand, is
                    // ignored.
                    string guid = Value(parameters, "guid"); BrowserJob current; lock (sync) { if (!active.TryGetValue(guid, out current)) continue; }
                    string state = Value(parameters, "state"); current.Progress("浏览器正在下载", Number(parameters, "receivedBytes"), Number(parameters, "totalBytes"));
                    if (state == "completed" || state == "canceled") {
                        // Leaving active here keeps the finally block from failing this job a
                        // second time.
                        lock (sync) active.Remove(guid);
                        // File checks run on the thread pool, so the wait below does not stall
                        // message handling.
                        if (state == "canceled") current.Failed("浏览器取消了下载，输入相同编号可重试。"); else { string filePath = Value(parameters, "filePath"); ThreadPool.QueueUserWorkItem(delegate {
                            try {
                                string path = string.IsNullOrEmpty(filePath) ? Path.Combine(folder, current.DownloadName) : Path.GetFullPath(filePath);
                                // The file must sit directly in folder. For example, folder C:\Dl\
                                // trims to C:\Dl, which matches C:\Dl\setup.exe but not
                                // C:\Dl\sub\setup.exe.
                                if (!string.Equals(Path.GetDirectoryName(path), Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase)) throw new IOException("浏览器文件不在指定下载文件夹。");
                                // Waits up to 50 × 100 ms for the file to appear after the
                                // completed event.
                                for (int attempt = 0; attempt < 50 && !File.Exists(path); attempt++) Thread.Sleep(100);
                                if (!DownloadEngine.IsValidFile(path, current.Package.Executable)) throw new IOException("浏览器下载内容不是有效的安装包或脚本。");
                                if (!disposed) current.Completed(path);
                            }
                            catch (Exception ex) { if (!disposed) current.Failed(ex.Message); }
                        }); }
                    }
                }
            }
        } catch (Exception ex) { error += " " + ex.Message; }
        finally {
            // Jobs are copied out under sync and failed after the lock is released, so Failed
            // callbacks run without holding sync.
            List<BrowserJob> remaining = new List<BrowserJob>();
            lock (sync) { remaining.AddRange(pending); remaining.AddRange(active.Values); pending.Clear(); active.Clear(); foreach (TaskCompletionSource<Dictionary<string, object>> command in commands.Values) command.TrySetException(new IOException(error)); }
            if (!disposed) foreach (BrowserJob job in remaining) job.Failed(error);
        }
    }
    internal void CloseTestBrowser() { Command("Browser.close", new Dictionary<string, object>()); }
    /// <summary>
    /// Setting disposed first makes the receive loop and queued checks skip reporting; Abort ends
    /// the blocked receive.
    /// </summary>
    public void Dispose() { disposed = true; if (socket != null) socket.Abort(); }
}
