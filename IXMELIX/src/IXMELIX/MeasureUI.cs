/*
 * Runs the measuring and comparison panel of the main window on top of a native Measure engine,
 * which also serves as the base class's ShapeFusion. Window commands are bound in
 * AddCommandBindings, and their Execute handlers call the engine through the surf.Measure
 * functions. The CanExecute handlers of the marker and distance commands double as a polling loop:
 * each calls SyncMeasureData, which copies the engine's marker and A-B distance lists into two XML
 * data providers and reconciles selection and visibility flags in both directions. A comparison
 * runs on the progress manager's worker in Compare_DoWork and ends in Compare_AfterWork, which
 * shows only the compared scan. Test and reference objects are held in the engine as shape ids,
 * and ShapeFusion.GetShapeIndex turns them into scan list positions whenever the UI needs one.
 */
#pragma warning disable 1591,0262,0219,1572,1573,0108,0109

namespace IXMELIX
{
    using System;
    using System.ComponentModel;
    using System.Diagnostics.Eventing;
    using System.Runtime.CompilerServices;
    using System.Runtime.ExceptionServices;
    using System.Security;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Data;
    using System.Windows.Forms.Integration;
    using System.Windows.Input;
    using GUI;
    using surf;

    internal unsafe partial class MeasureUI : ShapeFusionUI
    {
        /// <summary>
        /// Native engine created by CreateShapeFusion; the same pointer is cast to ShapeFusion* for
        /// every ShapeFusion call, so it must stay the object returned there.
        /// </summary>
        private Measure* m_measure;

        /// <summary>
        /// Last distance-list version copied into m_xmlDistancesAB_Provider; SyncMeasureData
        /// rebuilds the XML only when the engine reports a different version.
        /// </summary>
        private int m_distancesAB_Version;

        /// <summary>
        /// Data provider whose root element holds one Distance element per A-B distance, rebuilt by
        /// FillMeasureData and read back for selection by SyncSelection.
        /// </summary>
        private XmlDataProvider m_xmlDistancesAB_Provider;

        /// <summary>
        /// True while at least one A-B distance is selected; it also works the other way, since
        /// changing it selects or deselects all distances on the next sync.
        /// </summary>
        private BoolSetting m_settingDistancesSelectedAB;

        /// <summary>
        /// Value that m_settingDistancesSelectedAB and the distance selection shared at the last
        /// sync, used by SyncSetting to tell which side changed.
        /// </summary>
        private bool m_syncDistancesSelectedAB;

        /// <summary>
        /// Last marker-list version copied into m_xmlReferenceMarkers_Provider, compared with the
        /// engine's version on every sync.
        /// </summary>
        private int m_referenceMarkers_Version;

        private XmlDataProvider m_xmlReferenceMarkers_Provider;

        /// <summary>
        /// True while at least one reference marker is selected; setting it drives all markers on
        /// the next sync.
        /// </summary>
        private BoolSetting m_settingReferenceMarkersSelected;

        /// <summary>
        /// Shared value of the marker selection setting and the marker list at the last sync.
        /// </summary>
        private bool m_syncReferenceMarkersSelected;

        /// <summary>
        /// Comparison mode string; "ScanToReference" and "ReferenceToScan" need a reference object,
        /// and any other value compares the test object alone.
        /// </summary>
        private AttributeSetting m_settingCompareMode;

        /// <summary>
        /// Text of the last comparison result, cleared on failure, cancellation or removal of the
        /// test object.
        /// </summary>
        private AttributeSetting m_settingCompareResult;

        /// <summary>
        /// Colour bar switch; Compare_DoWork turns it on after a result, and clearing a comparison
        /// object turns it off.
        /// </summary>
        private BoolSetting m_settingShowColorBar;

        /// <summary>
        /// Tolerance handed to the engine once when settings are bound and again before every
        /// comparison.
        /// </summary>
        private ListSetting m_settingComparisonTolerance;

        private AttributeSetting m_settingTestObjectName;

        /// <summary>
        /// Set true when a test object name is stored and false when it is removed.
        /// </summary>
        private BoolSetting m_settingTestObjectValid;

        /// <summary>
        /// Visibility of the test object, kept in step with the scan list by SyncObjectVisible.
        /// </summary>
        private BoolSetting m_settingTestObjectVisible;

        /// <summary>
        /// Shared value of the test visibility setting and the scan's visibility at the last sync.
        /// </summary>
        private bool m_syncTestObjectVisible;

        private AttributeSetting m_settingReferenceObjectName;

        private BoolSetting m_settingReferenceObjectValid;

        private BoolSetting m_settingReferenceObjectVisible;

        /// <summary>
        /// Radius passed as the third argument of each surf.Measure.Compare call.
        /// </summary>
        private SettingDouble m_settingReferenceSphereRadius;

        /// <summary>
        /// Shared value of the reference visibility setting and the scan's visibility at the last
        /// sync.
        /// </summary>
        private bool m_syncReferenceObjectVisible;

