/*
 * Drives projector calibration and structured-light scans from a WPF main window and a tree of
 * XPath-addressed settings, and owns a native block (nonGCObjects) that holds the scan object. The
 * constructor caches setting handles, binds the pattern window to pattern-ID and screen settings,
 * subscribes change handlers and wires commands. A scan or calibration sets status flags, pushes
 * settings into the native scan through SetupScan and SetupScanObjects, then
 * CapturePatternSequence runs the project-wait-capture loop as background work on the progress
 * manager. The completion path leads to DidFinishScan, which updates counters and flags, restores
 * the pattern ID, reprojects the setup pattern and raises CalibDone or ScanDone. OnTimer, called
 * from outside, keeps the extended-view status current and steps the automatic next scan in
 * sequence mode.
 */
using System;
using System.ComponentModel;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using System.Windows.Controls;
using System.Collections.Generic;
using System.Globalization;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ixmelix;
using scan;
using GUI;

namespace IXMELIX
{
	// event args classes
	internal class CalibDoneEventArgs : EventArgs
	{
		/// <summary>
		/// Filled from the native scan's hasData() result when DidFinishScan ends a calibration.
		/// </summary>
		public bool Successful;

		/// <summary>
		/// The U1 marshalling attribute describes the bool as a one-byte value for interop; managed
		/// callers pass it as an ordinary bool.
		/// </summary>
		public CalibDoneEventArgs([MarshalAs(UnmanagedType.U1)]
		bool successful)
		{
			Successful = successful;
		}
	}

	internal class ScanDoneEventArgs : EventArgs
	{
		/// <summary>
		/// True only when the error code given to RaiseScanDoneEvent is ErrorCode.OK.
		/// </summary>
		public bool Successful;

		public ScanDoneEventArgs([MarshalAs(UnmanagedType.U1)]
		bool successful)
		{
			Successful = successful;
		}
	}

	/// <summary>
	/// Handler signature for CalibDone, raised by RaiseCalibDoneEvent at the end of a calibration,
	/// whether it worked or not.
	/// </summary>
	internal delegate void CalibDoneEventHandler(object sender, CalibDoneEventArgs e);
	/// <summary>
	/// Handler signature for ScanDone, raised by RaiseScanDoneEvent once a non-calibration capture
	/// has finished.
	/// </summary>
	internal delegate void ScanDoneEventHandler(object sender, ScanDoneEventArgs e);

	// ui part
	internal partial class StructuredLightUI : IDisposable
	{
		/// <summary>
		/// Selects the pattern colour given to setPatternParameters: Apply passes the PatternColor
		/// setting, Ignore passes "white". Every call shown passes Apply.
		/// </summary>
		private enum PatternColorSettingUsage : int
		{
			Apply = 0,
			Ignore = 1
		}

		/// <summary>
		/// The same byte count is used to allocate the native block in the constructor and to free
		/// it in ReleaseNonGCObjects, so the two calls must stay in step.
		/// </summary>
		private const ulong NonGCObjectsSize = 312;

		// events
		public event ScanDoneEventHandler ScanDone;
		/// <summary>
		/// Both events are raised after the progress manager's Result has been set, so subscribers
		/// can read the error code there.
		/// </summary>
		public event CalibDoneEventHandler CalibDone;
		/// <summary>
		/// Phase error of the last successful scan from getPhaseError(); DidFinishScan multiplies
		/// it by 360 before comparing it with the angular threshold.
		/// </summary>
		private double m_errorWavelength;

		// settings
		private SettingDouble m_settingMaxPatternHoldingTime;
		/// <summary>
		/// Multiplies the pattern holding time to give the wait under full light before the texture
		/// is taken.
		/// </summary>
		private SettingDouble m_settingMaxPatternHoldingTimeFactorTex;
		/// <summary>
		/// PatternColor and PatternMode are read directly when the pattern objects are set up and
		/// when the custom profile is copied.
		/// </summary>
		private AttributeSetting m_settingPatternColor;
		private AttributeSetting m_settingPatternMode;

		// fields
		private Window m_mainwnd;
		/// <summary>
		/// Runs the capture loop as background work and reports progress, cancellation and the
		/// final result code.
		/// </summary>
		private WpfProgressManager m_progressManager;
		private Notification m_notification;
		/// <summary>
		/// Shows the projected pattern images and offers save-to-disc, first-pattern and
		/// next-pattern buttons.
		/// </summary>
		private SLPatternWindow m_slPatternWindow;

		/// <summary>
		/// The hardware setup and scanner pointers come from the caller, and
		/// SetStructuredLightScanner can replace m_sls later.
		/// </summary>
		unsafe private scan.HardwareSetup* m_hardwareSetup;
		unsafe private scan.StructuredLightScanner* m_sls;
		/// <summary>
		/// Allocated and constructed in the constructor and released in ReleaseNonGCObjects; its
		/// m_scan member holds the scan that every capture, pattern image and result goes through.
		/// </summary>
		unsafe private StructuredLightUI_NonGCObjects* nonGCObjects;
		private ShapeFusionUI m_shapeFusionUI;
		private Settings m_settings;
		private TextBlock m_statusBarField1;
		/// <summary>
		/// Starts as null so that the first PatternParametersChanged call always treats the active
		/// profile as new and writes its parameters.
		/// </summary>
		private string m_lastActiveProfile;
		/// <summary>
		/// Raised by one on each successful non-calibration scan; other code can poll it to notice
		/// a new scan, and ScanAddToFusion uses it in the scan name.
		/// </summary>
		private int m_updateCounter;
		/// <summary>
		/// Raised only when a successful scan also carries a texture.
		/// </summary>
		private int m_textureUpdateCounter;
		/// <summary>
		/// PatternID before a capture started; the capture loop overwrites PatternID, and both the
		/// cancel path and DidFinishScan write this value back.
		/// </summary>
		private int m_oldPatternID;
		/// <summary>
		/// Set by RequestProjectorRecalibration and cleared only by a successful calibration; while
		/// set, IsBothOrientations reports true.
		/// </summary>
		private bool m_doProjectorRecalibration;

		// paths to current settings
		private AttributeSetting m_settingProduct;
		private BoolSetting m_settingIsCurrentlyCalibrating;
		private BoolSetting m_settingIsCurrentlyScanning;
		private BoolSetting m_isScanDataAvailable;
		private BoolSetting m_isTextureAvailable;
		private BoolSetting m_isCurrentScanBackground;
		private BoolSetting m_settingIsCurrentlyProjectingSetupPattern;

		private NodeSetting m_minContrast;
		private BoolSetting m_projectorReflectionFilter;
		private SettingDouble m_minTriangulationAngle;
		private BoolSetting m_projectorIsCalibrated;
		private SettingDouble m_settingCalibScale;
		private BoolSetting m_settingCanSave;
		private BoolSetting m_settingEnableTexturing;
		private BoolSetting m_settingAutoGrabTexture;
		private BoolSetting m_settingTurntableConnected;
		private NodeSetting m_settingNoiseReduction;
		private BoolSetting m_settingProjectRGBWithColorCameras;
		private AttributeSetting m_settingSyncMode;
		private AttributeSetting m_settingActiveProfile;
		private AttributeSetting m_settingProjModel;
		private AttributeSetting m_settingScanMode;
		private BoolSetting m_settingAutoNextScan;
		private BoolSetting m_statusScanSequenceInProgress;
		private SettingDouble m_settingAutoNextScanProgress;
		private NodeSetting m_settingProjectorBrightnessForScanning;
		private BoolSetting m_settingProjectorRecalibration;
		private NodeSetting m_settingSmoothAverage;
		private SettingDouble m_settingQualityCheck;
		private SettingDouble m_settingOutlierRemoval;
		private AttributeSetting m_settingOutlierRemovalText;
		private SettingDouble m_settingMinDepth;
		private SettingDouble m_settingMaxDepth;
		private BoolSetting m_settingRemoveCalibPlanes;
		private SettingDouble m_settingDepthThresFactor;
		private BoolSetting m_settingExtendedView;
		private BoolSetting m_settingExtendedViewPossible;
		private BoolSetting m_settingBackgroundRemovalEnabled;
		private BoolSetting m_settingAutoBackgroundRemovalEpsilon;
		private SettingDouble m_settingBackgroundEpsilon;
		private BoolSetting m_statusBackgroundAvailable;

