using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms.Integration;
using System.Windows.Input;

using GUI;
using protection;
using surf;

namespace IXMELIX
{
	/// <summary>
	/// The shape-fusion part: the fusion engine, the scan list of fused shapes with their
	/// visibility (drawn in the fusion view), the project and the tools of the 3D view. Initialize runs once right after
	/// construction.
	/// </summary>
	internal abstract unsafe class ShapeFusionUI : IDisposable
	{
		protected Window m_mainwnd;
		protected Settings m_settings;
		protected WpfProgressManager m_progressManager;
		protected Notification m_notification;
		protected V3dView m_v3dView;
		protected ShapeFusion* m_shapeFusion;
		protected V3dSelectionTool m_selectionTool;
		protected ListBox m_scanList;
		private LicensedFunctionsData m_lfd;
		private BoolSetting m_settingProjectHasUnsavedChanges;
		private BoolSetting m_settingSelectRectangle;
		private BoolSetting m_settingSelectPolygon;

		protected ShapeFusionUI(Window mainwnd, Settings settings, WpfProgressManager progressManager, Notification notification, V3dView v3dView)
		{
			m_mainwnd = mainwnd;
			m_settings = settings;
			m_progressManager = progressManager;
			m_notification = notification;
			m_v3dView = v3dView;
		}

		/// <summary>
		/// Creates the engine and the selection tool, then runs the hooks. Not called from the
		/// constructor: MeasureUI's constructor body would reset what the hooks set.
		/// </summary>
		public void Initialize()
		{
			m_shapeFusion = CreateShapeFusion();
			m_selectionTool = new V3dSelectionTool(m_v3dView);
			InitResources();
			AddSettings(m_settings);
			AddSettingsEvents(m_settings);
			AddCommandBindings(m_mainwnd, (WindowsFormsHost)m_mainwnd.FindName("V3dViewHost"));
		}

		protected abstract ShapeFusion* CreateShapeFusion();

		protected virtual void InitResources()
		{
			m_scanList = (ListBox)m_mainwnd.FindName("ScanList");
		}

		protected virtual void AddSettings(Settings settings)
		{
			settings.GetScopeSetting(ref m_settingProjectHasUnsavedChanges, "/Settings/Project/*[@title='ProjectHasUnsavedChanges']");
			settings.GetScopeSetting(ref m_settingSelectRectangle, "/Settings/ShapeFusion/CurrentTool/*[@title='SelectRectangle']");
			settings.GetScopeSetting(ref m_settingSelectPolygon, "/Settings/ShapeFusion/CurrentTool/*[@title='SelectPolygon']");
		}

		protected virtual void AddSettingsEvents(Settings settings)
		{
		}

		protected virtual void AddCommandBindings(Window mainwnd, WindowsFormsHost v3dViewHost)
		{
			mainwnd.CommandBindings.Add(new CommandBinding((RoutedCommand)mainwnd.FindResource("CancelSelection"),
				new ExecutedRoutedEventHandler(m_selectionTool.CancelSelection), new CanExecuteRoutedEventHandler(m_selectionTool.SelectionAvailable)));
		}

		public void SetLicenseData(LicensedFunctionsData lfd)
		{
			m_lfd = lfd;
		}

		/// <summary>
		/// Switches a tool on: 'r' rectangle selection, 'p' polygon selection; any other
		/// character only stops the tools.
		/// </summary>
		public void SelectTool(char tool)
		{
			StopTools();
			if (tool == 'r' || tool == 'p')
			{
				(tool == 'r' ? m_settingSelectRectangle : m_settingSelectPolygon).Value = true;
				m_selectionTool.SelectionMode = (tool == 'r') ? "rectangle" : "polygon";
				m_selectionTool.IsEnabled = true;
			}
		}

		public virtual void StopTools()
		{
			m_settingSelectRectangle.Value = false;
			m_settingSelectPolygon.Value = false;
			m_selectionTool.IsEnabled = false;
		}

		/// <summary>
		/// Adds a scan (x,y,z triples) to the fusion and to the scan list; returns its index.
		/// </summary>
		public int AddScan(string name, float[] points)
		{
			int index = ShapeFusion.AddShape(m_shapeFusion, name, points);
			ScanList_Add(name, true);
			m_settingProjectHasUnsavedChanges.Value = true;
			return index;
		}

		public virtual void Project_Clear()
		{
			ShapeFusion.Clear(m_shapeFusion);
			m_scanList.Items.Clear();
			ShapeFusion.Render(m_shapeFusion, m_v3dView.GetClientWnd());
			m_settingProjectHasUnsavedChanges.Value = false;
		}