        public MeasureUI(Window mainwnd, Settings settings, WpfProgressManager progressManager, Notification notification, V3dView v3dView)
            : base(mainwnd, settings, progressManager, notification, v3dView)
        {
            // These assignments run after the base constructor has finished, so they set the
            // starting sync state that SyncMeasureData compares against.
            m_measure = null;
            // A version of -1 makes the first sync refill the distance list whenever the engine
            // reports any other version.
            m_distancesAB_Version = -1;
            m_settingDistancesSelectedAB = null;
            m_syncDistancesSelectedAB = false;
            m_settingReferenceMarkersSelected = null;
            m_syncTestObjectVisible = false;
            m_syncReferenceObjectVisible = false;
            // The flag is set only once all wiring has succeeded, so an exception thrown in
            // between leaves it false and the finally block releases the base resources.
            bool constructed = false;
            try
            {
                // FindName returns null for an unknown name and the cast passes null through, so a
                // window without the marker list simply gets no handler.
                ListBox referenceMarkerList = (ListBox)m_mainwnd.FindName("ReferenceMarkerList");
                if (referenceMarkerList != null)
                {
                    // Selecting a marker stops the tools and clears the scan selection;
                    // ScanList_SelectionChanged does the reverse, so markers and scans are never
                    // selected at the same time.
                    referenceMarkerList.SelectionChanged += new SelectionChangedEventHandler(ReferenceMarkerList_SelectionChanged);
                }

                // a change of the scan list selection is handled as well
                ListBox scanList = (ListBox)m_mainwnd.FindName("ScanList");
                // A window without a scan list still counts as a completed construction; only the
                // selection hook is skipped.
                if (scanList == null)
                {
                    constructed = true;
                    return;
                }
                scanList.SelectionChanged += new SelectionChangedEventHandler(ScanList_SelectionChanged);
                constructed = true;
            }
            finally
            {
                if (!constructed)
                {
                    // Runs only when an exception left construction unfinished; the exception then
                    // keeps propagating to the caller.
                    base.Dispose(true);
                }
            }
        }

        public override void StopTools()
        {
            // The base tools stop first, then any measuring tools.
            base.StopTools();
            StopMeasureTools();
        }

        public override void Project_Clear()
        {
            // The project is cleared first, then the colour bar and both comparison objects are
            // reset so no stale comparison state survives.
            base.Project_Clear();
            m_settingShowColorBar.Value = false; // forces to reset the colorbar
            // The reference is cleared before the test object; both also reset the engine index to
            // -1 and clear the names shown in the panel.
            ClearComparisonReferenceObject();
            ClearComparisonTestObject();
        }

        protected override void InitResources()
        {
            base.InitResources();
            // FindResource throws when the key is missing, so the window must define both
            // providers.
            m_xmlDistancesAB_Provider = (XmlDataProvider)m_mainwnd.FindResource("MeasureDataDistancesAB");
            // The document's first child is the root element used by FillMeasureData and
            // SyncSelection; RemoveAll drops its children and attributes, so both lists start
            // empty until the first sync.
            m_xmlDistancesAB_Provider.Document.FirstChild.RemoveAll();

            m_xmlReferenceMarkers_Provider = (XmlDataProvider)m_mainwnd.FindResource("MeasureDataReferenceMarkers");
            m_xmlReferenceMarkers_Provider.Document.FirstChild.RemoveAll();
        }

