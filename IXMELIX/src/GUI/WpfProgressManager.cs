/*
 * Shows the progress of background work in a WPF window: it disables the given controls, shows an
 * optional cancel button and runs the work on a BackgroundWorker. A native cout watcher, created
 * once and reused, posts MESSAGE_COUT_WATCHER to the main window, and a WndProc hook turns each of
 * those messages into progress. Work can also report progress through SetProgress instead. In
 * session mode, StartSession sets the bar's range to a number of blocks. Each following
 * StartProgress call fills one block, NextSessionBlock moves on to the next, and StopSession
 * restores the UI. The stored progress reaches the bar only when UpdateProgressBar is called, and
 * ReleaseResources or Dispose frees the watcher.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Runtime.InteropServices;

namespace GUI
{
    public partial class WpfProgressManager : IDisposable
    {
        /// <summary>
        /// The bool return is marshalled as one byte. SetProgress matches this signature, and its
        /// return value tells the caller whether cancellation was requested.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        private delegate bool SetProgressDelegate(double progress);

        /// <summary>
        /// Window message number given to CoutWatcherStart and matched in WndProc. Both read this
        /// field at call time, so it must not change while an operation runs.
        /// </summary>
        public uint MESSAGE_COUT_WATCHER = 79768u;

        /// <summary>
        /// Allocated as 128 native bytes on the first StartProgress and reused by later operations.
        /// Only ReleaseResources frees it and sets it back to null.
        /// </summary>
        private unsafe CoutWatcher* m_coutWatcher;
        /// <summary>
        /// True from RunWorkerAsync until RunWorkerCompleted. StopSession reads it to decide
        /// whether to defer the rest of its work.
        /// </summary>
        [MarshalAs(UnmanagedType.U1)] private bool m_isOperationInProgress;
        private System.Windows.Controls.ProgressBar m_progressBar;
        private System.Windows.Controls.Button m_cancelButton;
        private System.Windows.Window m_mainWindow;
        private System.Windows.UIElement[] m_uiElementsToDisable;
        /// <summary>
        /// Holds the SetProgress delegate created by StartProgressDelegate until the worker
        /// completes.
        /// </summary>
        private WpfProgressManager.SetProgressDelegate m_progressDelegate;
        [MarshalAs(UnmanagedType.U1)] private bool m_cancellationPending;
        [MarshalAs(UnmanagedType.U1)] private bool m_stopSessionPending;
        private int m_result;
        /// <summary>
        /// The bar value is this block index plus the fraction in m_curSessionProgress. For
        /// example, with 3 blocks, block 1 at 0.5 shows 1.5 of 3.
        /// </summary>
        private int m_curProgressBlock;
        [MarshalAs(UnmanagedType.U1)] private bool m_sessionMode;
        private double m_curSessionProgress;
        /// <summary>
        /// Equals 1/count. For example, count 4 makes each watcher message add 0.25 in session
        /// mode; count 0 or less makes it add nothing.
        /// </summary>
        private double m_progressPerMagicChar;

        public unsafe WpfProgressManager(System.Windows.Controls.ProgressBar progressBar, System.Windows.Controls.Button cancelButton, System.Windows.Window mainWindow, System.Windows.UIElement[] uiElementsToDisable)
        {
            m_coutWatcher = null;
            m_progressBar = progressBar;
            m_cancelButton = cancelButton;
            m_mainWindow = mainWindow;
            m_uiElementsToDisable = uiElementsToDisable;
            m_progressDelegate = null;
            m_cancellationPending = false;
            m_stopSessionPending = false;
            m_result = 0;
            m_isOperationInProgress = false;
            m_sessionMode = false;
            m_curSessionProgress = 0.0;
            m_progressPerMagicChar = 0.0;
        } 

        /// <summary>
        /// Outside a session the block index stays 0, so the value is the raw message count, which
        /// matches Maximum = count. The comparison skips a redundant assignment to the WPF control,
        /// which must be done on its UI thread.
        /// </summary>
        public void UpdateProgressBar()
        {
            double value = m_curProgressBlock + m_curSessionProgress;
            if ((m_progressBar.Value != value))
            {
                m_progressBar.Value = value;
            }
        } 

        /// <summary>
        /// Sets the bar range to numProgressBlocks and subscribes the cancel handler. StartProgress
        /// later removes that handler and adds it again, so it stays subscribed once.
        /// </summary>
        public void StartSession(int numProgressBlocks, [MarshalAs(UnmanagedType.U1)] bool showCancelButton)
        {
            m_curProgressBlock = 0;
            m_curSessionProgress = 0.0;
            if ((m_mainWindow != null))
            {
                m_mainWindow.Cursor = ((m_cancelButton != null) && showCancelButton ? Cursors.AppStarting : Cursors.Wait);
            }
            if ((m_uiElementsToDisable != null))
            {
                foreach (UIElement item in m_uiElementsToDisable)
                {
                    if ((item != null))
                    {
                        item.IsEnabled = false;
                    }
                }
            }
            if ((m_progressBar != null))
            {
                m_progressBar.Minimum = 0.0;
                m_progressBar.Maximum = numProgressBlocks;
                m_progressBar.Value = 0.0;
            }
            if ((m_cancelButton != null))
            {
                m_cancelButton.IsEnabled = true;
                m_cancelButton.Visibility = ((showCancelButton == false) ? Visibility.Collapsed : Visibility.Visible);
                m_cancelButton.Click += new RoutedEventHandler(CancelButtonClicked);
            }
            m_cancellationPending = false;
            m_result = 0;
            m_sessionMode = true;
        } 

        /// <summary>
        /// The cancel button and the progress values are reset at once. Re-enabling the controls,
        /// resetting the cursor and leaving session mode happen here only if no worker is running.
        /// </summary>
        public void StopSession()
        {
            if ((m_cancelButton != null))
            {
                m_cancelButton.Visibility = Visibility.Collapsed;
                m_cancelButton.Click -= new RoutedEventHandler(CancelButtonClicked);
            }
            m_progressBar.Value = 0.0;
            m_curSessionProgress = 0.0;
            if (m_isOperationInProgress)
            {
                // With a worker still running, RunWorkerCompleted sees this flag and calls
                // StopSession again to finish the teardown.
                m_stopSessionPending = true;
            }
            else
            {
                if ((m_uiElementsToDisable != null))
                {
                    foreach (UIElement item in m_uiElementsToDisable)
                    {
                        if ((item != null))
                        {
                            item.IsEnabled = true;
                        }
                    }
                }
                m_mainWindow.Cursor = Cursors.Arrow;
                m_sessionMode = false;
                m_stopSessionPending = false;
                m_curProgressBlock = 0;
            }
        } 

        /// <summary>
        /// Call between operations of a session. For example, after block 0 finishes, the bar base
        /// becomes 1 and the fraction restarts at 0.
        /// </summary>
        public void NextSessionBlock()
        {
            ++m_curProgressBlock;
            m_curSessionProgress = 0.0;
        } 

        public void StartProgressCout(System.ComponentModel.DoWorkEventHandler doWork, object argument, int magicChar, int count, [MarshalAs(UnmanagedType.U1)] bool showCancelButton, System.ComponentModel.RunWorkerCompletedEventHandler afterWork)
        {
            StartProgress(doWork, argument, magicChar, count, showCancelButton, afterWork);
        } 

        public void StartProgressDelegate(System.ComponentModel.DoWorkEventHandler doWork, object argument, [MarshalAs(UnmanagedType.U1)] bool showCancelButton, System.ComponentModel.RunWorkerCompletedEventHandler afterWork)
        {
            m_progressDelegate = new WpfProgressManager.SetProgressDelegate(SetProgress);
            // Passes count 0, so watcher messages add nothing in session mode and the bar range is
            // 0..1 outside one. Progress is expected through SetProgress.
            StartProgress(doWork, argument, 63, 0, showCancelButton, afterWork);
        } 

        /// <summary>
        /// Overwrites the fraction of the current block; the bar shows it on the next
        /// UpdateProgressBar. Returns true once cancel was clicked, so the work can stop.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool SetProgress(double progress)
        {
            m_curSessionProgress = progress;
            return m_cancellationPending;
        } 

        public bool CancellationPending
        {
            [return: MarshalAs(UnmanagedType.U1)]
                        get
            {
                return m_cancellationPending;
            }
            [param: MarshalAs(UnmanagedType.U1)]
                        set
            {
                m_cancellationPending = value;
            }
        }

        public int Result
        {
            get
            {
                return m_result;
            }
            set
            {
                m_result = value;
            }
        }

        public bool IsInProgress
        {
            [return: MarshalAs(UnmanagedType.U1)]
                        get
            {
                return m_isOperationInProgress;
            }
        }

        public bool IsSessionRunning
        {
            [return: MarshalAs(UnmanagedType.U1)]
                        get
            {
                return m_sessionMode;
            }
        } 

        /// <summary>
        /// The controls are disabled on every call. The bar range is set only outside a session,
        /// because StartSession owns it there.
        /// </summary>
        protected unsafe void StartProgress(System.ComponentModel.DoWorkEventHandler doWork, object argument, int magicChar, int count, [MarshalAs(UnmanagedType.U1)] bool showCancelButton, System.ComponentModel.RunWorkerCompletedEventHandler afterWork)
        {
            if ((m_uiElementsToDisable != null))
            {
                foreach (UIElement item in m_uiElementsToDisable)
                {
                    if ((item != null))
                    {
                        item.IsEnabled = false;
                    }
                }
            }
            m_progressPerMagicChar = ((count <= 0) ? 0.0 : (1.0 / count));
            if (!m_sessionMode)
            {
                if ((m_progressBar != null))
                {
                    m_progressBar.Minimum = 0.0;
                    m_progressBar.Maximum = ((count <= 0) ? 1 : count);
                    m_progressBar.Value = 0.0;
                }
            }
            if ((m_cancelButton != null))
            {
                m_cancelButton.IsEnabled = true;
                m_cancelButton.Visibility = ((showCancelButton == false) ? Visibility.Collapsed : Visibility.Visible);
                // In a session StartSession has already subscribed the handler, so it is removed
                // first to keep a single one.
                m_cancelButton.Click -= new RoutedEventHandler(CancelButtonClicked);
                m_cancelButton.Click += new RoutedEventHandler(CancelButtonClicked);
            }
            m_cancellationPending = false;
            m_result = 0;
            if ((m_mainWindow != null))
            {
                ((HwndSource)HwndSource.FromVisual(m_mainWindow)).AddHook(WndProc);
                m_mainWindow.Cursor = ((m_cancelButton != null) && showCancelButton ? Cursors.AppStarting : Cursors.Wait);
            }
            // Created only once. If construction throws, the finally block frees the 128 bytes; if
            // allocation gave null, the watcher stays null.
            if ((m_coutWatcher == null))
            {
                CoutWatcher* memory = (CoutWatcher*)NativeMethods.OperatorNew(128ul);
                CoutWatcher* watcher;
                bool constructed = false;
                try
                {
                    watcher = ((memory != null) ? NativeMethods.CoutWatcherConstruct(memory, 1) : null);
                    constructed = true;
                }
                finally
                {
                    if (!constructed)
                    {
                        NativeMethods.OperatorDelete(memory, 128ul);
                    }
                }
                m_coutWatcher = watcher;
            }
            // The main window's handle is where the watcher sends its messages.
            HWND__* hwnd = (HWND__*)new WindowInteropHelper(m_mainWindow).Handle.ToPointer();
            NativeMethods.CoutWatcherStart(m_coutWatcher, magicChar, hwnd, MESSAGE_COUT_WATCHER);
            System.ComponentModel.BackgroundWorker worker = new BackgroundWorker();
            worker.DoWork += doWork;
            // Subscribed before afterWork, so the cleanup handler runs first when the worker
            // raises RunWorkerCompleted.
            worker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(RunWorkerCompleted);
            if ((afterWork != null))
            {
                worker.RunWorkerCompleted += afterWork;
            }
            worker.RunWorkerAsync(argument);
            m_isOperationInProgress = true;
        } 

        /// <summary>
        /// Stops the watcher and removes the hook after every operation. Outside a session it also
        /// restores the UI; inside one, the controls stay disabled until StopSession.
        /// </summary>
        protected unsafe void RunWorkerCompleted(object sender, System.ComponentModel.RunWorkerCompletedEventArgs e)
        {
            if ((m_coutWatcher != null))
            {
                NativeMethods.CoutWatcherStop(m_coutWatcher);
            }
            if ((m_mainWindow != null))
            {
                ((HwndSource)HwndSource.FromVisual(m_mainWindow)).RemoveHook(WndProc);
            }
            if ((m_sessionMode == false))
            {
                if ((m_cancelButton != null))
                {
                    m_cancelButton.Visibility = Visibility.Collapsed;
                    m_cancelButton.Click -= new RoutedEventHandler(CancelButtonClicked);
                }
                if ((m_uiElementsToDisable != null))
                {
                    foreach (UIElement item in m_uiElementsToDisable)
                    {
                        if ((item != null))
                        {
                            item.IsEnabled = true;
                        }
                    }
                }
                m_curSessionProgress = 0.0;
                if ((m_mainWindow != null))
                {
                    m_mainWindow.Cursor = Cursors.Arrow;
                }
            }
            m_isOperationInProgress = false;
            m_progressDelegate = null;
            // Finishes a StopSession that was requested while this worker was running.
            if (m_stopSessionPending)
            {
                StopSession();
            }
        } 

        /// <summary>
        /// Only messages with this number and the lParam marker count. Each adds
        /// m_progressPerMagicChar in a session, or 1.0 outside one, and sets handled. It always
        /// returns zero.
        /// </summary>
        protected IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, System.IntPtr lParam, ref bool handled)
        {
            if (((msg == (int)MESSAGE_COUT_WATCHER)
                        && (685433 == lParam.ToInt32())))
            {
                if (m_sessionMode)
                {
                    m_curSessionProgress = (m_progressPerMagicChar + m_curSessionProgress);
                }
                else
                {
                    m_curSessionProgress = (m_curSessionProgress + 1.0);
                }
                handled = true;
            }
            return System.IntPtr.Zero;
        } 

        /// <summary>
        /// Stops and frees the cout watcher.
        /// </summary>
        public unsafe void ReleaseResources()
        {
            // Stops the watcher before freeing its 128 bytes and nulls the pointer, so a second
            // call does nothing and the next StartProgress allocates a new one.
            if ((m_coutWatcher != null))
            {
                NativeMethods.CoutWatcherStop(m_coutWatcher);
                NativeMethods.OperatorDelete(m_coutWatcher, 128ul);
                m_coutWatcher = null;
            }
        } 

        /// <summary>
        /// Sets the flag that SetProgress returns and disables the button against repeat clicks,
        /// then sends the "CancelScript" command to the main window.
        /// </summary>
        protected void CancelButtonClicked(object sender, System.Windows.RoutedEventArgs e)
        {
            m_cancellationPending = true;
            if ((m_cancelButton != null))
            {
                m_cancelButton.IsEnabled = false;
            }
            NativeMethods.SendCommand(m_mainWindow, "CancelScript");
        } 

        /// <summary>
        /// Only the disposing path frees the watcher; with disposing false nothing is released.
        /// </summary>
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
            {
                ReleaseResources();
            }
        } 

        /// <summary>
        /// Frees the native watcher and skips finalization for this object.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }

}
