/*
 * Keeps all program settings in one XML document loaded from the program folder, lays the user's
 * stored values over it, and serves it to code and to a WPF settings window through an
 * XmlDataProvider. Each write to a value attribute passes through the document's change events
 * into ValueChanged. These writes can come from a binding, a wrapper, a reset button or loading.
 * ValueChanged flags the element valid or invalid and calls each handler whose XPath selects it.
 * The Get…Setting wrappers hold the value attribute itself, so they share that document. The
 * window is built once, hidden instead of closed, and shown again by ShowDialog.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Controls;
using System.Xml;
namespace IXMELIX
{
    internal class Settings
    {
        /// <summary>
        /// Built once in the constructor and reused: its Closing handler always cancels and hides
        /// it, so each ShowDialog shows the same instance again.
        /// </summary>
        protected Window m_advancedSettingsWnd;
        /// <summary>
        /// Wraps the single settings document shared by bindings, wrappers and the change hook.
        /// </summary>
        protected XmlDataProvider m_xmlSettingsData;
        /// <summary>
        /// XPath and handler pairs in registration order; duplicates are kept, so a pair added
        /// twice is called twice per change.
        /// </summary>
        protected List<KeyValuePair<string, SettingChangedEventHandler>> m_XPathEventList;
        /// <summary>
        /// Fixed at construction; SaveUserSettings writes here even if the scope settings change
        /// later.
        /// </summary>
        protected string m_userSettingsFileName;
        protected BoolSetting m_perUser;
        protected BoolSetting m_perComputer;

        /// <summary>
        /// Loads Settings.xml from the program folder, then the user's values over it, and builds
        /// the advanced settings window.
        /// </summary>
        public Settings() {
            // Must exist before any value is written, since loading user values below already
            // raises ValueChanged.
            this.m_XPathEventList = new List<KeyValuePair<string, SettingChangedEventHandler>>();
            XmlDocument xmlDocument = new XmlDocument();
            xmlDocument.Load(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Settings.xml"));
            // A value set on an empty attribute inserts its text node instead of changing it.
            xmlDocument.NodeChanged += new XmlNodeChangedEventHandler(this.ValueChanged);
            xmlDocument.NodeInserted += new XmlNodeChangedEventHandler(this.ValueChanged);
            this.m_xmlSettingsData = new XmlDataProvider();
            this.m_xmlSettingsData.IsAsynchronous = false;
            this.m_xmlSettingsData.Document = xmlDocument;
            // The place of the user file is decided by the program folder's file alone: per user
            // unless only per computer is chosen.
            this.m_perUser = this.GetScopeSetting("/Settings/UserSettings/*[@title='PerUser']");
            this.m_perComputer = this.GetScopeSetting("/Settings/UserSettings/*[@title='PerComputer']");
            // Example: PerComputer True with PerUser False picks the common application data
            // folder; any other pair, including both True, picks the user's application data
            // folder.
            Environment.SpecialFolder folder = (this.m_perComputer.Value && !this.m_perUser.Value) ? Environment.SpecialFolder.CommonApplicationData : Environment.SpecialFolder.ApplicationData;
            this.m_userSettingsFileName = System.IO.Path.Combine(Environment.GetFolderPath(folder), "IXMELIX", "UserSettings.xml");
            // Without a stored file every setting keeps its value from the program folder's file.
            if (this.UserSettingsFileExists()) {
                XmlDocument userDocument = new XmlDocument();
                userDocument.Load(this.m_userSettingsFileName);
                Dictionary<string, string> userValues = new Dictionary<string, string>();
                // Keyed by title path; if two stored entries share a path, the later one wins.
                foreach (XmlElement userElem in userDocument.SelectNodes("/UserSettings/Setting")) {
                    userValues[userElem.GetAttribute("path")] = userElem.GetAttribute("value");
                }
                // Set through the change hook, so an invalid stored value is flagged at once.
                string userValue;
                // Only elements with both value and defaultvalue take a stored value; two elements
                // with the same title path both receive it.
                foreach (XmlElement xmlElem in xmlDocument.SelectNodes("//*[@value and @defaultvalue]")) {
                    if (userValues.TryGetValue(GetTitlePath(xmlElem), out userValue)) {
                        // No handler can be registered yet, so these writes only set or clear the
                        // invalid flags.
                        xmlElem.Attributes["value"].Value = userValue;
                    }
                }
            }
            this.m_advancedSettingsWnd = (Window)Application.LoadComponent(new Uri("/IXMELIX;component/SettingsWindow.xaml", UriKind.Relative));
            this.m_advancedSettingsWnd.Closing += new CancelEventHandler(this.Closing);
            // FindResource throws if the XAML defines no resource with that key, so the window
            // must provide both commands.
            this.m_advancedSettingsWnd.CommandBindings.Add(new CommandBinding((RoutedCommand)this.m_advancedSettingsWnd.FindResource("CloseDialog"), new ExecutedRoutedEventHandler(this.CloseDialog)));
            // The reset command is enabled only while HasUserValue finds the button's setting
            // differing from its default.
            this.m_advancedSettingsWnd.CommandBindings.Add(new CommandBinding((RoutedCommand)this.m_advancedSettingsWnd.FindResource("ResetToDefaultValue"), new ExecutedRoutedEventHandler(this.ResetToDefaultValue), new CanExecuteRoutedEventHandler(this.HasUserValue)));
        }
        /// <summary>
        /// Writes the title path and value of every setting that differs from its default, except
        /// those marked store="False" (states of the running program).
        /// </summary>
        public void SaveUserSettings() {
            // Built fresh each time, so settings that went back to their defaults drop out of the
            // saved file.
            XmlDocument userDocument = new XmlDocument();
            XmlElement root = userDocument.CreateElement("UserSettings");
            userDocument.AppendChild(root);
            // In XPath a comparison with a missing attribute is false, so elements lacking value
            // or defaultvalue are never written.
            foreach (XmlElement xmlElem in this.GetXmlDocument().SelectNodes("//*[@value != @defaultvalue and not(@store='False')]")) {
                XmlElement userElem = userDocument.CreateElement("Setting");
                // Entries are keyed by title path, the same key the constructor looks up when
                // loading.
                userElem.SetAttribute("path", GetTitlePath(xmlElem));
                userElem.SetAttribute("value", xmlElem.GetAttribute("value"));
                root.AppendChild(userElem);
            }
            // Creates the IXMELIX folder when needed; Save then overwrites any earlier file.
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(this.m_userSettingsFileName));
            userDocument.Save(this.m_userSettingsFileName);
        }
        /// <summary>
        /// A changed value attribute is checked against its element's type, min and max, then
        /// every handler whose XPath selects the element is called.
        /// </summary>
        protected void ValueChanged(object sender, XmlNodeChangedEventArgs e) {
            // Changes to a value attribute's text arrive with the attribute as NewParent. Changes
            // to elements or to other attributes such as invalid, IsExpanded or IsSelected return
            // here, so the flag writes below never re-enter validation.
            XmlAttribute valueAttribute = e.NewParent as XmlAttribute;
            if ((valueAttribute == null) || (valueAttribute.Name != "value")) {
                return;
            }
            XmlElement xmlElem = valueAttribute.OwnerElement;
            // The value attribute already holds the new text when NodeChanged or NodeInserted
            // fires.
            bool isValid = IsValidValue(xmlElem);
            // The invalid flag is what Closing looks for to keep the window open.
            if (isValid) {
                xmlElem.RemoveAttribute("invalid");
            }
            else {
                xmlElem.SetAttribute("invalid", "True");
            }
            XmlElement parentElem = xmlElem.ParentNode as XmlElement;
            // parent is the parent element's title, empty if it has none, and null for the
            // document's root element, whose parent is the document.
            SettingChangedEventArgs args = new SettingChangedEventArgs(xmlElem.GetAttribute("title"), valueAttribute.Value, (parentElem != null) ? parentElem.GetAttribute("title") : null, xmlElem, isValid);
            // A copy, since a handler may add handlers.
            foreach (KeyValuePair<string, SettingChangedEventHandler> eventEntry in this.m_XPathEventList.ToArray()) {
                // Each entry's XPath is run over the whole document, and the handler fires if the
                // changed element is among the results; break stops a second call for the same
                // entry. Every change thus costs one XPath evaluation per registered entry.
                foreach (XmlNode xmlNode in xmlElem.OwnerDocument.SelectNodes(eventEntry.Key)) {
                    if (xmlNode == xmlElem) {
                        eventEntry.Value(this, args);
                        break;
                    }
                }
            }
        }
        /// <summary>
        /// type="bool" takes True/False, "int" and "double" take invariant numbers within the
        /// optional min and max; any other value is valid for a setting without type.
        /// </summary>
        protected static bool IsValidValue(XmlElement xmlElem) {
            string value = xmlElem.GetAttribute("value");
            string type = xmlElem.GetAttribute("type");
            bool boolValue;
            int intValue;
            double number;
            // bool.TryParse accepts True or False in any letter case; min and max are not checked
            // for bools.
            if (type == "bool") {
                return bool.TryParse(value, out boolValue);
            }
            // Settings without type, or with any other type, accept any text, including empty.
            if ((type != "int") && (type != "double")) {
                return true;
            }
            // int and double values must both parse as invariant doubles, so the bounds below
            // compare one number; int must also parse as an integer, so 3.5 fails for int.
            if (!double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out number) || ((type == "int") && !int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out intValue))) {
                return false;
            }
            // A missing min or max reads as empty and skips that bound; present bounds are
            // inclusive, so with max 5 the value 5 passes and 7 fails.
            string min = xmlElem.GetAttribute("min");
            string max = xmlElem.GetAttribute("max");
            return !(((min.Length > 0) && (number < double.Parse(min, CultureInfo.InvariantCulture))) || ((max.Length > 0) && (number > double.Parse(max, CultureInfo.InvariantCulture))));
        }
        public bool? ShowDialog(Window owner, string title, string xpath, string xpathExpandedNodes, string xpathSelectedNode) {
            // Each argument left null keeps the title, binding or tree marks from the previous
            // call.
            this.m_advancedSettingsWnd.Owner = owner;
            if (title != null) {
                this.m_advancedSettingsWnd.Title = title;
            }
            if (xpath != null) {
                BindingExpression currentBinding = this.m_advancedSettingsWnd.GetBindingExpression(System.Windows.FrameworkElement.DataContextProperty);
                // Rebinding is skipped when the DataContext already uses the same XPath, leaving
                // the existing binding in place.
                if (!((((currentBinding != null) && (currentBinding.ParentBinding != null)) && (currentBinding.ParentBinding.XPath == xpath)))) {
                    Binding binding = new Binding();
                    binding.XPath = xpath;
                    binding.Source = this.m_xmlSettingsData;
                    this.m_advancedSettingsWnd.SetBinding(System.Windows.FrameworkElement.DataContextProperty, binding);
                }
            }
            // All old marks are cleared before the new ones are set, so only nodes chosen by this
            // call end up True; ValueChanged ignores these attribute writes.
            if (xpathExpandedNodes != null) {
                var expandedAttributes = this.m_xmlSettingsData.Document.SelectNodes("//@IsExpanded");
                foreach (XmlAttribute xmlAttribute in expandedAttributes) {
                    xmlAttribute.InnerText = "False";
                }
            }
            if (xpathSelectedNode != null) {
                var selectedAttributes = this.m_xmlSettingsData.Document.SelectNodes("//@IsSelected");
                foreach (XmlAttribute xmlAttribute in selectedAttributes) {
                    xmlAttribute.InnerText = "False";
                }
            }
            if (xpathExpandedNodes != null) {
                var expandedNodes = this.m_xmlSettingsData.Document.SelectNodes(xpathExpandedNodes);
                foreach (XmlNode xmlNode in expandedNodes) {
                    // Append replaces an IsExpanded attribute the node already has, so repeated
                    // calls leave one per node.
                    XmlAttribute xmlAttribute = this.m_xmlSettingsData.Document.CreateAttribute("IsExpanded");
                    xmlAttribute.InnerText = "True";
                    xmlNode.Attributes.Append(xmlAttribute);
                }
            }
            if (xpathSelectedNode != null) {
                var selectedNodes = this.m_xmlSettingsData.Document.SelectNodes(xpathSelectedNode);
                foreach (XmlNode xmlNode in selectedNodes) {
                    XmlAttribute xmlAttribute = this.m_xmlSettingsData.Document.CreateAttribute("IsSelected");
                    xmlAttribute.InnerText = "True";
                    xmlNode.Attributes.Append(xmlAttribute);
                }
            }
            return this.m_advancedSettingsWnd.ShowDialog();
        }
        /// <summary>
        /// Overwrites the caller's variable, only warning on the console when it was already set.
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
        public AttributeSetting GetAttributeSetting(string XPath) {
            // Only the first node matching XPath is used; its value attribute backs the wrapper,
            // and a missing one throws with the XPath in the message.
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
        public void AddSettingChangedEvent(string XPath, SettingChangedEventHandler settingChangedEvent, bool forceInitalEventRaise) {
            KeyValuePair<string, SettingChangedEventHandler> eventEntry = new KeyValuePair<string, SettingChangedEventHandler>(XPath, settingChangedEvent);
            this.m_XPathEventList.Add(eventEntry);
            if (forceInitalEventRaise) {
                // Writing each value back to itself raises the change hook, so validation runs and
                // every handler whose XPath selects the node is called, not only the new one.
                var matchingNodes = this.m_xmlSettingsData.Document.SelectNodes(XPath);
                foreach (XmlNode xmlElem in matchingNodes) {
                    // Matches without a value attribute are skipped.
                    if (xmlElem.Attributes["value"] != null) {
                        xmlElem.Attributes["value"].Value = xmlElem.Attributes["value"].Value;
                    }
                }
            }
        }
        /// <summary>
        /// Two-way, so when XPath selects a value attribute an edit in target is written into the
        /// document and goes through ValueChanged like any other change.
        /// </summary>
        public void SetBinding(DependencyObject target, DependencyProperty dp, string XPath) {
            Binding binding = new Binding();
            binding.Source = this.m_xmlSettingsData;
            binding.XPath = XPath;
            binding.Mode = System.Windows.Data.BindingMode.TwoWay;
            System.Windows.Data.BindingOperations.SetBinding(target, dp, binding);
        }
        /// <summary>
        /// Example: an element titled B inside one titled A inside the root element Settings gives
        /// /Settings/A/B. Elements without a title add their tag name, and the document node adds
        /// nothing, so paths start with a slash. An attribute has no parent and yields an empty
        /// path.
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
        protected void Closing(object sender, System.ComponentModel.CancelEventArgs e) {
            // Only the first invalid element in document order is reported.
            XmlNode invalidNode = this.m_xmlSettingsData.Document.SelectSingleNode("/Settings//*[@invalid]");
            if (invalidNode != null) {
                MessageBox.Show("Invalid value '" + invalidNode.Attributes["value"].Value + "' in " + GetTitlePath(invalidNode), "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
                e.Cancel = true;
            }
            else {
                // Closing is cancelled in both branches, so the window is only hidden and
                // ShowDialog can show it again.
                e.Cancel = true;
                this.m_advancedSettingsWnd.Visibility = System.Windows.Visibility.Hidden;
            }
        }
        protected void CloseDialog(object sender, ExecutedRoutedEventArgs e) {
            // Close raises Closing, which hides the window or keeps it open on an invalid value.
            this.m_advancedSettingsWnd.Close();
        }
        protected void ResetToDefaultValue(object sender, ExecutedRoutedEventArgs e) {
            // The command must come from a Button whose DataContext is the setting's element; any
            // other source fails the cast.
            XmlElement settingElement = ((XmlElement)(((Button)(e.OriginalSource)).DataContext));
            // Writing the default goes through ValueChanged, which revalidates and notifies
            // handlers, after which HasUserValue reports no user value.
            settingElement.Attributes["value"].Value = settingElement.Attributes["defaultvalue"].Value;
        }
        protected void HasUserValue(object sender, CanExecuteRoutedEventArgs e) {
            XmlElement settingElement = ((XmlElement)(((Button)(e.OriginalSource)).DataContext));
            // Elements missing either attribute never enable the reset.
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
            // Same lookup as the other getters, wrapping the first matching value attribute in a
            // ListSetting and throwing when none exists.
            System.Xml.XmlAttribute valueAttribute = ((System.Xml.XmlAttribute)(this.GetXmlDocument().SelectSingleNode(XPath + "/@value")));
            if (valueAttribute == null) {
                throw new System.Exception("Error: Could not find Setting " + XPath);
            }
            return new ListSetting(valueAttribute);
        }
    }
}
