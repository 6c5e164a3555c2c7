/*
 * Carries one setting change from the settings document to its handlers: the element's title, its
 * new value, the parent's title, the element itself and whether the value passed validation.
 */
using System;
using System.Xml;

namespace IXMELIX
{
    internal class SettingChangedEventArgs : EventArgs
    {
        public string title;
        public string value;
        public string parent;
        public XmlElement xmlElem;
        public bool isValid;

        public SettingChangedEventArgs(string _title, string _value, string _parent, XmlElement _xmlElem, bool _isValid)
        {
            this.title = _title;
            this.value = _value;
            this.parent = _parent;
            this.xmlElem = _xmlElem;
            this.isValid = _isValid;
        }
    }
}
