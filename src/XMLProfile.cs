/*
 * Keeps named sections of string key/value pairs in memory and moves them to and from an XML file.
 * ReadFile replaces the whole in-memory table with the file's contents. GetProfileString and
 * WriteProfileString then read and change it. Nothing reaches disk until WriteFile is called. In
 * the file each section is a top-level element, and each key is a child element that holds its
 * text in a "value" attribute.
 */
using System;
using System.Collections;
using System.IO;
using System.Xml;

namespace ZalriLor
{
    public class XMLProfile
    {
        /// <summary>
        /// Maps each section name to its own Hashtable of key to string value; Hashtable order is
        /// unspecified, so WriteFile may emit sections and keys in any order.
        /// </summary>
        private Hashtable htSection;
        private string VALUE_KEYNAME = "value";

        public XMLProfile()
        {
            htSection = new Hashtable();
        }

        public void Clear()
        {
            htSection.Clear();
        }

        public void ReadFile(string FileName)
        {
            // Clearing first makes a load replace rather than merge; a missing file leaves the
            // profile empty.
            Clear();

            if (File.Exists(FileName))
            {
                // WriteFile writes the sections side by side at the top level, so the file is read as
                // a fragment, which may hold several top-level elements.
                XmlTextReader xmlReader = new XmlTextReader(File.OpenRead(FileName), XmlNodeType.Element, null);
                // With no resolver, external DTDs and entities named in the file are not fetched.
                xmlReader.XmlResolver = null;
                xmlReader.WhitespaceHandling = WhitespaceHandling.None;
                // Set only when a new section element is met, so depth-1 elements are added to the
                // table it last pointed at.
                Hashtable htKeyValue = null;
                string Key;

                try
                {
                    while (xmlReader.Read())
                    {
                        switch (xmlReader.NodeType)
                        {
                            case XmlNodeType.Element:
                                if (xmlReader.Depth == 0)
                                {
                                    if (!htSection.ContainsKey(xmlReader.Name))
                                    {
                                        htKeyValue = new Hashtable();
                                        htSection.Add(xmlReader.Name, htKeyValue);
                                    }
                                }
                                else if (xmlReader.Depth == 1)
                                {
                                    // The first occurrence of a key within a section is kept;
                                    // later duplicates are skipped.
                                    if (!htKeyValue.ContainsKey(xmlReader.Name))
                                    {
                                        Key = xmlReader.Name;
                                        xmlReader.MoveToAttribute(VALUE_KEYNAME);
                                        xmlReader.ReadAttributeValue();
                                        // For <Net><Port value="80"/></Net> this stores "80" under
                                        // section "Net", key "Port".
                                        htKeyValue.Add(Key, xmlReader.Value);
                                    }
                                }
                                break;
                            case XmlNodeType.EndElement:
                                break;
                        }
                    }
                }
                finally
                {
                    xmlReader.Close();
                }
            }
        }

        public string GetProfileString(string Section, string Key, string Default)
        {
            if (htSection.Contains(Section))
            {
                Hashtable htKeyValue = (Hashtable)htSection[Section];
                if (htKeyValue.Contains(Key))
                    return (string)htKeyValue[Key];
            }
            // Reached when either the section or the key is absent, so callers need no null
            // checks.
            return Default;
        }

        public void WriteFile(string FileName)
        {
            // Overwrites any existing file at FileName.
            StreamWriter sw = new StreamWriter(FileName);
            XmlTextWriter xmlWriter = new XmlTextWriter(sw);
            xmlWriter.Formatting = Formatting.Indented;
            xmlWriter.Indentation = 4;

            foreach (string SectionKey in htSection.Keys)
            {
                xmlWriter.WriteStartElement(SectionKey);
                foreach (string ValueKey in ((Hashtable)htSection[SectionKey]).Keys)
                {
                    xmlWriter.WriteStartElement(ValueKey);
                    xmlWriter.WriteAttributeString(VALUE_KEYNAME, (string)((Hashtable)htSection[SectionKey])[ValueKey]);
                    xmlWriter.WriteEndElement();
                }
                xmlWriter.WriteEndElement();
            }
            // Closing the XML writer also closes the StreamWriter beneath it, which flushes the
            // text to disk.
            xmlWriter.Close();
        }

        public void WriteProfileString(string Section, string Key, string Value)
        {
            Hashtable htKeyValue;

            if (!htSection.Contains(Section))
            {
                htSection.Add(Section, new Hashtable());
            }
            htKeyValue = (Hashtable)htSection[Section];
            // An existing key is overwritten, so the last write wins here, unlike ReadFile where
            // the first value read wins.
            if (!htKeyValue.Contains(Key))
            {
                htKeyValue.Add(Key, Value);
            }
            else
                htKeyValue[Key] = Value;
        }
    }
}
