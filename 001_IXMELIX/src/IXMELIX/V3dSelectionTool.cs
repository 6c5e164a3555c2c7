using System;
using System.Windows.Controls;
using System.Windows.Forms;

using v3d;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;

using System.Windows.Media.Media3D;

namespace IXMELIX
{
    partial class V3dSelectionTool : DependencyObject,IDisposable
    {
        private V3dView m_v3dView;
        private unsafe v3d.Canvas* m_canvas;
        private unsafe Polygon* m_polygon;
        private int m_mode;
        private Boolean m_isSelectionAvailable;
        private int m_lastXOnDown;
        private int m_lastYOnDown;
        private unsafe v3d.Color4ub* m_selectionColor;

        public static DependencyProperty IsEnabledProperty =
             DependencyProperty.Register(
                 "IsEnabled",
                 typeof(bool),
                 typeof(V3dSelectionTool),
                 new PropertyMetadata(false, OnIsEnabledChanged)
             );

        public bool IsEnabled {
            get { return (bool)GetValue(IsEnabledProperty); }
            set { SetValue(IsEnabledProperty, value); }
        }

        /// <summary>
        /// The default value does not raise the callback, so m_mode keeps its initial 0, which
        /// matches "rectangle".
        /// </summary>
        public static DependencyProperty SelectionModeProperty =
            DependencyProperty.Register(
                "SelectionMode",
                typeof(string),
                typeof(V3dSelectionTool),
                new PropertyMetadata("rectangle", OnSelectionModeChanged)
            );

        public string SelectionMode {
            get { return (string)GetValue(SelectionModeProperty); }
            set { SetValue(SelectionModeProperty, value); }
        }

        /// <summary>
        /// CanExecute handler for commands that need a selection.
        /// </summary>
        public void SelectionAvailable(object sender, CanExecuteRoutedEventArgs e) {
            e.CanExecute = m_isSelectionAvailable;
        }

        /// <summary>
        /// WPF raises this only when the value actually changes, so handlers are never added twice
        /// for repeated true assignments.
        /// </summary>
        protected static void OnIsEnabledChanged(DependencyObject obj, DependencyPropertyChangedEventArgs e) {
            V3dSelectionTool owner = (V3dSelectionTool)obj;
            V3dView v3d_view = owner.m_v3dView;
            bool IsEnabled = (bool)e.NewValue;
            if (IsEnabled)
            {
                v3d_view.MouseDown += owner.MouseDown;
                v3d_view.MouseUp += owner.MouseUp;
                v3d_view.MouseMove += owner.MouseMove;
                v3d_view.MouseWheel += owner.MouseWheel;
                v3d_view.MouseClick += owner.MouseClick;
                v3d_view.DoubleClick += owner.DoubleClick;
            }
            else {
                v3d_view.MouseDown -= owner.MouseDown;
                v3d_view.MouseUp -= owner.MouseUp;
                v3d_view.MouseMove -= owner.MouseMove;
                v3d_view.MouseWheel -= owner.MouseWheel;
                v3d_view.MouseClick -= owner.MouseClick;
                v3d_view.DoubleClick -= owner.DoubleClick;
                // Turning off drops the pending gesture and clears the current selection.
                owner.Cancel();
                owner.CancelSelection(owner,null);
            }
        }

        /// <summary>
        /// Cancels any gesture in progress, then maps the mode name: "components" is 2, "polygon"
        /// is 1, and any other string, including the default "rectangle", is 0.
        /// </summary>
        protected static void OnSelectionModeChanged(DependencyObject obj, DependencyPropertyChangedEventArgs e) {
            V3dSelectionTool owner = (V3dSelectionTool)obj;
            owner.Cancel();
            if (owner.SelectionMode == "components")
            {
                owner.m_mode = 2;
            }
            else if (owner.SelectionMode == "polygon")
            {
                owner.m_mode = 1;
            }
            else {
                owner.m_mode = 0;
            }
            // Choosing a mode while the tool is off switches it on, which hooks the mouse
            // handlers.
            if (owner.IsEnabled == false) {
                owner.IsEnabled = true;
            }
        }

        /// <summary>
        /// ReleaseResources runs only when disposing is true.
        /// </summary>
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
                this.ReleaseResources();
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
