using System;
using System.Drawing;
using System.Windows;
using System.Windows.Forms;
using System.IO;
using Microsoft.Win32;

namespace IXMELIX
{
    class TrayIcon : IDisposable
    {
        protected Window m_mainwnd;
        protected NotifyIcon m_notifyIcon;

        public TrayIcon(Window mainwnd)
        {
            this.m_mainwnd = mainwnd;

            this.m_notifyIcon = new NotifyIcon();
            this.m_notifyIcon.Text = "IXMELIX SDK Server";
            this.m_notifyIcon.Icon = new Icon(System.AppDomain.CurrentDomain.BaseDirectory + "/gfx/app.ico");
            this.m_notifyIcon.DoubleClick += ToggleMainWndVisibility;

            var context = new ContextMenu(new[] {
                    new MenuItem("Show/Hide", ToggleMainWndVisibility) { DefaultItem=true },
                    new MenuItem("-"),
                    new MenuItem("Exit", Exit),
            });
            this.m_notifyIcon.ContextMenu = context;
        }

        public bool Visible { get => this.m_notifyIcon.Visible; set => this.m_notifyIcon.Visible = value; }
        protected void ToggleMainWndVisibility(object sender, EventArgs e)
        {
            if (this.m_mainwnd.IsVisible)
                this.m_mainwnd.Hide();
            else
                this.m_mainwnd.Show();
        }

        protected void Exit(object sender, EventArgs e)
        {
            // The same way out as the close command of the main window
            GUI.NativeMethods.SendCommand(this.m_mainwnd, "CloseIXMELIX");
        }

        #region IDisposable
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                this.Visible = false;
            }
        }
        public void Dispose()
        {
            // Dispose of this object's resources.
            Dispose(true);
            // Suppress finalization: this object has been manually disposed, so it doesn't need to be finalized
            GC.SuppressFinalize(this);
        }
        #endregion
    }

    partial class CrashDetector : IDisposable
    {
        bool didDetectApplicationCrash = false;

        public bool DidDetectApplicationCrash()
        {
            return this.didDetectApplicationCrash;
        }

        static string crashDetectionFileName = "RalroNoRunning.txt";

        /// <summary>
        /// A crash detection file left by an earlier run means that run did not end through Dispose.
        /// </summary>
        public CrashDetector()
        {
            string path = AppDomain.CurrentDomain.BaseDirectory + crashDetectionFileName;
            this.didDetectApplicationCrash = File.Exists(path);
            File.WriteAllText(path, "Started " + DateTime.Now.ToString("s"));
        }

        /// <summary>
        /// Path prefix of the files a run writes beside the crash detection file ("prefix_*").
        /// </summary>
        public string getCarvedFilePath()
        {
            return AppDomain.CurrentDomain.BaseDirectory + "RalroNoRunning";
        }

        public static void DeleteMatchingFiles(string pattern)
        {
            foreach (string file in Directory.GetFiles(Path.GetDirectoryName(pattern), Path.GetFileName(pattern)))
                File.Delete(file);
        }

        #region IDisposable
        protected virtual void Dispose(bool disposing)
        {
            // Discard the previously set crash detection file
            File.Delete(AppDomain.CurrentDomain.BaseDirectory + crashDetectionFileName);
            DeleteMatchingFiles(this.getCarvedFilePath()+ "_*");
        }

        public void Dispose()
        {
            // Dispose of this object's resources.
            Dispose(true);
            // Suppress finalization: this object has been manually disposed, so it doesn't need to be finalized
            GC.SuppressFinalize(this);
        }
        #endregion
    }
}
