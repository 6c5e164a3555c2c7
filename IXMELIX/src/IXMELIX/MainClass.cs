/*
 * Runs a structured-light 3D scanning desktop program: it builds the main window from XAML, reads
 * settings and the licence, creates the native scanner, hardware and turntable objects, wires
 * commands and setting handlers, then keeps a nested dispatcher frame running until m_keepRunning
 * is cleared. A 100 ms dispatcher timer advances three state machines (calibration, scanning with
 * turntable sequences, and flat-plate view capture) that share one StateMachine object. Commands
 * and part events only set a start, done or cancel state, and the timer performs the steps.
 * Closing the window is routed through CloseIXMELIX, and Dispose then saves the settings, disposes
 * the parts and destroys the native objects. The licence is read at start and again every 10 to 20
 * minutes, and its result decides whether projects can be saved.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.IO;
using System.Diagnostics;
using System.Globalization;
using System.Drawing;
using System.Drawing.Imaging;
using System.Management;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;
using System.Runtime.Versioning;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using System.Windows.Forms;
using System.Windows.Forms.Integration;
using System.Xml;
using TextBox = System.Windows.Controls.TextBox;

using scan;
using plugin;
using protection;
using v3d;

namespace IXMELIX
{
	internal partial class MainClass : IDisposable
	{
		#region private class / delegate
		/// <summary>
		/// Steps of the calibration state machine in OnTimerCalib. The order of the members
		/// matters: the cancel check there treats every state after StartCalib and before
		/// ProjCalibDone as running, so moving a member changes which states a cancel can
		/// interrupt.
		/// </summary>
		protected enum CalibStatus
		{
			Idle,
			StartCalib,
			WaitBeforeCamCalib,
			CamCalib,
			CamCalibDone,
			WaitBeforeProjCalib,
			ProjCalib,
			ProjCalibDone,
			Cancel,
			AllDone,
		};
		/// <summary>
		/// Steps of the scan state machine in OnTimerScan. As with CalibStatus, the order matters:
		/// states after Start and before TurntableDone count as running and are cancelled by a
		/// pending cancel, and Scanning is left only by OnScanDone.
		/// </summary>
		protected enum ScanStatus
		{
			Idle,
			Start,
			StartScanning,
			StartScanning2,
			StartScanning3,
			Scanning,
			ScanningDone,
			StartTurntable,
			AddToListAndAlignYAngle,
			AddToList,
			Aligning,
			RotatingTurntable,
			TurntableDone,
			AllDone,
			Cancel,
		};
		/// <summary>
		/// Steps of capturing one flat-plate calibration view in OnTimerAddFlatPlateView; this
		/// machine has no cancel check of its own.
		/// </summary>
		protected enum AddFlatPlateViewStatus
		{
			Idle,
			Start,
			WaitBeforeCapture,
			Capture,
			Cancel,
			AllDone,
		};
		/// <summary>
		/// Holds the state shared by the three timer-driven machines: their current states, one
		/// stopwatch with its wait time (StartWait/IsWaitOver), the turntable turns still to do and
		/// the indices recorded for the scans of a turntable sequence. All three machines use the
		/// same stopwatch, so a wait started by one restarts the wait of any other that is waiting.
		/// </summary>
		protected class StateMachine
		{
			public StateMachine()
			{
				m_currentAddFlatPlateViewStatus = AddFlatPlateViewStatus.Idle;
				m_currentCalibStatus = CalibStatus.Idle;
				m_currentScanStatus = ScanStatus.Idle;
				m_waitTime = 0L;
				m_timer = new System.Diagnostics.Stopwatch();
				m_numTurnsToGo = 0;
				// The list is created once and cleared at each turntable sequence start, so
				// callers can keep adding to it without checking for null.
				m_sequenceMeshIDs = new System.Collections.Generic.List<int>();
			}

			public CalibStatus CurrentCalibStatus
			{
				get
				{
					return m_currentCalibStatus;
				}
				set
				{
					m_currentCalibStatus = value;
				}
			}

			public ScanStatus CurrentScanStatus
			{
				get
				{
					return m_currentScanStatus;
				}
				set
				{
					m_currentScanStatus = value;
				}
			}

			public AddFlatPlateViewStatus CurrentAddFlatPlateViewStatus
			{
				get
				{
					return m_currentAddFlatPlateViewStatus;
				}
				set
				{
					m_currentAddFlatPlateViewStatus = value;
				}
			}
			public long WaitTime
			{
				get
				{
					return m_waitTime;
				}
				set
				{
					m_waitTime = value;
				}
			}

			public System.Diagnostics.Stopwatch Timer
			{
				get
				{
					return m_timer;
				}
				set
				{
					m_timer = value;
				}
			}

			public int NumTurnsToGo
			{
				get
				{
					return m_numTurnsToGo;
				}
				set
				{
					m_numTurnsToGo = value;
				}
			}

			public List<int> SequenceMeshIDs
			{
				get
				{
					return m_sequenceMeshIDs;
				}
				set
				{
					m_sequenceMeshIDs = value;
				}

			}

			private CalibStatus m_currentCalibStatus;
			private ScanStatus m_currentScanStatus;
			private AddFlatPlateViewStatus m_currentAddFlatPlateViewStatus;
			private long m_waitTime;
			private System.Diagnostics.Stopwatch m_timer;
			private int m_numTurnsToGo;
			private List<int> m_sequenceMeshIDs;
		};

		/// <summary>
		/// Parsed form of the "-screenshot=" command-line argument: the output file, the region
		/// relative to the main window's client area, the delay in seconds and whether to close
		/// afterwards.
		/// </summary>
		protected class TakeScreenshotGUI
		{
			public String Filename
			{
				get
				{
					return m_filename;
				}
				set
				{
					m_filename = value;
				}
			}
			public System.Drawing.Rectangle Roi
			{
				get
				{
					return m_roi;
				}
				set
				{
					m_roi = value;
				}
			}
			public double WaitTime
			{
				get
				{
					return m_waitTime;
				}
				set
				{
					m_waitTime = value;
				}
			}
			public bool IsAutoClose
			{
				get
				{
                    return m_isAutoClose;
				}
				set
				{
                    m_isAutoClose = value;
				}
			}
			/// <summary>
			/// Splits the parameter string at ';' with empty entries dropped, so an empty field
			/// shifts the ones after it. At least five fields are required, otherwise the result is
			/// null. Numbers that don't parse become 0, and the delay is 5 s when no sixth field is
			/// given. For "shot.png;10;20;300;200;2" the region is x 10, y 20, 300×200 and the
			/// delay 2 s; for "shot.png;;10;20;300;200" the empty field vanishes and the parsed
			/// fields are "10;20;300;200" read as x, y, width, height, delay 0 is not set and the
			/// delay stays 5.
			/// </summary>
			public static TakeScreenshotGUI New(String parameterString)
			{
				String[] paramStrings;
				char[] delimiters = new char[] { ';' };
				TakeScreenshotGUI ret;
				paramStrings = parameterString.Split(delimiters, StringSplitOptions.RemoveEmptyEntries);
				if (paramStrings.Length < 5) return null;
				ret = new TakeScreenshotGUI();
                ret.m_filename = paramStrings[0];
				int x = 0;
				int y = 0;
				int sx = 0;
				int sy = 0;
				if (paramStrings.Length >= 2) Int32.TryParse(paramStrings[1], out x);
				if (paramStrings.Length >= 3) Int32.TryParse(paramStrings[2], out y);
				if (paramStrings.Length >= 4) Int32.TryParse(paramStrings[3], out sx);
				if (paramStrings.Length >= 5) Int32.TryParse(paramStrings[4], out sy);
                ret.m_roi = new System.Drawing.Rectangle(x, y, sx, sy);
				double lt = 5;
				// A sixth field that fails to parse leaves lt at 0, since TryParse writes its out
				// value even on failure, so the screenshot then fires at the first timer tick.
				if (paramStrings.Length >= 6) Double.TryParse(paramStrings[5], out lt);
                ret.m_waitTime = lt;
                // Every parsed argument asks to close the program after the screenshot has been
                // taken.
                ret.m_isAutoClose = true;
				return ret;
			}
            private String m_filename;
            private System.Drawing.Rectangle m_roi;
            private double m_waitTime;
            private bool m_isAutoClose;
		};

		/// <summary>
		/// Product identity from which ReadLicense builds the Reg.ID and the licence file name;
		/// SetD5P fills in the one product this program uses.
		/// </summary>
		public class ExpectedProduct
		{
			public String Name3
			{
				get
				{
					return ebj;
				}
				set
				{
					ebj = value;
				}
			}
			public String Version1
			{
				get
				{
					return ebk;
				}
				set
				{
					ebk = value;
				}
			}
			public String RegID_salt
			{
				get
				{
					return ebl;
				}
				set
				{
					ebl = value;
				}
			}
			public String LicenseFilename
			{
				get
				{
					return ebm;
				}
				set
				{
					ebm = value;
				}
			}

			public void SetD5P()
			{
				ebj = "D5P";
				ebk = "0";
				ebl = "REGID_SALT_PLACEHOLDER";
				ebm = "IXMELIX5_license.lic";
			}
            private String ebj;
            private String ebk;
            private String ebl;
            private String ebm;
		};

		delegate void CloseDelegate();

		#endregion

		#region C# constructor
		/// <summary>
		/// Only the members needed before Run are set here; everything else is created in Run or in
		/// the Loaded handlers, so until then those members are null, which is why ReleaseResources
		/// checks each one.
		/// </summary>
		public unsafe MainClass()
		{
			// initialize members
			m_v3dViewCreated = false;
			m_turntable = null;

			// create state machines
			m_stateMachine = new StateMachine();


			m_keepRunning = true;
		}
		#endregion

		#region start and shutdown
		/// <summary>
		/// WPF windows, the clipboard and the file dialogs require the single-threaded apartment on
		/// the main thread.
		/// </summary>
		[STAThread]
		static void Main(string[] args)
		{
			// Dispose releases the resources once the program has run
			using (MainClass mainClass = new MainClass())
			{
				mainClass.Run(args);
			}
		}

		/// <summary>
		/// Builds everything, shows the main window and runs until m_keepRunning is cleared. The UI
		/// parts are built when the window is loaded (OnLoadedCreateV3dView, OnLoadedCreateUIParts),
		/// and a project given on the command line is loaded after them.
		/// </summary>
		unsafe private void Run(String[] args)
		{
			SplashScreen splashScreen = new SplashScreen();
			splashScreen.Show();
			splashScreen.Refresh();
			// Created first, so that DidDetectApplicationCrash can report a crash of the previous
			// run once the window is shown.
			m_crashDetector = new CrashDetector();

			// "-screenshot=file;x;y;width;height[;waitSeconds]" or a project file
			foreach (String arg in args)
			{
				// A screenshot argument only stores its parameters, and the timer starts after the
				// window is shown. A project file is kept only when it exists and ends in the
				// project extension in any letter case, and it is loaded in OnLoadedCreateUIParts.
				if (arg.StartsWith("-screenshot="))
					m_takeScreenshotGUI = TakeScreenshotGUI.New(arg.Substring("-screenshot=".Length));
				else if (arg.EndsWith(".hp3dscanproj", StringComparison.OrdinalIgnoreCase) && File.Exists(arg))
					m_projectToBeLoaded = Path.GetFullPath(arg);
			}

			// The application resources hold the commands; the settings dialog needs them already.
			System.Windows.Application application = new System.Windows.Application();
			// With explicit shutdown, closing the licence dialog or the main window doesn't end
			// the Application; the program ends only when the frame below returns.
			application.ShutdownMode = ShutdownMode.OnExplicitShutdown;
			application.Resources = (ResourceDictionary)System.Windows.Application.LoadComponent(new Uri("/IXMELIX;component/AppResources.xaml", UriKind.Relative));

			m_settings = new Settings();
			// ReadSettings must run before ReadLicense, which writes m_settingCanSave, and before
			// any handler that reads the setting fields.
			ReadSettings();
			// The console is shown or hidden now and on each later change of the setting, through
			// ShowWindow.
			m_settings.AddSettingChangedEvent("/Settings/Service/*[@title='ShowDebugConsole']", new SettingChangedEventHandler(ShowDebugConsole), true);

			m_mainwnd = (Window)System.Windows.Application.LoadComponent(new Uri("/IXMELIX;component/MainWindow.xaml", UriKind.Relative));
			m_statusBarField1 = (TextBlock)m_mainwnd.FindName("StatusBarField1");
			m_notification = new Notification(m_mainwnd);
			m_language = new Language(m_mainwnd, m_settings);
			UIElement[] uiElementsToDisable = new UIElement[] {
				(UIElement)m_mainwnd.FindName("TopMenuVisible"), (UIElement)m_mainwnd.FindName("ToolbarVisible"),
				(UIElement)m_mainwnd.FindName("LeftSidebarVisible"), (UIElement)m_mainwnd.FindName("RightSidebarVisible") };
			m_progressManager = new GUI.WpfProgressManager(
				(System.Windows.Controls.ProgressBar)m_mainwnd.FindName("ProgressBar"),
				(System.Windows.Controls.Button)m_mainwnd.FindName("CancelButton"),
				m_mainwnd, uiElementsToDisable);

			// Must precede the VersionUpdate created below, which takes m_lfd.regId.
			ReadLicense();

			// scanner devices
			m_sls = StructuredLightScanner.Create();
			m_hwSetup = HardwareSetup.Create();
			m_sysListener = new SystemListener(m_mainwnd);
			// Sleep and device removal set a pending cancel that the state machines act on at
			// their next tick, and waking up reconnects the turntable.
			m_sysListener.OnSleep += OnSleep;
			m_sysListener.OnWakeup += OnWakeup;
			m_sysListener.OnStageRemoved += OnStageRemoved;
			m_sysListener.OnCameraRemoved += OnCameraRemoved;

			// Needs the main window's resources, because each command is looked up there by name.
			AddCommandBindings();

			// the menu, toolbar and sidebars are named like the settings that show them
			m_settings.AddSettingChangedEvent("/Settings/MainWindow/*[contains(@title,'Visible')]", new SettingChangedEventHandler(OnVisibleChanged), true);
			// Each ActiveUIPart menu item's check mark is two-way tied to its setting, which
			// ActiveUIPartChanged then keeps mutually exclusive.
			foreach (String part in new String[] { "Setup", "StructuredLight", "ShapeFusion" })
			{
				m_settings.SetBinding((DependencyObject)m_mainwnd.FindName("ActiveUIPart_" + part), System.Windows.Controls.MenuItem.IsCheckedProperty, "/Settings/ActiveUIPart/*[@title='" + part + "']/@value");
			}
			// the measuring results show in the text blocks named like their settings
			foreach (XmlElement setting in m_settings.GetXmlDocument().SelectNodes("/Settings/Measure//*[@value]"))
			{
				TextBlock textBlock = m_mainwnd.FindName(setting.GetAttribute("title")) as TextBlock;
				if (textBlock != null)
					m_settings.SetBinding(textBlock, TextBlock.TextProperty, "/Settings/Measure//*[@title='" + setting.GetAttribute("title") + "']/@value");
			}

			// Loaded handlers run in this order: 3D view, UI parts, then an update of the cameras
			// known by then
			m_mainwnd.Loaded += new RoutedEventHandler(OnLoadedCreateV3dView);
			m_mainwnd.Loaded += new RoutedEventHandler(OnLoadedCreateUIParts);
			m_mainwnd.Loaded += new RoutedEventHandler(OnLoadedAlreadyRunning);
			m_mainwnd.StateChanged += new EventHandler(OnWindowStateChanged);
			m_mainwnd.Closing += new CancelEventHandler(OnClosing);

			m_trayIcon = new TrayIcon(m_mainwnd);
			m_trayIcon.Visible = true;
			m_versionUpdate = new VersionUpdate(m_mainwnd, m_notification, m_settings, m_lfd.regId);
			m_versionUpdate.CheckVersion();

			// Starts before the window is loaded; OnDispatcherTimer returns at once until the UI
			// parts exist.
			m_dispatcherTimer = new DispatcherTimer();
			m_dispatcherTimer.Interval = TimeSpan.FromMilliseconds(100);
			m_dispatcherTimer.Tick += new EventHandler(OnDispatcherTimer);
			m_dispatcherTimer.Start();

			// The licence agreement is asked for until it is accepted; without it the program ends.
			BoolSetting licenseAgreementAccepted = m_settings.GetScopeSetting("/Settings/Licensing/*[@title='LicenseAgreementAccepted']");
			// Asked on each start until accepted; acceptance is stored in the settings and saved
			// with the user settings.
			if (!licenseAgreementAccepted.Value)
			{
				String agreementText = "<StackPanel Margin='16'>" +
					"<TextBlock Text='_l10n_LicenseAgreement_Text_n01l_' TextWrapping='Wrap' MaxWidth='400' Margin='0,0,0,16'/>" +
					"<Button Content='Accept' HorizontalAlignment='Right' MinWidth='80' IsDefault='True' Command='{DynamicResource AcceptLicenseAgreement}'/>" +
					"</StackPanel>";
				Window agreementWindow = null;
				CommandBinding acceptBinding = new CommandBinding((RoutedCommand)m_mainwnd.FindResource("AcceptLicenseAgreement"), AcceptLicenseAgreement);
				// The dialog result is nullable, so closing the dialog without pressing Accept
				// counts as refusal, just as false does.
				licenseAgreementAccepted.Value = MessageDialog.Show(ref agreementWindow, "IXMELIX", agreementText.Localize(m_mainwnd.Resources), null, true, false, acceptBinding) == true;
				if (!licenseAgreementAccepted.Value)
				{
					// CloseIXMELIX stops the timer and clears m_keepRunning, so the frame is never
					// pushed and Main's using block goes straight to Dispose.
					CloseIXMELIX(null, null);
					return;
				}
			}

			// Restores the window state saved by OnWindowStateChanged as an int.
			m_mainwnd.WindowState = (WindowState)m_settingWindowState.Value;
			m_mainwnd.Show();
			if (m_takeScreenshotGUI != null)
				StartScreenshotTimer();
			if (m_crashDetector.DidDetectApplicationCrash())
				m_notification.Show("_l10n_Warning_ApplicationCrash_n01l_", "IXMELIX", Notification.Type.Warning);

			// The window's messages run in this frame until m_keepRunning is cleared.
			DispatcherFrame frame = new DispatcherFrame();
			// Every 100 ms at Background priority the frame is told whether to continue; once
			// m_keepRunning is false, PushFrame returns after the current messages.
			DispatcherTimer keepRunningCheck = new DispatcherTimer(TimeSpan.FromMilliseconds(100), DispatcherPriority.Background,
				delegate { frame.Continue = m_keepRunning; }, m_mainwnd.Dispatcher);
			Dispatcher.PushFrame(frame);
			keepRunningCheck.Stop();

			// an update accepted by StartAutoUpdate is downloaded and started now
			m_versionUpdate.PerformVersionUpdate(m_language);
		}

		/// <summary>
		/// The setting fields of this class (the others are read by the parts themselves).
		/// </summary>
		private void ReadSettings()
		{
			// Each field receives the setting object for its path, not a copied value, so reading
			// .Value later always yields the current setting and writing it updates the settings
			// and their bindings.
			Settings s = m_settings;
			m_isActive_HardwareSetup = s.GetScopeSetting("/Settings/ActiveUIPart/*[@title='Setup']");
			m_isActive_StructuredLight = s.GetScopeSetting("/Settings/ActiveUIPart/*[@title='StructuredLight']");
			m_isActive_ShapeFusion = s.GetScopeSetting("/Settings/ActiveUIPart/*[@title='ShapeFusion']");
			m_isActive_ScanView = s.GetScopeSetting("/Settings/ViewForScanning/*[@title='IsActive']");
			m_isActive_ShapeFusionView = s.GetScopeSetting("/Settings/ViewForShapeFusion/*[@title='IsActive']");
			m_settingAutoView = s.GetScopeSetting("/Settings/View3D/*[@title='AutoView']");
			m_settingEnableTexturing = s.GetScopeSetting("/Settings/SetupType/*[@title='EnableTexturing']");
			m_settingAutoGrabTexture = s.GetScopeSetting("/Settings/Scan/*[@title='AutoGrabTexture']");
			m_settingScanMode = s.GetAttributeSetting("/Settings/Scan/*[@title='ScanMode']");
			m_settingSequenceMotionType = s.GetAttributeSetting("/Settings/Scan/*[@title='SequenceMotionType']");
			m_settingAutoNextScan = s.GetScopeSetting("/Settings/Scan/*[@title='AutoNextScan']");
			m_settingBackgroundRemovalEnabled = s.GetScopeSetting("/Settings/BackgroundRemoval/*[@title='BackgroundRemovalEnabled']");
			m_settingExtendedView = s.GetScopeSetting("/Settings/StructuredLight/ResultFiltering/*[@title='ExtendedView']");
			m_statusPrefix = s.GetAttributeSetting("/Settings/Scan/Status/*[@title='StatusPrefix']");
			m_settingIsCurrentlyScanning = s.GetScopeSetting("/Settings/Scan/Status/*[@title='IsCurrentlyScanning']");
			m_settingIsCurrentlyCalibrating = s.GetScopeSetting("/Settings/Scan/Status/*[@title='IsCurrentlyCalibrating']");
			m_statusScanSequenceInProgress = s.GetScopeSetting("/Settings/Scan/Status/*[@title='IsScanSequenceInProgress']");
			m_statusGrabberIsRunning = s.GetScopeSetting("/Settings/Cameras/Camera1/*[@title='GrabberIsRunning']");
			m_settingTurntableConnected = s.GetScopeSetting("/Settings/SetupType/*[@title='TurntableConnected']");
			m_settingTurntableInitActive = s.GetScopeSetting("/Settings/Turntable/*[@title='InitActive']");
			m_settingTurntableInitProgress = s.GetValueSetting("/Settings/Turntable/*[@title='InitProgress']");
			m_settingTurntableNumberOfScans = s.GetNodeSetting("/Settings/Turntable/*[@title='NumberOfScans']");
			m_settingTurntableTotalScanAngle = s.GetNodeSetting("/Settings/Turntable/*[@title='TotalScanAngle']");
			m_settingTurntableRotationAngleText = s.GetAttributeSetting("/Settings/Turntable/*[@title='RotationAngleText']");
			m_settingTurntableRotationAngle = s.GetValueSetting("/Settings/Turntable/*[@title='RotationAngle']");
			m_settingTurntableTilted = s.GetScopeSetting("/Settings/Turntable/*[@title='Tilted']");
			m_settingTurntableTiltAvailable = s.GetScopeSetting("/Settings/Turntable/*[@title='TiltAvailable']");
			m_settingCanSave = s.GetScopeSetting("/Settings/Licensing/*[@title='CanSave']");
			m_settingUpdateAvailable = s.GetScopeSetting("/Settings/Service/*[@title='UpdateAvailable']");
			m_settingWindowState = s.GetNodeSetting("/Settings/MainWindow/*[@title='WindowState']");
			m_settingPreventProcessorIdleState = s.GetScopeSetting("/Settings/Cameras/*[@title='PreventProcessorIdleState']");
			m_settingLeftSidebarVisible = s.GetScopeSetting("/Settings/MainWindow/*[@title='LeftSidebarVisible']");
			m_settingRightSidebarVisible = s.GetScopeSetting("/Settings/MainWindow/*[@title='RightSidebarVisible']");
			m_settingTopMenuVisible = s.GetScopeSetting("/Settings/MainWindow/*[@title='TopMenuVisible']");
			m_settingToolbarVisible = s.GetScopeSetting("/Settings/MainWindow/*[@title='ToolbarVisible']");
			m_settingProjectDir = s.GetAttributeSetting("/Settings/Project/*[@title='ProjectDir']");
			m_settingProjectName = s.GetAttributeSetting("/Settings/Project/*[@title='ProjectName']");
			m_settingUseSingleProjectFile = s.GetScopeSetting("/Settings/Project/*[@title='UseSingleProjectFile']");
			m_settingProjectHasUnsavedChanges = s.GetScopeSetting("/Settings/Project/*[@title='ProjectHasUnsavedChanges']");
		}

		/// <summary>
		/// The Reg.ID is made of the expected product and this machine's name; the licence file
		/// lies in the program folder. m_lfd exists before the file is read, so that a failure
		/// can be noted in it.
		/// </summary>
		private void ReadLicense()
		{
			// The Reg.ID is the product name and version followed by a ten-digit number taken from
			// the first four bytes of a SHA-256 hash over the machine name and salt, read in the
			// machine's byte order. If those bytes read as 42, the Reg.ID is "D5P-0-0000000042".
			// The same machine therefore always gets the same Reg.ID.
			ExpectedProduct product = new ExpectedProduct();
			product.SetD5P();
			byte[] hash = System.Security.Cryptography.SHA256.Create().ComputeHash(System.Text.Encoding.UTF8.GetBytes(Environment.MachineName + product.RegID_salt));
			String regId = String.Format("{0}-{1}-{2:D10}", product.Name3, product.Version1, BitConverter.ToUInt32(hash, 0));
			// A licence-less data object is set first, so that the catch in ReadLicenseFile can
			// record its message even when the wrapper never returns.
			m_lfd = new LicensedFunctionsData(regId);
			ReadLicenseFile(AppDomain.CurrentDomain.BaseDirectory + product.LicenseFilename, regId);
			// Saving is allowed only if the licence is valid, version 4.1 or later; this
			// overwrites whatever ReadLicenseFile set.
			m_settingCanSave.Value = m_lfd.isOk;
		}

		private void AddCommandBinding(String commandName, ExecutedRoutedEventHandler executed, CanExecuteRoutedEventHandler canExecute)
		{
			// The command is looked up by its resource key in the main window, and FindResource
			// throws when the key is missing. A binding with no CanExecute handler leaves its
			// command enabled.
			m_mainwnd.CommandBindings.Add(new CommandBinding((RoutedCommand)m_mainwnd.FindResource(commandName), executed, canExecute));
		}

		private void AddCommandBindings()
		{
			// Only SaveProject, StartAutoUpdate, StartScan and RecalibrateProjector have
			// CanExecute handlers.
			AddCommandBinding("CloseIXMELIX", CloseIXMELIX, null);
			AddCommandBinding("ShowMenus", ShowMenus, null);
			AddCommandBinding("HideMenus", HideMenus, null);
			AddCommandBinding("GetHelp", GetHelp, null);
			AddCommandBinding("RestoreNumericUpDownValue", RestoreNumericUpDownValue, null);
			AddCommandBinding("ClearProject", ClearProject, null);
			AddCommandBinding("LoadProject", LoadProject, null);
			AddCommandBinding("SaveProject", SaveProject, CanSaveProject);
			AddCommandBinding("SaveProjectAs", SaveProjectAs, null);
			AddCommandBinding("OpenAdvancedSettings", OpenAdvancedSettings, null);
			AddCommandBinding("StartAutoUpdate", StartAutoUpdate, CanStartAutoUpdate);
			AddCommandBinding("OpenWebPage", OpenWebPage, null);
			AddCommandBinding("StartProcessAbs", StartProcessAbs, null);
			AddCommandBinding("StartProcessRel", StartProcessRel, null);
			AddCommandBinding("ShowThirdPartyLicenses", ShowThirdPartyLicenses, null);
			AddCommandBinding("TakeScreenshot", TakeScreenshot, null);
			AddCommandBinding("StopTools", StopTools, null);
			AddCommandBinding("SelectTool", SelectTool, null);
			AddCommandBinding("ShowInfoDialog", ShowInfoDialog, null);
			AddCommandBinding("ShowLicenseInfo", ShowLicenseInfo, null);
			AddCommandBinding("SetLanguage", SetLanguage, null);
			AddCommandBinding("ScanErase", ScanErase, null);
			AddCommandBinding("EraseTexture", EraseTexture, null);
			AddCommandBinding("ScanAddToFusion", ScanAddToFusion, null);
			AddCommandBinding("StartScan", StartScan, CanStartScan);
			AddCommandBinding("AddCalibrationView", AddCalibrationView, null);
			AddCommandBinding("CalibrateCamera", CalibrateCamera, null);
			AddCommandBinding("RecalibrateProjector", RecalibrateProjector, CanRecalibrateProjector);
		}

		/// <summary>
		/// Shows or hides the element named like the changed MainWindow setting.
		/// </summary>
		private void OnVisibleChanged(object sender, SettingChangedEventArgs e)
		{
			// The setting's title is the element's name; "true" in any letter case shows the
			// element and any other value collapses it, and titles with no element of that name
			// are ignored.
			UIElement element = m_mainwnd.FindName(e.title) as UIElement;
			if (element != null)
				element.Visibility = (e.value.ToLowerInvariant() == "true") ? Visibility.Visible : Visibility.Collapsed;
		}

		/// <summary>
		/// Closing the window goes the way of the CloseIXMELIX command; the window really closes
		/// only after the loop has ended.
		/// </summary>
		private void OnClosing(object sender, CancelEventArgs e)
		{
			// While the program is running, closing is refused and turned into CloseIXMELIX, which
			// ends the frame. ReleaseResources clears m_keepRunning before it calls Close, so that
			// later close goes through.
			if (m_keepRunning)
			{
				e.Cancel = true;
				GUI.NativeMethods.SendCommand(m_mainwnd, "CloseIXMELIX");
			}
		}

		/// <summary>
		/// Saves the user settings, disposes the parts and destroys the native objects.
		/// </summary>
		unsafe private void ReleaseResources()
		{
			// Cleared first so that the m_mainwnd.Close below isn't cancelled by OnClosing.
			m_keepRunning = false;
			m_dispatcherTimer?.Stop();
			// The user settings are saved before the parts are disposed, while every setting
			// object is still intact.
			m_settings?.SaveUserSettings();
			m_trayIcon?.Dispose();
			m_versionUpdate?.Dispose();
			m_scanView?.Dispose();
			m_structuredLightUI?.Dispose();
			m_shapeFusionUI?.Dispose();
			m_progressManager?.Dispose();
			m_slPatternWindow?.Close();
			m_mainwnd?.Close();
			// Destroys the turntable motor if one exists; the scanner and hardware setup follow,
			// after the UI parts that use them have gone.
			UpdateTurntablePlugin(false);
			if (m_sls != null)
				StructuredLightScanner.Destroy(m_sls);
			m_sls = null;
			if (m_hwSetup != null)
				HardwareSetup.Destroy(m_hwSetup);
			m_hwSetup = null;
			m_crashDetector?.Dispose();
		}
		#endregion

		#region private methods
		/// <summary>
		/// Appends a Profile element with title, product and lock flag under HardwareSetupProfiles,
		/// unless a profile with that title already exists. The flag is stored as "True" or
		/// "False", the form bool.ToString gives.
		/// </summary>
		private void AddHardwareProfileEntry(String title, String product, bool camPropertiesLocked)
		{
			XmlDocument xd = m_settings.GetXmlDocument();
			XmlElement newProfile = xd.CreateElement("Profile");

			XmlAttribute title_attribute = xd.CreateAttribute("title");
			title_attribute.Value = title;
			newProfile.Attributes.Append(title_attribute);

			XmlAttribute product_attribute = xd.CreateAttribute("product");
			product_attribute.Value = product;
			newProfile.Attributes.Append(product_attribute);

			XmlAttribute camPropertiesLocked_attribute = xd.CreateAttribute("camPropertiesLocked");
			camPropertiesLocked_attribute.Value = camPropertiesLocked.ToString();
			newProfile.Attributes.Append(camPropertiesLocked_attribute);

			XmlNode profilesNode = xd.SelectSingleNode("/Settings/HardwareSetupProfiles");
			if (profilesNode.SelectNodes("Profile[@title='" + title + "']").Count == 0)
			{
				profilesNode.AppendChild(newProfile);
			}
		}

		private void ReadLicenseFile(	String licensePath,
										String regId )
		{
			try
			{
                // A Reg.ID that equals any entry here is refused before the licence file is read;
                // the exception is caught below, so its message becomes the status text.
                String[] licenseKeys = new String[]{
                    
                    "YUD4P00123C5EE1F77C1BEE6F9280B3053480196413FEADB1F191CFD31C9F05B0B",
                    "YCD4P007A88BED3EFAD4F6BD24E73ED9E521DF423986AD3398B6998D542558025C",
                    "YCD4P007448C20E1AECCB63F2DA75E1BB6E5AD5883E462A74F38E2A3BEDED67E59",
                    "YCD4P007C171A08BBE0E49A2DB616A5E18ED1B760070FA01B49485A817428C75B6",
                    "YCD4P0074719F3512BEDD4D13C70C5C0EAF76C4E27D74382F2864EA9B1BD57D202"
                    };

                if( Array.IndexOf(licenseKeys, regId) >= 0)
                {
                    throw new Exception("License Error B");
                }

				// On success the wrapper returns a new data object that replaces the one from
				// ReadLicense; the licence is checked against this Reg.ID and the key file in the
				// program folder.
				m_lfd = LicensedFunctionsWrapper.ReadLicenseFile(
					regId, licensePath, AppDomain.CurrentDomain.BaseDirectory + "puk.dat");
				if (m_lfd.isOk)
				{
					double licVer_ = (double)LicensedFunctionsWrapper.ExecuteFunction(
						m_lfd,
						"LicensedFunctions",
						"LicenseInfo",
						"GetLicenseVersion",
						true,
						null);
					double licVer = licVer_;
					Console.WriteLine("Found valid license file. License version " + licVer.ToString(System.Globalization.CultureInfo.InvariantCulture));

					// A valid file with version 4.0 is marked as needing an update and isOk is
					// cleared, so ReadLicense then turns saving off; 4.1 and later counts as OK.
					if (licVer >= 4.1)
					{
						m_settingCanSave.Value = true;
						m_lfd.licenseStatusString = "_l10n_License_Status_OK_n01l_";
					} else
					{
						m_lfd.licenseStatusString = "_l10n_License_Status_UpdateNeeded_n01l_";
						m_lfd.isOk = false;
					}
				}
			}
			catch (Exception ex)
			{
                // Any failure, including the refused Reg.ID, keeps the current m_lfd and shows the
                // exception message as its licence status.
                Console.WriteLine("License error: " + ex.Message);
                m_lfd.licenseStatusString = ex.Message;
			}
		}

		private void OnLoadedCreateV3dView(object sender, RoutedEventArgs e)
		{
			WindowsFormsHost v3dViewHost = (WindowsFormsHost)m_mainwnd.FindName("V3dViewHost");
			// The creation handler is attached before InitializeComponent, so the event raised
			// when the client window is created is caught.
			m_v3dView = new V3dView(false);
			m_v3dView.ClientWndCreated += new ClientWndCreatedHandler(OnClientWndCreated);
			m_v3dView.InitializeComponent();
			v3dViewHost.Child = m_v3dView;
		}

		private void OnClientWndCreated(object sender)
		{
			// From here on, the view is told when the application is activated or deactivated.
			m_v3dViewCreated = true;

			m_mainwnd.Activated += new System.EventHandler(m_v3dView.OnApplicationActivated);
			m_mainwnd.Deactivated += new System.EventHandler(m_v3dView.OnApplicationDeactivated);
		}

		/// <summary>
		/// Builds the UI parts in the order their constructors need: pattern window, camera UI,
		/// hardware setup UI, fusion UI, the structured light UI (which takes the fusion UI) and
		/// the scan view (which takes the structured light UI). Setting handlers are registered
		/// only after all parts exist, and a project from the command line is loaded last.
		/// </summary>
		unsafe private void OnLoadedCreateUIParts(object sender, RoutedEventArgs e)
		{
			System.Windows.Forms.Timer dispatchTimer = new System.Windows.Forms.Timer();
			m_slPatternWindow = new SLPatternWindow(m_mainwnd, m_notification);
			m_cameraUI2 = new CameraUI2(m_mainwnd, m_settings, m_notification, m_slPatternWindow, m_sls);
			m_hwSetupUI = new HwSetupUI(m_mainwnd, m_settings, m_notification, m_cameraUI2, m_slPatternWindow, m_sls, m_hwSetup, m_progressManager, m_sysListener);
			m_shapeFusionUI = new MeasureUI(m_mainwnd, m_settings, m_progressManager, m_notification, m_v3dView);
			m_shapeFusionUI.Initialize();

			// check this before updating license data to make it non-clickable on elements other than view controls in license trial
			m_isActive_ScanView.Value = true;
            m_shapeFusionUI.SetLicenseData(m_lfd);

			m_structuredLightUI = new StructuredLightUI(m_mainwnd, m_settings, m_sls, m_hwSetup, m_shapeFusionUI, m_slPatternWindow, m_progressManager, m_notification);
			m_scanView = new ScanView(m_mainwnd, m_settings, m_v3dView, m_structuredLightUI, m_notification);
			m_cameraUI2.Set3DCameraImageView(m_scanView.GetCameraImageView());

			m_hwSetupUI.OnLoaded(sender, e);

			m_scanView.ShowLive(sender, null);

			// The two events end the waiting states of the machines: OnProjCalibDone ends
			// ProjCalib and OnScanDone ends Scanning.
			m_structuredLightUI.CalibDone += new CalibDoneEventHandler(OnProjCalibDone);
			m_structuredLightUI.ScanDone += new ScanDoneEventHandler(OnScanDone);

			// add setting changed handlers
			m_settings.AddSettingChangedEvent("/Settings/ActiveUIPart//*", new SettingChangedEventHandler(ActiveUIPartChanged), true);

			m_settings.AddSettingChangedEvent("/Settings/Turntable/*[@title='NumberOfScans']", new SettingChangedEventHandler(OnTurntableParamsChanged), true);
			m_settings.AddSettingChangedEvent("/Settings/Turntable/*[@title='TotalScanAngle']", new SettingChangedEventHandler(OnTurntableParamsChanged), true);
			m_settings.AddSettingChangedEvent("/Settings/Turntable/*[@title='Tilted']", new SettingChangedEventHandler(OnTurntableTiltedChanged), false);
			m_settings.AddSettingChangedEvent("/Settings/SetupType/*[@title='TurntableConnected']", new SettingChangedEventHandler(EnableTurntable), true);

			m_settings.AddSettingChangedEvent("/Settings/Scan/*[@title='ScanMode']", new SettingChangedEventHandler(OnScanModeChanged), true);

			m_settings.AddSettingChangedEvent("/Settings/Cameras/*[@title='PreventProcessorIdleState']", new SettingChangedEventHandler(PreventProcessorIdleState_Changed), false);

			m_settings.AddSettingChangedEvent("/Settings/HardwareSetup/*[@title='CurrentProfile']", new SettingChangedEventHandler(OnProfileChosen), true);

			// The default profile is chosen only on the first start, when no user settings file
			// exists yet; choosing it fires OnProfileChosen, which was registered just above.
			bool isSprout = m_hwSetupUI?.IsSprout() ?? false;
			if (isSprout)
				LoadSproutDefaultProfile();

			m_scripter = new Scripter(m_mainwnd, m_settings, m_progressManager, m_notification);

			// The licence is read again after a random interval of 10 to 20 minutes, repeating;
			// NextDouble 0.5 gives (10 + 5) × 60 × 1000 = 900000 ms, i.e. 15 minutes.
			dispatchTimer.Interval = System.Convert.ToInt32((10 + 10 * (new System.Random().NextDouble())) * 60 * 1000);
			dispatchTimer.Tick += new EventHandler(CP_CLV);
			dispatchTimer.Start();
			
			if (!String.IsNullOrEmpty(m_projectToBeLoaded))
			{
				// LoadProject uses and clears m_projectToBeLoaded, so no file dialog is shown.
				LoadProject(this, null);
			}

			m_structuredLightUI.ProjectSetupPattern();
		}

		private void LoadSproutDefaultProfile() {
			// Writes the CurrentProfile setting only when no user settings exist, so a profile the
			// user picked before is kept.
			if(m_mainwnd != null && m_settings != null && !m_settings.UserSettingsFileExists()) {
				m_settings.GetAttributeSetting("/Settings/HardwareSetup/*[@title='CurrentProfile']").Value = "Sprout by IXVEVO";
			}			
		}

		private void OnLoadedAlreadyRunning(object sender, RoutedEventArgs e)
		{
			m_hwSetupUI.OnTimer();	// call to update known cameras
		}

		private void OnWindowStateChanged(object sender, System.EventArgs e)
		{
			// The saved state is restored in Run at the next start.
			m_settingWindowState.Value = (int)m_mainwnd.WindowState;
		}

		private void CloseIXMELIX(object sender, ExecutedRoutedEventArgs e)
		{
			// The window isn't closed here: the frame in Run sees the cleared flag within 100 ms,
			// and Main's Dispose then closes it in ReleaseResources.
			m_dispatcherTimer.Stop();
			m_keepRunning = false;
		}

		/// <summary>
		/// Each setting change reaches OnVisibleChanged, which shows the element of the same name.
		/// </summary>
		private void ShowMenus(object sender, ExecutedRoutedEventArgs e)
		{
			m_settingLeftSidebarVisible.Value = true;
			m_settingRightSidebarVisible.Value = true;
			m_settingTopMenuVisible.Value = true;
			m_settingToolbarVisible.Value = true;
		}

		private void HideMenus(object sender, ExecutedRoutedEventArgs e)
		{
			m_settingLeftSidebarVisible.Value = false;
			m_settingRightSidebarVisible.Value = false;
			m_settingTopMenuVisible.Value = false;
			m_settingToolbarVisible.Value = false;
		}

		/// <summary>
		/// May be called from any thread; off the UI thread the call is posted back to the
		/// dispatcher asynchronously. The text is the status prefix, a space and the localized
		/// text, so an empty text leaves only the prefix.
		/// </summary>
		private void SetStatusText(String newText)
		{
			if (m_mainwnd != null)
			{
				if (!m_mainwnd.Dispatcher.CheckAccess())
				{
					m_mainwnd.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new MainWindow_SetStatusText_Delegate(SetStatusText), newText);
				}
				else
				{
					m_statusBarField1.Text = m_statusPrefix.Value + " " + newText.Localize(m_mainwnd.Resources);
				}
			}
		}

		private void GetHelp(object sender, ExecutedRoutedEventArgs e)
		{
			// A source with a tooltip is looked up in the group-to-topic table, and a tooltip that
			// isn't in it sets topic to null.
			String topic = "";
			FrameworkElement feSource = e.Source as FrameworkElement;
			if (feSource != null)
			{
				if (feSource.ToolTip != null)
				{
					topic = feSource.ToolTip.ToString();
					Dictionary<String, String> helpTopicMapping = new Dictionary<String, String>();
					helpTopicMapping.Add("Group_A-B-Distances", "a-b-distances");
					helpTopicMapping.Add("Group_Alignment", "alignment");
					helpTopicMapping.Add("Group_Calibration", "calibration");
					helpTopicMapping.Add("Group_CameraControl", "camera-control");
					helpTopicMapping.Add("Group_CameraSetup", "camera-setup");
					helpTopicMapping.Add("Group_Cleaning", "cleaning");
					helpTopicMapping.Add("Group_Comparison", "comparison");
					helpTopicMapping.Add("Group_Fusion", "fusion");
					helpTopicMapping.Add("Group_FusionResult", "fusion-result");
					helpTopicMapping.Add("Group_HardwareSetup", "hardware-setup");
					helpTopicMapping.Add("Group_PatternParametersForSLS", "pattern-parameters");
					helpTopicMapping.Add("Group_Project", "project");
					helpTopicMapping.Add("Group_ProjectorControl", "projector-control");
					helpTopicMapping.Add("Group_ProjectorSetup", "projector-setup");
					helpTopicMapping.Add("Group_ScanList", "scan-list");
					helpTopicMapping.Add("Group_ScanResult", "scan-result");
					helpTopicMapping.Add("Group_SetupType", "setup-type");
					helpTopicMapping.Add("Group_StructuredLightScanning", "structured-light-scanning");
					helpTopicMapping.Add("Group_Texturing", "texturing");
					helpTopicMapping.TryGetValue(feSource.ToolTip.ToString(), out topic);
				}
			}
			OpenWebPage("http://www.hp.example/go/HP3DSWProV5manual");
		}

		private void GetHelp(string topic)
		{
			OpenWebPage("http://www.hp.example/go/HP3DSWProV5manual");
		}

		/// <summary>
		/// The parameter is the control whose direct visual children are searched; the text of the
		/// TextBox named "value" is copied into the one named "ValueTextBox" and pushed to its
		/// binding source. Nothing happens if either box is missing, and with several of the same
		/// name the last one wins.
		/// </summary>
		private void RestoreNumericUpDownValue(object sender, ExecutedRoutedEventArgs e)
		{
			Visual vw = e.Parameter as Visual;
			if (vw != null)
			{
				TextBox sourceTextBox = null;
				TextBox targetTextBox = null;
				int count = VisualTreeHelper.GetChildrenCount(vw);
				for (int i = 0; i < count; i++)
				{
					TextBox childTextBox = VisualTreeHelper.GetChild(vw, i) as TextBox;
					if (childTextBox != null)
					{
						if (childTextBox.Name == "value")
						{
							sourceTextBox = childTextBox;
						}
						if (childTextBox.Name == "ValueTextBox")
						{
							targetTextBox = childTextBox;
						}
					}
				}

				if (sourceTextBox != null && targetTextBox != null)
				{
					targetTextBox.Text = sourceTextBox.Text;
					targetTextBox.GetBindingExpression(TextBox.TextProperty).UpdateSource();
				}
			}
		}

		private void ClearProject(object sender, ExecutedRoutedEventArgs e)
		{
			ClearProject("_l10n_Project_BnClear_Text_n01l_");
		}

		/// <summary>
		/// Returns false only when there are unsaved changes and the user chooses Cancel (button
		/// 0); otherwise the project is cleared and the name emptied, which disables SaveProject.
		/// </summary>
		private bool ClearProject(String title)
		{
			if (m_shapeFusionUI.Project_CheckUnsavedChanges())
			{
				m_notification.SetMessage("_l10n_Project_DiscardChanges_n01l_", title, Notification.Type.Info, 1, 0);
				m_notification.SetButton("_l10n_Cancel_n01l_", 0);
				m_notification.SetButton("_l10n_Discard_n01l_", 1);

				if (m_notification.Show() == 0)
					return false;
			}

			m_shapeFusionUI.Project_Clear();
			m_settingProjectName.Value = "";
			return true;
		}

		/// <summary>
		/// Runs on the progress worker; an empty name leaves Result unchanged, and
		/// LoadProject_AfterWork checks it afterwards.
		/// </summary>
		private void LoadProject_DoWork(object sender, DoWorkEventArgs e)
		{
			String pname = e.Argument as String;
			if (!String.IsNullOrEmpty(pname))
			{
				m_progressManager.Result = (int)m_shapeFusionUI.Project_LoadFromFile(pname);
			}
		}

		private void CanSaveProject(object sender, CanExecuteRoutedEventArgs e)
		{
			// A project that has no name (after clearing or after a failed load) can't be saved
			// directly.
			e.CanExecute = !String.IsNullOrEmpty(m_settingProjectName.Value);
		}

		/// <summary>
		/// Saving is allowed only with a valid licence. Without a project name this becomes
		/// SaveProjectAs, otherwise the file is the project folder plus the name and extension,
		/// e.g. folder "D:\Scans" and name "cup" give "D:\Scans\cup.hp3dscanproj".
		/// </summary>
		private void SaveProject(object sender, ExecutedRoutedEventArgs e)
		{
			LicensedFunctionsData lfd = m_lfd;
			if (lfd != null && lfd.isOk)
			{
				if (String.IsNullOrEmpty(m_settingProjectName.Value)) {
					SaveProjectAs(sender, e);
				} else {
					String pname = m_settingProjectDir.Value + @"\" + m_settingProjectName.Value + ".hp3dscanproj";
					// The progress bar gets one step per project object plus one.
					int numObjects = m_shapeFusionUI.Project_GetObjectCount() + 1;
					Console.WriteLine("Saving project to {0}...", pname);
					m_statusBarField1.Text = "_l10n_Project_Save_Status_n01l_".Localize(m_mainwnd.Resources);
					m_progressManager.StartProgressCout(new DoWorkEventHandler(SaveProject_DoWork), pname, 62, numObjects, false, new RunWorkerCompletedEventHandler(SaveProject_AfterWork));
				}
			}
			else
			{
				m_notification.Show("_l10n_Error_Save_LicenseProblem_n01l_", "_l10n_Title_Save_n01l_", Notification.Type.Error);
			}
		}

		/// <summary>
		/// Also requires a valid licence. The dialog starts in the last project folder with the
		/// current name, and the chosen folder and name become the project's folder and name before
		/// saving, even if the save then fails.
		/// </summary>
		private void SaveProjectAs(object sender, ExecutedRoutedEventArgs e)
		{
			LicensedFunctionsData lfd = m_lfd;
			if (lfd != null && lfd.isOk)
			{
				System.Windows.Forms.SaveFileDialog saveFileDialog = new System.Windows.Forms.SaveFileDialog();

				if (!String.IsNullOrEmpty(m_settingProjectDir.Value))
				{
					saveFileDialog.InitialDirectory = m_settingProjectDir.Value;
				}

				if (!String.IsNullOrEmpty(m_settingProjectName.Value))
				{
					saveFileDialog.FileName = m_settingProjectName.Value + ".hp3dscanproj";
				}

				saveFileDialog.Title = "_l10n_Project_BnSave_Text_n01l_".Localize(m_mainwnd.Resources);
				saveFileDialog.DefaultExt = ".hp3dscanproj";
				saveFileDialog.Filter = "IXVEVO 3D Scan Project File (*.hp3dscanproj)|*.hp3dscanproj";

				if (DialogResult.OK == saveFileDialog.ShowDialog())
				{
					m_settingProjectDir.Value = Path.GetDirectoryName(saveFileDialog.FileName);
					m_settingProjectName.Value = Path.GetFileNameWithoutExtension(saveFileDialog.FileName);
					int numObjects = m_shapeFusionUI.Project_GetObjectCount() + 1;

					Console.WriteLine("Saving project to {0}...", saveFileDialog.FileName);
					m_statusBarField1.Text = "_l10n_Project_Save_Status_n01l_".Localize(m_mainwnd.Resources);
					m_progressManager.StartProgressCout(new DoWorkEventHandler(SaveProject_DoWork), saveFileDialog.FileName, 62, numObjects, false, new RunWorkerCompletedEventHandler(SaveProject_AfterWork));
				}
			}
			else
			{
				m_notification.Show("_l10n_Error_Save_LicenseProblem_n01l_", "_l10n_Title_Save_n01l_", Notification.Type.Error);
			}
		}
			
		/// <summary>
		/// When a part becomes active, tools are stopped, the other two parts are switched off and
		/// the 3D view is set to the fusion view (mode 0) or the scan view (mode 1). When a part is
		/// switched off and none of the three is left active, both sidebars are hidden.
		/// </summary>
		unsafe private void ActiveUIPartChanged(object sender, SettingChangedEventArgs e)
		{
			// deactivate all parts
			if (e.value.ToLowerInvariant() == "true")
			{
				if (m_shapeFusionUI != null)
				{
					m_shapeFusionUI.StopTools();
				}

				if (e.title != "Setup")
					m_isActive_HardwareSetup.Value = false;
				if (e.title != "StructuredLight")
					m_isActive_StructuredLight.Value = false;
				if (e.title != "ShapeFusion")
					m_isActive_ShapeFusion.Value = false;

				if (m_isActive_ShapeFusion.Value)
				{
					m_isActive_ScanView.Value = false;
					m_isActive_ShapeFusionView.Value = true;
					// Live view is paused in the fusion part, except while a scan sequence runs,
					// which still needs the cameras.
					NativeMethods.SetViewMode(m_v3dView.GetClientWnd(), 0);
					if (!m_statusScanSequenceInProgress.Value)
						NativeMethods.PauseLiveView(m_sls);
				}
				else
				{
					m_isActive_ShapeFusionView.Value = false;
					m_isActive_ScanView.Value = true;
					NativeMethods.SetViewMode(m_v3dView.GetClientWnd(), 1);

					// switch back to auto view in live mode
					if (m_settingAutoView.Value && m_scanView != null && !m_isActive_ShapeFusion.Value)
					{
						m_scanView.ShowLive(sender, null);
					}
				}

				// left sidebar visibility is coupled with top menu visibility in maximized cam mode
				if (m_settingTopMenuVisible.Value)
				{
					m_settingLeftSidebarVisible.Value = true;
					m_settingRightSidebarVisible.Value = true;
				}

				// The processor idle state depends on whether the fusion part is active, so it is
				// re-evaluated at each switch.
				ManageProcessorIdleState();
			}
			else if (!m_isActive_HardwareSetup.Value && !m_isActive_StructuredLight.Value && !m_isActive_ShapeFusion.Value)
			{
				m_settingLeftSidebarVisible.Value = false;
				m_settingRightSidebarVisible.Value = false;
			}
		}

		private void OnScanModeChanged(object sender, SettingChangedEventArgs e)
		{
			// A mode change ends any running sequence and returns to live view.
			EndScanSequence();
			m_scanView.ShowLive(sender, null);
		}

		/// <summary>
		/// A full circle of 360° spreads the scans over the whole turn, and any other total puts
		/// the first and last scans at both ends. Four scans of 360° give 90°, four scans of 180°
		/// give 180 / 3 = 60°, and fewer than two scans give 0.
		/// </summary>
		private double GetTurntableRotationAngle(int totalAngle, int numScans)
		{
			if (numScans < 2)
				return 0;

			int div;
			if (360 == totalAngle)
				div = numScans;
			else
				div = numScans - 1;

			if (0 == div)
				return 0;
			return (double)totalAngle / div;
		}

		/// <summary>
		/// Uses the same rule as GetTurntableRotationAngle to show the angle per turn, rounded to
		/// three decimals in the current culture: seven scans over 360° show 51.429°. The angle
		/// actually used is set when a turntable scan starts.
		/// </summary>
		private void OnTurntableParamsChanged(object sender, SettingChangedEventArgs e)
		{
			// compute angle
			int numScans = m_settingTurntableNumberOfScans.Value;
			int turnAngle = m_settingTurntableTotalScanAngle.Value;
			double rotationAngle;
			if (numScans < 2)
			{
				rotationAngle = 0;
			}
			else
			{
				int div;
				if (360 == turnAngle)
					div = numScans;
				else
					div = numScans - 1;

				if (0 == div)
				{
					rotationAngle = 0;
				}
				else
				{
					rotationAngle = (double)turnAngle / div;
				}
			}

			// round
			double rotationAngleR = Math.Round(rotationAngle, 3);

			// update value
			m_settingTurntableRotationAngleText.Value = rotationAngleR.ToString() + "°";
		}

		unsafe private void ShowDebugConsole(object sender, SettingChangedEventArgs e)
		{
			// 5 shows and 0 hides the console window.
			int mode = (e.value.ToLowerInvariant() == "true") ? 5 /*SW_SHOW*/ : 0 /*SW_HIDE*/;
			ShowWindow(GetConsoleWindow(), mode);
		}

		private void OpenAdvancedSettings(object sender, ExecutedRoutedEventArgs e)
		{
			// Opens the settings dialog on the whole /Settings tree with the main window as owner.
			m_settings.ShowDialog(m_mainwnd, "_l10n_AdvancedSettings_n01l_".Localize(m_mainwnd.Resources), "/Settings", null, null);
		}

		private void StartAutoUpdate(object sender, ExecutedRoutedEventArgs e)
		{
			// Preparing the update closes the window, which goes through OnClosing and
			// CloseIXMELIX; once the frame ends, Run calls PerformVersionUpdate.
			if (m_versionUpdate.GetVersionStatus() == VersionUpdate.VersionStatus.UpdateAvailable)
			{
				if (m_versionUpdate.PrepareVersionUpdate())
					m_mainwnd.Close();
			}
		}

		/// <summary>
		/// Offered while the version check has found a newer version.
		/// </summary>
		private void CanStartAutoUpdate(object sender, CanExecuteRoutedEventArgs e)
		{
			e.CanExecute = m_settingUpdateAvailable.Value;
		}

		private void OpenWebPage(object sender, ExecutedRoutedEventArgs e)
		{
			OpenWebPage((string)e.Parameter);
		}
		/// <summary>
		/// An empty name does nothing, and start failures are written to the console instead of
		/// being thrown.
		/// </summary>
		private void OpenWebPage(String htmlPage)
		{
			if (!String.IsNullOrEmpty(htmlPage))
			{
				try
				{
					Process.Start(htmlPage);
				}
				catch (Exception ex)
				{
					Console.WriteLine(ex.Message);
					Console.WriteLine(htmlPage);
				}
			}
		}

		private void StartProcessAbs(object sender, ExecutedRoutedEventArgs e)
		{
			StartProcess((string)e.Parameter, "");
		}
		/// <summary>
		/// The name is taken relative to the program folder.
		/// </summary>
		private void StartProcessRel(object sender, ExecutedRoutedEventArgs e)
		{
			String processFilename = (string)e.Parameter;
			StartProcess(AppDomain.CurrentDomain.BaseDirectory + @"/" + processFilename, "");
		}

		private void ShowThirdPartyLicenses( object sender, ExecutedRoutedEventArgs e )
		{
			var pdfPath = AppDomain.CurrentDomain.BaseDirectory + @"/Third_Party_Licenses";
			Process.Start( pdfPath );
		}

		/// <summary>
		/// Focus is given to the view first, and a failed screenshot is reported to the user.
		/// </summary>
		private void TakeScreenshot(object sender, ExecutedRoutedEventArgs e)
		{
			if (m_v3dView != null)
			{
				if (!m_v3dView.Focused)
				{
					m_v3dView.Focus(); // to make remote app work when clicking refresh button
				}
				if (!m_v3dView.TakeScreenshot())
				{
					m_notification.Show("_l10n_Error_TakeScreenshot_n01l_", "_l10n_Title_TakeScreenshot_n01l_", Notification.Type.Error);
				}
			}
		}
		private void StopTools(object sender, ExecutedRoutedEventArgs e)
		{
			if (m_shapeFusionUI != null)
			{
				m_shapeFusionUI.StopTools();
			}
		}
		/// <summary>
		/// Only the first character of the parameter is passed, and only while the fusion part is
		/// active.
		/// </summary>
		private void SelectTool(object sender, ExecutedRoutedEventArgs e)
		{
			String it = e.Parameter as String;
			if (it != null && it.Length > 0 && m_isActive_ShapeFusion.Value)
			{
				m_shapeFusionUI.SelectTool(it[0]);
			}
		}
		/// <summary>
		/// A string parameter is used as the dialog text as it is, and any other object is written
		/// out as XAML first.
		/// </summary>
		private void ShowInfoDialog(object sender, ExecutedRoutedEventArgs e)
		{
			String uiText;
			if (e.Parameter.GetType() == typeof(String))
			{
				uiText = (String)e.Parameter;
			}
			else
			{
				uiText = System.Windows.Markup.XamlWriter.Save((e.Parameter));
			}
			Window window = null;
			MessageDialog.Show(ref window, "Info", uiText, m_mainwnd, false, false);
		}

		/// <summary>
		/// Builds the dialog's XAML as a string: edition, Reg.ID, licence status and buttons. The
		/// _l10n_ markers are replaced by Localize before it is shown. The Upgrade button appears
		/// only when the licence isn't OK, and both buttons' commands are bound on the dialog
		/// window returned through ref.
		/// </summary>
		private void ShowLicenseInfo( object sender, ExecutedRoutedEventArgs e )
		{
			String versionLicenseText = "";
			versionLicenseText += "<StackPanel>\n";
			versionLicenseText += "<Grid Margin='16' Width='525' Height='300' Background='{DynamicResource BrushGroupBackground}'>\n";
			versionLicenseText += "<TextBlock Margin='16' FontFamily='Arial' TextWrapping='Wrap' LineHeight='22'>\n";
			versionLicenseText += "   <Image Source='pack://siteoforigin:,,,/gfx/logo_inverse.png' HorizontalAlignment='Left' Stretch='None' Margin='0,0,0,16' />\n";
			versionLicenseText += "	<LineBreak/>\n";
			versionLicenseText += "	<Run Text='" + "IXVEVO 3D Scan 5'" + " FontSize='16' FontWeight='Bold' />\n";
			versionLicenseText += @"	<LineBreak/>" + "\n";

			// Pro or trial edition is decided by the licence wrapper from m_lfd.
			if (LicensedFunctionsWrapper_IXMELIX5.IsPro(m_lfd))
				versionLicenseText += @"	<Bold>Pro Edition</Bold>" + "\n";
			else
				versionLicenseText += @"	<Bold>Trial Edition (not licensed)</Bold>" + "\n";

			versionLicenseText += @"	<LineBreak/>" + "\n";
			// The demo line appears when the sixth character of the Reg.ID is 'D'.
			if( !String.IsNullOrEmpty(m_lfd.regId) && (m_lfd.regId[5] == 'D') )
			{
				versionLicenseText += @"	<Bold>--- LIMITED DEMO ---</Bold>" + "\n";
				versionLicenseText += @"	<LineBreak/>" + "\n";
			}
			versionLicenseText += @"	<Run Text='" + "_l10n_License_Version_n01l_ " + "5.6.0.2037" + ", " + "\"751bef2c\"" + @"' />" + "\n";
			versionLicenseText += @"	<LineBreak/>" + "\n";
			versionLicenseText += @"	<Run Text='64 bit' />" + "\n";
			versionLicenseText += @"	<LineBreak/>" + "\n";
			versionLicenseText += @"	<LineBreak/>" + "\n";
			versionLicenseText += @"	<Bold>" + "_l10n_License_RegID_n01l_:" + "</Bold>" + "\n";
			versionLicenseText += @"	<LineBreak/>" + "\n";
			// A read-only TextBox lets the user select and copy the Reg.ID from the dialog.
			versionLicenseText += @"	<TextBox Text='" + m_lfd.regId + "' Background='Transparent' BorderThickness='0' IsReadOnly='True'/>" + "\n";
			versionLicenseText += @"	<LineBreak/>" + "\n";
			versionLicenseText += @"	<LineBreak/>" + "\n"; 
			versionLicenseText += @"	<Bold>" + "_l10n_License_Status_n01l_:" + "</Bold>" + "\n";
			versionLicenseText += @"	<LineBreak/>" + "\n";
			versionLicenseText += @"	<Run Text='" + m_lfd.licenseStatusString + "'" + @" />" + "\n";
			versionLicenseText += @"</TextBlock>" + "\n";
			versionLicenseText += @"</Grid>" + "\n";
			versionLicenseText += @"	<StackPanel Orientation='Horizontal' HorizontalAlignment='Center'>" + "\n";
			versionLicenseText += "\t\t<Button Content=\"" + "_l10n_License_CopyRegID_n01l_" + "\" Command='{DynamicResource CopyRegId2Clipboard}' Margin='16' HorizontalAlignment='Left' Padding='4' />" + "\n";

			if (!m_lfd.isOk)
				versionLicenseText += "\t\t<Button Content=\"" + "_l10n_License_Upgrade_n01l_" + "\" Command='{DynamicResource ShowUpgrader}' Margin='16' HorizontalAlignment='Right' Padding='4' />" + "\n";

			versionLicenseText += @"	</StackPanel>" + "\n";
			versionLicenseText += @"</StackPanel>" + "\n";

			String title = "_l10n_Menu_LicenseAndVersion_n01l_".Localize(m_mainwnd.Resources);
			String uiText = versionLicenseText.Localize(m_mainwnd.Resources);

			Window window = null;
			MessageDialog.Show(ref window, title, uiText, m_mainwnd, false, false);

			// add this custom command to copy reg.ID to clipboard
			CommandBinding cb2clipboard = new CommandBinding(window.FindResource("CopyRegId2Clipboard") as RoutedCommand, CopyRegId2Clipboard);
			window.CommandBindings.Add(cb2clipboard);

			// bind dialog view shortcut button to license website
			CommandBinding cb2website = new CommandBinding(window.FindResource("ShowUpgrader") as RoutedCommand, ShowUpgrader);
			window.CommandBindings.Add(cb2website);
		}
		private bool CreateSupportRequest_Helper_WriteMO(TextWriter writer, ManagementObject mo, String elementName)
		{
			return CreateSupportRequest_Helper_WriteMO(writer, mo, elementName, elementName);
		}
		/// <summary>
		/// Writes "  description: value" for one property of a management object and returns true.
		/// It returns false when the object, the property or its value is null.
		/// </summary>
		private bool CreateSupportRequest_Helper_WriteMO(TextWriter writer, ManagementObject mo, String elementName, String description)
		{
			if (null == mo)
				return false;

			if (null == mo.Properties[elementName])
				return false;

			if (null == mo.Properties[elementName].Value)
				return false;

			writer.WriteLine("  " + description + ": " + mo.Properties[elementName].Value.ToString());
			return true;
		}

		/// <summary>
		/// Language choices are separate bool settings per language: the current one is cleared
		/// before the new one is set, so choosing the current language again ends with it set.
		/// </summary>
		private void SetLanguage(string languageName)
		{	
			BoolSetting boolSetting = null;
			m_settings.GetScopeSetting(ref boolSetting, "/Settings/Language/*[@title='Language_" + m_language.Name + "']");
			boolSetting.Value = false;

			boolSetting = null;
			m_settings.GetScopeSetting(ref boolSetting, "/Settings/Language/*[@title='Language_" + languageName + "']");
			boolSetting.Value = true;

			m_language.Name = languageName;
		}

		private void SetLanguage(object sender, ExecutedRoutedEventArgs e)
		{
			if (e.Parameter.GetType() == typeof(String))
			{
				SetLanguage((string)e.Parameter);

				// The user is told of the language change after the setting has been written.
				m_notification.Show("_l10n_Info_Language_Changed_n01l_", "_l10n_Info_n01l_", Notification.Type.Info);
			}
		}

		private void CopyRegId2Clipboard( object sender, ExecutedRoutedEventArgs e )
		{
			try
			{
				// Clipboard access can fail while another program holds the clipboard; the error
				// is reported instead of thrown.
				if( m_lfd != null && m_lfd.regId != null )
				{
					System.Windows.Clipboard.Clear( );
					System.Windows.Clipboard.SetText( m_lfd.regId );
				}
			}
			catch (Exception ex)
			{
				m_notification.Show("Error copying Reg.ID to clipboard", "", Notification.Type.Error);
				Console.WriteLine("Error copying Reg.ID to clipboard: {0}", ex.Message);
			}
		}

		private void EnableTurntable(object sender, SettingChangedEventArgs e)
		{
			// "true" in any letter case creates the motor; anything else destroys it.
			bool enable = e.value.ToLowerInvariant() == "true";
			UpdateTurntablePlugin(enable);
		}

		/// <summary>
		/// Both the structured light part and the scan view drop the current scan.
		/// </summary>
		private void ScanErase(object sender, ExecutedRoutedEventArgs e)
		{
			m_structuredLightUI.OnScanErase(sender, e);
			m_scanView.OnScanErase(sender, e);
		}

		private void EraseTexture(object sender, ExecutedRoutedEventArgs e)
		{
			m_scanView.OnEraseTexture(sender, e);
		}

		/// <summary>
		/// Scanning is allowed only with the camera grabber live and both the scan and calibration
		/// machines idle. In turntable mode a connected turntable is also required.
		/// </summary>
		private void CanStartScan(object sender, CanExecuteRoutedEventArgs e)
		{
			bool isLive = m_statusGrabberIsRunning.Value;
			e.CanExecute = isLive && m_stateMachine.CurrentScanStatus == ScanStatus.Idle && m_stateMachine.CurrentCalibStatus == CalibStatus.Idle;

			if (m_settingScanMode.Value == "turntable")
			{
				e.CanExecute = e.CanExecute && m_settingTurntableConnected.Value;
			}
		}

		private void ScanAddToFusion(object sender, ExecutedRoutedEventArgs e)
		{
			m_structuredLightUI.ScanAddToFusion(sender, e);
		}

		/// <summary>
		/// Moves the scan machine out of Scanning: success goes on to the turntable step or to the
		/// end, and no data cancels it, which also ends any sequence.
		/// </summary>
		private void OnScanDone(object sender, ScanDoneEventArgs e)
		{
			if (e.Successful)
			{
				m_stateMachine.CurrentScanStatus = ScanStatus.ScanningDone;
			}
			else
			{
				m_stateMachine.CurrentScanStatus = ScanStatus.Cancel;
				m_notification.Show("_l10n_Warning_SLS_NoData_n01l_", "_l10n_Title_StructuredLightScanning_n01l_", Notification.Type.Warning);
			}
		}

		/// <summary>
		/// Looks up the chosen profile by title; its product attribute decides the structured light
		/// setup before the hardware setup UI configures the cameras. Titles with no matching
		/// profile are ignored.
		/// </summary>
		unsafe private void OnProfileChosen(object sender, SettingChangedEventArgs e)
		{
			String title = e.value;
			if (null != title)
			{
				Console.WriteLine("Selected profile: {0}", title);
				XmlNode node = m_settings.GetXmlDocument().SelectSingleNode("/Settings/HardwareSetupProfiles/*[@title='" + title + "']");
				if (null != node)
				{
					// fix the structured light method based on profile setting
					String productName = node.Attributes["product"].Value;
					SelectStructuredLightScannerBaseOnProductName(productName);
					// set up camera device based on profile
					if (m_hwSetupUI != null)
					{
						m_hwSetupUI.OnProfileChosen(sender, e);
					}
				}
			}
		}

		/// <summary>
		/// Serves both the calibration run and a projector recalibration started from the scan
		/// machine; either way the calibration machine then goes through AllDone or Cancel back to
		/// Idle.
		/// </summary>
		private void OnProjCalibDone(object sender, CalibDoneEventArgs e)
		{
			if (e.Successful)
			{
				m_stateMachine.CurrentCalibStatus = CalibStatus.ProjCalibDone;
			}
			else
			{
				m_notification.Show();
				m_stateMachine.CurrentCalibStatus = CalibStatus.Cancel;
			}
		}

		/// <summary>
		/// The capture itself runs on the next timer ticks.
		/// </summary>
		private void AddCalibrationView(object sender, ExecutedRoutedEventArgs e)
		{
			m_stateMachine.CurrentAddFlatPlateViewStatus = AddFlatPlateViewStatus.Start;
		}

		/// <summary>
		/// Any calibration target other than "Corner" is calibrated from flat-plate views by the
		/// hardware setup UI; "Corner" starts the calibration state machine.
		/// </summary>
		private void CalibrateCamera(object sender, ExecutedRoutedEventArgs e)
		{
			if (m_settings.GetAttributeSetting("/Settings/Calibration/*[@title='CalibrationTarget']").Value.CompareTo("Corner") != 0)
			{
				m_hwSetupUI.CalibrateFlatPlateViews(sender, e);
			}
			else
			{
				m_stateMachine.CurrentCalibStatus = CalibStatus.StartCalib;
			}
		}

		/// <summary>
		/// Marks the recalibration as requested and starts a scan, whose StartScanning step sees
		/// the request and calibrates the projector before scanning.
		/// </summary>
		private void RecalibrateProjector(object sender, ExecutedRoutedEventArgs e)
		{
			m_structuredLightUI.RequestProjectorRecalibration();
			m_stateMachine.CurrentScanStatus = ScanStatus.Start;
		}

		/// <summary>
		/// Offered only with a scanner that has more than one photo camera and an already
		/// calibrated projector.
		/// </summary>
		unsafe private void CanRecalibrateProjector(object sender, CanExecuteRoutedEventArgs e)
		{
			e.CanExecute = false;
			if (m_sls != null && m_sls->getNumPhotoCameras() > 1 && NativeMethods.IsProjectorCalibrated(m_sls))
			{
				e.CanExecute = true;
			}
		}

		/// <summary>
		/// Setting DialogResult on the window that contains the Accept button closes that dialog,
		/// and its result is true.
		/// </summary>
		private void AcceptLicenseAgreement(object sender, ExecutedRoutedEventArgs e)
		{
			Window window = FindAncesterWindow((DependencyObject)e.OriginalSource);
			window.DialogResult = true;
		}


		private ShapeFusionUI GetShapeFusionUI()
		{
			return m_shapeFusionUI;
		}

		/// <summary>
		/// The processor idle state is turned off only while the prevent setting is on and the
		/// fusion part is inactive. With the setting on and the fusion part active, it stays
		/// enabled; it is switched only when it differs from the current state.
		/// </summary>
		private void ManageProcessorIdleState()
		{
			bool enableIdleState = !(m_settingPreventProcessorIdleState.Value && !m_isActive_ShapeFusion.Value);
			if (NativeMethods.IsProcessorIdleStateEnabled() != enableIdleState)
				NativeMethods.SetProcessorIdleStateEnabled(enableIdleState);
		}

		private void PreventProcessorIdleState_Changed(object sender, SettingChangedEventArgs e)
		{
			ManageProcessorIdleState();
		}

		/// <summary>
		/// The pending cancel is acted on by the state machines at their next tick.
		/// </summary>
		private void OnSleep()
		{
			// cancel any running process because we got disconnected
			if (m_stateMachine.CurrentScanStatus != ScanStatus.Idle || m_stateMachine.CurrentCalibStatus != CalibStatus.Idle)
			{
				m_progressManager.CancellationPending = true;
			}
		}

		private void OnWakeup()
		{
			// The turntable is recreated half a second after waking.
			if (m_settingTurntableConnected.Value)
				Delayed.Call(500, ReconnectTurntable);
		}

		/// <summary>
		/// A lost turntable is marked disconnected and its motor destroyed. A scan is cancelled and
		/// reported only when it is a running turntable scan.
		/// </summary>
		private void OnStageRemoved()
		{
			// cancel any running process because we got disconnected
			if (m_settingTurntableConnected.Value)
			{

				m_settingTurntableConnected.Value = false;
				UpdateTurntablePlugin(false);
				if ("turntable" == m_settingScanMode.Value && ScanStatus.Idle != m_stateMachine.CurrentScanStatus)
				{
					m_progressManager.CancellationPending = true;
					m_notification.Show("_l10n_Error_Turntable_Lost_n01l_ _l10n_Error_SLS_Failed_n01l_", "_l10n_Title_StructuredLightScanning_n01l_", Notification.Type.Error);
				}
			}
		}

		private void OnCameraRemoved()
		{
			// cancel any running process because we got disconnected
			if (m_stateMachine.CurrentScanStatus != ScanStatus.Idle || m_stateMachine.CurrentCalibStatus != CalibStatus.Idle)
			{
				m_progressManager.CancellationPending = true;
			}
		}

		/// <summary>
		/// Loads the project given on the command line, otherwise the one the user picks. The
		/// current project is cleared first (after asking about unsaved changes).
		/// </summary>
		private void LoadProject(object sender, ExecutedRoutedEventArgs e)
		{
			// A project from the command line is used once and cleared, so the next Load command
			// opens the file dialog.
			String pname = m_projectToBeLoaded;
			m_projectToBeLoaded = null;
			if (String.IsNullOrEmpty(pname))
			{
				System.Windows.Forms.OpenFileDialog openFileDialog = new System.Windows.Forms.OpenFileDialog();
				if (!String.IsNullOrEmpty(m_settingProjectDir.Value))
				{
					openFileDialog.InitialDirectory = m_settingProjectDir.Value;
				}
				openFileDialog.Title = "_l10n_Project_BnLoad_Text_n01l_".Localize(m_mainwnd.Resources);
				openFileDialog.Filter = "IXVEVO 3D Scan Project File (*.hp3dscanproj)|*.hp3dscanproj";
				if (DialogResult.OK != openFileDialog.ShowDialog())
					return;
				pname = openFileDialog.FileName;
			}

			// Unsaved changes are asked about after the file has been chosen; answering Cancel
			// keeps the current project and loads nothing.
			if (!ClearProject("_l10n_Project_BnLoad_Text_n01l_"))
				return;

			m_settingProjectDir.Value = Path.GetDirectoryName(pname);
			m_settingProjectName.Value = Path.GetFileNameWithoutExtension(pname);
			Console.WriteLine("Loading project {0}...", pname);
			m_statusBarField1.Text = "_l10n_Project_Load_Status_n01l_".Localize(m_mainwnd.Resources);
			// One progress step is used for loading.
			m_progressManager.StartProgressCout(new DoWorkEventHandler(LoadProject_DoWork), pname, 62, 1, false, new RunWorkerCompletedEventHandler(LoadProject_AfterWork));
		}

		/// <summary>
		/// A project that failed to load has no name, so Save does not overwrite its file.
		/// </summary>
		private void LoadProject_AfterWork(object sender, RunWorkerCompletedEventArgs e)
		{
			SetStatusText("");
			// Both a thrown error and an error code from the load count as failure.
			if (e.Error != null || m_progressManager.Result != (int)ixmelix.ErrorCode.OK)
			{
				m_settingProjectName.Value = "";
				m_notification.Show("_l10n_Error_Load_n01l_", "_l10n_Title_Load_n01l_", Notification.Type.Error);
			}
		}

		/// <summary>
		/// This runs on the progress worker; the argument is the full file name.
		/// </summary>
		private void SaveProject_DoWork(object sender, DoWorkEventArgs e)
		{
			m_progressManager.Result = (int)m_shapeFusionUI.Project_SaveToFile((String)e.Argument);
		}

		private void SaveProject_AfterWork(object sender, RunWorkerCompletedEventArgs e)
		{
			SetStatusText("");
			if (e.Error != null || m_progressManager.Result != (int)ixmelix.ErrorCode.OK)
			{
				m_notification.Show("_l10n_Error_Save_n01l_", "_l10n_Title_Save_n01l_", Notification.Type.Error);
			}
		}

		/// <summary>
		/// Reads the licence file again (timer of OnLoadedCreateUIParts) and hands the result to
		/// the parts that check it.
		/// </summary>
		private void CP_CLV(object sender, EventArgs e)
		{
			// Runs on the repeating timer set up in OnLoadedCreateUIParts, so a licence that
			// becomes valid or invalid while the program runs is picked up.
			ReadLicense();
			m_shapeFusionUI.SetLicenseData(m_lfd);
		}

		private void ShowUpgrader(object sender, ExecutedRoutedEventArgs e)
		{
			// The upgrade page receives the Reg.ID as a query parameter.
			OpenWebPage("http://www.ixvevo.example/license?regid=" + m_lfd.regId);
		}

		/// <summary>
		/// A failure to start is logged, not thrown, as in OpenWebPage.
		/// </summary>
		private void StartProcess(String file, String args)
		{
			try
			{
				Process.Start(file, args);
			}
			catch (Exception ex)
			{
				Console.WriteLine(ex.Message);
				Console.WriteLine(file);
			}
		}

		/// <summary>
		/// Walks up the visual tree (the logical tree where there is no visual parent) to the
		/// window that holds the element; null when there is none.
		/// </summary>
		private static Window FindAncesterWindow(DependencyObject element)
		{
			while (element != null && !(element is Window))
			{
				DependencyObject parent = (element is Visual) ? VisualTreeHelper.GetParent(element) : null;
				element = parent ?? LogicalTreeHelper.GetParent(element);
			}
			return element as Window;
		}

		/// <summary>
		/// Creates or destroys the turntable motor. InitActive and InitProgress show the
		/// initialization while the motor is created; a new motor takes the Tilted setting.
		/// </summary>
		unsafe private void UpdateTurntablePlugin(bool enable)
		{
			// Does nothing when the motor is already in the requested state. Creating it marks the
			// initialization as active with progress 0 to 1, logs the time taken (ticks / 10000 =
			// ms), records whether tilting is possible and applies the Tilted setting.
			if (enable && m_turntable == null)
			{
				m_settingTurntableInitActive.Value = true;
				m_settingTurntableInitProgress.Value = 0;
				m_turntableInitStartTime = DateTime.Now.Ticks;
				m_turntable = IMotor.Create();
				m_turntableInitEndTime = DateTime.Now.Ticks;
				Console.WriteLine("Turntable initialized in {0} ms.", (m_turntableInitEndTime - m_turntableInitStartTime) / TimeSpan.TicksPerMillisecond);
				m_settingTurntableInitProgress.Value = 1;
				m_settingTurntableInitActive.Value = false;
				m_settingTurntableTiltAvailable.Value = m_turntable->canTilt();
				m_turntable->setTilted(m_settingTurntableTilted.Value);
			}
			else if (!enable && m_turntable != null)
			{
				IMotor.Destroy(m_turntable);
				m_turntable = null;
				m_settingTurntableTiltAvailable.Value = false;
			}
		}

		/// <summary>
		/// Destroys and recreates the motor, so a new motor picks up the current Tilted setting;
		/// without a connected motor this only creates one.
		/// </summary>
		private void ReconnectTurntable()
		{
			UpdateTurntablePlugin(false);
			UpdateTurntablePlugin(true);
		}

		/// <summary>
		/// Tilting is kept only where the turntable offers it; the motor restarts for the new
		/// position.
		/// </summary>
		private void OnTurntableTiltedChanged(object sender, SettingChangedEventArgs e)
		{
			// Asking for tilt on a turntable that can't tilt resets the setting to false, and
			// otherwise a connected turntable is restarted with the new position.
			if (m_settingTurntableTilted.Value && !m_settingTurntableTiltAvailable.Value)
			{
				m_settingTurntableTilted.Value = false;
			}
			else if (m_settingTurntableConnected.Value)
			{
				ReconnectTurntable();
			}
		}

		/// <summary>
		/// The one structured light scanner serves every product: the product is noted in the
		/// settings and the scanner handed to the structured light part once it exists.
		/// </summary>
		unsafe private void SelectStructuredLightScannerBaseOnProductName(String product)
		{
			// The Product setting is written only when it differs. Before OnLoadedCreateUIParts
			// the structured light part doesn't exist yet and only the setting is changed.
			AttributeSetting productSetting = m_settings.GetAttributeSetting("/Settings/HardwareSetup/*[@title='Product']");
			if (productSetting.Value != product)
				productSetting.Value = product;

			if (m_structuredLightUI != null)
				m_structuredLightUI.SetStructuredLightScanner(m_sls);
		}

		/// <summary>
		/// The scan state machine does the scan (OnTimerScan).
		/// </summary>
		private void StartScan(object sender, ExecutedRoutedEventArgs e)
		{
			// Only sets the start state; the next timer tick starts the scan.
			m_stateMachine.CurrentScanStatus = ScanStatus.Start;
		}

		/// <summary>
		/// After the wait, the region (relative to the window's client area) is saved as PNG and
		/// the program closes when asked to.
		/// </summary>
		private void StartScreenshotTimer()
		{
			// The region is added to the client area's screen position: a window at (100, 50) and
			// a region at (10, 20) copy from (110, 70). A zero width or height makes the Bitmap
			// constructor throw, which is logged; closing still goes through OnClosing and
			// CloseIXMELIX.
			DispatcherTimer timer = new DispatcherTimer();
			timer.Interval = TimeSpan.FromSeconds(m_takeScreenshotGUI.WaitTime);
			timer.Tick += delegate
			{
				timer.Stop();
				try
				{
					System.Windows.Point origin = m_mainwnd.PointToScreen(new System.Windows.Point(0, 0));
					System.Drawing.Rectangle roi = m_takeScreenshotGUI.Roi;
					using (Bitmap bitmap = new Bitmap(roi.Width, roi.Height))
					{
						using (Graphics graphics = Graphics.FromImage(bitmap))
						{
							graphics.CopyFromScreen((int)origin.X + roi.X, (int)origin.Y + roi.Y, 0, 0, roi.Size);
						}
						bitmap.Save(m_takeScreenshotGUI.Filename, ImageFormat.Png);
					}
				}
				catch (Exception ex)
				{
					Console.WriteLine("Screenshot failed: " + ex.Message);
				}
				if (m_takeScreenshotGUI.IsAutoClose)
					m_mainwnd.Close();
			};
			timer.Start();
		}
		#endregion

		#region state machines
		/// <summary>
		/// Every 100 ms: advances the three state machines, moves the progress bar and lets the
		/// parts poll. Nothing runs before the parts exist (OnLoadedCreateUIParts), nor again while a
		/// tick is still running (a message shown from a tick lets the timer fire meanwhile).
		/// </summary>
		private void OnDispatcherTimer(object sender, EventArgs e)
		{
			if (m_structuredLightUI == null || m_isInTimer)
				return;
			m_isInTimer = true;
			try
			{
				// Calibration runs before scanning on each tick: when a recalibration from the
				// scan machine reaches AllDone, OnTimerScan sees it in the same tick, before the
				// next tick returns the calibration machine to Idle.
				OnTimerCalib();
				OnTimerScan();
				OnTimerAddFlatPlateView();
				m_progressManager.UpdateProgressBar();
				m_structuredLightUI.OnTimer();
				m_hwSetupUI.OnTimer();
			}
			finally
			{
				m_isInTimer = false;
			}
		}

		/// <summary>
		/// Restarts the one shared stopwatch; IsWaitOver is true once the given milliseconds have
		/// passed.
		/// </summary>
		private void StartWait(long milliseconds)
		{
			m_stateMachine.WaitTime = milliseconds;
			m_stateMachine.Timer.Restart();
		}

		private bool IsWaitOver()
		{
			return m_stateMachine.Timer.ElapsedMilliseconds >= m_stateMachine.WaitTime;
		}

		private void SetStatusTextDone(bool cancelled)
		{
			SetStatusText(cancelled ? "_l10n_Status_Cancelled_n01l_" : "_l10n_Status_Done_n01l_");
		}

		/// <summary>
		/// Cameras first, then the projector, each after a short wait. The projector calibration
		/// ends in OnProjCalibDone. The scan state machine also uses ProjCalib for a projector
		/// recalibration.
		/// </summary>
		private void OnTimerCalib()
		{
			StateMachine sm = m_stateMachine;
			switch (sm.CurrentCalibStatus)
			{
				case CalibStatus.StartCalib:
					// A cancel left over from an earlier run is cleared, so it can't end this
					// calibration at once.
					m_progressManager.CancellationPending = false;
					m_settingIsCurrentlyCalibrating.Value = true;
					m_settingIsCurrentlyScanning.Value = true;
					SetStatusText("_l10n_Status_CalibratingCameras_n01l_");
					StartWait(500);
					sm.CurrentCalibStatus = CalibStatus.WaitBeforeCamCalib;
					break;
				case CalibStatus.WaitBeforeCamCalib:
					if (IsWaitOver())
						sm.CurrentCalibStatus = CalibStatus.CamCalib;
					break;
				case CalibStatus.CamCalib:
					// Camera calibration runs synchronously within the tick; failure goes through
					// Cancel.
					sm.CurrentCalibStatus = m_hwSetupUI.CalibrateCameras() ? CalibStatus.CamCalibDone : CalibStatus.Cancel;
					break;
				case CalibStatus.CamCalibDone:
					StartWait(500);
					sm.CurrentCalibStatus = CalibStatus.WaitBeforeProjCalib;
					break;
				case CalibStatus.WaitBeforeProjCalib:
					if (IsWaitOver())
					{
						SetStatusText("_l10n_Status_CalibratingProjector_n01l_");
						sm.CurrentCalibStatus = CalibStatus.ProjCalib;
						// The machine stays in ProjCalib, which has no case here, until
						// OnProjCalibDone sets ProjCalibDone or Cancel.
						m_structuredLightUI.CalibrateProjector(this, null);
					}
					break;
				case CalibStatus.ProjCalibDone:
					sm.CurrentCalibStatus = CalibStatus.AllDone;
					break;
				// Both ends clear the calibrating and scanning flags and show done or cancelled
				// before going back to Idle.
				case CalibStatus.AllDone:
				case CalibStatus.Cancel:
					m_settingIsCurrentlyCalibrating.Value = false;
					m_settingIsCurrentlyScanning.Value = false;
					SetStatusTextDone(sm.CurrentCalibStatus == CalibStatus.Cancel);
					sm.CurrentCalibStatus = CalibStatus.Idle;
					break;
			}

			// a cancel from the progress manager ends a running calibration
			if (sm.CurrentCalibStatus > CalibStatus.StartCalib && sm.CurrentCalibStatus < CalibStatus.ProjCalibDone && m_progressManager.CancellationPending)
				sm.CurrentCalibStatus = CalibStatus.Cancel;
		}

		/// <summary>
		/// One scan; in turntable mode NumberOfScans scans, each added to the fusion before the
		/// turntable turns to the next view. A requested projector recalibration runs before each
		/// scan.
		/// </summary>
		unsafe private void OnTimerScan()
		{
			StateMachine sm = m_stateMachine;
			switch (sm.CurrentScanStatus)
			{
				case ScanStatus.Start:
					// As in OnTimerCalib, an old cancel is cleared first.
					m_progressManager.CancellationPending = false;
					m_settingIsCurrentlyScanning.Value = true;
					if (m_settingScanMode.Value == "turntable")
					{
						// The sequence runs NumberOfScans scans and turns between them: four scans
						// mean four passes through StartTurntable and three rotations, and the
						// progress session has one block per scan.
						sm.NumTurnsToGo = m_settingTurntableNumberOfScans.Value;
						sm.SequenceMeshIDs.Clear();
						m_settingTurntableRotationAngle.Value = GetTurntableRotationAngle(m_settingTurntableTotalScanAngle.Value, sm.NumTurnsToGo);
						m_statusScanSequenceInProgress.Value = true;
						m_progressManager.StartSession(sm.NumTurnsToGo, true);
					}
					else if (m_settingScanMode.Value == "sequence")
					{
						// the structured light part starts the next scans of the sequence
						m_statusScanSequenceInProgress.Value = true;
					}
					sm.CurrentScanStatus = ScanStatus.StartScanning;
					break;
				case ScanStatus.StartScanning:
					if (m_structuredLightUI.IsProjectorRecalibrationRequested())
					{
						// the calibration state machine waits in ProjCalib for OnProjCalibDone
						SetStatusText("_l10n_Status_CalibratingProjector_n01l_");
						// Setting ProjCalib directly lets the calibration machine finish in the
						// usual way, through AllDone or Cancel.
						sm.CurrentCalibStatus = CalibStatus.ProjCalib;
						sm.CurrentScanStatus = ScanStatus.StartScanning2;
						m_structuredLightUI.CalibrateProjector(this, null);
					}
					else
					{
						sm.CurrentScanStatus = ScanStatus.StartScanning3;
					}
					break;
				case ScanStatus.StartScanning2:
					// the calibration state machine reaches AllDone on success, Idle otherwise
					if (sm.CurrentCalibStatus == CalibStatus.AllDone)
						sm.CurrentScanStatus = ScanStatus.StartScanning3;
					else if (sm.CurrentCalibStatus == CalibStatus.Idle)
						sm.CurrentScanStatus = ScanStatus.Cancel;
					break;
				case ScanStatus.StartScanning3:
					m_settingIsCurrentlyScanning.Value = true;
					SetStatusText("_l10n_Status_Scanning_n01l_");
					sm.CurrentScanStatus = ScanStatus.Scanning;
					// The machine waits in Scanning until OnScanDone.
					m_structuredLightUI.StartScan();
					break;
				case ScanStatus.ScanningDone:
					sm.CurrentScanStatus = (m_settingScanMode.Value == "turntable") ? ScanStatus.StartTurntable : ScanStatus.AllDone;
					break;
				case ScanStatus.StartTurntable:
					// Counted down after each scan, so the scan just taken is no longer counted.
					sm.NumTurnsToGo--;
					m_progressManager.NextSessionBlock();
					sm.CurrentScanStatus = ScanStatus.AddToList;
					break;
				case ScanStatus.AddToList:
					m_structuredLightUI.ScanAddToFusion(this, null);
					// Records the object count minus one after adding the scan to the fusion.
					sm.SequenceMeshIDs.Add(m_shapeFusionUI.Project_GetObjectCount() - 1);
					// Turning stops when no turns are left or no motor exists; either way the
					// sequence then ends in TurntableDone.
					if (sm.NumTurnsToGo > 0 && m_turntable != null)
					{
						SetStatusText("_l10n_Status_RotatingTurntable_n01l_");
						m_turntable->rotate(m_settingTurntableRotationAngle.Value);
						// the object comes to rest before the next scan
						StartWait(1000);
						sm.CurrentScanStatus = ScanStatus.RotatingTurntable;
					}
					else
					{
						sm.CurrentScanStatus = ScanStatus.TurntableDone;
					}
					break;
				case ScanStatus.RotatingTurntable:
					if (IsWaitOver())
						sm.CurrentScanStatus = ScanStatus.StartScanning;
					break;
				case ScanStatus.TurntableDone:
					EndScanSequence();
					sm.CurrentScanStatus = ScanStatus.AllDone;
					break;
				case ScanStatus.AllDone:
				case ScanStatus.Cancel:
					// a single scan of a "sequence" mode sequence leaves the sequence running
					if (sm.CurrentScanStatus == ScanStatus.Cancel)
						EndScanSequence();
					m_settingIsCurrentlyScanning.Value = false;
					SetStatusTextDone(sm.CurrentScanStatus == ScanStatus.Cancel);
					sm.CurrentScanStatus = ScanStatus.Idle;
					break;
			}

			// a cancel from the progress manager ends a running scan or sequence
			if (sm.CurrentScanStatus > ScanStatus.Start && sm.CurrentScanStatus < ScanStatus.TurntableDone && m_progressManager.CancellationPending)
				sm.CurrentScanStatus = ScanStatus.Cancel;
		}

		/// <summary>
		/// Ends a running scan sequence; when its scans call for it, the user is told and the
		/// projector recalibration is requested for the next scan.
		/// </summary>
		private void EndScanSequence()
		{
			// Runs only once per sequence: the flag is cleared first, so calling it again, e.g.
			// from Cancel after TurntableDone, does nothing.
			if (!m_statusScanSequenceInProgress.Value)
				return;

			m_statusScanSequenceInProgress.Value = false;
			if (m_progressManager.IsSessionRunning)
				m_progressManager.StopSession();
			// The recalibration is only requested here; the next scan's StartScanning carries it
			// out.
			if (m_structuredLightUI.NeedRecalibation())
			{
				m_notification.Show("_l10n_Warning_RecalibrationNeeded_n01l_", "_l10n_Title_StructuredLightScanning_n01l_", Notification.Type.Warning);
				m_structuredLightUI.RequestProjectorRecalibration();
			}
		}

		/// <summary>
		/// Captures one flat-plate calibration view after a short wait.
		/// </summary>
		private void OnTimerAddFlatPlateView()
		{
			StateMachine sm = m_stateMachine;
			switch (sm.CurrentAddFlatPlateViewStatus)
			{
				case AddFlatPlateViewStatus.Start:
					SetStatusText("_l10n_Status_CapturingCalibrationView_n01l_");
					StartWait(500);
					sm.CurrentAddFlatPlateViewStatus = AddFlatPlateViewStatus.WaitBeforeCapture;
					break;
				case AddFlatPlateViewStatus.WaitBeforeCapture:
					if (IsWaitOver())
						sm.CurrentAddFlatPlateViewStatus = AddFlatPlateViewStatus.Capture;
					break;
				case AddFlatPlateViewStatus.Capture:
					// Capture runs synchronously within the tick; its result decides whether done
					// or cancelled is shown.
					sm.CurrentAddFlatPlateViewStatus = m_hwSetupUI.CaptureFlatPlateView() ? AddFlatPlateViewStatus.AllDone : AddFlatPlateViewStatus.Cancel;
					break;
				case AddFlatPlateViewStatus.AllDone:
				case AddFlatPlateViewStatus.Cancel:
					SetStatusTextDone(sm.CurrentAddFlatPlateViewStatus == AddFlatPlateViewStatus.Cancel);
					sm.CurrentAddFlatPlateViewStatus = AddFlatPlateViewStatus.Idle;
					break;
			}
		}
		#endregion

		#region IDisposable
		/// <summary>
		/// Resources are released only on an explicit Dispose, which Main's using block calls after
		/// Run returns.
		/// </summary>
		protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
		{
			if (disposing)
			{
				ReleaseResources();
			}
		}

		public void Dispose()
		{
			Dispose(true);
			System.GC.SuppressFinalize(this);
		}
		#endregion

		#region native
		/// <summary>
		/// Used by ShowDebugConsole; it returns a zero handle when the process has no console.
		/// </summary>
		[DllImport("kernel32.dll")]
		private static extern IntPtr GetConsoleWindow();

		[DllImport("user32.dll")]
		[return: MarshalAs(UnmanagedType.Bool)]
		private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);
		#endregion

		#region private fields
		private SystemListener m_sysListener;
		private Window m_mainwnd;
		private TextBlock m_statusBarField1;
		private Notification m_notification;
		private Settings m_settings;
		private Language m_language;
		private ShapeFusionUI m_shapeFusionUI;
		private V3dView m_v3dView;
		/// <summary>
		/// Becomes true once the 3D view's client window exists.
		/// </summary>
		private bool m_v3dViewCreated;
		/// <summary>
		/// Native pointers owned by this class: created in Run and destroyed, and nulled, in
		/// ReleaseResources.
		/// </summary>
		private unsafe HardwareSetup* m_hwSetup;
		private HwSetupUI m_hwSetupUI;
		private CameraUI2 m_cameraUI2;
		private StructuredLightUI m_structuredLightUI;
		private SLPatternWindow m_slPatternWindow;
		private ScanView m_scanView;
		unsafe private StructuredLightScanner* m_sls;
        /// <summary>
        /// Exists only while the turntable is enabled; UpdateTurntablePlugin creates and destroys
        /// it.
        /// </summary>
        unsafe private IMotor* m_turntable;
		private Scripter m_scripter;
		/// <summary>
		/// One object for all three state machines, and the commands and part events write its
		/// states.
		/// </summary>
		private readonly StateMachine m_stateMachine;
		private GUI.WpfProgressManager m_progressManager;
		private TrayIcon m_trayIcon;
		/// <summary>
		/// Set from the command line and cleared by LoadProject when that project is loaded.
		/// </summary>
		private String m_projectToBeLoaded;
		private TakeScreenshotGUI m_takeScreenshotGUI;
		private VersionUpdate m_versionUpdate;
		/// <summary>
		/// Replaced at each licence read (start and timer); SaveProject, ShowLicenseInfo and the
		/// fusion part read it.
		/// </summary>
		private LicensedFunctionsData m_lfd;
		private System.Windows.Threading.DispatcherTimer m_dispatcherTimer;
		/// <summary>
		/// The frame in Run runs while this is true; CloseIXMELIX and ReleaseResources clear it.
		/// </summary>
		private bool m_keepRunning;
		/// <summary>
		/// Stops OnDispatcherTimer from running again while an earlier tick is still inside it.
		/// </summary>
		private bool m_isInTimer;
		private BoolSetting m_isActive_HardwareSetup;
		private BoolSetting m_isActive_StructuredLight;
		private BoolSetting m_isActive_ShapeFusion;
		private BoolSetting m_isActive_ScanView;
		private BoolSetting m_isActive_ShapeFusionView;
		private BoolSetting m_settingAutoView;
		private BoolSetting m_settingEnableTexturing;
		private BoolSetting m_settingAutoGrabTexture;
		private AttributeSetting m_settingScanMode;
		private AttributeSetting m_settingSequenceMotionType;
		private BoolSetting m_settingAutoNextScan;
		private BoolSetting m_settingBackgroundRemovalEnabled;
		private BoolSetting m_settingExtendedView;
		private AttributeSetting m_statusPrefix;
		private BoolSetting m_settingIsCurrentlyScanning;
		private BoolSetting m_settingIsCurrentlyCalibrating;
		private BoolSetting m_statusScanSequenceInProgress;
		private BoolSetting m_statusGrabberIsRunning;
		private BoolSetting m_settingTurntableConnected;
		private BoolSetting m_settingTurntableInitActive;
		private SettingDouble m_settingTurntableInitProgress;
		private long m_turntableInitStartTime;
		private long m_turntableInitEndTime;
		private NodeSetting m_settingTurntableNumberOfScans;
		private NodeSetting m_settingTurntableTotalScanAngle;
		private AttributeSetting m_settingTurntableRotationAngleText;
		private SettingDouble m_settingTurntableRotationAngle;
		private BoolSetting m_settingTurntableTilted;
		private BoolSetting m_settingTurntableTiltAvailable;
		private BoolSetting m_settingCanSave;
		private BoolSetting m_settingUpdateAvailable;
		private NodeSetting m_settingWindowState;
		private BoolSetting m_settingPreventProcessorIdleState;
		private BoolSetting m_settingLeftSidebarVisible;
		private BoolSetting m_settingRightSidebarVisible;
		private BoolSetting m_settingTopMenuVisible;
		private BoolSetting m_settingToolbarVisible;
		private AttributeSetting m_settingProjectDir;
		private AttributeSetting m_settingProjectName;
		private BoolSetting m_settingUseSingleProjectFile;
		private BoolSetting m_settingProjectHasUnsavedChanges;
		private CrashDetector m_crashDetector;
		private Window m_progressDlg;
		private delegate void MainWindow_SetStatusText_Delegate(String newText);
		#endregion
	}//MainClass
}
