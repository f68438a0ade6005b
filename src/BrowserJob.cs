/*
 * Holds one package download's callbacks, identifier and file name as plain mutable fields.
 */
using System;

internal sealed class BrowserJob
{
    public Package Package;
    public Action<string, long, long> Progress;
    public Action<string> Completed;
    public Action<string> Failed;
    public string Guid;
    public string DownloadName;
}
