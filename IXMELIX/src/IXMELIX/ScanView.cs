/*
 * Drives the scan area of the 3D view by switching one native scene between the scanned point
 * geometry (with an optional texture) and the live camera image, and keeps the ViewMode setting in
 * step with what is shown. The constructor binds window commands, looks up settings, subscribes to
 * their change events and then builds the native scene objects, which the draw methods use and
 * Cleanup frees. Setting-change handlers decide whether to redraw by comparing the structured
 * light UI's scan and texture update counters with the values stored when this class last drew.
 * Dispose releases the native objects, and after that the pointers are null.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;

using v3d;



namespace IXMELIX
{
    partial class ScanView : IDisposable
    {
        private BoolSetting m_settingIsCurrentlyCalibrating;
        private BoolSetting m_settingIsCurrentlyScanning;
        private BoolSetting m_isCurrentScanBackground;
        private AttributeSetting m_settingScanMode;
        private BoolSetting m_statusGrabberIsRunning;
        private BoolSetting m_settingAutoView;
        private NodeSetting m_settingTextureSizeX;
        private NodeSetting m_settingTextureSizeY;
        private ListSetting m_settingFlightTime;
        private BoolSetting m_settingShowTextures;
        private BoolSetting m_settingIsActive;
        private AttributeSetting m_settingViewMode;
        private Window m_mainwnd;
        private StructuredLightUI m_structuredLightUI;
        private V3dView m_v3dView;
        /// <summary>
        /// Native objects created in CreateScene and freed in Cleanup; they are null before
        /// creation and after cleanup, and ShowScan and ShowLive dereference them without a null
        /// check, so those methods may only run between the two.
        /// </summary>
        private unsafe v3d.ExtendedScene* m_scene;
        private unsafe v3d.Geo* m_geoScannedObject;
        private unsafe v3d.Texture* m_texture;
        private unsafe v3d.CameraView* m_cameraImageView;
        private unsafe v3d.CameraView* m_textureView;
        /// <summary>
        /// These counters hold the structured light UI's scan and texture update counters as they
        /// were when ShowScan last drew; ScanStartStop compares them with the current values to
        /// tell whether new data is waiting.
        /// </summary>
        private int m_texUpdateCounter;
        private int m_slUpdateCounter;
        private unsafe v3d.IEventListener* m_v3dEventListener;
        private Notification m_notification;

        public unsafe ScanView(Window mainwnd, Settings settings, V3dView v3dView, StructuredLightUI structuredLightUI, Notification notification)
        {
            m_settingShowTextures = null;
            m_mainwnd = mainwnd;
            m_structuredLightUI = structuredLightUI;
            m_v3dView = v3dView;
            m_scene = null;
            m_cameraImageView = null;
            m_textureView = null;
            m_texUpdateCounter = 0;
            m_slUpdateCounter = 0;
            m_v3dEventListener = null;
            m_notification = notification;

            // Each command is looked up as a window resource; the as-cast yields null if that
            // resource is not a RoutedCommand.
            var binding = new CommandBinding(m_mainwnd.FindResource("ShowScan") as RoutedCommand, this.ShowScan);
            m_mainwnd.CommandBindings.Add(binding);

            binding = new CommandBinding(m_mainwnd.FindResource("ShowTexture") as RoutedCommand, this.ShowTexture);
            m_mainwnd.CommandBindings.Add(binding);

            binding = new CommandBinding(m_mainwnd.FindResource("ShowLive") as RoutedCommand, this.ShowLive);
            m_mainwnd.CommandBindings.Add(binding);

            // One handler serves the result filtering settings and both background removal
            // settings, so any of these changes forces the scan to be redrawn.
            settings.AddSettingChangedEvent("/Settings/StructuredLight/ResultFiltering/*", new SettingChangedEventHandler(SettingResultFilteringChanged), false);
            settings.AddSettingChangedEvent("/Settings/BackgroundRemoval/*[@title='BackgroundRemovalEnabled']", new SettingChangedEventHandler(SettingResultFilteringChanged), false);
            settings.AddSettingChangedEvent("/Settings/BackgroundRemoval/*[@title='BackgroundRemovalEpsilon']", new SettingChangedEventHandler(SettingResultFilteringChanged), false);

            // The fields are filled through ref by the settings object, and the handlers read
            // these fields rather than relying only on the event arguments.
            settings.GetScopeSetting(ref m_settingIsCurrentlyCalibrating, "/Settings/Scan/Status/*[@title='IsCurrentlyCalibrating']");
            settings.GetScopeSetting(ref m_settingIsCurrentlyScanning, "/Settings/Scan/Status/*[@title='IsCurrentlyScanning']");
            settings.GetScopeSetting(ref m_isCurrentScanBackground, "/Settings/Scan/Status/*[@title='IsCurrentScanBackground']");
            settings.GetScopeSetting(ref m_statusGrabberIsRunning, "/Settings/Cameras/Camera1/*[@title='GrabberIsRunning']");
            settings.GetAttributeSetting(ref m_settingScanMode, "/Settings/Scan/*[@title='ScanMode']");
            settings.GetScopeSetting(ref m_settingAutoView, "/Settings/View3D/*[@title='AutoView']");
            settings.GetScopeSetting(ref m_settingShowTextures, "/Settings/View3D/States/*[@title='ShowTextures']");
            settings.GetAttributeSetting(ref m_settingViewMode, "/Settings/ViewForScanning/*[@title='ViewMode']");

            settings.AddSettingChangedEvent("/Settings/Cameras/Camera1/*[@title='GrabberIsRunning']", new SettingChangedEventHandler(GrabberIsRunningChanged), false);

            // The texture size must be known before CreateScene sizes the native texture, which is
            // why CreateScene is the constructor's last step.
            settings.GetNodeSetting(ref m_settingTextureSizeX, "/Settings/View3D/*[@title='TextureSizeX']");
            settings.GetNodeSetting(ref m_settingTextureSizeY, "/Settings/View3D/*[@title='TextureSizeY']");

            settings.GetScopeSetting(ref m_settingIsActive, "/Settings/ViewForScanning/*[@title='IsActive']");

            settings.AddSettingChangedEvent("/Settings/Scan/Status/*[@title='IsCurrentlyScanning']", new SettingChangedEventHandler(ScanStartStop), false);
            settings.AddSettingChangedEvent("/Settings/Scan/Status/*[@title='IsTextureAvailable']", new SettingChangedEventHandler(TextureAvailableChanged), false);
            settings.AddSettingChangedEvent("/Settings/Texturing/WhiteBalance/*[@title='Version']", new SettingChangedEventHandler(WhiteBalanceChanged), false);
            settings.AddSettingChangedEvent("/Settings/ViewForScanning/*[@title='ViewMode']", new SettingChangedEventHandler(SettingViewModeChanged), false);

            CreateScene();
        }

        public void ShowScan([MarshalAs(UnmanagedType.U1)] bool autoAdjustCamera)
        {
            ShowScan(autoAdjustCamera, false);
        }

        public void ShowScan(object sender, ExecutedRoutedEventArgs e)
        {
            // The toolbar command always fits the camera and never applies white balance.
            ShowScan(true, false); //true=auto adjust cam    
        }

        public void ShowLive(object sender, ExecutedRoutedEventArgs e)
        {
            ShowLive(true); //true=auto adjust cam    
        }

        public void ShowTexture([MarshalAs(UnmanagedType.U1)] bool autoAdjustCamera)
        {
            return;
        }

        public void ShowTexture(object sender, ExecutedRoutedEventArgs e)
        {
        }

        public void OnEraseTexture(object sender, ExecutedRoutedEventArgs e)
        {
            m_structuredLightUI.OnEraseTexture(sender, e);
            // The view is redrawn only while it is in scan mode, so erasing a texture while live
            // does not switch the view away from live.
            if (m_settingViewMode.Value == "scan")
            {
                ShowScan(false, false);   //false=no auto camera adjust
            }
        }

        public unsafe v3d.CameraView* GetCameraImageView()
        {
            // The returned pointer stays owned by this class; it is destroyed in Cleanup and
            // becomes null after Dispose.
            return m_cameraImageView;
        }

        public unsafe void RemoveLogo()
        {
            // This guard makes the call do nothing once Cleanup has run.
            if (m_scene != null)
            {
                v3dDisableExtendedSceneLogo(m_scene);
            }
        }

        protected void IsActive(object sender, CanExecuteRoutedEventArgs e)
        {
            // This CanExecute handler mirrors the IsActive setting; GrabberIsRunningChanged calls
            // InvalidateRequerySuggested so that WPF asks again.
            e.CanExecute = m_settingIsActive.Value;
        }

        protected void SettingResultFilteringChanged(object sender, SettingChangedEventArgs e)
        {
            // A change is ignored only when the current scan is a background scan and the changed
            // setting is BackgroundRemovalEnabled; a null argument counts as a change.
            if (!m_isCurrentScanBackground.Value ||
                e == null || e.title != "BackgroundRemovalEnabled")
            {
                // Making the stored counter differ from the UI's marks the scan as not yet shown.
                // For example, if both are 5, this sets the stored value to 4, and if the view is
                // not in scan mode now, the next ScanStartStop sees 5 ≠ 4 and shows the scan with
                // the camera fitted.
                m_slUpdateCounter -= 1;

                if (m_settingViewMode.Value == "scan")
                {
                    ShowScan(false, false);     // paint and display scan, no camera adjust
                }
            }
        }

        protected void SettingViewModeChanged(object sender, SettingChangedEventArgs e)
        {
            // The texture value is accepted but leads to no drawing.
            if (e.value == "live")
            {
                ShowLive(true); //true=auto camera adj
            }
            else if (e.value == "texture")
            {
            }
            else if (e.value == "scan")
            {
                ShowScan(true, false); //true=auto camera adj
            }
        }

        protected void GrabberIsRunningChanged(object sender, SettingChangedEventArgs e)
        {
            // If AutoView is off, the value is never parsed because of short-circuiting.
            // bool.Parse accepts "True" or "False" in any case and throws on anything else.
            if (m_settingAutoView.Value &&
                bool.Parse(e.value))
            {
                ShowLive(true);
            }
            // This runs whether or not the live view was shown, so command states follow the
            // grabber state.
            CommandManager.InvalidateRequerySuggested();
        }

        protected void ScanStartStop(object sender, SettingChangedEventArgs e)
        {
            // The event argument is not used; the decision rests on the status settings, and
            // nothing happens at all while AutoView is off.
            if (m_settingAutoView.Value)
            {
                if (m_settingIsCurrentlyScanning.Value)
                {
                    if (!m_settingIsActive.Value)
                    {
                        // When a scan starts, the view is only activated; the scan is drawn after
                        // scanning stops.
                        m_settingIsActive.Value = true;
                    }
                }
                else if (m_settingIsCurrentlyCalibrating.Value)
                {
                    ShowLive(true); // autoadjust cam
                }
                else
                {
                    if (m_structuredLightUI != null)
                    {
                        // For example, if the stored counter is 7 and the UI now reports 8, a new
                        // scan is shown with the camera fitted. If both are 7 but the texture
                        // counter moved from 3 to 4 while in scan mode, the scan is redrawn
                        // without moving the camera.
                        if (m_structuredLightUI.GetScanUpdateCounter() != m_slUpdateCounter)
                        {
                            ShowScan(true, false); // scan updated (new scan). autoadjust, no whitebal
                        }
                        else if (m_structuredLightUI.GetTextureUpdateCounter() != m_texUpdateCounter &&
                                 m_settingViewMode.Value == "scan")
                        {
                            ShowScan(false, false); // texture updated. don't adjust cam, no whitebal                          
                        }
                    }
                }
            }
        }

        protected void TextureAvailableChanged(object sender, SettingChangedEventArgs e)
        {
            // bool.Parse throws unless the value is "True" or "False" in any case.
            m_settingShowTextures.Value = bool.Parse(e.value);
        }

        protected void WhiteBalanceChanged(object sender, SettingChangedEventArgs e)
        {
            // Because ShowScan sets the view mode to scan, a white balance change also switches a
            // live view to the scan.
            ShowScan(false, true); //false=no autoadjust cam
        }

        /// <summary>
        /// Builds the scan scene in the 3D view (view mode 1): the scanned object with its texture,
        /// the camera image view (live), the texture view and the event listener.
        /// </summary>
        private unsafe void CreateScene()
        {
            m_scene = v3d.ExtendedScene.Create(m_v3dView.GetClientWnd(), 1);
            m_geoScannedObject = v3d.Geo.Create(m_scene);
            m_texture = v3d.Texture.Create(m_settingTextureSizeX.Value, m_settingTextureSizeY.Value);
            m_cameraImageView = v3d.CameraView.Create(m_scene);
            m_textureView = v3d.CameraView.Create(m_scene);
            m_v3dEventListener = v3d.IEventListener.Create(m_scene);
        }

        /// <summary>
        /// Shows the current scan of the structured light UI, with its texture while textures are
        /// shown. whiteBalance scales the texture so that its brightest pixel is white.
        /// </summary>
        public unsafe void ShowScan([MarshalAs(UnmanagedType.U1)] bool autoAdjustCamera, [MarshalAs(UnmanagedType.U1)] bool whiteBalance)
        {
            // first, as the view mode change shows the scan once more (with its own flags)
            if (m_settingViewMode.Value != "scan")
            {
                m_settingViewMode.Value = "scan";
            }
            // The points are replaced on every call, so an erased scan shows whatever
            // GetScanPoints returns now.
            m_geoScannedObject->setPoints(m_structuredLightUI.GetScanPoints());
            int width, height;
            byte[] texture = m_structuredLightUI.GetScanTexture(out width, out height);
            // When there is no texture or textures are hidden, the texture is detached so an older
            // one does not stay on the geometry.
            if (texture != null && m_settingShowTextures.Value)
            {
                if (whiteBalance)
                {
                    // Starting at 1 keeps the divisor non-zero, so an all-zero texture stays all
                    // zero.
                    int max = 1;
                    foreach (byte b in texture)
                        max = Math.Max(max, b);
                    // The scaling uses integer arithmetic on every byte alike, and the result is a
                    // new array. With max 200, a byte of 100 gives 25500 / 200 = 127 and 200 gives
                    // 255, so the largest byte in the array becomes 255.
                    texture = Array.ConvertAll(texture, b => (byte)(b * 255 / max));
                }
                m_texture->setPixels(texture, width, height);
                m_geoScannedObject->setTexture(m_texture);
            }
            else
            {
                m_geoScannedObject->setTexture(null);
            }
            m_cameraImageView->setVisible(false);
            m_geoScannedObject->setVisible(true);
            if (autoAdjustCamera)
            {
                m_scene->fitView();
            }
            // The counters are stored after drawing so that ScanStartStop treats this data as
            // already shown.
            m_slUpdateCounter = m_structuredLightUI.GetScanUpdateCounter();
            m_texUpdateCounter = m_structuredLightUI.GetTextureUpdateCounter();
            // The repaint comes last so that it reflects every change made above.
            m_scene->update();
        }

        /// <summary>
        /// Shows the live camera image instead of the scan.
        /// </summary>
        public unsafe void ShowLive([MarshalAs(UnmanagedType.U1)] bool autoAdjustCamera)
        {
            m_geoScannedObject->setVisible(false);
            m_cameraImageView->setVisible(true);
            if (autoAdjustCamera)
            {
                m_scene->fitView();
            }
            // The setting is written only when it differs, after the visibility has already been
            // switched.
            if (m_settingViewMode.Value != "live")
            {
                m_settingViewMode.Value = "live";
            }
            m_scene->update();
        }

        /// <summary>
        /// The scan is gone; the scan view shows what is left.
        /// </summary>
        public void OnScanErase(object sender, ExecutedRoutedEventArgs e)
        {
            // Redrawing reads the now-empty scan data only when scan mode is showing, and it never
            // fits the camera.
            if (m_settingViewMode.Value == "scan")
            {
                ShowScan(false, false);
            }
        }

        private static unsafe void v3dDisableExtendedSceneLogo(v3d.ExtendedScene* scene)
        {
            scene->disableLogo();
        }

        private unsafe void Cleanup()
        {
            // The scene pointer guards the whole block, so a second Cleanup does nothing. Objects
            // are destroyed in reverse order of creation, with the scene last because the others
            // were created from it.
            if (m_scene != null)
            {
                v3d.IEventListener.Destroy(m_v3dEventListener);
                v3d.CameraView.Destroy(m_textureView);
                v3d.CameraView.Destroy(m_cameraImageView);
                v3d.Texture.Destroy(m_texture);
                v3d.Geo.Destroy(m_geoScannedObject);
                v3d.ExtendedScene.Destroy(m_scene);
                // Nulling the pointers keeps RemoveLogo's check and the guard above valid after
                // destruction.
                m_v3dEventListener = null;
                m_textureView = null;
                m_cameraImageView = null;
                m_texture = null;
                m_geoScannedObject = null;
                m_scene = null;
            }
        }

        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            // With disposing false nothing is freed, so the native objects are released only
            // through Dispose().
            if (disposing)
            {
                this.Cleanup();
            }
        }

        public void Dispose()
        {
            this.Dispose(true);
            // No finalizer work remains after the explicit cleanup, so finalization is skipped.
            GC.SuppressFinalize(this);
        }
    }
}
