using System;
using System.Windows;

namespace IXMELIX
{
	/// <summary>
	/// Keeps the strings dictionary of the current language merged into the main window resources.
	/// </summary>
	class Language
	{
		static readonly string[] s_names = { "en-US", "de-DE" };

		protected Window m_mainwnd;
		protected ResourceDictionary m_strings;
		protected string m_name;

		/// <summary>
		/// Takes the language whose Language_&lt;name&gt; setting is True (en-US if none is).
		/// </summary>
		public Language(Window mainwnd, Settings settings)
		{
			m_mainwnd = mainwnd;
			string name = s_names[0];
			foreach (string n in s_names)
			{
				if (settings.GetScopeSetting("/Settings/Language/*[@title='Language_" + n + "']").Value)
					name = n;
			}
			Name = name;
		}

		public string Name
		{
			get { return m_name; }
			set
			{
				m_mainwnd.Resources.MergedDictionaries.Remove(m_strings);
				m_strings = new ResourceDictionary();
				m_strings.Source = new Uri("/IXMELIX;component/lang/" + value + ".xaml", UriKind.Relative);
				m_mainwnd.Resources.MergedDictionaries.Add(m_strings);
				m_name = value;
			}
		}
	}
}