		private BoolSetting m_settingCalibVerificationEnable;
		private SettingDouble m_settingCalibAngularThres;
		private SettingDouble m_settingCalibExtendedViewDisThresFactor;
		/// <summary>
		/// One entry per successful scan while calibration verification is on: true when the phase
		/// error stayed within the threshold. NeedRecalibation reads and empties it.
		/// </summary>
		private List<bool> m_goodScanValidateList;

		/// <summary>
		/// Stores the collaborators, allocates the native block, binds the pattern window, caches
		/// setting handles, subscribes change handlers and wires the routed commands and pattern
		/// window buttons. Handlers that read cached handles are registered only after all handles
		/// have been fetched.
		/// </summary>
		unsafe public StructuredLightUI(Window mainwnd, Settings settings, scan.StructuredLightScanner* sls,
			scan.HardwareSetup* hardwareSetup, ShapeFusionUI shapeFusionUI, SLPatternWindow slPatternWindow,
			WpfProgressManager progressManager, Notification notification)
		{
			m_mainwnd = mainwnd;
			m_progressManager = progressManager;
			m_notification = notification;
			m_slPatternWindow = slPatternWindow;
			m_hardwareSetup = hardwareSetup;
			m_sls = sls;
			m_shapeFusionUI = shapeFusionUI;
			m_settings = settings;
			m_lastActiveProfile = null;
			m_updateCounter = 0;
			m_textureUpdateCounter = 0;
			m_doProjectorRecalibration = false;
			m_goodScanValidateList = new List<bool>();
			// The raw memory is constructed only when the allocation returned non-null; otherwise
			// nonGCObjects stays null, which ReleaseNonGCObjects accepts.
			StructuredLightUI_NonGCObjects* objects = (StructuredLightUI_NonGCObjects*)CSUtilities.@new(NonGCObjectsSize);
			nonGCObjects = objects != null ? CSUtilities.ConstructNonGCObjects(objects) : null;

			// get statusBar
			m_statusBarField1 = (TextBlock)m_mainwnd.FindName("StatusBarField1");

			// get provider for calib scale
			settings.GetValueSetting(ref m_settingCalibScale,
				"/Settings/Calibration/*[@title='CalibScale']");

			// add event sink to update the slPatternWindow node when settings change
			settings.SetBinding(m_slPatternWindow, SLPatternWindow.ScreenIDProperty,
				"/Settings/ProjectorSetup/*[@title='ScreenID']/@value");
			// ScreenCount is bound next to ScreenID, so the pattern window always gets the screen
			// index together with the number of screens.
			settings.SetBinding(m_slPatternWindow, SLPatternWindow.ScreenCountProperty,
				"/Settings/ProjectorSetup/*[@title='ScreenCount']/@value");

			// set actual PatternID to the one in the current SLSetting (it may have not been actualized without the binding)
			settings.SetBinding(m_slPatternWindow, SLPatternWindow.PatternIDProperty,
				"/Settings/StructuredLight/*[@title='PatternID']/@value");
			// PatternCount is bound so that the values StartScan, CalibrateProjector and
			// ProjectSetupPattern write into this setting reach the pattern window.
			settings.SetBinding(m_slPatternWindow, SLPatternWindow.PatternCountProperty,
				"/Settings/StructuredLight/*[@title='PatternCount']/@value");

			// paths for fast access
			settings.GetAttributeSetting(ref m_settingProduct, "/Settings/HardwareSetup/*[@title='Product']");
			// BoolSetting handles come from GetScopeSetting, NodeSetting from GetNodeSetting,
			// SettingDouble from GetValueSetting and AttributeSetting from GetAttributeSetting;
			// each call fills the field given by ref.
			settings.GetScopeSetting(ref m_settingIsCurrentlyCalibrating,
				"/Settings/Scan/Status/*[@title='IsCurrentlyCalibrating']");
			settings.GetScopeSetting(ref m_settingIsCurrentlyScanning, "/Settings/Scan/Status/*[@title='IsCurrentlyScanning']");
			settings.GetScopeSetting(ref m_isScanDataAvailable, "/Settings/Scan/Status/*[@title='IsScanDataAvailable']");
			settings.GetScopeSetting(ref m_isTextureAvailable, "/Settings/Scan/Status/*[@title='IsTextureAvailable']");
			settings.GetScopeSetting(ref m_isCurrentScanBackground, "/Settings/Scan/Status/*[@title='IsCurrentScanBackground']");
			settings.GetNodeSetting(ref m_minContrast,
				"/Settings/StructuredLight/Triangulation/*[@title='MinContrast']");
			settings.GetScopeSetting(ref m_projectorReflectionFilter,
				"/Settings/StructuredLight/Triangulation/*[@title='ProjectorReflectionFilter']");
			settings.GetValueSetting(ref m_minTriangulationAngle,
				"/Settings/StructuredLight/Triangulation/*[@title='MinTriangulationAngle']");
			settings.GetScopeSetting(ref m_projectorIsCalibrated,
				"/Settings/StructuredLight/*[@title='ProjectorIsCalibrated']");
			settings.GetNodeSetting(ref m_settingNoiseReduction,
				"/Settings/StructuredLight/PatternParameters/*[@title='NoiseReduction']");
			settings.GetAttributeSetting(ref m_settingSyncMode,
				"/Settings/StructuredLight/Acquisition/*[@title='SyncMode']");
			settings.GetScopeSetting(ref m_settingProjectRGBWithColorCameras,
				"/Settings/Texturing/*[@title='RGBProjectionForColorCameras']");
			settings.GetAttributeSetting(ref m_settingProjModel,
				"/Settings/Calibration/*[@title='ProjectorModel']");
			settings.GetAttributeSetting(ref m_settingScanMode,
				"/Settings/Scan/*[@title='ScanMode']");
			settings.GetScopeSetting(ref m_settingAutoNextScan,
				"/Settings/Scan/*[@title='AutoNextScan']");
			settings.GetScopeSetting(ref m_statusScanSequenceInProgress,
				"/Settings/Scan/Status/*[@title='IsScanSequenceInProgress']");
			settings.GetValueSetting(ref m_settingAutoNextScanProgress,
				"/Settings/Scan/*[@title='AutoNextScanProgress']");
			settings.GetNodeSetting(ref m_settingProjectorBrightnessForScanning,
				"/Settings/StructuredLight/PatternParameters/*[@title='Brightness']");
			settings.GetAttributeSetting(ref m_settingActiveProfile,
				"/Settings/StructuredLight/PatternParameters/*[@title='ActiveProfile']");
			settings.GetNodeSetting(ref m_settingSmoothAverage,
				"/Settings/StructuredLight/ResultFiltering/*[@title='SmoothAverage']");
			settings.GetValueSetting(ref m_settingQualityCheck,
				"/Settings/StructuredLight/ResultFiltering/*[@title='QualityCheck']");
			settings.GetValueSetting(ref m_settingOutlierRemoval,
				"/Settings/StructuredLight/ResultFiltering/*[@title='OutlierRemoval']");
			settings.GetAttributeSetting(ref m_settingOutlierRemovalText,
				"/Settings/StructuredLight/*[@title='OutlierRemovalText']");
			settings.GetValueSetting(ref m_settingMinDepth,
				"/Settings/StructuredLight/ResultFiltering/*[@title='MinDepth']");
			settings.GetValueSetting(ref m_settingMaxDepth,
				"/Settings/StructuredLight/ResultFiltering/*[@title='MaxDepth']");
			settings.GetScopeSetting(ref m_settingRemoveCalibPlanes,
				"/Settings/StructuredLight/ResultFiltering/*[@title='RemoveCalibPlanesAndBeyond']");
			settings.GetScopeSetting(ref m_settingExtendedView,
				"/Settings/StructuredLight/ResultFiltering/*[@title='ExtendedView']");
			settings.GetScopeSetting(ref m_settingExtendedViewPossible,
				"/Settings/StructuredLight/ResultFiltering/*[@title='ExtendedViewPossible']");
			settings.GetValueSetting(ref m_settingDepthThresFactor,
				"/Settings/Tesselation/*[@title='DepthThresholdFactor']");
			settings.GetScopeSetting(ref m_settingEnableTexturing,
				"/Settings/SetupType/*[@title='EnableTexturing']");
			settings.GetScopeSetting(ref m_settingAutoGrabTexture,
				"/Settings/Scan/*[@title='AutoGrabTexture']");
			settings.GetScopeSetting(ref m_settingTurntableConnected,
				"/Settings/SetupType/*[@title='TurntableConnected']");
			settings.GetScopeSetting(ref m_settingProjectorRecalibration,
				"/Settings/Calibration/*[@title='ProjectorRecalibration']");
			settings.GetScopeSetting(ref m_settingBackgroundRemovalEnabled,
				"/Settings/BackgroundRemoval/*[@title='BackgroundRemovalEnabled']");
			settings.GetScopeSetting(ref m_settingAutoBackgroundRemovalEpsilon,
				"/Settings/BackgroundRemoval/*[@title='AutoBackgroundRemovalEpsilon']");
			settings.GetValueSetting(ref m_settingBackgroundEpsilon,
				"/Settings/BackgroundRemoval/*[@title='BackgroundRemovalEpsilon']");
			settings.GetScopeSetting(ref m_statusBackgroundAvailable,
				"/Settings/BackgroundRemoval/*[@title='BackgroundScanAvailable']");
			settings.GetScopeSetting(ref m_settingCanSave,
				"/Settings/Licensing/*[@title='CanSave']");
			settings.GetScopeSetting(ref m_settingCalibVerificationEnable,
				"/Settings/Calibration/VerificationDuringScan/*[@title='Enable']");
			settings.GetValueSetting(ref m_settingCalibAngularThres,
				"/Settings/Calibration/VerificationDuringScan/*[@title='AngularErrorThreshold']");
			settings.GetValueSetting(ref m_settingCalibExtendedViewDisThresFactor,
				"/Settings/Calibration/VerificationDuringScan/*[@title='ExtendedViewDistThresFactor']");

			// These four handles use the overloads that return the handle instead of filling a ref
			// field.
			m_settingMaxPatternHoldingTime = settings.GetValueSetting(
				"/Settings/StructuredLight/Acquisition/*[@title='MaxPatternHoldingTime']");
			m_settingMaxPatternHoldingTimeFactorTex = settings.GetValueSetting(
				"/Settings/Texturing/*[@title='MaxPatternHoldingTimeFactor']");
			m_settingPatternColor = settings.GetAttributeSetting(
				"/Settings/StructuredLight/PatternParameters/*[@title='PatternColor']");
			m_settingPatternMode = settings.GetAttributeSetting(
				"/Settings/StructuredLight/PatternParameters/*[@title='PatternMode']");

			// connect to auto scan trigger
			settings.AddSettingChangedEvent("/Settings/Scan/*[@title='AutoNextScan']",
				AutoNextScanToggleChanged, true);
			// The descendant axis makes a change to any entry under ActiveUIPart reproject the
			// setup pattern.
			settings.AddSettingChangedEvent("/Settings/ActiveUIPart//*",
				ActiveUIPartChanged, true);
			// The union path sends every change under PatternParameters, including the
			// CustomProfile subtree, and the AutoGrabTexture flag to the same handler.
			settings.AddSettingChangedEvent(
				"/Settings/StructuredLight/PatternParameters//* | " +
				"/Settings/Scan/*[@title='AutoGrabTexture']",
				PatternParametersChanged, false);
			settings.AddSettingChangedEvent("/Settings/ProjectorSetup/*[@title='ScreenID']",
				PatternWindowDidMoveScreen, true);
			// OutlierRemovalChanged turns the integer step stored here into the millimetre value
			// and display text used for filtering.
			settings.AddSettingChangedEvent("/Settings/StructuredLight/*[@title='OutlierRemovalStep']",
				OutlierRemovalChanged, true);
			settings.AddSettingChangedEvent(
				"/Settings/ViewForScanning/Preview/*[@title='PreviewImageColorOrGrayscale']",
				SettingRGBPreviewChanged, false);

			// connect to Calibrate command
			m_mainwnd.CommandBindings.Add(new CommandBinding(
				(RoutedCommand)m_mainwnd.FindResource("SLCalibrateProjector"),
				CalibrateProjector));

			// connect to EditPProfile menu item
			m_mainwnd.CommandBindings.Add(new CommandBinding(
				(RoutedCommand)m_mainwnd.FindResource("EditPatternParametersProfile"),
				EditPatternParametersProfile));

			// connect to SLPattern SHOW ME THE NEXT PATTERN command
			m_mainwnd.CommandBindings.Add(new CommandBinding(
				(RoutedCommand)m_mainwnd.FindResource("PatternWindowShowNextPattern"),
				ShowNextPattern));

			// connect to SLPattern SHOW ME THE PREVIOUS PATTERN command
			m_mainwnd.CommandBindings.Add(new CommandBinding(
				(RoutedCommand)m_mainwnd.FindResource("PatternWindowShowPreviousPattern"),
				ShowPreviousPattern));

			// connect to SLPatternWindow buttons commands
			m_slPatternWindow.AddSaveToDiscEventHandler(SavePatternSequence);
			// The window's first and next buttons use the same handlers as the routed commands.
			m_slPatternWindow.AddShowFirstPatternEventHandler(ShowFirstPattern);
			m_slPatternWindow.AddShowNextPatternEventHandler(ShowNextPattern);

			// Show pattern by pattern id, provided by given textbox.
			TextBox box = (TextBox)m_mainwnd.FindName("PatternWindowShowPatternID");
			// The pattern-ID text box is optional; FindName returns null when the window has no
			// element of that name, and then no key handler is attached.
			if (box != null) {
				box.KeyDown += new System.Windows.Input.KeyEventHandler(OnPatternWindowShowPatternIDKeyDown);
			}
		}

