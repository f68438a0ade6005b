using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// The stand-in Windows host of stubs/: the run folder that stubs/layout lays out, made the working
/// directory, and the download server, reached through HTTPS_PROXY as the programs reach it.
/// </summary>
public sealed class Host : IDisposable
{
    internal static readonly string Run = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "run");
    internal static readonly string Served = Path.Combine(Run, "served");
    internal static string Proxy;
    private readonly DownloadServer server;

    public Host()
    {
        Layout("");
        Environment.CurrentDirectory = Run;
        server = new DownloadServer(Served, Path.Combine(Run, "certs", "server.pfx"));
        Proxy = "http://127.0.0.1:" + server.Port;
        Environment.SetEnvironmentVariable("STUB_BROWSER_PROXY", Proxy);
        Environment.SetEnvironmentVariable("HTTPS_PROXY", Proxy);
        Environment.SetEnvironmentVariable("CURL_CA_BUNDLE", Path.Combine(Run, "certs", "ca.crt"));
        Environment.SetEnvironmentVariable("PATH", Run + ":" + Environment.GetEnvironmentVariable("PATH"));
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
    }

    /// <summary>Runs stubs/layout again, with "--curl" to add curl.exe, and empties D:\app.</summary>
    internal static void Layout(string option)
    {
        string script = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/layout"));
        using (Process layout = Process.Start(new ProcessStartInfo("bash", "\"" + script + "\" \"" + Run + "\" " + option) { UseShellExecute = false }))
            layout.WaitForExit();
        foreach (string file in Directory.GetFiles(Path.Combine(Run, "D:", "app"))) File.Delete(file);
        foreach (string log in Directory.GetFiles(Run, "*.log")) File.Delete(log);
    }

    /// <summary>Makes a served file 1.5 GB long, so that its download is still running when a test stops it.</summary>
    internal static void Enlarge(string served)
    {
        using (var file = new FileStream(Path.Combine(Served, served), FileMode.Open)) file.SetLength(1536L << 20);
    }

    /// <summary>Waits until D:\app holds no file (the report aside), as a stopped download leaves it.</summary>
    internal static string[] LeftInApp()
    {
        string[] left = null;
        for (int attempt = 0; attempt < 50 && (left = Directory.GetFiles(App("")).Where(file => !file.EndsWith("下载记录.txt")).ToArray()).Length > 0; attempt++) Thread.Sleep(200);
        return left;
    }

    internal static string App(string name) { return Path.Combine(Run, @"D:\app", name); }

    /// <summary>What a stand-in of the run folder (cmd.exe, explorer.exe) logged, waiting for its line.</summary>
    internal static string Logged(string log)
    {
        log = Path.Combine(Run, log);
        for (int attempt = 0; attempt < 50 && !(File.Exists(log) && new FileInfo(log).Length > 0); attempt++) Thread.Sleep(200);
        return File.ReadAllText(log);
    }

    internal static string[] Report()
    {
        string report = App("下载记录.txt");
        return File.Exists(report) ? File.ReadAllLines(report) : new string[0];
    }

    public void Dispose()
    {
        server.Dispose();
        using (Process.Start("pkill", "-f NumberAppDownloader")) { }
    }
}

[CollectionDefinition("host")]
public sealed class HostCollection : ICollectionFixture<Host> { }

/// <summary>
/// One UI thread for every form of the tests, as Application.Run gives the programs one.
/// </summary>
internal static class Ui
{
    private static Control dispatcher;

    static Ui()
    {
        var ready = new ManualResetEvent(false);
        Control created = null;
        var thread = new Thread(() => { created = new Control(); created.CreateControl(); ready.Set(); Application.Run(); });
        thread.SetApartmentState(ApartmentState.STA);
        thread.IsBackground = true;
        thread.Start();
        ready.WaitOne();
        dispatcher = created;
    }

    internal static T On<T>(Func<T> action) { return (T)dispatcher.Invoke(action); }

    internal static T Show<T>(Func<T> create) where T : Form
    {
        return On(() => { T form = create(); form.Show(); return form; });
    }

    /// <summary>Every text the form shows, list rows included.</summary>
    internal static string Text(Form form)
    {
        return On(() => string.Join("\n", Controls(form).Select(control => control.Text).Concat(
            Controls(form).OfType<ListView>().SelectMany(list => list.Items.Cast<ListViewItem>())
                .Select(item => string.Join(" ", item.SubItems.Cast<ListViewItem.ListViewSubItem>().Select(sub => sub.Text))))));
    }

    private static Control[] Controls(Control parent)
    {
        return parent.Controls.Cast<Control>().SelectMany(control => new[] { control }.Concat(Controls(control))).ToArray();
    }

    internal static void WaitFor(Form form, string text, int seconds = 60)
    {
        for (var timer = Stopwatch.StartNew(); !Text(form).Contains(text); Thread.Sleep(200))
            Assert.True(timer.Elapsed.TotalSeconds < seconds, "never shown: " + text + "\n" + Text(form));
    }

    internal static void Click(Form form, string button)
    {
        On(() => { Controls(form).OfType<Button>().First(control => control.Text == button).PerformClick(); return 0; });
    }

    internal static void Close(Form form) { On(() => { if (!form.IsDisposed) form.Close(); return 0; }); }
}
