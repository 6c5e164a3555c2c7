/*
 * Runs a self-update in three steps that must come in order: CheckVersion reads an update-info
 * file on a pool thread and sets the status to UpToDate or UpdateAvailable; PrepareVersionUpdate
 * asks the user and moves UpdateAvailable to UpdatePending; PerformVersionUpdate then downloads
 * the installer to the temp folder while a progress dialog is shown, and starts it. The download
 * events report back through the shared progressDialog field, and a result of true on that dialog
 * means the download finished. CancelPendingVersionUpdate moves UpdatePending back to
 * UpdateAvailable, and the UpdateAvailable setting is kept in step with the status on the window's
 * thread.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Net;
using System.Windows;
using System.Windows.Controls;
using IXMELIX;

class VersionUpdate : IDisposable
{
    public enum VersionStatus
    {
        Unchecked,
        UpToDate,
        UpdateAvailable,
        UpdatePending,
    };

    private IXMELIX.Notification notification;
    private IXMELIX.Settings settings;
    /// <summary>
    /// Stored here but not read by any method in this class.
    /// </summary>
    private string registrationID;
    private Window mainWindow;
    private Window progressDialog;
    /// <summary>
    /// Written from the pool thread in ReadUpdateInfo and read from the UI thread by the other
    /// methods.
    /// </summary>
    private VersionStatus versionStatus;
    private Version currentVersion;
    private Version latestVersion;
    private string destinationFilename;
    private string downloadURL;

    public VersionUpdate(Window mainWindow, IXMELIX.Notification notification, IXMELIX.Settings settings, string registrationID)
    {
        this.mainWindow = mainWindow;
        this.notification = notification;
        this.settings = settings;
        this.registrationID = registrationID;
        this.versionStatus = VersionStatus.Unchecked;
    }

    public bool PrepareVersionUpdate()
    {
        if (this.versionStatus == VersionStatus.UpdateAvailable)
        {
            // Argument 0 is the running version and argument 1 is the latest one, both filled in
            // by ReadUpdateInfo.
            notification.SetButton("_l10n_Info_Update_BnUpdate_Text_n01l_", IXMELIX.Notification.Reply.Okay);
            notification.SetButton("_l10n_Info_Update_BnNoUpdate_Text_n01l_", IXMELIX.Notification.Reply.Cancel);
            notification.SetArgument(this.currentVersion, 0);
            notification.SetArgument(this.latestVersion, 1);
            if (notification.Show("_l10n_Info_Update_Available_n01l_", "_l10n_Title_UpdateStatus_n01l_", IXMELIX.Notification.Type.Question) == IXMELIX.Notification.Reply.Okay)
            {
                this.versionStatus = VersionStatus.UpdatePending;
                return true;
            }
        }
        return false;
    }

    public bool PerformVersionUpdate(IXMELIX.Language language)
    {
        // Only a status that PrepareVersionUpdate has set to UpdatePending gets past this check.
        if (this.versionStatus != VersionStatus.UpdatePending)
            return false;

        // GetTempPath ends with a directory separator, so the file name from the download address
        // can be appended directly.
        string installerPath = Path.GetTempPath() + destinationFilename;
        Console.WriteLine("  Downloading {0}...", installerPath);
        var client = new WebClient();
        client.DownloadProgressChanged += DownloadProgressChanged;
        client.DownloadFileCompleted += DownloadCompleted;
        client.DownloadFileAsync(new Uri(downloadURL), installerPath);

        // DownloadProgressChanged finds the bar through its name myProgressBar, and the IsCancel
        // button lets the user close the dialog without a true result.
        string xamlDialog = "<TextBlock Margin='24' Width='300' TextWrapping='Wrap'>"+
                            "  Downloading <LineBreak/>" +
                            installerPath +
                            "...<LineBreak/><LineBreak/>" +
                            "  <ProgressBar Name='myProgressBar' Minimum='0' Maximum='100' Width='300' Height='30'/>" +
                            "  <LineBreak/><LineBreak/>" +
                            "  <Button Margin='100,0' Width='100' Height='30' Content='Cancel' IsCancel='True'/>" +
                            "</TextBlock>";

        MessageDialog.Show(ref this.progressDialog, "Update Progress", xamlDialog, this.mainWindow, true, false);
        // DownloadCompleted sets DialogResult to true only after a download with no error that was
        // not cancelled, so the installer starts only in that case.
        if (this.progressDialog.DialogResult.HasValue && this.progressDialog.DialogResult.Value)
        {
            try
            {
                Console.WriteLine("Executing " + installerPath);
                // Keeps the first two characters of the language name, so "de-DE" becomes
                // /LANG=de. A name shorter than two characters throws, and the catch below reports
                // it.
                string installerArguments = "/SP- /NOICONS /AUTOUPDATE /LANG=" + language.Name.Remove(2);
                if (File.Exists(AppDomain.CurrentDomain.BaseDirectory + "nohwdrivers.flag"))
                    installerArguments += " /NOHWDRIVERS";

                var process = System.Diagnostics.Process.Start(installerPath, installerArguments);
                if (process != null)
                    return true;
                else
                    Console.WriteLine("  Error:'{0}' could not be started.", installerPath);
                // Reached only when Process.Start returned null.
                notification.SetArgument(installerPath, 0);
                notification.Show("_l10n_Error_Update_Start_n01l_", "_l10n_Title_UpdateStatus_n01l_", IXMELIX.Notification.Type.Error);
                return false;
            }
            catch (Exception exception)
            {
                Console.WriteLine("  Error:{0}", exception.Message);
                notification.SetArgument(exception.Message, 0);
                notification.Show(
                    "_l10n_Error_Update_Failed_n01l_" + "\n\n{0}",
                    "_l10n_Title_UpdateStatus_n01l_", IXMELIX.Notification.Type.Error);
            }
        }
        else
        {
            Console.WriteLine("  Download canceled!");
            // After this the completion event reports Cancelled, and DownloadCompleted takes
            // neither branch.
            client.CancelAsync();
        }
        return false;
    }

    /// <summary>
    /// Compares the program's version with the latest one named in the update-info file at the
    /// UpdateInfoURL setting, a text of "key=value" lines: "version=1.2.3.4" and
    /// "url=<download address>". The file is read in the background; any failure leaves the
    /// status as it is.
    /// </summary>
    public void CheckVersion()
    {
        string url = this.settings.GetAttributeSetting("/Settings/Service/*[@title='UpdateInfoURL']").Value;
        // An empty or missing address skips the check, and the status stays Unchecked.
        if (!string.IsNullOrEmpty(url))
            System.Threading.ThreadPool.QueueUserWorkItem(delegate { ReadUpdateInfo(url); });
    }

    private void ReadUpdateInfo(string url)
    {
        try
        {
            var info = new System.Collections.Generic.Dictionary<string, string>();
            foreach (string line in new WebClient().DownloadString(url).Split('\n'))
            {
                int separator = line.IndexOf('=');
                if (separator > 0)
                    info[line.Substring(0, separator).Trim()] = line.Substring(separator + 1).Trim();
            }
            this.currentVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
            // A missing key or a bad version text throws here, and the catch leaves all status
            // fields unchanged.
            this.latestVersion = new Version(info["version"]);
            this.downloadURL = info["url"];
            // LocalPath leaves out the query, so a download path ending in /setup.exe gives
            // setup.exe.
            this.destinationFilename = Path.GetFileName(new Uri(this.downloadURL).LocalPath);
            this.versionStatus = (this.latestVersion > this.currentVersion) ? VersionStatus.UpdateAvailable : VersionStatus.UpToDate;
            SynchronizeUpdateAvailableSetting();
        }
        catch (Exception exception)
        {
            Console.WriteLine("  Update check failed: {0}", exception.Message);
        }
    }

    public void CancelPendingVersionUpdate()
    {
        if (this.versionStatus == VersionStatus.UpdatePending)
            this.versionStatus = VersionStatus.UpdateAvailable;
    }

    public VersionStatus GetVersionStatus()
    {
        return this.versionStatus;
    }

    private void SynchronizeUpdateAvailableSetting()
    {
        if (mainWindow == null)
            return;
        // ReadUpdateInfo calls this from a pool thread, so the call is queued again on the
        // window's dispatcher and the setting is only touched there.
        if (!mainWindow.Dispatcher.CheckAccess())
        {
            mainWindow.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal,
             new Action(SynchronizeUpdateAvailableSetting));
            return;
        }
        var setting = this.settings.GetScopeSetting("/Settings/Service/*[@title='UpdateAvailable']");
        var available = this.versionStatus == VersionStatus.UpdateAvailable;
        // The value is assigned only when it differs from the current status.
        if (setting.Value != available) setting.Value = available;
    }

    private void DownloadProgressChanged(object sender, System.Net.DownloadProgressChangedEventArgs e)
    {
        // progressDialog is only filled in through MessageDialog.Show, so progress that arrives
        // before then finds no bar and is skipped.
        ProgressBar progressBar = (ProgressBar)progressDialog?.FindName("myProgressBar");
        if (progressBar != null)
            progressBar.Value = e.ProgressPercentage;
    }

    private void DownloadCompleted(object sender, AsyncCompletedEventArgs e)
    {
        if (e.Error != null)
        {
            Console.WriteLine(" Update Error:" + e.Error.Message);
            notification.SetArgument(e.Error.Message, 0);
            notification.Show(
                "_l10n_Error_Update_Failed_n01l_" + "\n\n{0}",
                "_l10n_Title_UpdateStatus_n01l_", IXMELIX.Notification.Type.Error);
            // A result of false sends PerformVersionUpdate down its cancel branch. A result that
            // is already set, such as one from the user's Cancel, is left as it is.
            if (progressDialog != null && !progressDialog.DialogResult.HasValue)
                progressDialog.DialogResult = false;
        }
        else if (!e.Cancelled)
        {
            Console.WriteLine(" Download completed!");
            if (progressDialog != null && !progressDialog.DialogResult.HasValue)
                progressDialog.DialogResult = true;
        }
    }

    #region IDisposable
    /// <summary>
    /// This class holds no resources to release, so both Dispose methods do nothing beyond the
    /// standard pattern.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }
    #endregion
}