        protected override void AddSettings(Settings settings)
        {
            base.AddSettings(settings);
            // Without settings nothing is bound and the tolerance is not pushed, so every setting
            // field stays null.
            if (settings != null)
            {
                // Each Get...Setting call takes the field by ref and binds it to the setting at
                // the path built from the char array; the call used matches the field's type,
                // namely attribute string, bool scope, list or double value.
                settings.GetAttributeSetting(ref m_settingCompareMode, new string(new char[]
                {
                        '/',
                        'S',
                        'e',
                        't',
                        't',
                        'i',
                        'n',
                        'g',
                        's',
                        '/',
                        'M',
                        'e',
                        'a',
                        's',
                        'u',
                        'r',
                        'e',
                        '/',
                        'C',
                        'o',
                        'm',
                        'p',
                        'a',
                        'r',
                        'i',
                        's',
                        'o',
                        'n',
                        '/',
                        '*',
                        '[',
                        '@',
                        't',
                        'i',
                        't',
                        'l',
                        'e',
                        '=',
                        '\'',
                        'C',
                        'o',
                        'm',
                        'p',
                        'a',
                        'r',
                        'e',
                        'M',
                        'o',
                        'd',
                        'e',
                        '\'',
                        ']'
                }));

                settings.GetAttributeSetting(ref m_settingCompareResult, new string(new char[]
                {
                        '/',
                        'S',
                        'e',
                        't',
                        't',
                        'i',
                        'n',
                        'g',
                        's',
                        '/',
                        'M',
                        'e',
                        'a',
                        's',
                        'u',
                        'r',
                        'e',
                        '/',
                        'C',
                        'o',
                        'm',
                        'p',
                        'a',
                        'r',
                        'i',
                        's',
                        'o',
                        'n',
                        '/',
                        '*',
                        '[',
                        '@',
                        't',
                        'i',
                        't',
                        'l',
                        'e',
                        '=',
                        '\'',
                        'C',
                        'o',
                        'm',
                        'p',
                        'a',
                        'r',
                        'e',
                        'R',
                        'e',
                        's',
                        'u',
                        'l',
                        't',
                        '\'',
                        ']'
                }));

                settings.GetScopeSetting(ref m_settingShowColorBar, new string(new char[]
                {
                        '/',
                        'S',
                        'e',
                        't',
                        't',
                        'i',
                        'n',
                        'g',
                        's',
                        '/',
                        'V',
                        'i',
                        'e',
                        'w',
                        '3',
                        'D',
                        '/',
                        'S',
                        't',
                        'a',
                        't',
                        'e',
                        's',
                        '/',
                        '*',
                        '[',
                        '@',
                        't',
                        'i',
                        't',
                        'l',
                        'e',
                        '=',
                        '\'',
                        'S',
                        'h',
                        'o',
                        'w',
                        'C',
                        'o',
                        'l',
                        'o',
                        'r',
                        'B',
                        'a',
                        'r',
                        '\'',
                        ']'
                }));
                // The tolerance binding is needed before the SetComparisonTolerance call at the
                // end of this block, which reads its Value.
                settings.GetListSetting(ref m_settingComparisonTolerance, new string(new char[]
                {
                        '/',
                        'S',
                        'e',
                        't',
                        't',
                        'i',
                        'n',
                        'g',
                        's',
                        '/',
                        'M',
                        'e',
                        'a',
                        's',
                        'u',
                        'r',
                        'e',
                        '/',
                        'C',
                        'o',
                        'm',
                        'p',
                        'a',
                        'r',
                        'i',
                        's',
                        'o',
                        'n',
                        '/',
                        '*',
                        '[',
                        '@',
                        't',
                        'i',
                        't',
                        'l',
                        'e',
                        '=',
                        '\'',
                        'C',
                        'o',
                        'm',
                        'p',
                        'a',
                        'r',
                        'i',
                        's',
                        'o',
                        'n',
                        'T',
                        'o',
                        'l',
                        'e',
                        'r',
                        'a',
                        'n',
                        'c',
                        'e',
                        '\'',
                        ']'
                }));

                settings.GetAttributeSetting(ref m_settingTestObjectName, new string(new char[]
                {
                        '/',
                        'S',
                        'e',
                        't',
                        't',
                        'i',
                        'n',
                        'g',
                        's',
                        '/',
                        'M',
                        'e',
                        'a',
                        's',
                        'u',
                        'r',
                        'e',
                        '/',
                        'C',
                        'o',
                        'm',
                        'p',
                        'a',
                        'r',
                        'i',
                        's',
                        'o',
                        'n',
                        '/',
                        '*',
                        '[',
                        '@',
                        't',
                        'i',
                        't',
                        'l',
                        'e',
                        '=',
                        '\'',
                        'T',
                        'e',
                        's',
                        't',
                        'O',
                        'b',
                        'j',
                        'e',
                        'c',
                        't',
                        'N',
                        'a',
                        'm',
                        'e',
                        '\'',
                        ']'
                }));
                settings.GetScopeSetting(ref m_settingTestObjectValid, new string(new char[]
                {
                        '/',
                        'S',
                        'e',
                        't',
                        't',
                        'i',
                        'n',
                        'g',
                        's',
                        '/',
                        'M',
                        'e',
                        'a',
                        's',
                        'u',
                        'r',
                        'e',
                        '/',
                        'C',
                        'o',
                        'm',
                        'p',
                        'a',
                        'r',
                        'i',
                        's',
                        'o',
                        'n',
                        '/',
                        '*',
                        '[',
                        '@',
                        't',
                        'i',
                        't',
                        'l',
                        'e',
                        '=',
                        '\'',
                        'T',
                        'e',
                        's',
                        't',
                        'O',
                        'b',
                        'j',
                        'e',
                        'c',
                        't',
                        'V',
                        'a',
                        'l',
                        'i',
                        'd',
                        '\'',
                        ']'
                }));
                settings.GetScopeSetting(ref m_settingTestObjectVisible, new string(new char[]
                {
                        '/',
                        'S',
                        'e',
                        't',
                        't',
                        'i',
                        'n',
                        'g',
                        's',
                        '/',
                        'M',
                        'e',
                        'a',
                        's',
                        'u',
                        'r',
                        'e',
                        '/',
                        'C',
                        'o',
                        'm',
                        'p',
                        'a',
                        'r',
                        'i',
                        's',
                        'o',
                        'n',
                        '/',
                        '*',
                        '[',
                        '@',
                        't',
                        'i',
                        't',
                        'l',
                        'e',
                        '=',
                        '\'',
                        'T',
                        'e',
                        's',
                        't',
                        'O',
                        'b',
                        'j',
                        'e',
                        'c',
                        't',
                        'V',
                        'i',
                        's',
                        'i',
                        'b',
                        'l',
                        'e',
                        '\'',
                        ']'
                }));

                settings.GetAttributeSetting(ref m_settingReferenceObjectName, new string(new char[]
                {
                        '/',
                        'S',
                        'e',
                        't',
                        't',
                        'i',
                        'n',
                        'g',
                        's',
                        '/',
                        'M',
                        'e',
                        'a',
                        's',
                        'u',
                        'r',
                        'e',
                        '/',
                        'C',
                        'o',
                        'm',
                        'p',
                        'a',
                        'r',
                        'i',
                        's',
                        'o',
                        'n',
                        '/',
                        '*',
                        '[',
                        '@',
                        't',
                        'i',
                        't',
                        'l',
                        'e',
                        '=',
                        '\'',
                        'R',
                        'e',
                        'f',
                        'e',
                        'r',
                        'e',
                        'n',
                        'c',
                        'e',
                        'O',
                        'b',
                        'j',
                        'e',
                        'c',
                        't',
                        'N',
                        'a',
                        'm',
                        'e',
                        '\'',
                        ']'
                }));
                settings.GetScopeSetting(ref m_settingReferenceObjectValid, new string(new char[]
                {
                        '/',
                        'S',
                        'e',
                        't',
                        't',
                        'i',
                        'n',
                        'g',
                        's',
                        '/',
                        'M',
                        'e',
                        'a',
                        's',
                        'u',
                        'r',
                        'e',
                        '/',
                        'C',
                        'o',
                        'm',
                        'p',
                        'a',
                        'r',
                        'i',
                        's',
                        'o',
                        'n',
                        '/',
                        '*',
                        '[',
                        '@',
                        't',
                        'i',
                        't',
                        'l',
                        'e',
                        '=',
                        '\'',
                        'R',
                        'e',
                        'f',
                        'e',
                        'r',
                        'e',
                        'n',
                        'c',
                        'e',
                        'O',
                        'b',
                        'j',
                        'e',
                        'c',
                        't',
                        'V',
                        'a',
                        'l',
                        'i',
                        'd',
                        '\'',
                        ']'
                }));
                settings.GetScopeSetting(ref m_settingReferenceObjectVisible, new string(new char[]
                {
                        '/',
                        'S',
                        'e',
                        't',
                        't',
                        'i',
                        'n',
                        'g',
                        's',
                        '/',
                        'M',
                        'e',
                        'a',
                        's',
                        'u',
                        'r',
                        'e',
                        '/',
                        'C',
                        'o',
                        'm',
                        'p',
                        'a',
                        'r',
                        'i',
                        's',
                        'o',
                        'n',
                        '/',
                        '*',
                        '[',
                        '@',
                        't',
                        'i',
                        't',
                        'l',
                        'e',
                        '=',
                        '\'',
                        'R',
                        'e',
                        'f',
                        'e',
                        'r',
                        'e',
                        'n',
                        'c',
                        'e',
                        'O',
                        'b',
                        'j',
                        'e',
                        'c',
                        't',
                        'V',
                        'i',
                        's',
                        'i',
                        'b',
                        'l',
                        'e',
                        '\'',
                        ']'
                }));
                // The radius is read on the worker thread in Compare_DoWork, not here.
                settings.GetValueSetting(ref m_settingReferenceSphereRadius, new string(new char[]
                {
                        '/',
                        'S',
                        'e',
                        't',
                        't',
                        'i',
                        'n',
                        'g',
                        's',
                        '/',
                        'M',
                        'e',
                        'a',
                        's',
                        'u',
                        'r',
                        'e',
                        '/',
                        'C',
                        'o',
                        'm',
                        'p',
                        'a',
                        'r',
                        'i',
                        's',
                        'o',
                        'n',
                        '/',
                        '*',
                        '[',
                        '@',
                        't',
                        'i',
                        't',
                        'l',
                        'e',
                        '=',
                        '\'',
                        'R',
                        'e',
                        'f',
                        'e',
                        'r',
                        'e',
                        'n',
                        'c',
                        'e',
                        'S',
                        'p',
                        'h',
                        'e',
                        'r',
                        'e',
                        'R',
                        'a',
                        'd',
                        'i',
                        'u',
                        's',
                        '\'',
                        ']'
                }));

                // The marker and distance selection flags are bound last, and SyncMeasureData
                // keeps them in step with the XML lists.
                settings.GetScopeSetting(ref m_settingReferenceMarkersSelected, new string(new char[]
                {
                        '/',
                        'S',
                        'e',
                        't',
                        't',
                        'i',
                        'n',
                        'g',
                        's',
                        '/',
                        'M',
                        'e',
                        'a',
                        's',
                        'u',
                        'r',
                        'e',
                        '/',
                        'C',
                        'o',
                        'm',
                        'p',
                        'a',
                        'r',
                        'i',
                        's',
                        'o',
                        'n',
                        '/',
                        '*',
                        '[',
                        '@',
                        't',
                        'i',
                        't',
                        'l',
                        'e',
                        '=',
                        '\'',
                        'R',
                        'e',
                        'f',
                        'e',
                        'r',
                        'e',
                        'n',
                        'c',
                        'e',
                        'M',
                        'a',
                        'r',
                        'k',
                        'e',
                        'r',
                        's',
                        'S',
                        'e',
                        'l',
                        'e',
                        'c',
                        't',
                        'e',
                        'd',
                        '\'',
                        ']'
                }));

                settings.GetScopeSetting(ref m_settingDistancesSelectedAB, new string(new char[]
                {
                        '/',
                        'S',
                        'e',
                        't',
                        't',
                        'i',
                        'n',
                        'g',
                        's',
                        '/',
                        'M',
                        'e',
                        'a',
                        's',
                        'u',
                        'r',
                        'e',
                        '/',
                        'D',
                        'i',
                        's',
                        't',
                        'a',
                        'n',
                        'c',
                        'e',
                        's',
                        'A',
                        'B',
                        '/',
                        '*',
                        '[',
                        '@',
                        't',
                        'i',
                        't',
                        'l',
                        'e',
                        '=',
                        '\'',
                        'D',
                        'i',
                        's',
                        't',
                        'a',
                        'n',
                        'c',
                        'e',
                        's',
                        'S',
                        'e',
                        'l',
                        'e',
                        'c',
                        't',
                        'e',
                        'd',
                        'A',
                        'B',
                        '\'',
                        ']'
                }));
                // the measure object takes the comparison tolerance at once
                surf.Measure.SetComparisonTolerance(m_measure, m_settingComparisonTolerance.Value);
            }
        }

