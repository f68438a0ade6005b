using System;
using System.IO;
using System.Text;
using Xunit;

public sealed class RuleTests : IDisposable
{
    private readonly string folder = Path.Combine(Path.GetTempPath(), "rules-" + Guid.NewGuid().ToString("N"));
    private static readonly byte[] Pe = File.ReadAllBytes(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../src/PopupAdCleaner.exe"));
    private static readonly Package Exe = new Package("Geek 卸载工具", "https://files.example/d/x", "geek.exe", true);
    private static readonly Package Script = new Package("代理关闭脚本", "https://files.example/d/y", "代理关闭.bat", false);

    public RuleTests() { Directory.CreateDirectory(folder); }
    public void Dispose() { Directory.Delete(folder, true); }

    private string Write(byte[] content)
    {
        string path = Path.Combine(folder, Guid.NewGuid().ToString("N"));
        File.WriteAllBytes(path, content);
        return path;
    }

    /// <summary>
    /// Copies the sample and overwrites the four bytes at offset 60, where the PE format keeps the
    /// offset of the PE header.
    /// </summary>
    private static byte[] WithPeOffset(int offset)
    {
        byte[] copy = (byte[])Pe.Clone();
        BitConverter.GetBytes(offset).CopyTo(copy, 60);
        return copy;
    }

    [Fact]
    public void ExecutablesMustBePeFiles()
    {
        Assert.True(DownloadEngine.IsValidFile(Write(Pe), true));
        // An MZ start alone is not enough; each later case breaks one part: the MZ mark, an offset
        // of 32 inside the 64-byte DOS header, an offset at Length - 2 that leaves no room for the
        // four-byte signature, and an offset of 128 + 4.
        Assert.False(DownloadEngine.IsValidFile(Write(new byte[] { (byte)'M', (byte)'Z', 0, 0 }), true));
        byte[] noMz = (byte[])Pe.Clone(); noMz[0] = (byte)'X';
        Assert.False(DownloadEngine.IsValidFile(Write(noMz), true));
        Assert.False(DownloadEngine.IsValidFile(Write(WithPeOffset(32)), true));
        Assert.False(DownloadEngine.IsValidFile(Write(WithPeOffset(Pe.Length - 2)), true));
        Assert.False(DownloadEngine.IsValidFile(Write(WithPeOffset(128 + 4)), true));
    }

    [Fact]
    public void ScriptsMustBePlainTextAndNotHtml()
    {
        // Plain text is accepted as a script; empty content, a NUL byte, or HTML markup, even
        // after a BOM and whitespace, is rejected.
        Assert.True(DownloadEngine.IsValidFile(Write(Encoding.UTF8.GetBytes("@echo off\r\nexit\r\n")), false));
        Assert.False(DownloadEngine.IsValidFile(Write(new byte[0]), false));
        Assert.False(DownloadEngine.IsValidFile(Write(Encoding.UTF8.GetBytes("@echo off\0")), false));
        Assert.False(DownloadEngine.IsValidFile(Write(Encoding.UTF8.GetBytes("\uFEFF\r\n  <!DOCTYPE html><p>login</p>")), false));
        Assert.False(DownloadEngine.IsValidFile(Write(Encoding.UTF8.GetBytes("<html><body>")), false));
    }

    [Fact]
    public void CommitMovesAValidFileAndReplacesTheTarget()
    {
        string target = Path.Combine(folder, "geek.exe");
        string first = Write(Pe);
        // CommitFile returns a lowercase 64-digit hex digest, fixed for the sample, and the source
        // file no longer exists afterwards.
        Assert.Equal("7ba2c58f7ee3568ea19617863a9105c66cb0185bdcbcf5150c354d949106c827", DownloadEngine.CommitFile(Exe, first, target));
        Assert.False(File.Exists(first));
        // Flipping one bit of the last byte gives different content; the second commit must
        // overwrite the existing target.
        byte[] other = (byte[])Pe.Clone(); other[other.Length - 1] ^= 1;
        DownloadEngine.CommitFile(Exe, Write(other), target);
        Assert.Equal(other, File.ReadAllBytes(target));
    }

    [Fact]
    public void CommitRefusesAnInvalidFileAndKeepsTheTarget()
    {
        string target = Path.Combine(folder, "代理关闭.bat");
        File.WriteAllText(target, "@echo off");
        string page = Write(Encoding.UTF8.GetBytes("<html>"));
        // A refused commit throws IOException and leaves both the target and the downloaded file
        // in place.
        Assert.Throws<IOException>(() => DownloadEngine.CommitFile(Script, page, target));
        Assert.Equal("@echo off", File.ReadAllText(target));
        Assert.True(File.Exists(page));
    }

    [Fact]
    public void BrowserDownloadsMatchByExactOrLooseName()
    {
        Package[] packages = Package.Defaults();
        // Names match regardless of case, and looser names with the right extension also match,
        // but a wrong extension or extra letters before the package name do not.
        Assert.True(BrowserDownloads.Matches(packages[0], "CLASH-FOR-WINDOWS.exe", ""));
        Assert.True(BrowserDownloads.Matches(packages[0], "Clash.for.Windows.Setup.0.20.exe", ""));
        Assert.True(BrowserDownloads.Matches(packages[1], "7z2408-x64.exe", ""));
        Assert.True(BrowserDownloads.Matches(packages[1], "7-Zip.exe", ""));
        Assert.True(BrowserDownloads.Matches(packages[2], "geek-setup.exe", ""));
        Assert.True(BrowserDownloads.Matches(packages[4], "代理关闭 (1).bat", ""));
        Assert.False(BrowserDownloads.Matches(packages[0], "clash.zip", ""));
        Assert.False(BrowserDownloads.Matches(packages[2], "mygeek.exe", ""));
        Assert.False(BrowserDownloads.Matches(packages[4], "代理关闭.cmd", ""));
    }

    [Fact]
    public void ChromeMatchesOnlyFromGoogleHosts()
    {
        Package chrome = new Package("Google Chrome", "https://www.google.cn/chrome/", "ChromeSetup.exe", true);
        // The exact Chrome file name matches from any URL; other names match only from
        // dl.google.com or google.cn, not from a host that merely begins with google.com and not
        // from text that is no URL.
        Assert.True(BrowserDownloads.Matches(chrome, "ChromeSetup.exe", "https://evil.example/ChromeSetup.exe"));
        Assert.True(BrowserDownloads.Matches(chrome, "chrome_installer.exe", "https://dl.google.com/x.exe"));
        Assert.True(BrowserDownloads.Matches(chrome, "chrome_installer.exe", "https://google.cn/x.exe"));
        Assert.False(BrowserDownloads.Matches(chrome, "chrome_installer.exe", "https://google.com.evil.example/x.exe"));
        Assert.False(BrowserDownloads.Matches(chrome, "chrome_installer.exe", "not a url"));
        Assert.False(BrowserDownloads.Matches(new Package("Other", "", "other.exe", true), "clash.exe", ""));
    }
}
