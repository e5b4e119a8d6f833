/*
 * Reads settings from an XML config file named after the entry assembly with ".exe.config",
 * located in the executing assembly's code-base directory. The path and the parsed document are
 * cached in static fields on first use, so later edits to the file are not seen. A lookup first
 * finds a section by name or slash-separated path, searching at any depth. It then finds a child
 * element whose key attribute matches and returns that element's value attribute. An extension
 * class offers the same element lookup on any XmlNode.
 */
using System;
using System.Xml;
using System.IO;
using System.Reflection;
using System.Web;

namespace WelreRel.Common.Helpers
{
    public class ConfigHelper
    {
        //declarations
        private static XmlDocument _doc = null;
        private static string _path;

        private static XmlDocument ConfigDocument
        {
            get
            {
                // The file is read and parsed only once per process; every later call reuses this
                // document.
                if (_doc == null)
                {
                    _doc = new XmlDocument();
                    using (StreamReader r = new StreamReader(GetConfigFilePath()))
                    {
                        string xmltext = r.ReadToEnd();
                        _doc.LoadXml(xmltext);
                        r.Close();
                        r.Dispose();
                    }
                }
                return _doc;
            }
        }

        public static string GetCodeBasePath()
        {
            // CodeBase is a URI, so the directory still carries a "file:" prefix that the
            // platform-specific replacements below strip to leave a plain path.
            string path = System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().GetName().CodeBase);
            if (EnvironmentHelper.IsUnixPlatform)
            {
                path = path.Replace("file:/", "/");
            }
            else if (EnvironmentHelper.IsWindowsPlatform)
            {
                path = path.Replace("file:\\", "");
            }
            else
            {
                // Any platform that EnvironmentHelper reports as neither Unix nor Windows is
                // refused with NotSupportedException.
                throw new NotSupportedException("Unsupported platform.");
            }
            return path;
        }

        //This method returns the path of the the config file
        private static string GetConfigFilePath()
        {
            if (_path == null)
            {
                // The directory comes from the executing assembly but the file name comes from the
                // entry assembly; for example an entry assembly named "Server" gives
                // "<dir>/Server.exe.config".
                _path = GetCodeBasePath()
                    + System.IO.Path.DirectorySeparatorChar
                    + Assembly.GetEntryAssembly().GetName().Name
                    + ".exe.config";
            }
            return _path;
        }

        public static string GetValue(string section, string keyName)
        {
            // These defaults match appSettings-style entries of the form <add key="..."
            // value="..."/>.
            return GetValue(section, keyName, "add", "key", "value");
        }
        public static string GetValue(string section, string requestedKeyName, string tagName, string keyAttribName, string valueAttribName)
        {
            // A missing section or key gives null instead of an exception.
            XmlNode node = GetSection(ConfigDocument,section);
            if (node != null)
            {
                XmlNode n = GetElement(node, requestedKeyName, tagName, keyAttribName);
                if (n != null)
                {
                    return n.Attributes.GetNamedItem(valueAttribName).Value;
                }
            }
            return null;
        }
        
        public static XmlNode GetElement(XmlNode section, string keyToMatch, string tagName,string keyAttribName)
        {
            XmlNode keyValue;
            // Only direct children are scanned, names and keys are compared case-sensitively, and
            // the first match in document order is returned.
            foreach (XmlNode node in section.ChildNodes)
            {
                if (node.LocalName.Equals(tagName))
                {
                    keyValue = node.Attributes.GetNamedItem(keyAttribName);
                    if (keyValue != null && keyToMatch.Equals(keyValue.Value))
                    {
                        return node;
                    }
                }
            }
            return null;
        }

        public static XmlNode GetSection(string section)
        {
            XmlNode node = ConfigDocument;
            return GetSection(node, section);
        }

        private static XmlNode GetSection(XmlNode node, string section)
        {
            // A path such as "a/b" splits into "a" and "b". Each segment is looked up with the
            // single-name search starting from the previous match, so a segment may sit at any
            // depth below the one before it.
            string[] sections = section.Split(new char[] { '/' });
            XmlNode res = node;
            if (sections.Length > 1)
            {
                //go deep...
                for (int i = 0; i < sections.Length; i++)
                {
                    // If a segment is not found, res becomes null and null is returned.
                    res = GetSection(res, sections[i]);
                    if (res == null) return null;
                }
                return res;
            }
            else //only single section was requested - search in all child nodes..
            {
                //first - try to find section in children
                foreach (XmlNode n in node.ChildNodes)
                {
                    // The search is depth-first: each child is checked, then its whole subtree,
                    // before the next sibling, so the first match in document order wins.
                    if (n.LocalName.Equals(section)) return n;
                    //if not found - go deep (in case of subcategories)
                    XmlNode n2 = GetSection(n, section);
                    if (n2 != null) return n2;
                }

                return null;
            }
        }
    }

    public static class ConfigExtensionMethods
    {
        /// <summary>
        /// Gets value attribute of specified 'add' node (named key) in child nodes
        /// </summary>
        /// <param name="node"></param>
        /// <param name="keyToMatch"></param>
        /// <returns></returns>
        public static string GetValue(this XmlNode node, string keyToMatch)
        {
            // This reuses the appSettings-style defaults: tag "add", key attribute "key", value
            // attribute "value".
            return node.GetValue(keyToMatch, "add", "key", "value");
        }
        /// <summary>
        /// Gets value attribute of specified node (named key) in child nodes
        /// </summary>
        /// <param name="node"></param>
        /// <param name="keyToMatch"></param>
        /// <param name="tagName"></param>
        /// <param name="keyAttribName"></param>
        /// <param name="valueAttribName"></param>
        /// <returns></returns>
        public static string GetValue(this XmlNode node, string keyToMatch, string tagName, string keyAttribName, string valueAttribName)
        {
            XmlNode node2 = ConfigHelper.GetElement(node, keyToMatch, tagName, keyAttribName);
            if (node2 != null)
            {
                XmlNode keyValue = node2.Attributes.GetNamedItem(valueAttribName);
                // Unlike ConfigHelper.GetValue, this returns null when the matched element has no
                // value attribute.
                if (keyValue != null) return keyValue.Value;
            }
            return null;
        }
    }
}
