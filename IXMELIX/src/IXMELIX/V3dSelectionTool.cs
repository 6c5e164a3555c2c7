/*
 * Lets the user outline a region of a V3dView with the mouse and draws the outline as a polygon on
 * an overlay canvas. Turning IsEnabled on hooks the handlers onto the view's WinForms mouse
 * events. SelectionMode chooses between a press-drag-release rectangle and a click-by-click
 * polygon. The mouse handlers edit the shared polygon's points and call Redraw, and each gesture
 * ends either as a finished selection, flagged by m_isSelectionAvailable, or through Cancel.
 * Finishing or clearing a selection refreshes WPF command state so SelectionAvailable can report
 * it, and ReleaseResources frees the native canvas, polygon and color.
 */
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
        /// <summary>
        /// 0 is rectangle, 1 is polygon and 2 is components; modes 0 and 2 both use the rectangle
        /// gesture.
        /// </summary>
        private int m_mode;
        /// <summary>
        /// True once a gesture has finished; while set, mouse moves leave the polygon alone until
        /// CancelSelection or a new press clears it.
        /// </summary>
        private Boolean m_isSelectionAvailable;
        /// <summary>
        /// Press position, the fixed corner from which the rectangle's other three corners are
        /// derived.
        /// </summary>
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
        /// Fits a CanExecuteRoutedEventHandler, so a command using it can run only while a finished
        /// selection exists.
        /// </summary>
        public void SelectionAvailable(object sender, CanExecuteRoutedEventArgs e) {
            e.CanExecute = m_isSelectionAvailable;
        }

        protected static void OnIsEnabledChanged(DependencyObject obj, DependencyPropertyChangedEventArgs e) {
            V3dSelectionTool owner = (V3dSelectionTool)obj;
            V3dView v3d_view = owner.m_v3dView;
            bool isEnabled = (bool)e.NewValue;
            if (isEnabled)
            {
                // The property system calls this only when the value actually changes, so the
                // handlers are never added twice.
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
                owner.Cancel();
                // Disabling also clears a finished selection, which Cancel alone would keep.
                owner.CancelSelection(owner,null);
            }
        }

        protected static void OnSelectionModeChanged(DependencyObject obj, DependencyPropertyChangedEventArgs e) {
            V3dSelectionTool owner = (V3dSelectionTool)obj;
            owner.Cancel();
            // Any other string, including the default "rectangle", falls back to mode 0.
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
            // Choosing a mode switches the tool on, which hooks the mouse handlers through
            // OnIsEnabledChanged.
            if (owner.IsEnabled == false) {
                owner.IsEnabled = true;
            }
        }

        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            // A call with false releases nothing.
            if (disposing)
                this.ReleaseResources();
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The selection is drawn as a polygon on an overlay canvas of the view.
        /// </summary>
        public unsafe V3dSelectionTool(V3dView v3dView) {
            m_v3dView = v3dView;
            m_canvas = v3d.Canvas.Create(v3dView.GetClientWnd());
            m_polygon = Polygon.Create();
            m_selectionColor = Color4ub.Create(255, 200, 0, 255);
        }

        /// <summary>
        /// Rectangle (modes 0 and 2): pressing starts it, dragging spans it, releasing finishes it.
        /// </summary>
        private unsafe void MouseDown(object sender, System.Windows.Forms.MouseEventArgs e) {
            if (m_mode != 1 && e.Button == MouseButtons.Left)
            {
                // A new press discards any earlier selection, whether finished or not.
                CancelSelection(this, null);
                m_lastXOnDown = e.X;
                m_lastYOnDown = e.Y;
                // All four corners start on the press point; MouseMove then moves points 1 to 3,
                // while point 0 stays put.
                for (int i = 0; i < 4; i++)
                    m_polygon->addPoint(e.X, e.Y);
                Redraw();
            }
        }

        private unsafe void MouseMove(object sender, System.Windows.Forms.MouseEventArgs e) {
            int count = m_polygon->getPointCount();
            // Nothing moves once a selection has finished or before any gesture has started.
            if (m_isSelectionAvailable || count == 0)
                return;
            if (m_mode != 1)
            {
                // Example: a press at (10,20) with the mouse at (50,60) gives the corners (10,20),
                // (50,20), (50,60) and (10,60).
                m_polygon->setPoint(1, e.X, m_lastYOnDown);
                m_polygon->setPoint(2, e.X, e.Y);
                m_polygon->setPoint(3, m_lastXOnDown, e.Y);
            }
            else
            {
                // the last point follows the mouse
                m_polygon->setPoint(count - 1, e.X, e.Y);
            }
            Redraw();
        }

        private unsafe void MouseUp(object sender, System.Windows.Forms.MouseEventArgs e) {
            if (m_mode != 1 && e.Button == MouseButtons.Left && !m_isSelectionAvailable && m_polygon->getPointCount() > 0)
            {
                // Both coordinates must differ from the press, so a release at (10,35) after a
                // press at (10,20) has zero width and is dropped.
                if (e.X != m_lastXOnDown && e.Y != m_lastYOnDown)
                    SetSelectionAvailable();
                else
                    Cancel();
            }
        }

        /// <summary>
        /// Zooming moves the view under a gesture in progress, so that gesture is dropped.
        /// </summary>
        private void MouseWheel(object sender, System.Windows.Forms.MouseEventArgs e) {
            Cancel();
        }

        /// <summary>
        /// Polygon (mode 1): each click fixes a point, a double click finishes it.
        /// </summary>
        private unsafe void MouseClick(object sender, System.Windows.Forms.MouseEventArgs e) {
            if (m_mode == 1 && e.Button == MouseButtons.Left)
            {
                if (m_isSelectionAvailable)
                    CancelSelection(this, null);
                // The first click adds a follower point. Each click then pins the follower at the
                // click and appends a new one, so n clicks leave n+1 points.
                if (m_polygon->getPointCount() == 0)
                    m_polygon->addPoint(e.X, e.Y);
                m_polygon->setPoint(m_polygon->getPointCount() - 1, e.X, e.Y);
                m_polygon->addPoint(e.X, e.Y);
                Redraw();
            }
        }

        /// <summary>
        /// The point following the mouse stays on the last fixed one. Fewer than three fixed points
        /// make no polygon.
        /// </summary>
        private unsafe void DoubleClick(object sender, EventArgs e) {
            if (m_mode == 1 && !m_isSelectionAvailable)
            {
                // Three fixed points plus the follower give a count of 4, the smallest count that
                // is accepted.
                if (m_polygon->getPointCount() > 3)
                    SetSelectionAvailable();
                else
                    Cancel();
            }
        }

        private void SetSelectionAvailable() {
            m_isSelectionAvailable = true;
            // Makes WPF query SelectionAvailable again, so commands that depend on it update their
            // enabled state.
            CommandManager.InvalidateRequerySuggested();
        }

        private unsafe void Redraw() {
            m_canvas->clear();
            // Clearing the canvas first and skipping the draw for an empty polygon is what erases
            // the overlay after a cancel.
            if (m_polygon->getPointCount() > 0)
                m_canvas->draw(m_polygon, m_selectionColor);
        }

        /// <summary>
        /// Drops a gesture in progress; a finished selection stays.
        /// </summary>
        public unsafe void Cancel() {
            if (!m_isSelectionAvailable)
            {
                m_polygon->clear();
                Redraw();
            }
        }

        public unsafe void CancelSelection(object sender, ExecutedRoutedEventArgs e) {
            // Unlike Cancel, this also drops a finished selection and refreshes command state.
            // Neither argument is used, so it is also called directly with null.
            m_isSelectionAvailable = false;
            m_polygon->clear();
            Redraw();
            CommandManager.InvalidateRequerySuggested();
        }

        public unsafe void ReleaseResources() {
            if (m_canvas != null)
                v3d.Canvas.Destroy(m_canvas);
            if (m_polygon != null)
                Polygon.Destroy(m_polygon);
            if (m_selectionColor != null)
                Color4ub.Destroy(m_selectionColor);
            // Nulling the pointers makes a second call skip the Destroy calls.
            m_canvas = null;
            m_polygon = null;
            m_selectionColor = null;
        }
    }
}
