/*
 * Reads typed values out of the children of an XmlNode and builds small element trees. Lookup
 * works in two ways: the FirstChild overloads scan direct children by exact name, while Read,
 * Compare and ReadNodeList pass the name to SelectSingleNode as an XPath expression. Readers
 * return true on success and write the result through a ref parameter, and they leave it untouched
 * when no node is found. The byte readers fall back to parsing an eIbusController name and
 * converting it with Converter.IBusControllerToByte. AddElement and AddString append new children
 * created by the parent's OwnerDocument.
 */
using System;
using System.Linq;
using System.Xml;

namespace DradeRix
{
    /// <summary>
    /// Helper Class to read some stuff off the xml
    /// </summary>
    public static class XMLHelper
    {
        /// <summary>
        /// Strips angle brackets and slashes from both ends and then whitespace, so an InnerXml of
        /// "&lt;true /&gt;" becomes "true".
        /// </summary>
        private static string Trim(string tString)
        {
            return tString.Trim(new char[] { '>', '<', '/' }).Trim();
        }

        public static bool ChildExists(XmlNode tParentNode, string tNodeName)
        {
            // Checks only direct children, with a case-sensitive comparison against Name, which
            // includes any namespace prefix.
            return tParentNode.ChildNodes.Cast<XmlNode>().Any(aNode => aNode.Name == tNodeName);
        }

        public static bool FirstChild(XmlNode tParentNode, string ChildNodeName, ref bool tValue)
        {
            // Enumerating an XmlNode yields its direct children, and the first child with a
            // matching name wins.
            XmlNode tChildNode = (from x in tParentNode.Cast<XmlNode>() where x.Name == ChildNodeName select x).FirstOrDefault();
            if (tChildNode == null)
            {
                return false;
            }
            // Accepts both text content ("true") and an empty element named after the value
            // ("<true />"), because Trim removes the markup.
            if(Boolean.TryParse((Trim(tChildNode.InnerXml)), out tValue))
            {
                return true;
            }
            // As a fallback, any InnerXml containing lowercase "true" counts as true. The return
            // value equals tValue, so a node that is found but holds false returns false, the same
            // result as a missing node.
            tValue = tChildNode.InnerXml.Contains("true");
            return tValue;
        }

        public static bool FirstChild(XmlNode tParentNode, string ChildNodeName, ref XmlNode tValue)
        {
            XmlNode tChildNode = (from x in tParentNode.Cast<XmlNode>() where x.Name == ChildNodeName select x).FirstOrDefault();
            if (tChildNode == null)
            {
                return false;
            }
            tValue = tChildNode;
            return true;
        }

