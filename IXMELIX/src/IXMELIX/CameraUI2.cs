using System;
using System.Windows;
using System.Windows.Threading;

namespace IXMELIX
{
	/// <summary>
	/// Camera part of the UI: feeds the live image of the first camera into the camera image view
	/// of the 3D view while that view is shown.
	/// </summary>
	internal unsafe class CameraUI2
	{
		private const int LiveImageWidth = 160;
		private const int LiveImageHeight = 120;

		private scan.StructuredLightScanner* m_sls;
		private v3d.CameraView* m_cameraImageView;
		private DispatcherTimer m_liveTimer;

		public CameraUI2(Window mainwnd, Settings settings, Notification notification, SLPatternWindow slPatternWindow,
			scan.StructuredLightScanner* sls)
		{
			m_sls = sls;
			m_cameraImageView = null;
			m_liveTimer = new DispatcherTimer();
			m_liveTimer.Interval = TimeSpan.FromMilliseconds(200);
			m_liveTimer.Tick += OnLiveTimer;
			m_liveTimer.Start();
		}

		/// <summary>
		/// The view that shows the live camera image in the 3D view.
		/// </summary>
		public void Set3DCameraImageView(v3d.CameraView* cameraImageView)
		{
			m_cameraImageView = cameraImageView;
		}

		// grabbing resumes while the live image is shown, so a paused live view restarts here
		private void OnLiveTimer(object sender, EventArgs e)
		{
			if (m_cameraImageView == null || !m_cameraImageView->isShown())
				return;
			byte[] image = m_sls->grabLiveImage(LiveImageWidth, LiveImageHeight);
			if (image != null)
				m_cameraImageView->setImage(image, LiveImageWidth, LiveImageHeight);
		}
	}
}
