/*
 * Drives NumberDownloaderForm through its number box, with a recording launcher in place of real
 * process starts, so each test checks what was opened, where the file landed and what the form
 * shows. The constructor re-lays the run folder and empties the desktop before every test, and
 * Dispose closes the form. BrowserTests runs the browser download on its own against the same
 * host.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

[Collection("host")]
public sealed class NumberTests : IDisposable
{
    private static readonly string Desktop = Path.Combine(Host.Run, "desktop");
    private readonly List<string> launched = new List<string>();
    private readonly NumberDownloaderForm form;

    public NumberTests()
    {
        Host.Layout("");
        if (Directory.Exists(Desktop)) Directory.Delete(Desktop, true);
        // The launcher callback may run off the test thread, so it appends under a lock;
        // non-executables are tagged " (script)".
        form = Ui.Show(() => new NumberDownloaderForm(@"D:\app", Desktop, (path, executable) => { lock (launched) launched.Add(path + (executable ? "" : " (script)")); }));
    }

    public void Dispose() { Ui.Close(form); }

    private void Enter(string number)
    {
        // Fills the first text box on the UI thread, then clicks the start button as a user would.
        Ui.On(() => { form.Controls.OfType<System.Windows.Forms.TextBox>().First().Text = number; return 0; });
        Ui.Click(form, "回车 / 开始");
    }

    private string[] Launched() { lock (launched) return launched.ToArray(); }

    [Fact]
    public void NumbersAreDownloadedAndLaunchedOneAfterAnother()
    {
        Enter("1");
        Enter("2");
        // Both numbers were entered at once; the test waits for both opened messages and expects
        // one report line for each.
        Ui.WaitFor(form, "已打开：" + Host.App("7zip.exe"));
        Ui.WaitFor(form, "已打开：" + Host.App("clash-for-windows.exe"));
        Assert.Contains(Host.App("clash-for-windows.exe"), Launched());
        Assert.Equal(2, Host.Report().Length);
    }

    [Fact]
    public void ChromeComesThroughEdgeFromItsPage()
    {
        string page = Path.Combine(Host.Served, "www.google.cn", "chrome", "index.html");
        // Parks the Chrome page at the served root, which no host path reaches, and puts it back
        // in finally.
        File.Move(page, Path.Combine(Host.Served, "index.html"));
        try
        {
            Enter("4");
            Ui.WaitFor(form, "已打开：" + Host.App("ChromeSetup.exe"));
        }
        finally { File.Move(Path.Combine(Host.Served, "index.html"), page); }
    }

    [Fact]
    public void ScriptLandsOnTheDesktopAndRunsAsScript()
    {
        // The stale copy in the app folder must not stay: the script is expected on the desktop,
        // launched as a script, and gone from the app folder.
        File.WriteAllText(Host.App("代理关闭.bat"), "@echo off\r\n");
        Enter("5");
        string script = Path.Combine(Desktop, "代理关闭.bat");
        Ui.WaitFor(form, "已打开：" + script);
        Assert.Equal(new[] { script + " (script)" }, Launched());
        Assert.False(File.Exists(Host.App("代理关闭.bat")));
    }

    [Fact]
    public void CleanerIsExtractedLaunchedIgnoredAndOpenedAgainOnceRemoved()
    {
        Enter("6");
        Ui.WaitFor(form, "已打开：" + Host.App("PopupAdCleaner.exe"));
        // A repeat of a finished number is ignored without a second launch; once the file is
        // deleted, the same number launches again, polled for up to ten seconds.
        Enter("6");
        Ui.WaitFor(form, "已完成，已忽略重复编号");
        Assert.Equal(new[] { Host.App("PopupAdCleaner.exe") }, Launched());
        File.Delete(Host.App("PopupAdCleaner.exe"));
        Enter("6");
        for (int attempt = 0; attempt < 50 && Launched().Length < 2; attempt++) Thread.Sleep(200);
        Assert.Equal(new[] { Host.App("PopupAdCleaner.exe"), Host.App("PopupAdCleaner.exe") }, Launched());
    }

    [Fact]
    public void ValidFileIsReusedWithoutDownload()
    {
        File.Copy(Path.Combine(Host.Served, "files.example", "d", "nic1w5i8vlm4", "geek.exe"), Host.App("geek.exe"));
        string served = Path.Combine(Host.Served, "files.example", "d", "nic1w5i8vlm4");
        // With the served folder away, any download would get a 404, so reaching the opened
        // message shows that the valid local copy was reused.
        Directory.Move(served, served + "-away");
        try
        {
            Enter("3");
            Ui.WaitFor(form, "已打开：" + Host.App("geek.exe"));
        }
        finally { Directory.Move(served + "-away", served); }
        Assert.DoesNotContain("切换浏览器", Ui.Text(form));
        Assert.Equal(new[] { Host.App("geek.exe") }, Launched());
    }

    [Fact]
    public void WrongInputGivesTheHint()
    {
        // Empty, non-digit and out-of-range inputs each add one hint; splitting on the hint and
        // subtracting one counts them, after half a second for the UI.
        foreach (string wrong in new[] { "", "x", "0", "7" }) Enter(wrong);
        Thread.Sleep(500);
        Assert.Equal(4, Ui.Text(form).Split(new[] { "请输入 1 到 6 的一个数字，再按回车。" }, StringSplitOptions.None).Length - 1);
        Assert.Empty(Launched());
    }

    [Fact]
    public void OpenFolderOpensExplorer()
    {
        Ui.Click(form, "打开 D:\\app");
        Assert.Contains("app", Host.Logged("explorer.log"));
    }

    [Fact]
    public void ClosingCancelsRunningDownloads()
    {
        Host.Enlarge("files.example/d/5585gvl00mtj/clash-for-windows.exe");
        Enter("1");
        Ui.WaitFor(form, "正在下载");
        Ui.Close(form);
        Assert.Empty(Host.LeftInApp());
        Assert.Empty(Launched());
    }

    [Fact]
    public void FailedDirectDownloadFallsBackToChrome()
    {
        Environment.SetEnvironmentVariable("HTTPS_PROXY", null);
        try
        {
            Enter("1");
            Ui.WaitFor(form, "直连未完成，切换浏览器");
            Ui.WaitFor(form, "已打开：" + Host.App("clash-for-windows.exe"));
        }
        finally { Environment.SetEnvironmentVariable("HTTPS_PROXY", Host.Proxy); }
    }
}

[Collection("host")]
public sealed class BrowserTests
{
    [Fact]
    public async Task HeadlessBrowserDownloadCompletesInTheFolder()
    {
        Host.Layout("");
        var completed = new TaskCompletionSource<string>();
        // Package.Defaults()[2] is the geek.exe package; Completed and Failed settle one task,
        // which must finish within 60 seconds.
        var browser = new BrowserDownloads(BrowserDownloads.FindBrowser(false), Path.Combine(Host.Run, "profile"), @"D:\app", true);
        browser.Start(new BrowserJob
        {
            Package = Package.Defaults()[2],
            Progress = (phase, received, total) => { },
            Completed = path => completed.TrySetResult(path),
            Failed = message => completed.TrySetException(new IOException(message))
        });
        Assert.Same(completed.Task, await Task.WhenAny(completed.Task, Task.Delay(60000)));
        Assert.Equal(Host.App("geek.exe"), await completed.Task);
        browser.CloseTestBrowser();
        browser.Dispose();
    }
}