        public static bool FirstChild(XmlNode tParentNode, string ChildNodeName, ref Enum.eLogLvl tValue)
        {
            XmlNode tChildNode = (from x in tParentNode.Cast<XmlNode>() where x.Name == ChildNodeName select x).FirstOrDefault();
            if (tChildNode == null)
            {
                return false;
            }
            try
            {
                // The value comes from the name of the first child node, such as an empty element
                // named after an eLogLvl member, and not from its text. The match is
                // case-sensitive. A missing first child or an unknown name throws, and the catch
                // turns that into false with tValue unchanged.
                tValue = (Enum.eLogLvl) System.Enum.Parse(typeof (Enum.eLogLvl), tChildNode.FirstChild.Name);
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }

        public static bool FirstChild(XmlNode tParentNode, string ChildNodeName, ref string tValue)
        {
            XmlNode tChildNode = (from x in tParentNode.Cast<XmlNode>() where x.Name == ChildNodeName select x).FirstOrDefault();
            if (tChildNode == null)
            {
                return false;
            }
            try
            {
                // Returns the name of the first child node. For a text child this is "#text", so
                // the string is expected as an element name.
                tValue = tChildNode.FirstChild.Name;
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }
        
        public static bool FirstChild(XmlNode tParentNode, string ChildNodeName, ref Enum.eTelegram tValue)
        {
            XmlNode tChildNode = (from x in tParentNode.Cast<XmlNode>() where x.Name == ChildNodeName select x).FirstOrDefault();
            if (tChildNode == null)
            {
                return false;
            }
            try
            {
                tValue = (Enum.eTelegram)System.Enum.Parse(typeof(Enum.eTelegram), tChildNode.FirstChild.Name);
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }

        public static bool FirstChild(XmlNode tParentNode, string ChildNodeName, ref byte tValue)
        {
            XmlNode tChildNode = (from x in tParentNode.Cast<XmlNode>() where x.Name == ChildNodeName select x).FirstOrDefault();
            // tSuccess stays false unless a parse succeeds. The try block covers a matched node
            // that has no first child.
            bool tSuccess = false;
            if (tChildNode == null)
            {
                return false;
            }
            try
            {
                // Accepts decimal 0 to 255. On failure TryParse sets tValue to 0 before the enum
                // fallback runs.
                if (Byte.TryParse(tChildNode.FirstChild.Name, out tValue))
                {
                    tSuccess = true;
                }
                else
                {
                    eIbusController tIBUSController;
                    // The enum name is matched case-insensitively.
                    if (System.Enum.TryParse(tChildNode.FirstChild.Name, true, out tIBUSController))
                    {
                        tValue = Converter.IBusControllerToByte(tIBUSController);
                        tSuccess= true;
                    }
                }
            }
            catch (Exception)
            {
                tSuccess = false;
            }
            return tSuccess;
        }

        public static bool Compare(XmlNode tParentNode, string tNodeName, string tValue)
        {
            // tNodeName is evaluated as XPath relative to the parent, so a plain name selects the
            // first child element with that name.
            XmlNode tNode = tParentNode.SelectSingleNode(tNodeName);
            if (tNode != null)
            {
                // Exact, case-sensitive comparison against InnerText, which joins the text of all
                // descendants.
                if (tValue == tNode.InnerText)
                {
                    return true;
                }
            }
            return false;
        }

        public static bool Read(XmlNode tParentNode, string tNodeName, ref string tValue)
        {
            XmlNode tNode = tParentNode.SelectSingleNode(tNodeName);
            if (tNode != null)
            {

                tValue = tNode.InnerText;
                return true;
            }
            return false;
        }

        public static bool Read(XmlNode tParentNode, string tNodeName, ref byte tValue)
        {
            XmlNode tNode = tParentNode.SelectSingleNode(tNodeName);
            bool tSuccess = false;
            if (tNode != null)
            {

                // Same fallback order as the FirstChild byte overload, but it parses the node's
                // text instead of its child's name.
                if (Byte.TryParse(tNode.InnerText, out tValue))
                {
                    tSuccess = true;
                }
                else
                {
                    eIbusController tIBUSController;
                    if (System.Enum.TryParse(tNode.InnerText, true, out tIBUSController))
                    {
                        tValue = Converter.IBusControllerToByte(tIBUSController);
                        tSuccess = true;
                    }
                }
            }
            return tSuccess;
        }

        public static bool Read(XmlNode tParentNode, string tNodeName, ref int tValue)
        {
            XmlNode tNode = tParentNode.SelectSingleNode(tNodeName);
            if (tNode != null)
            {
                int tParse;
                // Returns true whenever the node exists, even if the text is not a number. For
                // example, "abc" gives true and leaves tValue at its old value.
                if (int.TryParse(tNode.InnerText, out tParse))
                {
                    tValue = tParse;
                }
                return true;
            }
            return false;
        }

        public static bool Read(XmlNode tParentNode, string tNodeName, ref double tValue)
        {
            XmlNode tNode = tParentNode.SelectSingleNode(tNodeName);
            if (tNode != null)
            {
                double tParse;
                // Parsing uses the current culture, so the decimal separator depends on the
                // machine. As in the int overload, a parse failure still returns true.
                if (double.TryParse(tNode.InnerText, out tParse))
                {
                    tValue = tParse;
                }
                return true;
            }
            return false;
        }

        public static bool ReadInnerXml(XmlNode tNode, string tNodeName, ref byte tValue)
        {
            bool tSuccessful = false;
            if (tNode != null)
            {
                // "0x1F" is read as hex: the prefix is removed and "1F" parses to 31. Without the
                // prefix, "31" parses as decimal 31, and "1F" fails and goes to the enum fallback.
                bool tHexaDecimal = tNode.InnerText.Contains("0x");
                string tText = tNode.InnerText.Replace("0x", String.Empty);
                if (Byte.TryParse(tText, tHexaDecimal ? System.Globalization.NumberStyles.HexNumber : System.Globalization.NumberStyles.Integer, null, out tValue))
                {
                    tSuccessful = true;
                }
                else
                {
                    eIbusController tIBUSController;
                    if (System.Enum.TryParse(tText, true, out tIBUSController))
                    {
                        tValue = Converter.IBusControllerToByte(tIBUSController);
                        tSuccessful = true;
                    }
                }
            }
            return tSuccessful;
        }

        public static XmlNodeList ReadNodeList(XmlNode tParentNode, string tNodeName, bool tOptional)
        {
            XmlNode tNode = tParentNode.SelectSingleNode(tNodeName);
            // Returns every child node, including text and comment nodes. Returns null when
            // nothing matches.
            if (tNode != null)
            {
                return tNode.ChildNodes;
            }
            return null;
        }

        public static XmlNode AddElement(XmlNode tParentNode, string tName)
        {
            // A parent with no OwnerDocument, such as an XmlDocument itself, gets no child, and
            // the method returns null.
            if (tParentNode.OwnerDocument != null)
            {
                XmlNode sXmlNode = tParentNode.OwnerDocument.CreateElement(tName);
                tParentNode.AppendChild(sXmlNode);
                return sXmlNode;
            }
            return null;
        }

        public static XmlNode RemoveElement(XmlNode tParentNode, XmlNode tChildNode)
        {
            if (tParentNode.OwnerDocument != null)
            {
                // RemoveChild throws if tChildNode is not a child of tParentNode.
                XmlNode sXmlNode = tParentNode.RemoveChild(tChildNode);
                return sXmlNode;
            }
            return null;
        }

        public static XmlNode AddString(XmlNode tParentNode, string tName, string tText)
        {

            // AddElement runs first, so when OwnerDocument is null both it and this method return
            // null.
            XmlNode tXmlNode = AddElement(tParentNode, tName);
            if (tParentNode.OwnerDocument != null)
            {
                // The text goes in as a text node, so special characters in tText are escaped when
                // the document is written.
                XmlNode sXmlText = tParentNode.OwnerDocument.CreateTextNode(tText);
                tXmlNode.AppendChild(sXmlText);
                return tXmlNode;
            }
            return null;
        }

    }


}