        protected override void AddSettingsEvents(Settings settings)
        {
            base.AddSettingsEvents(settings);
            // Calls ShapefusionToolChanged for changes to any setting under the path built below,
            // which lets a newly chosen tool stop the measuring tools.
            settings.AddSettingChangedEvent(new string(new char[]
            {
                    '/',
                    'S',
                    'e',
                    't',
                    't',
					'i',
					'n',
					'g',
					's',
					'/',
					'S',
					'h',
					'a',
					'p',
					'e',
					'F',
					'u',
					's',
					'i',
					'o',
					'n',
					'/',
					'C',
					'u',
					'r',
					'r',
					'e',
					'n',
					't',
					'T',
                    'o',
                    'o',
                    'l',
                    '/',
                    '*'
            }), new SettingChangedEventHandler(ShapefusionToolChanged), true);
        }

        protected override void AddCommandBindings(Window mainwnd, WindowsFormsHost v3dViewHost)
        {
            base.AddCommandBindings(mainwnd, v3dViewHost);
            if (mainwnd != null)
            {
                // Each binding pairs a routed command from the window resources with an Execute
                // handler and a CanExecute handler; FindResource throws when a command key is
                // missing.
                mainwnd.CommandBindings.Add(new CommandBinding((RoutedCommand)mainwnd.FindResource("Compare"), new ExecutedRoutedEventHandler(Compare), new CanExecuteRoutedEventHandler(CanCompare)));

                mainwnd.CommandBindings.Add(new CommandBinding((RoutedCommand)mainwnd.FindResource("SetComparisonObject"), new ExecutedRoutedEventHandler(SetComparisonObject), new CanExecuteRoutedEventHandler(CanSetComparisonObject)));

                mainwnd.CommandBindings.Add(new CommandBinding((RoutedCommand)mainwnd.FindResource("ClearComparisonObject"), new ExecutedRoutedEventHandler(ClearComparisonObject), new CanExecuteRoutedEventHandler(CanClearComparisonObject)));

                mainwnd.CommandBindings.Add(new CommandBinding((RoutedCommand)mainwnd.FindResource("AddReferenceMarker"), new ExecutedRoutedEventHandler(AddReferenceMarker), new CanExecuteRoutedEventHandler(CanAddReferenceMarker)));

                mainwnd.CommandBindings.Add(new CommandBinding((RoutedCommand)mainwnd.FindResource("DeleteReferenceMarkers"), new ExecutedRoutedEventHandler(DeleteReferenceMarkers), new CanExecuteRoutedEventHandler(CanDeleteReferenceMarkers)));

                mainwnd.CommandBindings.Add(new CommandBinding((RoutedCommand)mainwnd.FindResource("UpdateReferenceMarkers"), new ExecutedRoutedEventHandler(UpdateReferenceMarkers), new CanExecuteRoutedEventHandler(CanUpdateReferenceMarkers)));

                // The distance commands use the Measure-prefixed resource keys but the handlers
                // here named AddDistanceAB and DeleteDistancesAB.
                mainwnd.CommandBindings.Add(new CommandBinding((RoutedCommand)mainwnd.FindResource("MeasureAddDistanceAB"), new ExecutedRoutedEventHandler(AddDistanceAB), new CanExecuteRoutedEventHandler(CanAddDistanceAB)));

                mainwnd.CommandBindings.Add(new CommandBinding((RoutedCommand)mainwnd.FindResource("MeasureDeleteDistancesAB"), new ExecutedRoutedEventHandler(DeleteDistancesAB), new CanExecuteRoutedEventHandler(CanDeleteDistancesAB)));
            }
        }

