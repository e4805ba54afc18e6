/*
 * Saves device settings to an XML file and loads them back: a MOSFET_record root holds MOSFET and
 * board text elements, then one element per register. The static constructor builds a two-way map
 * between register ids and element names once per process. SaveParameters writes each register
 * whose list index has a mapped name. LoadParameters reads the two text values by path, then
 * parses every root child whose name is mapped into the register at that id.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Xml;
using WPF_GUI.Devices;

namespace WPF_GUI
{
    class ParameterStoring
    {
        private static Dictionary<byte, string> registerXMLMapping = new Dictionary<byte, string>();
        private static Dictionary<string, byte> xmlRegisterMapping = new Dictionary<string, byte>();

        public string Mosfet { get => myMosfet; set => myMosfet = value; }
        public string Board { get => myBoard; set => myBoard = value; }

        private string myMosfet;
        private string myBoard;

        static ParameterStoring()
        {
            // Only static byte fields without NoXMLOutput are included, and each field's value is
            // used as the register id.
            IEnumerable<FieldInfo> geladeneRegister = typeof(ConverterCommands).GetFields().Where(field => field.GetCustomAttribute(typeof(NoXMLOutput)) == null && field.IsStatic && field.FieldType == typeof(byte));

            foreach (FieldInfo geladenesRegister in geladeneRegister)
            {
                string name = geladenesRegister.Name;
                XMLName alternative;
                if ((alternative = geladenesRegister.GetCustomAttribute<XMLName>(false)) != null)
                {
                    name = alternative.Name;
                }
                byte registerId = (byte)geladenesRegister.GetValue(null);
                // Add throws on a duplicate id or name, so two fields sharing a value or XML name
                // make the static constructor fail and the type unusable.
                registerXMLMapping.Add(registerId, name);
                xmlRegisterMapping.Add(name, registerId);
            }
        }

        public ParameterStoring()
        {

        }

        public void SaveParameters(string fileName)
        {
            XmlDocument document = new XmlDocument();
            XmlDeclaration xmlDeclaration = document.CreateXmlDeclaration("1.0", "UTF-8", null);
            document.InsertBefore(xmlDeclaration, document.DocumentElement);
            XmlNode recordBaseElement = document.CreateElement(string.Empty, "MOSFET_record", string.Empty);
            document.AppendChild(recordBaseElement);

            AddVariable("MOSFET", Mosfet, recordBaseElement, document);
            AddVariable("board", Board, recordBaseElement, document);

            IList<Register> registers = Program.GetRegisters();
            for (int i = 0; i < registers.Count; i++)
            {
                ushort value = registers[i].Value;
                string name = null;
                // The list index serves as the register id; registers without a mapped name are
                // not written.
                if (registerXMLMapping.TryGetValue((byte)i, out name))
                {
                    XmlElement node = document.CreateElement(string.Empty, name, string.Empty);
                    // Written as decimal text so LoadParameters can read it back with
                    // ushort.Parse.
                    node.AppendChild(document.CreateTextNode(value.ToString()));
                    recordBaseElement.AppendChild(node);
                }
            }

            // Save replaces any existing file with the same name.
            document.Save(fileName);
        }

        private void AddVariable(string name, string value, XmlNode rootElement, XmlDocument document)
        {
            XmlElement node = document.CreateElement(string.Empty, name, string.Empty);
            XmlText text = document.CreateTextNode(value);
            node.AppendChild(text);
            rootElement.AppendChild(node);
        }

        public void LoadParameters(string fileName)
        {
            XmlDocument document = new XmlDocument();
            document.Load(fileName);

            this.Mosfet = Utils.GetVariable("/MOSFET_record/MOSFET", document);
            this.Board = Utils.GetVariable("/MOSFET_record/board", document);

            // Elements whose names are not in xmlRegisterMapping are skipped, including MOSFET and
            // board unless a register shares those names.
            foreach (XmlNode variableNode in document.DocumentElement.ChildNodes)
            {
                byte registerId = 0;
                if (xmlRegisterMapping.TryGetValue(variableNode.Name, out registerId))
                {
                    // ushort.Parse throws on empty, non-numeric or out-of-range text such as
                    // 70000; registers earlier in the file stay updated.
                    Program.GetRegisters()[registerId].Value = ushort.Parse(variableNode.InnerText);
                }
            }
        }
    }
}