		/// <summary>
		/// Destructs before freeing, with the same size as the allocation, then nulls the pointer
		/// so a second call does nothing.
		/// </summary>
		unsafe private void ReleaseNonGCObjects()
		{
			if (nonGCObjects != null) {
				CSUtilities.DestructNonGCObjects(nonGCObjects);
				CSUtilities.delete(nonGCObjects, NonGCObjectsSize);
				nonGCObjects = null;
			}
		}

		/// <summary>
		/// Replaces only the scanner used for the camera count and the calibrated flag; the native
		/// scan in nonGCObjects stays as it is.
		/// </summary>
		unsafe public void SetStructuredLightScanner(scan.StructuredLightScanner* sls)
		{
			m_sls = sls;
		}

		/// <summary>
		/// Starts a calibration capture: it forces both pattern orientations, keeps the pattern
		/// window on top, raises both status flags, sets up the scan in calibration mode and starts
		/// the capture loop. The result arrives through DidFinishScan and CalibDone.
		/// </summary>
		public unsafe void CalibrateProjector(object sender, ExecutedRoutedEventArgs e)
		{
			Console.WriteLine("Calibrate Projector.");

			// If orientation isn't both, set it to 'both'
			AttributeSetting orientation = m_settings.GetAttributeSetting("/Settings/StructuredLight/PatternParameters/*[@title='Orientation']");
			// Only the first character is compared, so any orientation value beginning with 'b' is
			// left as it is.
			if (orientation.Value[0] != 'b') {
				orientation.Value = "both";
			}

			// make sure the slpattern window stays topmost
			m_slPatternWindow.Topmost = true;

			// scan might not be currently in progress (the user pressed one of the buttons)
			m_settingIsCurrentlyCalibrating.Value = true;
			// The scanning flag must be set before the capture starts, because ProjectSetupPattern
			// returns at once while it is set and so cannot replace the sequence during the
			// capture.
			m_settingIsCurrentlyScanning.Value = true;
			SetupScan(true);
			SetupScanObjects(PatternColorSettingUsage.Apply);

			// The pattern count is taken from the native scan after SetupScanObjects has rebuilt
			// the sequence, so the pattern window sees the count of the sequence about to be
			// projected.
			scan.SLScan* slScan = nonGCObjects->m_scan;
			NodeSetting patternCount = m_settings.GetNodeSetting("/Settings/StructuredLight/*[@title='PatternCount']");
			patternCount.Value = slScan->getPatternCount();
			CapturePatternSequence();
		}

