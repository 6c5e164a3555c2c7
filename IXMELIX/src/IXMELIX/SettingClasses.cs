using System.Globalization;
using System.Xml;

namespace IXMELIX
{
	internal delegate void SettingChangedEventHandler(object sender, SettingChangedEventArgs e);

	/// <summary>
	/// Holds the value attribute of one setting element; reads and writes go straight to the XML.
	/// </summary>
	internal class SettingBase
	{
		protected XmlAttribute m_valueAttr;

		public SettingBase(XmlAttribute valueAttr)
		{
			m_valueAttr = valueAttr;
		}

		/// <summary>
		/// The named attribute of the setting element, or null when it has none.
		/// </summary>
		public string GetAttribute(string name)
		{
			XmlAttribute attr = m_valueAttr.OwnerElement.Attributes[name];
			return attr != null ? attr.Value : null;
		}
	}

	internal class AttributeSetting : SettingBase
	{
		public AttributeSetting(XmlAttribute valueAttr) : base(valueAttr) { }

		public string Value
		{
			get { return m_valueAttr.Value; }
			set { m_valueAttr.Value = value; }
		}
	}

	/// <summary>
	/// Stored as the text "True" or "False".
	/// </summary>
	internal class BoolSetting : SettingBase
	{
		public BoolSetting(XmlAttribute valueAttr) : base(valueAttr) { }

		public bool Value
		{
			get { return bool.Parse(m_valueAttr.Value); }
			set { m_valueAttr.Value = value ? "True" : "False"; }
		}
	}

	internal class SettingDouble : SettingBase
	{
		public SettingDouble(XmlAttribute valueAttr) : base(valueAttr) { }

		public double Value
		{
			get { return double.Parse(m_valueAttr.Value, CultureInfo.InvariantCulture); }
			set { m_valueAttr.Value = value.ToString(CultureInfo.InvariantCulture); }
		}
	}

	internal class NodeSetting : SettingBase
	{
		public NodeSetting(XmlAttribute valueAttr) : base(valueAttr) { }

		public int Value
		{
			get { return int.Parse(m_valueAttr.Value, CultureInfo.InvariantCulture); }
			set { m_valueAttr.Value = value.ToString(CultureInfo.InvariantCulture); }
		}
	}

	internal class ListSetting : SettingBase
	{
		public ListSetting(XmlAttribute valueAttr) : base(valueAttr) { }

		public double Value
		{
			get { return double.Parse(m_valueAttr.Value, CultureInfo.InvariantCulture); }
			set { m_valueAttr.Value = value.ToString(CultureInfo.InvariantCulture); }
		}
	}
}