        protected void ShapefusionToolChanged(object sender, SettingChangedEventArgs e)
        {
            // The value arrives as a string and is lowercased, so "True" and "true" both match; a
            // tool being switched off ("false") leaves the measuring tools alone.
            if (e.value.ToLowerInvariant() == "true")
            {
                StopMeasureTools();
            }
        }

        protected void ScanList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Only additions count, so the UnselectAll calls made by the two list handlers, which
            // remove items only, do not set off the other handler again.
            if (e.AddedItems.Count > 0)
            {
                ListBox listBox = (ListBox)m_mainwnd.FindName("ReferenceMarkerList");
                if (listBox != null)
                {
                    listBox.UnselectAll();
                }
            }
        }

        protected void Compare(object sender, ExecutedRoutedEventArgs e)
        {
            // The status text is cleared again in Compare_AfterWork whatever the outcome.
            SetStatusText("_l10n_Comparison_Status_Comparing_n01l_");
            // Compare_DoWork runs on the progress worker and Compare_AfterWork on completion; the
            // result string travels between them through the event args' Result.
            m_progressManager.StartProgressDelegate(new DoWorkEventHandler(Compare_DoWork), null, true, new RunWorkerCompletedEventHandler(Compare_AfterWork));
        }

        protected void CanCompare(object sender, CanExecuteRoutedEventArgs e)
        {
            // Modes that involve the reference need both objects set; an unset object has engine
            // index -1.
            if (m_settingCompareMode.Value == "ScanToReference" || m_settingCompareMode.Value == "ReferenceToScan")
            {
                e.CanExecute = (surf.Measure.GetReferenceIndex(m_measure) >= 0 && surf.Measure.GetTestIndex(m_measure) >= 0);
            }
            else
            {
                // Any other mode, including an empty one, needs only a test object.
                e.CanExecute = (surf.Measure.GetTestIndex(m_measure) >= 0);
            }
        }

        protected void Compare_AfterWork(object sender, RunWorkerCompletedEventArgs e)
        {
            SetStatusText("");
            // Compare_DoWork sets Result to -1 when the engine returns no result, so a failed or
            // cancelled run clears the result text instead of changing the view.
            if (m_progressManager.Result >= 0 && !m_progressManager.CancellationPending)
            {
                // All scans are hidden so that only the compared object stays visible after the
                // next step.
                HideAllScans(sender, null);
                int shapeIndex = 0;
                // The scan shown is the reference for "ReferenceToScan" and the test object for
                // every other mode, matching the mode mapping in Compare_DoWork.
                if (m_settingCompareMode.Value == "ReferenceToScan")
                {
                    // The engine stores shape ids, and GetShapeIndex turns the id into a scan list
                    // position; for example, id 7 sitting third in the list gives index 2 and a
                    // selection of {2}.
                    shapeIndex = ShapeFusion.GetShapeIndex((ShapeFusion*)m_measure, surf.Measure.GetReferenceIndex(m_measure));
                }
                else
                {
                    shapeIndex = ShapeFusion.GetShapeIndex((ShapeFusion*)m_measure, surf.Measure.GetTestIndex(m_measure));
                }
                // e.Result is the non-null string returned by surf.Measure.Compare, since a null
                // result took the other branch.
                m_settingCompareResult.Value = (string)e.Result;
                int[] selection = new int[]
                {
                    shapeIndex
                };
                ScanList_SetVisibility(selection, true);
            }
            else
            {
                // Clearing the result text keeps an old result from being shown for a run that
                // failed.
                m_settingCompareResult.Value = "";
            }
        }

        protected void CanSetComparisonObject(object sender, CanExecuteRoutedEventArgs e)
        {
            // SetComparisonObject reads m_scanList.SelectedIndex, so it is enabled only when
            // exactly one scan is selected.
            e.CanExecute = (ScanList_GetSelectionCount() == 1);
        }

