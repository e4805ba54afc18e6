/*
 * Field attribute giving the XML element name used instead of the field's name.
 */
using System;

namespace WPF_GUI.Devices
{
    [AttributeUsage(AttributeTargets.Field)]
    class XMLName : Attribute
    {
        public string Name;

        public XMLName(string name)
        {
            this.Name = name;
        }
    }
}
