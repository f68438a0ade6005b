using System;
using System.IO;
using System.Linq;
using Xunit;

[Collection("host")]
public sealed class DownloaderTests
{
    private static readonly string[] Files = { "clash-for-windows.exe", "7zip.exe", "geek.exe", "ChromeStandaloneSetup.exe", "代理关闭.bat" };
    private static readonly string Geek = Path.Combine(Host.Served, "files.example", "d", "nic1w5i8vlm4", "geek.exe");

    /// <summary>
    /// Shows a new form on the shared UI thread and blocks until its text contains end, failing
    /// after the default 60 seconds.
    /// </summary>
    private static DownloaderForm RunToEnd(string end)
    {
        DownloaderForm form = Ui.Show(() => new DownloaderForm());
        Ui.WaitFor(form, end);
        return form;
    }

    [Theory]
    [InlineData("")]
    [InlineData("--curl")]
    public void StartDownloadsAllFivePackages(string route)
    {
        Host.Layout(route);
        DownloaderForm form = RunToEnd("下载完成，全部文件已保存到 D:\\app");
        Ui.Close(form);
        Assert.All(Files, file => Assert.True(File.Exists(Host.App(file)), file));
        // Skips a fixed 21-character prefix and keeps everything up to and including the first
        // '='; with '=' at index 50, Substring(21, 30) takes indexes 21 to 50, so the report order
        // must match Files.
        Assert.Equal(Files.Select(file => file + " 完成；SHA256="), Host.Report().Select(line => line.Substring(21, line.IndexOf('=') - 20)));
        Host.Layout("");
    }

    [Fact]
    public void RetryFetchesOnlyTheUnfinishedItem()
    {
        Host.Layout("");
        string away = Path.Combine(Host.Served, "geek.exe");
        // With geek.exe gone, the server answers 404 for it, so only that item fails.
        File.Move(Geek, away);
        DownloaderForm form;
        try { form = RunToEnd("部分下载未完成，已完成 4/5"); }
        finally { File.Move(away, Geek); }
        Assert.Contains("Geek 卸载工具 geek.exe 失败，可重试", Ui.Text(form));
        Ui.Click(form, "重试未完成项");
        Ui.WaitFor(form, "下载完成，全部文件已保存到 D:\\app");
        Ui.Close(form);
        string[] report = Host.Report();
        // Five lines come from the first run and one from the retry; geek.exe is the third item.
        Assert.Equal(6, report.Length);
        Assert.Contains("geek.exe 失败；", report[2]);
        Assert.Contains("geek.exe 完成；", report[5]);
    }

    [Fact]
    public void OpenFolderOpensExplorer()
    {
        Host.Layout("");
        DownloaderForm form = RunToEnd("下载完成");
        Ui.Click(form, "打开文件夹");
        Ui.Close(form);
        Assert.Contains("app", Host.Logged("explorer.log"));
    }

    [Fact]
    public void ClosingDuringARunStopsFirstThenCloses()
    {
        Host.Layout("");
        Host.Enlarge("files.example/d/5585gvl00mtj/clash-for-windows.exe");
        DownloaderForm form = RunToEnd("正在下载");
        Ui.Close(form);
        // Closing must stop the run first: no partial file may stay, and the form is disposed only
        // afterwards, polled for up to ten seconds.
        Assert.Empty(Host.LeftInApp());
        for (int attempt = 0; attempt < 50 && !Ui.On(() => form.IsDisposed); attempt++) System.Threading.Thread.Sleep(200);
        Assert.True(Ui.On(() => form.IsDisposed));
    }

    [Fact]
    public void StoppedEngineThrowsAndLeavesNoFile()
    {
        Host.Layout("");
        using (var engine = new DownloadEngine())
        {
            engine.Progress = (state, received, total) => { if (state == "正在检查文件") engine.Cancel(); };
            Assert.Throws<OperationCanceledException>(() => engine.Download(Package.Defaults()[0], @"D:\app"));
        }
        Assert.Empty(Directory.GetFiles(Host.App("")));
    }

    [Fact]
    public void HtmlAnswerIsRefused()
    {
        string page = Path.Combine(Host.Served, "files.example", "d", "page", "index.html");
        Directory.CreateDirectory(Path.GetDirectoryName(page));
        File.WriteAllText(page, "<p>verify</p>");
        var engine = new DownloadEngine();
        // The URL names a folder, so the server sends its index.html as text/html, which the
        // engine must refuse instead of saving.
        var error = Assert.Throws<IOException>(() => engine.Download(new Package("Geek 卸载工具", "https://files.example/d/page", "geek.exe", true), @"D:\app"));
        Assert.Equal("链接返回了网页，请检查下载地址。", error.Message);
    }

    [Fact]
    public void MissingFileFailsAfterThreeAttempts()
    {
        var engine = new DownloadEngine();
        int attempts = 0;
        // Counts each report of zero received with an unknown total, taken here as the start of
        // one attempt.
        engine.Progress = (state, received, total) => { if (received == 0 && total == -1) attempts++; };
        var error = Assert.Throws<IOException>(() => engine.Download(new Package("Clash", "https://files.example/d/none", "clash.exe", true), @"D:\app"));
        Assert.Equal(3, attempts);
        Assert.Contains("404", error.Message);
    }
}