        protected void CanClearComparisonObject(object sender, CanExecuteRoutedEventArgs e)
        {
            // The command parameter picks the object: "Reference" means the reference, and any
            // other parameter means the test object.
            if (e.Parameter.ToString() == "Reference")
            {
                e.CanExecute = (surf.Measure.GetReferenceIndex(m_measure) >= 0);
            }
            else
            {
                e.CanExecute = (surf.Measure.GetTestIndex(m_measure) >= 0);
            }
        }

        protected void ClearComparisonObject(object sender, ExecutedRoutedEventArgs e)
        {
            // Same parameter rule as CanClearComparisonObject.
            if (e.Parameter.ToString() == "Reference")
            {
                ClearComparisonReferenceObject();
            }
            else
            {
                ClearComparisonTestObject();
            }
        }

        protected void ClearComparisonReferenceObject()
        {
            // The engine index is reset before the UI update; UpdateReferenceObjectUI also resets
            // it, but only when a name was shown.
            surf.Measure.SetReferenceIndex(m_measure, -1);
            UpdateReferenceObjectUI("");
            // Writing the colour bar setting only when it is on means an already-off bar gets no
            // extra change.
            if (m_settingShowColorBar.Value)
            {
                m_settingShowColorBar.Value = false; // forces to reset the view when the compare information is removed
            }
        }

        protected void ClearComparisonTestObject()
        {
            // The test object is cleared the same way as the reference; its UI update also clears
            // the comparison result text.
            surf.Measure.SetTestIndex(m_measure, -1);
            UpdateTestObjectUI("");
            if (m_settingShowColorBar.Value)
            {
                m_settingShowColorBar.Value = false; // forces to reset the view when the compare information is removed
            }
        }

        protected void CanAddReferenceMarker(object sender, CanExecuteRoutedEventArgs e)
        {
            // Markers are placed on the reference object, so one must be set.
            e.CanExecute = (m_measure != null && surf.Measure.GetReferenceIndex(m_measure) >= 0);
        }

        protected void AddReferenceMarker(object sender, ExecutedRoutedEventArgs e)
        {
            if (m_measure != null)
            {
                // Running tools are stopped before the engine begins placing a marker.
                StopTools();
                // All scans are hidden and then only the reference is shown, so the marker lands
                // on the reference object alone.
                HideAllScans(sender, null);
                int shapeIndex = ShapeFusion.GetShapeIndex((ShapeFusion*)m_measure, surf.Measure.GetReferenceIndex(m_measure));
                int[] selection = new int[]
                {
                    shapeIndex
                };
                ScanList_SetVisibility(selection, true);
                // The marker list version changes in the engine, and the next sync copies the new
                // marker into the XML list.
                surf.Measure.AddReferenceMarker(m_measure);
            }
        }

        protected void DeleteReferenceMarkers(object sender, ExecutedRoutedEventArgs e)
        {
            if (m_measure != null)
            {
                // Deletes the markers selected in the engine, which SyncMeasureData set one by one
                // from the list selection.
                surf.Measure.DeleteReferenceMarkers(m_measure);
            }
        }

        protected void UpdateReferenceMarkers(object sender, ExecutedRoutedEventArgs e)
        {
            if (m_measure != null)
            {
                // The false argument is passed through to the engine unchanged.
                surf.Measure.UpdateReferenceMarkers(m_measure, false);
            }
        }

