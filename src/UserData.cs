/*
 * Stores a string-to-string dictionary as a UserData XML element, with keys as child element names
 * and values as their text, and reads it back the same way. Both methods return 1 in every case.
 */
using System.Collections.Generic;
using System.Xml;

namespace MivoVo
{
    public class UserData
    {
        public static int Write(XmlWriter w, Dictionary<string, string> userData)
        {
            // An empty dictionary writes no element at all, so Read later finds nothing.
            if (userData.Count == 0)
                return 1;

            w.WriteStartElement("UserData");
            foreach (KeyValuePair<string, string> kvp in userData)
                w.WriteElementString(kvp.Key, kvp.Value);
            w.WriteEndElement();

            return 1;
        }

        public static int Read(XmlNode p, Dictionary<string, string> userData)
        {
            XmlNode n = p.SelectSingleNode("UserData");
            if (n == null || n.ChildNodes == null)
                return 1;

            foreach (XmlNode child in n.ChildNodes)
            {
                try
                {
                    // Read adds to the caller's dictionary. Add throws on a name already present,
                    // so the first entry wins and later duplicates are dropped.
                    userData.Add(child.Name, child.InnerText);
                }
                catch
                {
                }
            }

            return 1;
        }
    }
}