		/// <summary>
		/// Only sets the flag; IsBothOrientations then requests both orientations for the next
		/// pattern setup, until a successful calibration clears it.
		/// </summary>
		public void RequestProjectorRecalibration()
		{
			m_doProjectorRecalibration = true;
		}

		public bool IsProjectorRecalibrationRequested()
		{
			return m_doProjectorRecalibration;
		}

		/// <summary>
		/// Judges the scans gathered since the last call: with verification on and the product
		/// neither "Sprout" nor "WingsForSprout", recalibration is needed when fewer than half were
		/// good. With 5 entries and 2 good, 2 &lt; 2.5 gives true; with 3 good it gives false; an
		/// empty list gives 0 &lt; 0, false.
		/// </summary>
		public bool NeedRecalibation()
		{
			bool needRecalib = false;
			if (m_settingCalibVerificationEnable.Value && m_settingProduct.Value != "Sprout" && m_settingProduct.Value != "WingsForSprout") {
				int counter = 0;
				foreach (bool goodScan in m_goodScanValidateList) {
					if (goodScan) {
						counter++;
					}
				}

				// The comparison is against half the count as a double, so for an odd count the
				// good scans must reach the next whole number: 3 of 5 passes, 2 of 5 does not.
				if (counter < m_goodScanValidateList.Count * 0.5) {
					needRecalib = true;
				}

				//Clear the goodScanValidateList
				m_goodScanValidateList.Clear();
			}
			return needRecalib;
		}

		/// <summary>
		/// Called periodically from outside. Extended view is possible only outside turntable and
		/// sequence modes and with more than one camera; the status is written only when it
		/// differs, so unchanged ticks write nothing.
		/// </summary>
		unsafe public void OnTimer()
		{
			// SLS and max depth distance
			bool extViewPossible = m_settingScanMode.Value != "turntable" &&
				m_settingScanMode.Value != "sequence" &&
				m_sls->getNumCameras() > 1;
				
			// m_sls is dereferenced on every tick, so a scanner must be set before the timer runs.
			if (m_settingExtendedViewPossible.Value != extViewPossible) {
				m_settingExtendedViewPossible.Value = extViewPossible;
			}

			// Update status if background is available for current scan setup
			UpdateIsBackgroundAvailable();

			// auto next scan: if scanning is not currently in progress,
			// no action in progress (GUI controls are all enabled),
			// mode is sequence and sth. may be done, do so
			if (!m_progressManager.IsInProgress &&
				!m_settingIsCurrentlyScanning.Value &&
				m_settingScanMode.Value == "sequence" &&
				m_statusScanSequenceInProgress.Value) {
				// Reached only when nothing is in progress, no capture runs, the mode is
				// "sequence" and a sequence is marked as running; OnTimerAutoNextScan then still
				// checks the AutoNextScan toggle.
				OnTimerAutoNextScan();
			}
		}

		public int GetScanUpdateCounter()
		{
			return m_updateCounter;
		}

		/// <summary>
		/// Both orientations are requested when the Orientation setting is exactly "both", when a
		/// projector recalibration is pending, while calibrating, or for a background scan on the
		/// "WingsForSprout" product.
		/// </summary>
		private bool IsBothOrientations()
		{
			// is orientation both?
			const string orientationPath = "/Settings/StructuredLight/PatternParameters/*[@title='Orientation']";
			return (m_settings.GetAttributeSetting(orientationPath).Value == "both") ||
				m_doProjectorRecalibration || m_settingIsCurrentlyCalibrating.Value ||
				(m_settingScanMode.Value == "background" && m_settingProduct.Value == "WingsForSprout");
		}

		public int GetTextureUpdateCounter()
		{
			return m_textureUpdateCounter;
		}

		/// <summary>
		/// A cancelled capture never reaches DidFinishScan, so neither CalibDone nor ScanDone is
		/// raised for it.
		/// </summary>
		private void CapturePatternSequence_Finish(object sender, RunWorkerCompletedEventArgs e)
		{
			if (!m_progressManager.CancellationPending) {
				DidFinishScan();
			}
		}

		// settings
		unsafe private double GetMaxPatternHoldingTime()
		{
			// The setting is in milliseconds and is returned in seconds: 250 gives 0.25, which the
			// capture loop turns back into 250 ms of sleep.
			return m_settingMaxPatternHoldingTime.Value * 0.001;
		}

		// return the desired XY grid space of the calibration pattern
		protected double GetCalibGridSpace()
		{
			// The calibration grid spacing is a quarter of the calibration scale: a scale of 40
			// gives a spacing of 10.
			return m_settingCalibScale.Value * 0.25;
		}

		// interface to progress manager status text
		protected void SetStatusText(string newText)
		{
			// May be called from the capture worker thread; there it posts itself to the UI
			// dispatcher with BeginInvoke and returns without waiting, and on the UI thread it
			// localizes the text into the first status bar field. Nothing happens without a main
			// window.
			if (m_mainwnd != null) {
				if (!m_mainwnd.Dispatcher.CheckAccess()) {
					m_mainwnd.Dispatcher.BeginInvoke(DispatcherPriority.Normal,
						new StructuredLightUI_SetStatusText_Delegate(SetStatusText),
						newText);
				} else {
					m_statusBarField1.Text = newText.Localize(m_mainwnd.Resources);
				}
			}
		}