        protected void ReferenceMarkerList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Only a newly selected marker reacts; clearing the marker list from
            // ScanList_SelectionChanged adds nothing and does nothing here.
            if (e.AddedItems.Count > 0)
            {
                StopTools();
                // The scan selection is cleared so that scan commands do not act while a marker is
                // selected.
                ScanList_UnselectAll(sender, null);
            }
        }

        protected void AddDistanceAB(object sender, ExecutedRoutedEventArgs e)
        {
            // Tools are stopped even when no engine exists, unlike AddReferenceMarker.
            StopTools();
            if (m_measure != null)
            {
                // The engine call used for a new A-B distance is AddDistanceA.
                surf.Measure.AddDistanceA(m_measure);
            }
        }

        protected void DeleteDistancesAB(object sender, ExecutedRoutedEventArgs e)
        {
            if (m_measure != null)
            {
                // The engine call used to delete the selected distances is DeleteDistanceA.
                surf.Measure.DeleteDistanceA(m_measure);
            }
        }

        protected void UpdateTestObjectUI(string name)
        {
            // A non-empty name that differs from the stored one is stored and marked valid; the
            // same name again changes nothing.
            if (!string.IsNullOrEmpty(name))
            {
                if (name != m_settingTestObjectName.Value)
                {
                    m_settingTestObjectName.Value = name;
                    m_settingTestObjectValid.Value = true;
                }
            }
            else if (!string.IsNullOrEmpty(m_settingTestObjectName.Value))
            {
                m_settingTestObjectName.Value = "";
                m_settingTestObjectValid.Value = false;
                m_settingTestObjectVisible.Value = false;
                // The result text is cleared together with the test object, since it belonged to
                // that object.
                m_settingCompareResult.Value = "";
                // The index reset is skipped when no native measure object exists.
                if (m_measure != null)
                {
                    surf.Measure.SetTestIndex(m_measure, -1);
                }
            }
        }

        protected void UpdateReferenceObjectUI(string name)
        {
            // Same rules as UpdateTestObjectUI, except that the comparison result text is kept
            // when the reference is removed.
            if (!string.IsNullOrEmpty(name))
            {
                if (name != m_settingReferenceObjectName.Value)
                {
                    m_settingReferenceObjectName.Value = name;
                    m_settingReferenceObjectValid.Value = true;
                }
            }
            else if (!string.IsNullOrEmpty(m_settingReferenceObjectName.Value))
            {
                m_settingReferenceObjectName.Value = "";
                m_settingReferenceObjectValid.Value = false;
                // Hiding the setting lets the next SyncObjectVisible see a cleared object, and
                // with no shape index it only resets its sync flag.
                m_settingReferenceObjectVisible.Value = false;
                if (m_measure != null)
                {
                    surf.Measure.SetReferenceIndex(m_measure, -1);
                }
            }
        }

        /// <summary>
        /// The engine is a Measure, which is also the ShapeFusion of the base class.
        /// </summary>
        protected override ShapeFusion* CreateShapeFusion()
        {
            // The engine pointer is kept in m_measure before being returned, so this class and the
            // base class share one object.
            m_measure = surf.Measure.Create();
            return (ShapeFusion*)m_measure;
        }

        /// <summary>
        /// The stand-in engine places markers and A-B distances at once, so no picking tool is
        /// left running to stop.
        /// </summary>
        protected void StopMeasureTools()
        {
        }

        /// <summary>
        /// Runs on the progress worker with the current tolerance. A cancelled or impossible
        /// comparison sets Result to -1; a result switches the colour bar on.
        /// </summary>
        protected void Compare_DoWork(object sender, DoWorkEventArgs e)
        {
            // The mode is read once at the start, so the mapping and the engine call see the same
            // value even if the setting changes meanwhile.
            string mode = m_settingCompareMode.Value;
            // The current tolerance is pushed again so that changes made since AddSettings take
            // effect.
            surf.Measure.SetComparisonTolerance(m_measure, m_settingComparisonTolerance.Value);
            // "ScanToReference" becomes 0 and "ReferenceToScan" becomes 1, and every other mode
            // becomes 2; the progress manager's SetProgress is handed over as the progress
            // callback.
            string result = surf.Measure.Compare(m_measure, (mode == "ScanToReference") ? 0 : (mode == "ReferenceToScan") ? 1 : 2,
                m_settingReferenceSphereRadius.Value, m_progressManager.SetProgress);
            if (result == null)
            {
                // Compare_AfterWork reads this -1 as failure.
                m_progressManager.Result = -1;
            }
            else
            {
                // The colour bar setting is bound to the UI, so it is written on the window's
                // dispatcher thread and the worker waits for it.
                m_mainwnd.Dispatcher.Invoke(new Action(delegate { m_settingShowColorBar.Value = true; }));
            }
            // A null result is passed on too, but Compare_AfterWork does not read it once Result
            // is -1.
            e.Result = result;
        }

        /// <summary>
        /// The one selected scan becomes the reference for the parameter "Reference", else the
        /// test object.
        /// </summary>
        protected void SetComparisonObject(object sender, ExecutedRoutedEventArgs e)
        {
            // CanSetComparisonObject has made sure exactly one scan is selected, so SelectedIndex
            // points at it.
            int index = m_scanList.SelectedIndex;
            // The engine stores the shape's id, not its list position, so the choice keeps
            // pointing at the same shape when list positions change.
            int id = ShapeFusion.GetShapeId((ShapeFusion*)m_measure, index);
            string name = ShapeFusion.GetShapeName((ShapeFusion*)m_measure, index);
            if (e.Parameter.ToString() == "Reference")
            {
                // The id goes to the engine first, then the name goes to the panel; a different
                // name marks the object valid.
                surf.Measure.SetReferenceIndex(m_measure, id);
                UpdateReferenceObjectUI(name);
            }
            else
            {
                surf.Measure.SetTestIndex(m_measure, id);
                UpdateTestObjectUI(name);
            }
        }

        protected void CanDeleteReferenceMarkers(object sender, CanExecuteRoutedEventArgs e)
        {
            // The sync runs first so the selection flag reflects the current list before it is
            // used.
            SyncMeasureData();
            // Deleting is possible only while at least one marker is selected.
            e.CanExecute = m_settingReferenceMarkersSelected.Value;
        }

        protected void CanUpdateReferenceMarkers(object sender, CanExecuteRoutedEventArgs e)
        {
            SyncMeasureData();
            // The markers are updated only if the list has entries and a reference object is set.
            e.CanExecute = m_xmlReferenceMarkers_Provider.Document.FirstChild.HasChildNodes && surf.Measure.GetReferenceIndex(m_measure) >= 0;
        }

        protected void CanAddDistanceAB(object sender, CanExecuteRoutedEventArgs e)
        {
            SyncMeasureData();
            // A distance needs at least one object in the project.
            e.CanExecute = Project_GetObjectCount() > 0;
        }

        protected void CanDeleteDistancesAB(object sender, CanExecuteRoutedEventArgs e)
        {
            SyncMeasureData();
            // Deleting is possible only while at least one distance is selected.
            e.CanExecute = m_settingDistancesSelectedAB.Value;
        }

        /// <summary>
        /// Brings the marker and distance lists, their selection and the visibility of test and
        /// reference object in line with the engine. WPF queries the CanExecute handlers above
        /// after input, and each runs this.
        /// </summary>
        private void SyncMeasureData()
        {
            // The lists are rebuilt only when the engine's version changes, because a rebuild
            // resets every item to unselected and would otherwise drop the user's selection on
            // each query.
            int version = surf.Measure.GetReferenceMarkersVersion(m_measure);
            if (version != m_referenceMarkers_Version)
            {
                m_referenceMarkers_Version = version;
                // Marker items carry three floats each, which FillMeasureData writes out unchanged
                // as x, y and z.
                FillMeasureData(m_xmlReferenceMarkers_Provider, "Marker", surf.Measure.GetReferenceMarkers(m_measure));
            }
            version = surf.Measure.GetDistancesABVersion(m_measure);
            if (version != m_distancesAB_Version)
            {
                m_distancesAB_Version = version;
                // Distance items carry six floats, A and then B, which FillMeasureData turns into
                // B - A and its length.
                FillMeasureData(m_xmlDistancesAB_Provider, "Distance", surf.Measure.GetDistancesAB(m_measure));
            }
            // The selection is read after any rebuild, so position i in the returned array matches
            // item i in the engine's current list.
            bool[] selected = SyncSelection(m_xmlReferenceMarkers_Provider, m_settingReferenceMarkersSelected, ref m_syncReferenceMarkersSelected);
            for (int i = 0; i < selected.Length; i++)
            {
                // Every item's flag is sent to the engine each time, selected or not, so the
                // engine always mirrors the list.
                surf.Measure.SelectReferenceMarker(m_measure, i, selected[i]);
            }
            selected = SyncSelection(m_xmlDistancesAB_Provider, m_settingDistancesSelectedAB, ref m_syncDistancesSelectedAB);
            for (int i = 0; i < selected.Length; i++)
            {
                surf.Measure.SelectDistanceAB(m_measure, i, selected[i]);
            }
            // The visibility of both objects is synced last; an unset object (id -1) has no shape
            // index and only resets its flag.
            SyncObjectVisible(surf.Measure.GetTestIndex(m_measure), m_settingTestObjectVisible, ref m_syncTestObjectVisible);
            SyncObjectVisible(surf.Measure.GetReferenceIndex(m_measure), m_settingReferenceObjectVisible, ref m_syncReferenceObjectVisible);
        }

        /// <summary>
        /// Refills the root of a data provider: per marker its x, y, z; per distance B - A and its
        /// length. Items are numbered from 1 and unselected.
        /// </summary>
        private static void FillMeasureData(XmlDataProvider provider, string tag, float[][] items)
        {
            // The root element is the document's first child, the same node emptied in
            // InitResources.
            System.Xml.XmlNode root = provider.Document.FirstChild;
            root.RemoveAll();
            for (int i = 0; i < items.Length; i++)
            {
                float[] p = items[i];
                // A three-float item is used as it is, and a six-float item (A then B) becomes the
                // vector B - A; for example, A (1,1,0) and B (4,5,0) give (3,4,0).
                float[] v = (p.Length == 3) ? p : new float[] { p[3] - p[0], p[4] - p[1], p[5] - p[2] };
                System.Xml.XmlElement item = provider.Document.CreateElement(tag);
                // Names count from 1, so the first item is "1".
                item.SetAttribute("name", (i + 1).ToString());
                // Values get three decimals; the decimal separator follows the current culture.
                item.SetAttribute("x", v[0].ToString("0.000"));
                item.SetAttribute("y", v[1].ToString("0.000"));
                item.SetAttribute("z", v[2].ToString("0.000"));
                if (p.Length == 6)
                {
                    // Only six-float items get a length; for (3,4,0) this is sqrt(9+16+0) = 5,
                    // written as "5.000".
                    item.SetAttribute("distance", Math.Sqrt(v[0] * v[0] + v[1] * v[1] + v[2] * v[2]).ToString("0.000"));
                }
                // Every rebuilt item starts unselected, which SyncSelection then reports back to
                // the engine.
                item.SetAttribute("selected", "False");
                root.AppendChild(item);
            }
        }

        /// <summary>
        /// Reads the items' "selected" attributes (bound to the list selection) and syncs the
        /// "something selected" setting with them: when the setting was changed, all items
        /// follow it. Returns each item's selection.
        /// </summary>
        private static bool[] SyncSelection(XmlDataProvider provider, BoolSetting setting, ref bool synced)
        {
            System.Xml.XmlNodeList items = provider.Document.FirstChild.ChildNodes;
            bool[] selected = new bool[items.Count];
            bool any = false;
            for (int i = 0; i < selected.Length; i++)
            {
                // The attribute holds "True" or "False", which is what bool.ToString writes back
                // below, so a simple string comparison works.
                selected[i] = ((System.Xml.XmlElement)items[i]).GetAttribute("selected") == "True";
                any |= selected[i];
            }
            // SyncSetting decides between the list state (any item selected) and the setting; the
            // result is what the items must show.
            bool state = SyncSetting(setting, ref synced, any);
            // A difference means the setting changed since the last sync, so every item follows
            // it; for example, the setting turned on while nothing was selected selects all items.
            if (state != any)
            {
                for (int i = 0; i < selected.Length; i++)
                {
                    ((System.Xml.XmlElement)items[i]).SetAttribute("selected", state.ToString());
                    selected[i] = state;
                }
            }
            // The array holds one flag per XML item, in list order, and is empty when the list is.
            return selected;
        }

        /// <summary>
        /// The visibility setting of the test or reference object and the object's visibility in
        /// the scan list follow each other.
        /// </summary>
        private void SyncObjectVisible(int id, BoolSetting setting, ref bool synced)
        {
            // The engine id becomes a scan list position; -1 means the object is not set or is not
            // in the list.
            int index = ShapeFusion.GetShapeIndex((ShapeFusion*)m_measure, id);
            if (index < 0)
            {
                // With no object, the flag takes the setting's value, so this value is not later
                // mistaken for a user change.
                synced = setting.Value;
                return;
            }
            bool visible = ShapeFusion.IsShapeVisible((ShapeFusion*)m_measure, index);
            // A returned state that differs from the scan means the setting changed, so the scan's
            // visibility is flipped to match; a changed scan instead updates the setting inside
            // SyncSetting.
            if (SyncSetting(setting, ref synced, visible) != visible)
            {
                ScanList_SetVisibility(new int[] { index }, !visible);
            }
        }

        /// <summary>
        /// Two-way sync of a setting and a state: synced holds the value both had at the last
        /// sync, so the one that differs from it has changed and the other follows. Returns the
        /// state to apply.
        /// </summary>
        private static bool SyncSetting(BoolSetting setting, ref bool synced, bool state)
        {
            // The setting is checked first, so when both sides changed since the last sync, the
            // setting wins.
            if (setting.Value != synced)
            {
                state = setting.Value;
            }
            else if (state != synced)
            {
                // Only the state changed, so the setting takes it; for example, synced false,
                // setting false and state true set the setting to true.
                setting.Value = state;
            }
            // Both sides now agree, and this value is the reference point for the next call.
            synced = state;
            return state;
        }
    }
}