		public bool Project_CheckUnsavedChanges()
		{
			return m_settingProjectHasUnsavedChanges.Value;
		}

		public int Project_GetObjectCount()
		{
			return ShapeFusion.GetShapeCount(m_shapeFusion);
		}

		/// <summary>
		/// Runs on the progress worker: clears the project, adds the shapes of the file and
		/// fills the scan list on the UI thread.
		/// </summary>
		public ixmelix.ErrorCode Project_LoadFromFile(string fileName)
		{
			m_mainwnd.Dispatcher.Invoke(new Action(Project_Clear));
			ixmelix.ErrorCode result = ShapeFusion.LoadProject(m_shapeFusion, fileName);
			m_mainwnd.Dispatcher.Invoke(new Action(delegate
			{
				for (int i = 0; i < ShapeFusion.GetShapeCount(m_shapeFusion); i++)
				{
					ScanList_Add(ShapeFusion.GetShapeName(m_shapeFusion, i), ShapeFusion.IsShapeVisible(m_shapeFusion, i));
				}
			}));
			return result;
		}

		/// <summary>
		/// Runs on the progress worker. Saving is a licensed function: refused without a valid
		/// licence.
		/// </summary>
		public ixmelix.ErrorCode Project_SaveToFile(string fileName)
		{
			if (m_lfd == null || !m_lfd.isOk)
			{
				return ixmelix.ErrorCode.ProjectFileError;
			}
			ixmelix.ErrorCode result = ShapeFusion.SaveProject(m_shapeFusion, fileName);
			if (result == ixmelix.ErrorCode.OK)
			{
				m_mainwnd.Dispatcher.Invoke(new Action(delegate { m_settingProjectHasUnsavedChanges.Value = false; }));
			}
			return result;
		}

		/// <summary>
		/// A scan list item: a visibility check box and the name (clicking the name selects it).
		/// </summary>
		private void ScanList_Add(string name, bool visible)
		{
			CheckBox checkBox = new CheckBox();
			checkBox.IsChecked = visible;
			checkBox.Checked += new RoutedEventHandler(ScanList_VisibilityChanged);
			checkBox.Unchecked += new RoutedEventHandler(ScanList_VisibilityChanged);
			StackPanel item = new StackPanel();
			item.Orientation = Orientation.Horizontal;
			item.Children.Add(checkBox);
			item.Children.Add(new TextBlock(new System.Windows.Documents.Run(name)));
			m_scanList.Items.Add(item);
			ShapeFusion.Render(m_shapeFusion, m_v3dView.GetClientWnd());
		}

		private CheckBox ScanList_GetCheckBox(int index)
		{
			return (CheckBox)((StackPanel)m_scanList.Items[index]).Children[0];
		}

		private void ScanList_VisibilityChanged(object sender, RoutedEventArgs e)
		{
			CheckBox checkBox = (CheckBox)sender;
			ShapeFusion.SetShapeVisible(m_shapeFusion, m_scanList.Items.IndexOf(checkBox.Parent), checkBox.IsChecked == true);
			ShapeFusion.Render(m_shapeFusion, m_v3dView.GetClientWnd());
		}

		protected void HideAllScans(object sender, ExecutedRoutedEventArgs e)
		{
			for (int i = 0; i < m_scanList.Items.Count; i++)
			{
				ScanList_GetCheckBox(i).IsChecked = false;
			}
		}

		protected void ScanList_SetVisibility(int[] selection, bool visible)
		{
			foreach (int i in selection)
			{
				ScanList_GetCheckBox(i).IsChecked = visible;
			}
		}

		protected int ScanList_GetSelectionCount()
		{
			return m_scanList.SelectedItems.Count;
		}

		protected void ScanList_UnselectAll(object sender, ExecutedRoutedEventArgs e)
		{
			m_scanList.UnselectAll();
		}

		protected void SetStatusText(string text)
		{
			((TextBlock)m_mainwnd.FindName("StatusBarField1")).Text = text.Localize(m_mainwnd.Resources);
		}

		protected virtual void Dispose(bool disposing)
		{
			if (disposing && m_selectionTool != null)
			{
				m_selectionTool.Dispose();
				m_selectionTool = null;
			}
			if (m_shapeFusion != null)
			{
				ShapeFusion.Destroy(m_shapeFusion);
				m_shapeFusion = null;
			}
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}
	}
}