		// Updates the settings provided by the SLSettingsPane.
		// E.g. if Orientation to be "both", if the Advanced-Pattern-Settings are not
		// enabled the Orientation in XML is "both", however the SLSettingsPane shows
		// Vertical or Horizontal (which was the last saved selected setting).
		protected void OverwritePatternParametersByCustomProfile()
		{
			// Copies every live pattern parameter from the CustomProfile subtree. Each value is
			// written only when it differs, which keeps writes, and the change events they raise
			// under PatternParameters, to real changes.
			const string orientationPath = "/Settings/StructuredLight/PatternParameters/*[@title='Orientation']";
			const string patternColorPath = "/Settings/StructuredLight/PatternParameters/*[@title='PatternColor']";
			const string noiseReductionPath = "/Settings/StructuredLight/PatternParameters/*[@title='NoiseReduction']";
			const string minWavelengthPath = "/Settings/StructuredLight/PatternParameters/*[@title='MinWavelength']";
			const string patternModePath = "/Settings/StructuredLight/PatternParameters/*[@title='PatternMode']";
			const string inversePath = "/Settings/StructuredLight/PatternParameters/*[@title='Inverse']";
			const string shiftsPath = "/Settings/StructuredLight/PatternParameters/*[@title='Shifts']";
			const string symbolCountPath = "/Settings/StructuredLight/PatternParameters/*[@title='SymbolCount']";
			const string shiftsPerLevelPath = "/Settings/StructuredLight/PatternParameters/*[@title='ShiftsPerLevel']";
			const string orientationCustomProfilePath = "/Settings/StructuredLight/PatternParameters/CustomProfile/*[@title='Orientation']";
			const string patternColorCustomProfilePath = "/Settings/StructuredLight/PatternParameters/CustomProfile/*[@title='PatternColor']";
			const string noiseReductionCustomProfilePath = "/Settings/StructuredLight/PatternParameters/CustomProfile/*[@title='NoiseReduction']";
			const string minWavelengthCustomProfilePath = "/Settings/StructuredLight/PatternParameters/CustomProfile/*[@title='MinWavelength']";
			const string patternModeCustomProfilePath = "/Settings/StructuredLight/PatternParameters/CustomProfile/*[@title='PatternMode']";
			const string inverseCustomProfilePath = "/Settings/StructuredLight/PatternParameters/CustomProfile/CodedLightPhaseShift/*[@title='Inverse']";
			const string pskShiftsCustomProfilePath = "/Settings/StructuredLight/PatternParameters/CustomProfile/PSK/*[@title='Shifts']";
			const string clShiftsCustomProfilePath = "/Settings/StructuredLight/PatternParameters/CustomProfile/CodedLightPhaseShift/*[@title='Shifts']";
			const string pskSymbolCountCustomProfilePath = "/Settings/StructuredLight/PatternParameters/CustomProfile/PSK/*[@title='SymbolCount']";
			const string pskShiftsPerLevelCustomProfilePath = "/Settings/StructuredLight/PatternParameters/CustomProfile/PSK/*[@title='ShiftsPerLevel']";

			AttributeSetting orientation = m_settings.GetAttributeSetting(orientationPath);
			AttributeSetting orientationCustomProfile = m_settings.GetAttributeSetting(orientationCustomProfilePath);
			if (orientation.Value != orientationCustomProfile.Value)
				orientation.Value = orientationCustomProfile.Value;

			AttributeSetting patternColor = m_settings.GetAttributeSetting(patternColorPath);
			AttributeSetting patternColorCustomProfile = m_settings.GetAttributeSetting(patternColorCustomProfilePath);
			if (patternColor.Value != patternColorCustomProfile.Value)
				patternColor.Value = patternColorCustomProfile.Value;

			AttributeSetting noiseReduction = m_settings.GetAttributeSetting(noiseReductionPath);
			AttributeSetting noiseReductionCustomProfile = m_settings.GetAttributeSetting(noiseReductionCustomProfilePath);
			if (noiseReduction.Value != noiseReductionCustomProfile.Value)
				noiseReduction.Value = noiseReductionCustomProfile.Value;

			AttributeSetting minWavelength = m_settings.GetAttributeSetting(minWavelengthPath);
			AttributeSetting minWavelengthCustomProfile = m_settings.GetAttributeSetting(minWavelengthCustomProfilePath);
			if (minWavelength.Value != minWavelengthCustomProfile.Value)
				minWavelength.Value = minWavelengthCustomProfile.Value;

			AttributeSetting patternMode = m_settings.GetAttributeSetting(patternModePath);
			AttributeSetting patternModeCustomProfile = m_settings.GetAttributeSetting(patternModeCustomProfilePath);
			if (patternMode.Value != patternModeCustomProfile.Value)
				patternMode.Value = patternModeCustomProfile.Value;

			// Inverse is always taken from the CodedLightPhaseShift section of the custom profile,
			// whatever the pattern mode.
			AttributeSetting inverse = m_settings.GetAttributeSetting(inversePath);
			AttributeSetting inverseCustomProfile = m_settings.GetAttributeSetting(inverseCustomProfilePath);
			if (inverse.Value != inverseCustomProfile.Value)
				inverse.Value = inverseCustomProfile.Value;

			AttributeSetting shifts = m_settings.GetAttributeSetting(shiftsPath);
			AttributeSetting shiftsCustomProfile = m_settings.GetAttributeSetting(pskShiftsCustomProfilePath);
			// m_settingPatternMode reads the live PatternMode, which was already copied from the
			// custom profile above, so the shifts source follows the profile's mode: "cl+ps" takes
			// the coded-light shifts, any other mode the PSK shifts.
			if (m_settingPatternMode.Value == "cl+ps")
				shiftsCustomProfile = m_settings.GetAttributeSetting(clShiftsCustomProfilePath);

			if (shifts.Value != shiftsCustomProfile.Value)
				shifts.Value = shiftsCustomProfile.Value;

			// Symbol count and shifts per level come from the PSK section in every mode.
			AttributeSetting symbolCount = m_settings.GetAttributeSetting(symbolCountPath);
			AttributeSetting symbolCountCustomProfile = m_settings.GetAttributeSetting(pskSymbolCountCustomProfilePath);
			if (symbolCount.Value != symbolCountCustomProfile.Value)
				symbolCount.Value = symbolCountCustomProfile.Value;

			AttributeSetting shiftsPerLevel = m_settings.GetAttributeSetting(shiftsPerLevelPath);
			AttributeSetting shiftsPerLevelCustomProfile = m_settings.GetAttributeSetting(pskShiftsPerLevelCustomProfilePath);
			if (shiftsPerLevel.Value != shiftsPerLevelCustomProfile.Value)
				shiftsPerLevel.Value = shiftsPerLevelCustomProfile.Value;
		}

		/// <summary>
		/// Writes one of three presets into the live pattern parameters. "quality" forces both
		/// orientations, while "default" and "speed" copy DefaultOrientation; "speed" uses 5 shifts
		/// instead of 15. Any other name, "custom" included, leaves the parameters unchanged.
		/// </summary>
		protected void SetPatternParametersToProfile(string profileName)
		{
			NodeSetting shifts, symbolCount, shiftsPerLevel;
			AttributeSetting orientation, patternColor, patternMode;
			NodeSetting noiseReduction, minWavelength;

			const string orientationPath = "/Settings/StructuredLight/PatternParameters/*[@title='Orientation']";
			const string patternColorPath = "/Settings/StructuredLight/PatternParameters/*[@title='PatternColor']";
			const string noiseReductionPath = "/Settings/StructuredLight/PatternParameters/*[@title='NoiseReduction']";
			const string minWavelengthPath = "/Settings/StructuredLight/PatternParameters/*[@title='MinWavelength']";
			const string patternModePath = "/Settings/StructuredLight/PatternParameters/*[@title='PatternMode']";
			const string inversePath = "/Settings/StructuredLight/PatternParameters/*[@title='Inverse']";
			const string shiftsPath = "/Settings/StructuredLight/PatternParameters/*[@title='Shifts']";
			const string symbolCountPath = "/Settings/StructuredLight/PatternParameters/*[@title='SymbolCount']";
			const string shiftsPerLevelPath = "/Settings/StructuredLight/PatternParameters/*[@title='ShiftsPerLevel']";

			orientation = m_settings.GetAttributeSetting(orientationPath);
			patternColor = m_settings.GetAttributeSetting(patternColorPath);
			noiseReduction = m_settings.GetNodeSetting(noiseReductionPath);
			minWavelength = m_settings.GetNodeSetting(minWavelengthPath);
			patternMode = m_settings.GetAttributeSetting(patternModePath);
			m_settings.GetScopeSetting(inversePath);
			shifts = m_settings.GetNodeSetting(shiftsPath);
			symbolCount = m_settings.GetNodeSetting(symbolCountPath);
			shiftsPerLevel = m_settings.GetNodeSetting(shiftsPerLevelPath);

			if (profileName == "quality") {
				orientation.Value = "both";
				patternColor.Value = "white";
				noiseReduction.Value = 0;
				minWavelength.Value = 12;
				patternMode.Value = "psk";
				shifts.Value = 15;
				symbolCount.Value = 2;
				shiftsPerLevel.Value = 2;
			} else if (profileName == "default") {
				orientation.Value = m_settings.GetAttributeSetting(
					"/Settings/StructuredLight/PatternParameters/*[@title='DefaultOrientation']").Value;
				patternColor.Value = "white";
				noiseReduction.Value = 0;
				minWavelength.Value = 12;
				patternMode.Value = "psk";
				shifts.Value = 15;
				symbolCount.Value = 2;
				shiftsPerLevel.Value = 2;
			} else if (profileName == "speed") {
				orientation.Value = m_settings.GetAttributeSetting(
					"/Settings/StructuredLight/PatternParameters/*[@title='DefaultOrientation']").Value;
				patternColor.Value = "white";
				noiseReduction.Value = 0;
				minWavelength.Value = 12;
				patternMode.Value = "psk";
				shifts.Value = 5;
				symbolCount.Value = 2;
				shiftsPerLevel.Value = 2;
			}
		}

