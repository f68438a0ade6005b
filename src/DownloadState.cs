/*
 * Groups one package's download flags, target string, WinForms status label, progress bar and
 * engine as plain mutable fields.
 */
using System.Windows.Forms;

internal sealed class DownloadState {
    public Package Package;
    public bool Busy;
    public bool Complete;
    public bool Launched;
    public string Target;
    public Label Status;
    public ProgressBar Bar;
    public DownloadEngine Engine;
}
