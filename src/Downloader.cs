/*
 * Shows a Windows Forms window that downloads a fixed list of packages into one folder on a
 * background thread, with per-item status, a progress bar and a log. When the window is shown,
 * StartDownloads checks that the folder is writable. It then walks the packages in order and skips
 * those already marked completed, so a retry resumes only unfinished items. The worker thread
 * touches controls only through OnUi. Its finally block posts the cleanup that resets running and
 * engine and disposes the engine. Both the stop button and closing the window cancel the engine,
 * and closing is completed by that cleanup.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Windows.Forms;

internal sealed class DownloaderForm : Form
{
    private const string Folder = @"D:\app";
    private readonly Package[] packages = Package.Defaults();
    /// <summary>
    /// Indexed like packages. The worker thread sets these flags and the UI cleanup counts them.
    /// They survive across runs, which is what lets a retry skip finished items.
    /// </summary>
    private readonly bool[] completed = new bool[5];
    private readonly ListView list = new ListView();
    private readonly ProgressBar progress = new ProgressBar();
    private readonly Label summary = new Label();
    private readonly Label detail = new Label();
    private readonly TextBox log = new TextBox();
    private readonly Button retry = new Button();
    private readonly Button stop = new Button();
    /// <summary>
    /// Engine of the current run, or null between runs; assigned and cleared only on the UI thread.
    /// </summary>
    private DownloadEngine engine;
    /// <summary>
    /// Guards StartDownloads against a second concurrent run and decides what stop and closing do.
    /// </summary>
    private bool running;
    /// <summary>
    /// Set when the user closes mid-run, so the cleanup callback calls Close once the worker ends.
    /// </summary>
    private bool closeWhenStopped;

    public DownloaderForm()
    {
        Text = "软件下载器";
        Font = new Font("Microsoft YaHei UI", 10f);
        ClientSize = new Size(800, 592);
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Color.FromArgb(247, 249, 252);

        Label title = new Label { Text = "常用软件下载", Font = new Font(Font.FontFamily, 21f, FontStyle.Bold), ForeColor = Color.FromArgb(24, 45, 72), Location = new Point(24, 20), Size = new Size(740, 44) };
        Label saveFolder = new Label { Text = "保存位置：D:\\app    ·    双击本程序即开始下载", Location = new Point(27, 72), Size = new Size(745, 28) };
        list.Location = new Point(26, 112); list.Size = new Size(748, 210); list.View = View.Details; list.FullRowSelect = true; list.GridLines = true; list.HeaderStyle = ColumnHeaderStyle.Nonclickable;
        list.Columns.Add("软件", 175); list.Columns.Add("保存文件", 260); list.Columns.Add("下载状态", 282);
        foreach (Package package in packages)
        {
            list.Items.Add(new ListViewItem(new string[] { package.Name, package.FileName, "等待下载" }));
        }

        summary.Location = new Point(26, 336); summary.Size = new Size(748, 28); summary.Text = "准备下载…";
        progress.Location = new Point(26, 369); progress.Size = new Size(748, 18);
        detail.Location = new Point(26, 394); detail.Size = new Size(748, 26);
        log.Location = new Point(26, 429); log.Size = new Size(748, 88); log.Multiline = true; log.ReadOnly = true; log.ScrollBars = ScrollBars.Vertical; log.BackColor = Color.White; log.Font = new Font("Microsoft YaHei UI", 9f);

        Button folder = new Button { Text = "打开文件夹", Location = new Point(26, 537), Size = new Size(148, 34) };
        // Creates the folder if it is missing so Explorer has something to open, and reports any
        // failure in a message box.
        folder.Click += delegate { try { if (!Directory.Exists(Folder)) { Directory.CreateDirectory(Folder); } Process.Start("explorer.exe", Folder); } catch (Exception error) { MessageBox.Show(this, error.Message, "无法打开文件夹", MessageBoxButtons.OK, MessageBoxIcon.Information); } };
        retry.Text = "重试未完成项"; retry.Location = new Point(462, 537); retry.Size = new Size(160, 34); retry.Enabled = false;
        retry.Click += delegate { StartDownloads(); };
        stop.Text = "停止下载"; stop.Location = new Point(636, 537); stop.Size = new Size(138, 34);
        // While running, this cancels the run and stays disabled until the cleanup re-enables it
        // as a close button. Otherwise it closes the form.
        stop.Click += delegate { if (running && engine != null) { stop.Enabled = false; engine.Cancel(); summary.Text = "正在停止下载…"; } else { Close(); } };

        Controls.AddRange(new Control[] { title, saveFolder, list, summary, progress, detail, log, folder, retry, stop });
        Shown += delegate { StartDownloads(); };
        // Cancels a close during a run. The later Close from the cleanup passes because running is
        // false by then.
        FormClosing += delegate(object sender, FormClosingEventArgs e) { if (running) { e.Cancel = true; closeWhenStopped = true; stop.Enabled = false; engine.Cancel(); summary.Text = "正在停止下载并关闭…"; } };
    }

    /// <summary>
    /// Posts the action to the UI thread without waiting, so the worker never blocks. The action is
    /// dropped when there is no live handle, and the catch covers the handle being destroyed
    /// between the check and the call.
    /// </summary>
    private void OnUi(Action action)
    {
        if (IsDisposed || !IsHandleCreated)
        {
            return;
        }
        try { BeginInvoke(action); }
        catch (InvalidOperationException) { }
    }

    private void AddLog(string message)
    {
        log.AppendText(DateTime.Now.ToString("HH:mm:ss") + "  " + message + Environment.NewLine);
    }

    private void StartDownloads()
    {
        // A click on retry during a run must not start a second worker.
        if (running) { return; }
        try
        {
            // Proves the drive exists, the folder can be created and a uniquely named probe file
            // can be written and deleted before any download begins. Any failure leaves retry
            // enabled.
            if (!Directory.Exists("D:\\")) { throw new IOException("未找到 D 盘。请连接或创建 D 盘后重新运行。"); }
            Directory.CreateDirectory(Folder);
            string test = Path.Combine(Folder, ".write-test-" + Guid.NewGuid().ToString("N"));
            using (File.Create(test)) { }
            File.Delete(test);
        }
        catch (Exception error)
        {
            summary.Text = "无法创建下载文件夹"; AddLog(error.Message); retry.Enabled = true; stop.Text = "关闭";
            MessageBox.Show(this, error.Message, "无法下载", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        running = true; retry.Enabled = false; stop.Enabled = true; stop.Text = "停止下载"; engine = new DownloadEngine();
        // The thread keeps its own reference because the cleanup nulls the field and a later run
        // replaces it.
        DownloadEngine activeEngine = engine;
        Thread thread = new Thread(delegate()
        {
            try
            {
                for (int position = 0; position < packages.Length; position++)
                {
                    // Cancellation is also checked between packages, not only inside Download.
                    if (activeEngine.IsCancelled) { break; }
                    if (completed[position]) { continue; }
                    // The copy gives each iteration its own variable. The for loop variable is
                    // shared, so delayed UI callbacks would otherwise see a later value.
                    int index = position;
                    Package item = packages[index];
                    // Reassigned for each package, so progress reports update that package's row.
                    activeEngine.Progress = delegate(string state, long received, long total)
                    {
                        OnUi(delegate
                        {
                            summary.Text = string.Format("正在处理 {0}/{1}：{2}", index + 1, packages.Length, item.Name);
                            string bytes = received > 0 ? string.Format("  {0:0.0} MB", received / 1048576.0) : "";
                            if (total > 0) { bytes += string.Format(" / {0:0.0} MB", total / 1048576.0); }
                            list.Items[index].SubItems[2].Text = state + bytes;
                            detail.Text = item.FileName + "  ·  " + state + bytes;
                            // With received 5242880 and total 10485760, the text reads "5.0 MB /
                            // 10.0 MB" and the bar shows 50. An unknown total of 0 gives 0, and
                            // Math.Min caps overshoot at 100.
                            progress.Value = total > 0 ? (int)Math.Min(100, received * 100.0 / total) : 0;
                        });
                    };
                    OnUi(delegate { AddLog("开始下载：" + item.Name); });
                    try
                    {
                        // Blocks the worker until the file is saved. The returned string is logged
                        // as the file's SHA256.
                        string hash = activeEngine.Download(item, Folder);
                        completed[index] = true;
                        WriteReport(item.FileName + " 完成；SHA256=" + hash);
                        OnUi(delegate { AddLog("已保存：" + item.FileName); list.Items[index].ForeColor = Color.FromArgb(24, 122, 75); });
                    }
                    catch (OperationCanceledException)
                    {
                        OnUi(delegate { list.Items[index].SubItems[2].Text = "已停止"; });
                        // Cancellation ends the whole run, while any other exception marks the
                        // item failed and the loop moves on.
                        break;
                    }
                    catch (Exception error)
                    {
                        string message = error.Message;
                        WriteReport(item.FileName + " 失败；" + message);
                        OnUi(delegate
                        {
                            list.Items[index].SubItems[2].Text = "失败，可重试";
                            list.Items[index].ForeColor = Color.Firebrick;
                            AddLog(item.Name + "：" + message);
                        });
                    }
                }
            }
            finally
            {
                // Read on the worker thread so the summary reflects the state when the loop ended.
                bool wasCancelled = activeEngine.IsCancelled;
                OnUi(delegate
                {
                    running = false;
                    engine = null;
                    // Disposed only here, after the worker has finished with it.
                    activeEngine.Dispose();
                    int done = 0;
                    foreach (bool value in completed) { if (value) { done++; } }
                    // For example, stopping with 3 of 5 done yields the stopped text followed by
                    // "已完成 3/5".
                    summary.Text = done == packages.Length ? "下载完成，全部文件已保存到 D:\\app" : (wasCancelled ? "下载已停止" : "部分下载未完成") + "，已完成 " + done + "/" + packages.Length;
                    detail.Text = done == packages.Length ? "点击“打开文件夹”查看安装包和代理关闭脚本。" : "可点击“重试未完成项”继续下载。";
                    retry.Enabled = done < packages.Length;
                    stop.Enabled = true; stop.Text = "关闭";
                    if (done == packages.Length) { progress.Value = 100; }
                    AddLog(summary.Text);
                    if (closeWhenStopped) { Close(); }
                });
            }
        });
        // A background thread does not keep the process alive if the window goes away.
        thread.IsBackground = true;
        thread.Start();
    }

    /// <summary>
    /// Appends a timestamped UTF-8 line from the worker thread. IO and access errors are ignored so
    /// that reporting can never turn a saved file into a failure.
    /// </summary>
    private static void WriteReport(string message)
    {
        try
        {
            File.AppendAllText(Path.Combine(Folder, "下载记录.txt"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + message + Environment.NewLine, Encoding.UTF8);
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }
}

internal static class Program
{
    [STAThread]
    private static void Main()
    {
        // Applies process-wide to later web requests: TLS 1.2 only, and at most 4 connections per
        // host.
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        ServicePointManager.DefaultConnectionLimit = 4;
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        bool created;
        // The Local namespace limits this to one instance per user session. created is false when
        // another process already holds the name.
        using (Mutex mutex = new Mutex(true, @"Local\AppPackageDownloader_D_app_v1", out created))
        {
            if (!created)
            {
                MessageBox.Show("软件下载器已经在运行，请查看已打开的窗口。", "软件下载器");
                return;
            }
            // The mutex is owned here because it was created with initial ownership, so releasing
            // it is valid.
            try { Application.Run(new DownloaderForm()); }
            finally { mutex.ReleaseMutex(); }
        }
    }
}