		/// <summary>
		/// After the pattern window moves to another screen, the current setup pattern is projected
		/// again.
		/// </summary>
		protected void PatternWindowDidMoveScreen(object sender, SettingChangedEventArgs e)
		{
			ProjectSetupPattern();
		}

		///////////////////////////////////////////////////////////////
		// Worker interface for derived classes

		protected void RaiseCalibDoneEvent([MarshalAs(UnmanagedType.U1)]
			bool successful)
		{
			// The boolean outcome is mapped onto the progress manager's result code before
			// subscribers are called.
			ErrorCode errorCode = successful ? ErrorCode.OK : ErrorCode.ScanFailed;
			m_progressManager.Result = (int)errorCode;

			CalibDoneEventArgs e = new CalibDoneEventArgs(successful);
			CalibDone?.Invoke(this, e);
		}

		/// <summary>
		/// Subscribers see success only for ErrorCode.OK; the full code stays available on the
		/// progress manager.
		/// </summary>
		protected void RaiseScanDoneEvent(ixmelix.ErrorCode errorCode)
		{
			m_progressManager.Result = (int)errorCode;
			ScanDoneEventArgs e = new ScanDoneEventArgs(errorCode == ErrorCode.OK);
			ScanDone?.Invoke(this, e);
		}

		/// <summary>
		/// The dialog edits the CustomProfile subtree; while "custom" is the active profile,
		/// PatternParametersChanged copies each edit into the live parameters.
		/// </summary>
		protected void EditPatternParametersProfile(object sender, ExecutedRoutedEventArgs e)
		{
			// show dialog
			m_settings.ShowDialog(m_mainwnd,
				"_l10n_SLS_CustomSLSettings_Title_n01l_".Localize(m_mainwnd.Resources),
				"/Settings/StructuredLight/PatternParameters/CustomProfile", null, null);
		}

		// Gets called when triggering or releasing the surface,
		// respectively when moving the mouse over the surface.
		protected void ActiveUIPartChanged(object sender, SettingChangedEventArgs e)
		{
			// ProjectSetupPattern picks the current sequence pattern or full light from the
			// StructuredLight entry under ActiveUIPart.
			ProjectSetupPattern();
		}

		// Call this when the slPatternWindow is shown, updates all images.
		protected void SettingRGBPreviewChanged(object sender, SettingChangedEventArgs e)
		{
			ProjectSetupPattern();
		}
		///////////////////////////////////////////////////////////////
		// scanning

		private delegate void StructuredLightUI_SetStatusText_Delegate(string newText);

		/// <summary>
		/// PatternID doubles as the pattern window's current pattern, through the binding set up in
		/// the constructor.
		/// </summary>
		private const string PatternIDPath = "/Settings/StructuredLight/*[@title='PatternID']";
		private const string PatternCountPath = "/Settings/StructuredLight/*[@title='PatternCount']";

		/// <summary>
		/// Sets up and starts one scan capture (a background scan in scan mode "background"); it
		/// ends in the ScanDone event.
		/// </summary>
		unsafe public void StartScan()
		{
			// The background flag is written only on change, and before SetupScan, which passes it
			// to setBackground.
			bool isBackground = m_settingScanMode.Value == "background";
			if (m_isCurrentScanBackground.Value != isBackground)
				m_isCurrentScanBackground.Value = isBackground;
			// Setting the scanning flag before the setup keeps ProjectSetupPattern from
			// reprojecting while the sequence is rebuilt and captured.
			m_settingIsCurrentlyScanning.Value = true;
			SetupScan(false);
			SetupScanObjects(PatternColorSettingUsage.Apply);
			// Publishes the size of the sequence just built so the bound pattern window shows the
			// right count.
			m_settings.GetNodeSetting(PatternCountPath).Value = nonGCObjects->m_scan->getPatternCount();
			CapturePatternSequence();
		}

		/// <summary>
		/// Hands the triangulation, filtering, background and texture settings to the scan. A
		/// calibration looks at the plain plate, without smoothing, outlier and plane removal.
		/// </summary>
		unsafe private void SetupScan(bool isCalibration)
		{
			// For a calibration, smoothing and outlier removal are passed as 0, plane removal,
			// background removal and texturing are off, and the calibration flag goes to
			// setTriangulation along with the grid spacing.
			scan.SLScan* slScan = nonGCObjects->m_scan;
			slScan->setTriangulation(m_minContrast.Value, m_projectorReflectionFilter.Value,
				m_minTriangulationAngle.Value, GetCalibGridSpace(), isCalibration);
			// Extended view is passed only when it is both chosen and, per OnTimer's check,
			// possible.
			slScan->setFiltering(isCalibration ? 0 : m_settingSmoothAverage.Value, m_settingQualityCheck.Value,
				isCalibration ? 0 : m_settingOutlierRemoval.Value, m_settingMinDepth.Value, m_settingMaxDepth.Value,
				m_settingRemoveCalibPlanes.Value && !isCalibration, m_settingDepthThresFactor.Value,
				m_settingExtendedView.Value && m_settingExtendedViewPossible.Value);
			// The configured epsilon is replaced by -1 when the automatic epsilon option is on.
			slScan->setBackground(m_isCurrentScanBackground.Value, m_settingBackgroundRemovalEnabled.Value && !isCalibration,
				m_settingAutoBackgroundRemovalEpsilon.Value ? -1 : m_settingBackgroundEpsilon.Value);
			// A texture is requested only outside calibration and only when texturing is enabled
			// and AutoGrabTexture is on.
			slScan->setTexture(!isCalibration && m_settingEnableTexturing.Value && m_settingAutoGrabTexture.Value);
		}

		/// <summary>
		/// Sets the pattern sequence of the scan up from the pattern parameters. Ignore projects
		/// white patterns whatever the PatternColor setting says.
		/// </summary>
		unsafe private void SetupScanObjects(PatternColorSettingUsage usage)
		{
			const string path = "/Settings/StructuredLight/PatternParameters/*[@title='{0}']";
			// The PSK flag is true only for the exact mode "psk", so "cl+ps" passes false; the
			// horizontal flag is true when Orientation begins with "h"; whether both orientations
			// are used comes from IsBothOrientations.
			nonGCObjects->m_scan->setPatternParameters(m_settingPatternMode.Value == "psk", IsBothOrientations(),
				m_settings.GetAttributeSetting(string.Format(path, "Orientation")).Value.StartsWith("h"),
				m_settings.GetNodeSetting(string.Format(path, "MinWavelength")).Value,
				m_settings.GetNodeSetting(string.Format(path, "Shifts")).Value,
				m_settings.GetNodeSetting(string.Format(path, "SymbolCount")).Value,
				m_settings.GetNodeSetting(string.Format(path, "ShiftsPerLevel")).Value,
				m_settings.GetScopeSetting(string.Format(path, "Inverse")).Value,
				m_settingNoiseReduction.Value,
				usage == PatternColorSettingUsage.Apply ? m_settingPatternColor.Value : "white",
				m_settingProjectorBrightnessForScanning.Value);
		}

