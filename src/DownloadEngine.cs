/*
 * Downloads one package file over HTTPS into a folder, retrying up to three times, and returns the
 * lowercase hex SHA-256 of the committed file. Download uses the system curl.exe when it exists
 * and otherwise streams through HttpWebRequest. Both paths write to a unique .part file, check the
 * status, content type and length, then pass the file to CommitFile, which validates it with
 * IsValidFile before moving it over the target. Cancel may run on another thread: it sets a shared
 * event and, under requestLock, aborts whichever request or curl process is current, while every
 * loop polls CheckCancellation.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

internal sealed class DownloadEngine : IDisposable
{
    /// <summary>
    /// Manual-reset, so once set it stays signalled; it also serves as an interruptible sleep
    /// between retries, because WaitOne returns early when Cancel sets it.
    /// </summary>
    private readonly ManualResetEvent cancelled = new ManualResetEvent(false);
    /// <summary>
    /// Guards currentRequest and currentProcess, so a request or process registered just after
    /// Cancel is caught by the CheckCancellation made inside the same lock.
    /// </summary>
    private readonly object requestLock = new object();
    private HttpWebRequest currentRequest;
    private Process currentProcess;

    /// <summary>
    /// Receives a state text, the bytes received so far and the expected total, or -1 when the
    /// total is unknown; it is invoked on the downloading thread.
    /// </summary>
    public Action<string, long, long> Progress;
    /// <summary>
    /// A zero timeout only tests the event and never blocks.
    /// </summary>
    public bool IsCancelled { get { return cancelled.WaitOne(0); } }

    public void Cancel()
    {
        cancelled.Set();
        lock (requestLock)
        {
            // Abort makes a blocked GetResponse or Read on the download thread throw; the retry
            // handler then calls CheckCancellation, which turns that failure into a cancellation.
            if (currentRequest != null) currentRequest.Abort();
            if (currentProcess != null)
            {
                // The process can exit between the check and Kill, and the
                // InvalidOperationException from that race is ignored.
                try { if (!currentProcess.HasExited) currentProcess.Kill(); }
                catch (InvalidOperationException) { }
            }
        }
    }

    private void CheckCancellation()
    {
        if (IsCancelled) throw new OperationCanceledException("下载已停止。");
    }

    private void Notify(string state, long received, long total)
    {
        if (Progress != null) Progress(state, received, total);
    }

    /// <summary>
    /// Validates, then hashes, then moves the file, so a download that fails validation never
    /// replaces an existing target. File.Replace handles an existing target, which File.Move cannot
    /// overwrite. The hash is taken before the move, so it describes the bytes that become the
    /// target.
    /// </summary>
    internal static string CommitFile(Package package, string temporary, string target)
    {
        if (!IsValidFile(temporary, package.Executable))
            throw new IOException("下载内容不是有效的 " + (package.Executable ? "EXE 文件。" : "脚本文件。"));

        string sha256;
        using (var sha = SHA256.Create())
        using (var stream = File.OpenRead(temporary))
            sha256 = BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
        if (File.Exists(target))
            File.Replace(temporary, target, null);
        else
            File.Move(temporary, target);
        return sha256;
    }

    public string Download(Package package, string folder)
    {
        Directory.CreateDirectory(folder);
        string target = Path.Combine(folder, package.FileName);
        // The dot prefix and a random GUID keep partial files from colliding with each other or
        // with the target name.
        string temporary = Path.Combine(folder, "." + package.FileName + "." + Guid.NewGuid().ToString("N") + ".part");
        Exception lastError = null;

        // The wait after a failed attempt n is 1500*n ms, so 1.5 s and then 3 s; the third failure
        // does not wait.
        for (int attempt = 1; attempt <= 3; attempt++)
        {
            CheckCancellation();
            Notify(attempt == 1 ? "正在连接" : "重试 " + attempt + "/3", 0, -1);
            try
            {
                // Prefer System32 curl over PATH to avoid stale or shadowed tools.
                string systemCurl = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "curl.exe");
                // When curl exists, each attempt runs entirely through it, and HttpWebRequest
                // serves only as the fallback.
                if (File.Exists(systemCurl))
                    return DownloadUsingWindowsCurl(systemCurl, package, temporary, target);

                var request = (HttpWebRequest)WebRequest.Create(package.Url);
                request.AllowAutoRedirect = true;
                request.MaximumAutomaticRedirections = 10;
                request.Timeout = 30000;
                request.ReadWriteTimeout = 45000;
                request.UserAgent = "AppPackageDownloader/1.0";
                // Without decompression, ContentLength counts the same bytes that are written, so
                // the length comparison below holds.
                request.AutomaticDecompression = DecompressionMethods.None;
                string proxy = Environment.GetEnvironmentVariable("HTTPS_PROXY");
                Uri proxyUri;
                // Only an absolute http or https URI in HTTPS_PROXY is applied; any other value
                // leaves the request's default proxy in place.
                if (!string.IsNullOrEmpty(proxy) && Uri.TryCreate(proxy, UriKind.Absolute, out proxyUri))
                    if (proxyUri.Scheme == "http" || proxyUri.Scheme == "https")
                        request.Proxy = new WebProxy(proxyUri);
                // Cancellation is checked again under the lock, because a Cancel that ran just
                // before registration found no request to abort.
                lock (requestLock) { CheckCancellation(); currentRequest = request; }

                using (var response = (HttpWebResponse)request.GetResponse())
                {
                    // Any success code other than 200, such as partial content, is rejected, since
                    // only a full body is committed.
                    if (response.StatusCode != HttpStatusCode.OK)
                        throw new IOException("服务器没有返回完整文件。");
                    // ResponseUri is the final address after automatic redirects, so this rejects
                    // a redirect chain that ends outside HTTPS.
                    if (response.ResponseUri.Scheme != "https")
                        throw new IOException("下载链接跳转到非 HTTPS 地址。");
                    string contentType = response.ContentType ?? "";
                    if (contentType.IndexOf("text/html", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        contentType.IndexOf("application/json", StringComparison.OrdinalIgnoreCase) >= 0)
                        throw new IOException("链接返回了网页，请检查下载地址。");

                    // ContentLength is -1 when no length is sent, which skips the completeness
                    // check and reports the total as unknown.
                    long expected = response.ContentLength, received = 0;
                    var timeout = Stopwatch.StartNew();
                    var notification = Stopwatch.StartNew();
                    using (var input = response.GetResponseStream())
                    using (var output = new FileStream(temporary, FileMode.Create, FileAccess.Write, FileShare.None))
                    {
                        var buffer = new byte[131072];
                        int length;
                        while ((length = input.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            CheckCancellation();
                            // The 30-minute cap is checked only after a read returns; a stalled
                            // read is bounded by ReadWriteTimeout instead.
                            if (timeout.Elapsed.TotalMinutes > 30) throw new IOException("下载超时，请稍后重试。");
                            output.Write(buffer, 0, length);
                            received += length;
                            // Limits progress callbacks to about one every 150 ms, whatever the
                            // chunk size.
                            if (notification.ElapsedMilliseconds >= 150)
                            {
                                Notify("正在下载", received, expected);
                                notification.Restart();
                            }
                        }
                    }

                    CheckCancellation();
                    if (expected >= 0 && received != expected)
                        throw new IOException("文件下载不完整。");

                    Notify("正在检查文件", received, expected);
                    CheckCancellation();
                    string sha256 = CommitFile(package, temporary, target);
                    Notify("已完成", received, expected);
                    return sha256;
                }
            }
            catch (Exception exception)
            {
                // Only network, file and cancellation errors are retried; any other exception
                // propagates at once, and finally still removes the temporary file.
                if (!(exception is WebException || exception is IOException ||
                      exception is UnauthorizedAccessException || exception is OperationCanceledException))
                    throw;
                lastError = exception;
                // Thrown from inside the catch, this turns an aborted request into a cancellation
                // that leaves the loop instead of starting another retry.
                CheckCancellation();
                if (attempt < 3) cancelled.WaitOne(1500 * attempt);
            }
            finally
            {
                // Runs after success too; by then the temporary file has been moved, so the delete
                // is skipped.
                lock (requestLock) { currentRequest = null; }
                try { if (File.Exists(temporary)) File.Delete(temporary); }
                catch (IOException) { }
            }
        }
        // Reports the message of the last retried error and keeps that error as the inner
        // exception.
        throw new IOException(lastError == null ? "下载失败。" : lastError.Message, lastError);
    }


    /// <summary>
    /// Runs curl as a child process and repeats the managed checks. The arguments restrict both the
    /// first request and any redirects to HTTPS, fail on HTTP errors, and abort after 1800 s or
    /// below 1024 bytes/s for 60 s. Curl writes the body to the temporary file, the headers to a
    /// side file, and the status, content type and size to stdout.
    /// </summary>
    private string DownloadUsingWindowsCurl(string curl, Package package, string temporary, string target)
    {
        string headers = temporary + ".headers";
        var errors = new StringBuilder();
        var info = new ProcessStartInfo(curl);
        info.UseShellExecute = false;
        info.CreateNoWindow = true;
        info.RedirectStandardOutput = true;
        info.RedirectStandardError = true;
        info.Arguments = "--fail --location --silent --show-error " +
            "--proto =https --proto-redir =https --connect-timeout 30 " +
            "--max-time 1800 --speed-limit 1024 --speed-time 60 " +
            "--output \"" + temporary + "\" --dump-header \"" + headers + "\" " +
            "--write-out " + "\"%{http_code}\\n%{content_type}\\n%{size_download}\\n\" " +
            "\"" + package.Url + "\"";
        try
        {
            using (var process = new Process())
            {
                process.StartInfo = info;
                // The handler runs on a pool thread, so access is locked; collection stops once
                // the buffer reaches 8192 characters.
                process.ErrorDataReceived += delegate(object sender, DataReceivedEventArgs e)
                {
                    if (e.Data != null)
                        lock (errors) { if (errors.Length < 8192) errors.AppendLine(e.Data); }
                };
                // Start and registration share the lock after a last cancellation check, so Cancel
                // either prevents the start or finds the process to kill.
                lock (requestLock) { CheckCancellation(); process.Start(); currentProcess = process; }
                process.BeginErrorReadLine();
                long expected = -1;
                // Every 150 ms, checks cancellation, rereads Content-Length from the header file
                // and reports the current size of the output file.
                while (!process.WaitForExit(150))
                {
                    CheckCancellation();
                    expected = ReadLength(headers);
                    long received = File.Exists(temporary) ? new FileInfo(temporary).Length : 0;
                    Notify(received == 0 ? "正在连接" : "正在下载", received, expected);
                }
                // The parameterless WaitForExit also waits for the asynchronous stderr reads to
                // drain, so errors is complete before it is read.
                process.WaitForExit();
                CheckCancellation();
                string meta = process.StandardOutput.ReadToEnd();
                if (process.ExitCode != 0)
                {
                    string detail;
                    lock (errors) { detail = errors.ToString().Trim(); }
                    throw new IOException("网络下载失败（" + process.ExitCode + "）。" + detail);
                }
                // Stdout holds three lines, for example 200, application/octet-stream and 1048576;
                // the first is the status of the final response after redirects.
                string[] fields = meta.Trim().Split('\n');
                if (fields.Length < 3 || fields[0].Trim() != "200")
                    throw new IOException("服务器没有返回完整文件。");
                string contentType = fields[1].Trim();
                if (contentType.IndexOf("text/html", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    contentType.IndexOf("application/json", StringComparison.OrdinalIgnoreCase) >= 0)
                    throw new IOException("链接返回了网页，请检查下载地址。");
                long downloaded = new FileInfo(temporary).Length;
                expected = ReadLength(headers);
                // An empty file is rejected even when no length was advertised, which the managed
                // path does not do.
                if (downloaded == 0 || (expected >= 0 && downloaded != expected))
                    throw new IOException("文件下载不完整。");
                double reported;
                // size_download is parsed as a double with the invariant culture, so both 1048576
                // and 1048576.000 work, and the result must equal the size on disk.
                if (!double.TryParse(fields[2].Trim(), NumberStyles.Float,
                        CultureInfo.InvariantCulture, out reported) || (long)reported != downloaded)
                    throw new IOException("下载大小校验失败。");
                Notify("正在检查文件", downloaded, expected);
                CheckCancellation();
                string sha256 = CommitFile(package, temporary, target);
                Notify("已完成", downloaded, expected);
                return sha256;
            }
        }
        finally
        {
            // Only the header file is removed here; the caller's finally deletes the temporary
            // body file.
            lock (requestLock) { currentProcess = null; }
            try { if (File.Exists(headers)) File.Delete(headers); }
            catch (IOException) { }
        }
    }

    /// <summary>
    /// Returns the Content-Length of the last response in the header dump, or -1. Each HTTP/ status
    /// line resets the value, so a 302 with length 0 followed by a 200 with 5000 gives 5000, and a
    /// final response without the header gives -1. FileShare.ReadWrite lets the file be read while
    /// curl is still writing it; a missing file gives -1.
    /// </summary>
    private static long ReadLength(string headers)
    {
        try
        {
            using (var stream = new FileStream(headers, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var reader = new StreamReader(stream))
            {
                string line;
                long length = -1;
                while ((line = reader.ReadLine()) != null)
                {
                    if (line.StartsWith("HTTP/", StringComparison.OrdinalIgnoreCase))
                        length = -1;
                    else
                    {
                        long value;
                        if (line.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase) &&
                            long.TryParse(line.Substring(15).Trim(), out value))
                            length = value;
                    }
                }
                return length;
            }
        }
        catch (IOException) { return -1; }
    }

    /// <summary>
    /// Executables must start with MZ, and the 32-bit offset stored at byte 60 must point to the
    /// expected 4-byte signature. Other files must be non-empty, contain no zero byte in their
    /// first 4096 bytes, and not begin with an HTML tag once a BOM and whitespace are skipped.
    /// </summary>
    public static bool IsValidFile(string path, bool executable)
    {
        using (var stream = File.OpenRead(path))
        {
            if (executable)
            {
                if (stream.Length < 64 || stream.ReadByte() != 'M' || stream.ReadByte() != 'Z') return false;
                stream.Position = 60;
                using (var reader = new BinaryReader(stream))
                {
                    int offset = reader.ReadInt32();
                    // The offset must lie past the 64-byte header and leave four bytes for the
                    // signature, so ReadUInt32 stays inside the file.
                    if (offset < 64 || offset > stream.Length - 4) return false;
                    stream.Position = offset;
                    return reader.ReadUInt32() == 0x00004550;
                }
            }
            if (stream.Length == 0) return false;
            var buffer = new byte[(int)Math.Min(4096, stream.Length)];
            int length = stream.Read(buffer, 0, buffer.Length);
            // A zero byte marks binary content, which is rejected for a script.
            for (int i = 0; i < length; i++) if (buffer[i] == 0) return false;
            string head = Encoding.UTF8.GetString(buffer, 0, length).TrimStart('\uFEFF', ' ', '\r', '\n', '\t');
            return !head.StartsWith("<!doctype html", StringComparison.OrdinalIgnoreCase) &&
                   !head.StartsWith("<html", StringComparison.OrdinalIgnoreCase);
        }
    }

    public void Dispose() { cancelled.Dispose(); }
}
