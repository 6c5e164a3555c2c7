using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Controls;
using System.Xml;
namespace IXMELIX
{
    internal class Settings
    {
        protected Window m_advancedSettingsWnd;
        protected XmlDataProvider m_xmlSettingsData;
        protected List<KeyValuePair<string, SettingChangedEventHandler>> m_XPathEventList;
        protected string m_userSettingsFileName;
        protected BoolSetting m_perUser;
        protected BoolSetting m_perComputer;

        public bool? ShowDialog(Window owner, string title, string xpath, string xpathExpandedNodes, string xpathSelectedNode) {
            this.m_advancedSettingsWnd.Owner = owner;
            if (title != null) {
                this.m_advancedSettingsWnd.Title = title;
            }
            if (xpath != null) {
                BindingExpression currentBinding = this.m_advancedSettingsWnd.GetBindingExpression(System.Windows.FrameworkElement.DataContextProperty);
                // Rebinding only when the XPath differs keeps an existing DataContext binding
                // alive across repeated calls with the same path.
                if (!((((currentBinding != null) && (currentBinding.ParentBinding != null)) && (currentBinding.ParentBinding.XPath == xpath)))) {
                    Binding binding = new Binding();
                    binding.XPath = xpath;
                    binding.Source = this.m_xmlSettingsData;
                    this.m_advancedSettingsWnd.SetBinding(System.Windows.FrameworkElement.DataContextProperty, binding);
                }
            }
            // Every IsExpanded flag in the document is cleared first, so only nodes matched by
            // xpathExpandedNodes end up expanded.
            if (xpathExpandedNodes != null) {
                var expandedAttributes = this.m_xmlSettingsData.Document.SelectNodes("//@IsExpanded");
                foreach (XmlAttribute xmlAttribute in expandedAttributes) {
                    xmlAttribute.InnerText = "False";
                }
            }
            // Same reset for IsSelected, so at most the nodes matched by xpathSelectedNode stay
            // selected.
            if (xpathSelectedNode != null) {
                var selectedAttributes = this.m_xmlSettingsData.Document.SelectNodes("//@IsSelected");
                foreach (XmlAttribute xmlAttribute in selectedAttributes) {
                    xmlAttribute.InnerText = "False";
                }
            }
            // Runs after the reset so new flags are not cleared again; Append replaces an existing
            // IsExpanded attribute of the same name.
            if (xpathExpandedNodes != null) {
                var expandedNodes = this.m_xmlSettingsData.Document.SelectNodes(xpathExpandedNodes);
                foreach (XmlNode xmlNode in expandedNodes) {
                    XmlAttribute xmlAttribute = this.m_xmlSettingsData.Document.CreateAttribute("IsExpanded");
                    xmlAttribute.InnerText = "True";
                    xmlNode.Attributes.Append(xmlAttribute);
                }
            }
            // If the XPath matches several nodes, each is marked selected.
            if (xpathSelectedNode != null) {
                var selectedNodes = this.m_xmlSettingsData.Document.SelectNodes(xpathSelectedNode);
                foreach (XmlNode xmlNode in selectedNodes) {
                    XmlAttribute xmlAttribute = this.m_xmlSettingsData.Document.CreateAttribute("IsSelected");
                    xmlAttribute.InnerText = "True";
                    xmlNode.Attributes.Append(xmlAttribute);
                }
            }
            // Returns when the window is hidden by Closing, since that handler cancels the real
            // close.
            return this.m_advancedSettingsWnd.ShowDialog();
        }
        /// <summary>
        /// Overwriting an assigned setting only logs a warning; the old object is dropped, not
        /// merged.
        /// </summary>
        public void GetAttributeSetting(ref AttributeSetting setting, string XPath) {
            if (setting != null) {
                Console.WriteLine("WARNING: An already assigned setting variable ({0}) will be overwritten.", setting.GetAttribute("title"));
            }
            setting = this.GetAttributeSetting(XPath);
        }
        public void GetScopeSetting(ref BoolSetting setting, string XPath) {
            if (setting != null) {
                Console.WriteLine("WARNING: An already assigned setting variable ({0}) will be overwritten.", setting.GetAttribute("title"));
            }
            setting = this.GetScopeSetting(XPath);
        }
        /// <summary>
        /// Throws when the node at XPath has no value attribute; the returned object wraps that
        /// attribute rather than a copy of its text.
        /// </summary>
        public AttributeSetting GetAttributeSetting(string XPath) {
            System.Xml.XmlAttribute valueAttribute = ((System.Xml.XmlAttribute)(this.GetXmlDocument().SelectSingleNode(XPath + "/@value")));
            if (valueAttribute == null) {
                throw new System.Exception("Error: Could not find Setting " + XPath);
            }
            return new AttributeSetting(valueAttribute);
        }
        public BoolSetting GetScopeSetting(string XPath) {
            System.Xml.XmlAttribute valueAttribute = ((System.Xml.XmlAttribute)(this.GetXmlDocument().SelectSingleNode(XPath + "/@value")));
            if (valueAttribute == null) {
                throw new System.Exception("Error: Could not find Setting " + XPath);
            }
            return new BoolSetting(valueAttribute);
        }
        public SettingDouble GetValueSetting(string XPath) {
            System.Xml.XmlAttribute valueAttribute = ((System.Xml.XmlAttribute)(this.GetXmlDocument().SelectSingleNode(XPath + "/@value")));
            if (valueAttribute == null) {
                throw new System.Exception("Error: Could not find Setting " + XPath);
            }
            return new SettingDouble(valueAttribute);
        }
        public NodeSetting GetNodeSetting(string XPath) {
            System.Xml.XmlAttribute valueAttribute = ((System.Xml.XmlAttribute)(this.GetXmlDocument().SelectSingleNode(XPath + "/@value")));
            if (valueAttribute == null) {
                throw new System.Exception("Error: Could not find Setting " + XPath);
            }
            return new NodeSetting(valueAttribute);
        }
        /// <summary>
        /// The handler is stored with its XPath. With forceInitalEventRaise, each matching value is
        /// written back unchanged, which raises attribute change notifications so handlers see the
        /// current value at once.
        /// </summary>
        public void AddSettingChangedEvent(string XPath, SettingChangedEventHandler settingChangedEvent, bool forceInitalEventRaise) {
            KeyValuePair<string, SettingChangedEventHandler> eventEntry = new KeyValuePair<string, SettingChangedEventHandler>(XPath, settingChangedEvent);
            this.m_XPathEventList.Add(eventEntry);
            if (forceInitalEventRaise) {
                var matchingNodes = this.m_xmlSettingsData.Document.SelectNodes(XPath);
                foreach (XmlNode xmlElem in matchingNodes) {
                    // Nodes without a value attribute are skipped rather than failing.
                    if (xmlElem.Attributes["value"] != null) {
                        xmlElem.Attributes["value"].Value = xmlElem.Attributes["value"].Value;
                    }
                }
            }
        }
        /// <summary>
        /// TwoWay so edits in the control are written back into the XML document that the typed
        /// settings also read.
        /// </summary>
        public void SetBinding(DependencyObject target, DependencyProperty dp, string XPath) {
            Binding binding = new Binding();
            binding.Source = this.m_xmlSettingsData;
            binding.XPath = XPath;
            binding.Mode = System.Windows.Data.BindingMode.TwoWay;
            System.Windows.Data.BindingOperations.SetBinding(target, dp, binding);
        }
        /// <summary>
        /// Builds a readable path from the root down, preferring each node's title over its element
        /// name, e.g. "/Settings/Scanner/Resolution" when only the middle node has no title. The
        /// document node has no parent and so adds nothing.
        /// </summary>
        public static string GetTitlePath(XmlNode node) {
            if (node == null) {
                return "";
            }
            if (node.ParentNode == null) {
                return "";
            }
            if (((node.Attributes != null) && (node.Attributes["title"] != null))) {
                return GetTitlePath(node.ParentNode) + "/" + node.Attributes["title"].Value;
            }
            return GetTitlePath(node.ParentNode) + "/" + node.Name;
        }
        public XmlDocument GetXmlDocument() {
            return this.m_xmlSettingsData.Document;
        }
        public string GetUserSettingsFilePath() {
            return this.m_userSettingsFileName;
        }
        public bool UserSettingsFileExists() {
            return System.IO.File.Exists(this.m_userSettingsFileName);
        }
        /// <summary>
        /// Closing is always cancelled: an invalid value keeps the dialog open with a message,
        /// otherwise the window is only hidden so it can be shown again.
        /// </summary>
        protected void Closing(object sender, System.ComponentModel.CancelEventArgs e) {
            // Only the first node under /Settings flagged with an invalid attribute is reported.
            XmlNode invalidNode = this.m_xmlSettingsData.Document.SelectSingleNode("/Settings//*[@invalid]");
            if (invalidNode != null) {
                MessageBox.Show("Invalid value '" + invalidNode.Attributes["value"].Value + "' in " + GetTitlePath(invalidNode), "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
                e.Cancel = true;
            }
            else {
                e.Cancel = true;
                this.m_advancedSettingsWnd.Visibility = System.Windows.Visibility.Hidden;
            }
        }
        protected void CloseDialog(object sender, ExecutedRoutedEventArgs e) {
            this.m_advancedSettingsWnd.Close();
        }
        protected void ResetToDefaultValue(object sender, ExecutedRoutedEventArgs e) {
            // Assumes the command came from a Button whose DataContext is the setting element; any
            // other source throws on the cast.
            XmlElement settingElement = ((XmlElement)(((Button)(e.OriginalSource)).DataContext));
            settingElement.Attributes["value"].Value = settingElement.Attributes["defaultvalue"].Value;
        }
        /// <summary>
        /// Reset is enabled only when both value and defaultvalue exist and differ, as exact string
        /// comparison.
        /// </summary>
        protected void HasUserValue(object sender, CanExecuteRoutedEventArgs e) {
            XmlElement settingElement = ((XmlElement)(((Button)(e.OriginalSource)).DataContext));
            if (((settingElement.Attributes["value"] != null) && (settingElement.Attributes["defaultvalue"] != null)) && (settingElement.Attributes["value"].Value != settingElement.Attributes["defaultvalue"].Value)) {
                e.CanExecute = true;
            }
            else {
                e.CanExecute = false;
            }
        }
        public void GetNodeSetting(ref NodeSetting setting, string XPath) {
            if (setting != null) {
                Console.WriteLine("WARNING: An already assigned setting variable ({0}) will be overwritten.", setting.GetAttribute("title"));
            }
            setting = this.GetNodeSetting(XPath);
        }
        public void GetValueSetting(ref SettingDouble setting, string XPath) {
            if (setting != null) {
                Console.WriteLine("WARNING: An already assigned setting variable ({0}) will be overwritten.", setting.GetAttribute("title"));
            }
            setting = this.GetValueSetting(XPath);
        }
        public void GetListSetting(ref ListSetting setting, string XPath) {
            if (setting != null) {
                Console.WriteLine("WARNING: An already assigned setting variable ({0}) will be overwritten.", setting.GetAttribute("title"));
            }
            setting = this.GetListSetting(XPath);
        }
        public ListSetting GetListSetting(string XPath) {
            System.Xml.XmlAttribute valueAttribute = ((System.Xml.XmlAttribute)(this.GetXmlDocument().SelectSingleNode(XPath + "/@value")));
            if (valueAttribute == null) {
                throw new System.Exception("Error: Could not find Setting " + XPath);
            }
            return new ListSetting(valueAttribute);
        }
    }
}