		/// <summary>
		/// Runs the capture of the current pattern sequence as background work on the progress
		/// manager; it ends in CapturePatternSequence_Finish.
		/// </summary>
		public void CapturePatternSequence()
		{
			// ShowPattern overwrites PatternID during the loop, so the current ID is saved here
			// and written back when the capture ends or is cancelled.
			m_oldPatternID = m_settings.GetNodeSetting(PatternIDPath).Value;
			double holdingTime = GetMaxPatternHoldingTime();
			// The worker gets two holding times in seconds: one per pattern and one for the
			// texture. With 0.2 s and a factor of 3 these are 0.2 and 0.6.
			m_progressManager.StartProgressDelegate(CapturePatternSequence_DoWork,
				new double[] { holdingTime, holdingTime * m_settingMaxPatternHoldingTimeFactorTex.Value },
				true, CapturePatternSequence_AfterWork);
		}

		// worker thread: projects each pattern, holds it and grabs its images, then decodes
		unsafe private void CapturePatternSequence_DoWork(object sender, DoWorkEventArgs e)
		{
			// Runs on the worker thread. Dispatcher.Invoke blocks until the UI thread has set the
			// pattern image, so the hold time and the capture start only after the pattern is
			// shown.
			double[] holdingTimes = (double[])e.Argument;
			scan.SLScan* slScan = nonGCObjects->m_scan;
			int count = slScan->getPatternCount();
			for (int i = 0; i < count; i++) {
				m_mainwnd.Dispatcher.Invoke(new Action<int>(ShowPattern), i);
				// Seconds become whole milliseconds, truncated: 0.2 gives 200.
				System.Threading.Thread.Sleep((int)(holdingTimes[0] * 1000));
				slScan->capture(i);
				SetStatusText("_l10n_Title_StructuredLightScanning_n01l_ " + (i + 1) + "/" + count);
				// Progress is the fraction of patterns captured: the 3rd of 12 reports 0.25. When
				// SetProgress returns true the loop ends early and compute() is not called.
				if (m_progressManager.SetProgress((i + 1.0) / count))
					return;
			}
			// the texture is grabbed under full light
			if (slScan->needsTexture()) {
				// Id -1 shows full light and leaves PatternID unchanged; the wait uses the texture
				// holding time.
				m_mainwnd.Dispatcher.Invoke(new Action<int>(ShowPattern), -1);
				System.Threading.Thread.Sleep((int)(holdingTimes[1] * 1000));
			}
			slScan->compute();
		}

		/// <summary>
		/// On cancel, both status flags are cleared before ProjectSetupPattern, which would
		/// otherwise return at once while scanning is set; the saved pattern ID is restored and the
		/// setup pattern shown again.
		/// </summary>
		private void CapturePatternSequence_AfterWork(object sender, RunWorkerCompletedEventArgs e)
		{
			// a cancelled capture stops scanning and calibrating without a result; the setup pattern
			// comes back
			if (m_progressManager.CancellationPending) {
				m_settingIsCurrentlyCalibrating.Value = false;
				m_settingIsCurrentlyScanning.Value = false;
				m_settings.GetNodeSetting(PatternIDPath).Value = m_oldPatternID;
				ProjectSetupPattern();
			}
			CapturePatternSequence_Finish(sender, e);
		}

		/// <summary>
		/// Runs after a completed, non-cancelled capture. Success means the native scan has data; a
		/// calibration takes its own branch and raises CalibDone, and every other capture updates
		/// the counters and status and raises ScanDone.
		/// </summary>
		unsafe private void DidFinishScan()
		{
			scan.SLScan* slScan = nonGCObjects->m_scan;
			bool successful = slScan->hasData();
			SetStatusText("");
			// Restores the pattern ID that was current before the capture.
			m_settings.GetNodeSetting(PatternIDPath).Value = m_oldPatternID;

			if (m_settingIsCurrentlyCalibrating.Value) {
				// scanning ends while calibrating is still set, so ScanView shows the live image
				m_settingIsCurrentlyScanning.Value = false;
				m_settingIsCurrentlyCalibrating.Value = false;
				if (successful) {
					// Only a successful calibration marks the projector calibrated, in the scanner
					// and in the settings, and clears a pending recalibration request.
					m_sls->setProjectorCalibrated(true);
					m_projectorIsCalibrated.Value = true;
					m_doProjectorRecalibration = false;
				} else {
					// MainClass shows it on CalibDone
					m_notification.SetMessage("_l10n_Error_SLS_Failed_n01l_", "_l10n_Title_StructuredLightScanning_n01l_",
						Notification.Type.Error, 1, 0);
				}
				// Both flags are already cleared here, so ProjectSetupPattern shows the setup
				// pattern again.
				ProjectSetupPattern();
				RaiseCalibDoneEvent(successful);
				return;
			}

			if (successful) {
				m_updateCounter++;
				if (slScan->hasTexture())
					m_textureUpdateCounter++;
				// A successful scan taken in background mode is stored as the background for later
				// background removal.
				if (m_isCurrentScanBackground.Value)
					slScan->keepAsBackground();
				// calibration verification: the scan's phase error (in degrees) against the threshold
				m_errorWavelength = slScan->getPhaseError();
				if (m_settingCalibVerificationEnable.Value) {
					// The threshold is scaled only with extended view on. With a phase error of
					// 0.01, 0.01 × 360 = 3.6; a threshold of 5 counts as good, while 2 with a
					// factor of 1.5 gives 3 and counts as bad.
					double threshold = m_settingCalibAngularThres.Value *
						(m_settingExtendedView.Value ? m_settingCalibExtendedViewDisThresFactor.Value : 1.0);
					m_goodScanValidateList.Add(m_errorWavelength * 360.0 <= threshold);
				}
			}
			// A failed scan clears both availability flags; the background status is re-read from
			// the native scan.
			m_isScanDataAvailable.Value = successful;
			m_isTextureAvailable.Value = successful && slScan->hasTexture();
			UpdateIsBackgroundAvailable();
			// ScanView shows the new scan when scanning ends, so the counters are set before
			m_settingIsCurrentlyScanning.Value = false;
			ProjectSetupPattern();
			// The scanning flag is cleared before this reprojection, so the setup pattern returns
			// before ScanDone is raised.
			RaiseScanDoneEvent(successful ? ErrorCode.OK : ErrorCode.ScanFailed);
		}

		/// <summary>
		/// The points (x,y,z triples) of the current scan, filtered with the current settings.
		/// </summary>
		unsafe internal float[] GetScanPoints()
		{
			// Outside a capture, the filter settings are pushed again so the returned points
			// reflect the current settings; during a capture the scan's setup is left alone.
			if (!m_settingIsCurrentlyScanning.Value)
				SetupScan(false);
			return nonGCObjects->m_scan->getPoints();
		}

		/// <summary>
		/// The gray texture of the current scan, or null (also once it is erased).
		/// </summary>
		unsafe internal byte[] GetScanTexture(out int width, out int height)
		{
			// The native texture is always fetched, so width and height are set either way, but
			// null is returned once the texture flag is cleared, as after OnEraseTexture.
			byte[] texture = nonGCObjects->m_scan->getTexture(out width, out height);
			return m_isTextureAvailable.Value ? texture : null;
		}

		unsafe private void UpdateIsBackgroundAvailable()
		{
			// Written only on change, as OnTimer calls this on every tick.
			bool available = nonGCObjects->m_scan->hasBackground();
			if (m_statusBackgroundAvailable.Value != available)
				m_statusBackgroundAvailable.Value = available;
		}

		/// <summary>
		/// Projects the setup pattern while no capture runs: in the structured light part the
		/// current pattern of the sequence, otherwise full light.
		/// </summary>
		unsafe public void ProjectSetupPattern()
		{
			// Returns while a capture runs. Otherwise it rebuilds the pattern objects from the
			// current parameters, publishes the count and shows the current pattern ID, or full
			// light outside the structured light part.
			if (m_settingIsCurrentlyScanning.Value)
				return;
			SetupScanObjects(PatternColorSettingUsage.Apply);
			m_settings.GetNodeSetting(PatternCountPath).Value = nonGCObjects->m_scan->getPatternCount();
			bool structuredLightActive = m_settings.GetScopeSetting("/Settings/ActiveUIPart/*[@title='StructuredLight']").Value;
			ShowPattern(structuredLightActive ? m_settings.GetNodeSetting(PatternIDPath).Value : -1);
		}

