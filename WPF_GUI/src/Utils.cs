/*
 * Returns the inner text of the first node an XPath selects from the root element.
 */
using System.Xml;
using System.Windows;

namespace WPF_GUI
{
    public class Utils
    {
        public static string GetVariable(string xPath, XmlDocument document)
        {
            return document.DocumentElement.SelectSingleNode(xPath).InnerText;
        }      
    }
}
