/*
 * Describes one downloadable file: a display name, a source URL, the file name to save it under,
 * and whether IsValidFile checks it as an executable or as a script.
 */
using System;

internal sealed class Package
{
    public readonly string Name;
    public readonly string Url;
    public readonly string FileName;
    public readonly bool Executable;

    public Package(string name, string url, string fileName, bool executable)
    {
        Name = name;
        Url = url;
        FileName = fileName;
        Executable = executable;
    }

    /// <summary>
    /// Builds a new array on each call. One entry picks its 64-bit or 32-bit installer URL at call
    /// time from the operating system's bitness but saves both under the same file name.
    /// </summary>
    public static Package[] Defaults()
    {
        return new[]
        {
            new Package("Clash", "https://files.example/d/5585gvl00mtj", "clash-for-windows.exe", true),
            new Package("7-Zip 解压软件", "https://files.example/d/v690omxexf6u", "7zip.exe", true),
            new Package("Geek 卸载工具", "https://files.example/d/nic1w5i8vlm4", "geek.exe", true),
            new Package(
                "Google Chrome",
                Environment.Is64BitOperatingSystem
                    ? "https://dl.google.com/chrome/install/ChromeStandaloneSetup64.exe"
                    : "https://dl.google.com/chrome/install/ChromeStandaloneSetup.exe",
                "ChromeStandaloneSetup.exe",
                true),
            new Package("代理关闭脚本", "https://files.example/d/ga2riri9rcpv", "代理关闭.bat", false),
        };
    }
}