		// shows pattern id of the sequence (a negative id: full light) in the pattern window
		private void ShowPattern(int id)
		{
			// Only ids of 0 or more are stored as PatternID; the capture loop calls this through
			// the dispatcher because it sets the pattern window image.
			if (id >= 0)
				m_settings.GetNodeSetting(PatternIDPath).Value = id;
			m_slPatternWindow.SetPatternImage(PatternImage(id));
		}

		unsafe private BitmapSource PatternImage(int id)
		{
			// Bgr24 uses 3 bytes per pixel, so the stride is width × 3: a width of 1280 gives 3840
			// bytes per row. 96 dpi is used on both axes.
			const int width = scan.SLScan.ProjectorWidth, height = scan.SLScan.ProjectorHeight;
			return BitmapSource.Create(width, height, 96, 96, PixelFormats.Bgr24, null,
				nonGCObjects->m_scan->getPattern(id, width, height), width * 3);
		}

		unsafe protected void ShowNextPattern(object sender, ExecutedRoutedEventArgs e)
		{
			int count = nonGCObjects->m_scan->getPatternCount();
			// Wraps around: with 10 patterns, ID 9 is followed by 0.
			ShowPattern((m_settings.GetNodeSetting(PatternIDPath).Value + 1) % count);
		}

		unsafe protected void ShowPreviousPattern(object sender, ExecutedRoutedEventArgs e)
		{
			int count = nonGCObjects->m_scan->getPatternCount();
			// Adding count before subtracting 1 keeps the value non-negative: with 10 patterns, ID
			// 0 goes to (0 + 10 - 1) % 10 = 9.
			ShowPattern((m_settings.GetNodeSetting(PatternIDPath).Value + count - 1) % count);
		}

		protected void ShowFirstPattern(object sender, ExecutedRoutedEventArgs e)
		{
			ShowPattern(0);
		}

		// Enter shows the pattern whose number was typed
		protected void OnPatternWindowShowPatternIDKeyDown(object sender, KeyEventArgs e)
		{
			int id;
			// Only Enter acts, and text that does not parse as an integer is ignored.
			if (e.Key == Key.Enter && int.TryParse(((TextBox)sender).Text, out id))
				ShowPattern(id);
		}

		/// <summary>
		/// Writes the patterns of the sequence as PNG images into a folder the user picks.
		/// </summary>
		unsafe protected void SavePatternSequence(object sender, ExecutedRoutedEventArgs e)
		{
			// Nothing is written when the dialog is not confirmed with OK.
			System.Windows.Forms.FolderBrowserDialog dialog = new System.Windows.Forms.FolderBrowserDialog();
			if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK)
				return;
			int count = nonGCObjects->m_scan->getPatternCount();
			for (int i = 0; i < count; i++) {
				// A fresh encoder is made for each file because a WPF BitmapEncoder can be saved
				// only once.
				PngBitmapEncoder encoder = new PngBitmapEncoder();
				encoder.Frames.Add(BitmapFrame.Create(PatternImage(i)));
				// Names are padded to three digits: pattern 7 becomes Pattern007.png. File.Create
				// overwrites an existing file of the same name.
				using (System.IO.FileStream file = System.IO.File.Create(
					System.IO.Path.Combine(dialog.SelectedPath, string.Format("Pattern{0:000}.png", i)))) {
					encoder.Save(file);
				}
			}
		}

		/// <summary>
		/// A new active profile ("quality", "default", "speed" or "custom") writes its pattern
		/// parameters; while "custom" is active, edits of the custom profile are applied as well.
		/// Then the projected pattern follows the parameters.
		/// </summary>
		protected void PatternParametersChanged(object sender, SettingChangedEventArgs e)
		{
			// m_lastActiveProfile is updated before any parameter is written, so the nested calls
			// those writes cause see an unchanged profile and do not apply the preset again.
			string profile = m_settingActiveProfile.Value;
			// The parameters written here raise this handler again, with the profile unchanged.
			if (profile != m_lastActiveProfile) {
				m_lastActiveProfile = profile;
				if (profile == "custom")
					OverwritePatternParametersByCustomProfile();
				else
					SetPatternParametersToProfile(profile);
			} else if (profile == "custom" && e.xmlElem.SelectSingleNode("ancestor::CustomProfile") != null) {
				OverwritePatternParametersByCustomProfile();
			}
			ProjectSetupPattern();
		}

		/// <summary>
		/// Step 0 turns outlier removal off; step n removes points that lie more than 8/n mm
		/// from the mean of their neighbours.
		/// </summary>
		protected void OutlierRemovalChanged(object sender, SettingChangedEventArgs e)
		{
			// The value must be an integer in invariant form, or int.Parse throws. Step 4 gives
			// 2.0 and "2.0 mm"; step 3 gives 2.666… and "2.7 mm"; 0 or a negative step gives 0 and
			// "-".
			int step = int.Parse(e.value, CultureInfo.InvariantCulture);
			m_settingOutlierRemoval.Value = step > 0 ? 8.0 / step : 0.0;
			m_settingOutlierRemovalText.Value = step > 0 ?
				m_settingOutlierRemoval.Value.ToString("0.0", CultureInfo.InvariantCulture) + " mm" : "-";
		}

		/// <summary>
		/// Any change of the AutoNextScan toggle resets the wait to zero.
		/// </summary>
		protected void AutoNextScanToggleChanged(object sender, SettingChangedEventArgs e)
		{
			// the wait for the next scan starts anew
			m_settingAutoNextScanProgress.Value = 0.0;
		}

		/// <summary>
		/// With AutoNextScan on, each tick fills a twentieth of the wait; then the next scan of the
		/// sequence starts through the StartScan command.
		/// </summary>
		private void OnTimerAutoNextScan()
		{
			if (!m_settingAutoNextScan.Value)
				return;
			// Progress grows by 0.05 per tick. Once it reaches 1.0, which takes about twenty ticks
			// with floating-point sums, it is reset to 0 and a StartScan command is sent to the
			// main window.
			double progress = m_settingAutoNextScanProgress.Value + 0.05;
			if (progress >= 1.0) {
				progress = 0.0;
				GUI.NativeMethods.SendCommand(m_mainwnd, "StartScan");
			}
			m_settingAutoNextScanProgress.Value = progress;
		}

		/// <summary>
		/// Erases the native scan data and clears both availability flags; the update counters keep
		/// their values.
		/// </summary>
		unsafe public void OnScanErase(object sender, ExecutedRoutedEventArgs e)
		{
			nonGCObjects->m_scan->erase();
			m_isScanDataAvailable.Value = false;
			m_isTextureAvailable.Value = false;
		}

		public void OnEraseTexture(object sender, ExecutedRoutedEventArgs e)
		{
			// Only the flag is cleared; the texture stays in the native scan, but GetScanTexture
			// returns null from now on.
			m_isTextureAvailable.Value = false;
		}

		/// <summary>
		/// Adds the points of the current scan to shape fusion.
		/// </summary>
		public void ScanAddToFusion(object sender, ExecutedRoutedEventArgs e)
		{
			// The points are refiltered with the current settings; an empty array adds nothing,
			// and a new scan is named after the update counter, for example "Scan 3".
			float[] points = GetScanPoints();
			if (points.Length > 0)
				m_shapeFusionUI.AddScan("Scan " + m_updateCounter, points);
		}

		///////////////////////////////////////////////////////////////
		// IDisposable

		protected virtual void Dispose([MarshalAs(UnmanagedType.U1)]
			bool disposing)
		{
			// The native block is released only on an explicit Dispose call.
			if (disposing) {
				ReleaseNonGCObjects();
			}
		}

		public void Dispose()
		{
			Dispose(true);
			// Finalization is suppressed because the native block has already been freed.
			GC.SuppressFinalize(this);
		}
	}
}
