using System;
using System.Windows;
using System.Windows.Input;
using System.Xml;
using GUI;

namespace IXMELIX
{
	/// <summary>
	/// Hardware setup part of the UI: the cameras known to the settings, the hardware profile
	/// and the camera calibration.
	/// </summary>
	internal unsafe class HwSetupUI
	{
		/// <summary>
		/// Flat-plate views needed to calibrate the cameras.
		/// </summary>
		private const int MinFlatPlateViews = 3;

		private Settings m_settings;
		private Notification m_notification;
		private scan.StructuredLightScanner* m_sls;
		private scan.HardwareSetup* m_hardwareSetup;
		private AttributeSetting m_settingCurrentProfile;
		private BoolSetting m_statusGrabberIsRunning;

		public HwSetupUI(Window mainwnd, Settings settings, Notification notification, CameraUI2 cameraUI2,
			SLPatternWindow slPatternWindow, scan.StructuredLightScanner* sls, scan.HardwareSetup* hardwareSetup,
			WpfProgressManager progressManager, SystemListener sysListener)
		{
			m_settings = settings;
			m_notification = notification;
			m_sls = sls;
			m_hardwareSetup = hardwareSetup;
			settings.GetAttributeSetting(ref m_settingCurrentProfile, "/Settings/HardwareSetup/*[@title='CurrentProfile']");
			settings.GetScopeSetting(ref m_statusGrabberIsRunning, "/Settings/Cameras/Camera1/*[@title='GrabberIsRunning']");
		}

		private XmlNode GetProfile(string title)
		{
			return m_settings.GetXmlDocument().SelectSingleNode("/Settings/HardwareSetupProfiles/*[@title='" + title + "']");
		}

		/// <summary>
		/// True when the product of the current profile is Sprout or WingsForSprout.
		/// </summary>
		public bool IsSprout()
		{
			XmlNode profile = GetProfile(m_settingCurrentProfile.Value);
			string product = profile != null ? profile.Attributes["product"].Value : null;
			return product == "Sprout" || product == "WingsForSprout";
		}

		public void OnLoaded(object sender, RoutedEventArgs e)
		{
			OnTimer();
		}

		/// <summary>
		/// Updates the known cameras (the Camera nodes of the camera settings) and the grabber state.
		/// </summary>
		public void OnTimer()
		{
			int knownCameras = m_settings.GetXmlDocument().SelectNodes("/Settings/Cameras/*[starts-with(name(), 'Camera')]").Count;
			if (knownCameras != m_hardwareSetup->getNumCameras())
			{
				m_hardwareSetup->setCameras(knownCameras, knownCameras);
				m_sls->setup(m_hardwareSetup);
			}
			bool grabberIsRunning = m_sls->isGrabbing();
			if (m_statusGrabberIsRunning.Value != grabberIsRunning)
				m_statusGrabberIsRunning.Value = grabberIsRunning;
		}

		/// <summary>
		/// Applies the camera setup of the chosen profile (camPropertiesLocked).
		/// </summary>
		public void OnProfileChosen(object sender, SettingChangedEventArgs e)
		{
			XmlNode profile = GetProfile(e.value);
			m_hardwareSetup->lockCamProperties(bool.Parse(profile.Attributes["camPropertiesLocked"].Value));
			m_sls->setup(m_hardwareSetup);
		}

		/// <summary>
		/// Calibrates the cameras from the flat-plate views captured so far and tells the result.
		/// </summary>
		public void CalibrateFlatPlateViews(object sender, ExecutedRoutedEventArgs e)
		{
			if (m_sls->calibrateCameras(MinFlatPlateViews))
				m_notification.Show("_l10n_Info_CameraCalib_Done_n01l_", "_l10n_Title_CameraCalibration_n01l_", Notification.Type.Info);
			else
				m_notification.Show("_l10n_Error_CameraCalib_Failed_n01l_", "_l10n_Title_CameraCalibration_n01l_", Notification.Type.Error);
		}

		/// <summary>
		/// Calibrates the cameras on the corner target from one view; true on success.
		/// </summary>
		public bool CalibrateCameras()
		{
			return m_sls->captureFlatPlateView() && m_sls->calibrateCameras(1);
		}

		/// <summary>
		/// Captures one flat-plate calibration view; true on success.
		/// </summary>
		public bool CaptureFlatPlateView()
		{
			return m_sls->captureFlatPlateView();
		}
	}
}
