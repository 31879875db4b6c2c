/*
 * Keeps per-application settings in a small XML file, with one folder per app name and version. A
 * caller gets an instance from Create and then takes one of two paths. To save, it calls
 * BeginSave, then any number of typed Save calls, then EndSave; these write child elements under
 * an ArAppData root through a shared XmlWriter. To load, it calls BeginLoad and then the Read
 * methods, which look up child elements by name in the loaded document. Save returns false when no
 * writer is open, and a read falls back to a default such as -1, false or null when it finds no
 * usable value.
 */
using System;
using System.Xml;
using System.Drawing;
using System.IO;

namespace MivoVo
{
    public class AppData
    {
        /// <summary>
        /// The private constructor makes Create the only way to get an instance.
        /// </summary>
        private AppData() { }

        /// <summary>
        /// Create only stores the settings and does no I/O. Roaming picks ApplicationData over
        /// LocalApplicationData, and FileName rebuilds the path on each use.
        /// </summary>
        public static AppData Create(string AppName, string Version, bool Roaming = false)
        {
            AppData d = new AppData();
            d.appName = AppName;
            d.version = Version;
            d.roaming = Roaming;
            return d;
        }

        /// <summary>
        /// The path is the roaming or local application data folder, then MivoVo, the app name,
        /// the version, and config.ArAppData, so each version keeps its own file.
        /// </summary>
        string FileName
        {
            get
            {
                // The path is built by plain concatenation, so an app name or version that
                // contains a separator character adds extra folder levels.
                return
                        Environment.GetFolderPath(roaming ? Environment.SpecialFolder.ApplicationData : Environment.SpecialFolder.LocalApplicationData) +
                    Path.DirectorySeparatorChar + "MivoVo" +
                    Path.DirectorySeparatorChar + appName +
                    Path.DirectorySeparatorChar + version +
                    Path.DirectorySeparatorChar + "config.ArAppData";

            }
        }

        public bool BeginSave()
        {
            XmlWriterSettings ws = new XmlWriterSettings();
            ws.Indent = true;
            ws.IndentChars = "  ";
            ws.NewLineChars = "\r\n";
            // Replace rewrites every newline inside written text as NewLineChars, so the file
            // always has CRLF line ends.
            ws.NewLineHandling = NewLineHandling.Replace;

            try
            {
                var fn = FileName;
                // XmlWriter.Create does not make folders, so the whole MivoVo/app/version chain is
                // created first; CreateDirectory does nothing for folders that already exist.
                Directory.CreateDirectory(Path.GetDirectoryName(fn));
                w = XmlWriter.Create(fn, ws);
                // The root element stays open here and is closed only by EndSave, so the Save
                // calls must come between the two.
                w.WriteStartElement("ArAppData");
                return true;
            }
            catch
            {
                // Any failure, such as a bad path or denied access, leaves w null, so every later
                // Save returns false without writing.
                w = null;
                return false;
            }
        }

        public bool EndSave()
        {
            if (w == null)
                return false;

            // Closing the root element and then the writer completes the document and flushes it
            // to disk; without EndSave the file lacks its closing tag.
            w.WriteEndElement();
            w.Close();
            return true;
        }

        public bool BeginLoad()
        {
            d = new XmlDocument();
            // With a null resolver, external references such as a DTD are not fetched while
            // loading.
            d.XmlResolver = null;
            try
            {
                d.Load(FileName);
                // The Read methods evaluate their names relative to this root element.
                n = d.DocumentElement;
            }
            catch
            {
                // A null document marks a failed load, such as a missing file or bad XML, and
                // every Read method then returns its default.
                d = null;
                return false;
            }
            return true;
        }

        public bool EndLoad()
        {
            // EndLoad does no work; the loaded document stays held until the next BeginLoad.
            return true;
        }

        public bool Save(string propName, Point p)
        {
            if (w == null)
                return false;
            // A point is stored as "X Y" in invariant format, e.g. (10, -5) becomes "10 -5", which
            // ReadPoint splits back apart.
            w.WriteElementString(propName, XmlConvert.ToString(p.X) + " " + XmlConvert.ToString(p.Y));
            return true;
        }

        public bool Save(string propName, Size s)
        {
            if (w == null)
                return false;
            // A size uses the same "W H" form as a point, so ReadSize can reuse ReadPoint.
            w.WriteElementString(propName, XmlConvert.ToString(s.Width) + " " + XmlConvert.ToString(s.Height));
            return true;
        }

        public bool Save(string propName, int n)
        {
            if (w == null)
                return false;
            w.WriteElementString(propName, XmlConvert.ToString(n));
            return true;
        }

        public bool Save(string propName, bool b)
        {
            if (w == null)
                return false;
            // XmlConvert writes "true" or "false", which XmlConvert.ToBoolean in ReadBool accepts.
            w.WriteElementString(propName, XmlConvert.ToString(b));
            return true;
        }

        public bool Save(string propName, string s)
        {
            if (w == null)
                return false;
            w.WriteElementString(propName, s);
            return true;
        }

        public bool Save(string propName, double d)
        {
            if (w == null)
                return false;
            // XmlConvert gives culture-invariant text, so 0.5 is written as "0.5" even where the
            // locale uses a decimal comma.
            w.WriteElementString(propName, XmlConvert.ToString(d));
            return true;
        }

        public bool Save(string propName, float d)
        {
            if (w == null)
                return false;
            w.WriteElementString(propName, XmlConvert.ToString(d));
            return true;
        }

        public Point ReadPoint(string propName)
        {
            // The result stays (-1, -1) when nothing is loaded, the element is missing, or it has
            // fewer than two parts. If X parses but Y fails, as in "12 abc", the result is (12,
            // -1).
            Point p = new Point(-1, -1);
            if (d != null)
            {
                try
                {
                    // propName is evaluated as an XPath expression; a name that is not valid XPath
                    // throws, and the catch turns that into the default.
                    XmlNode node = n.SelectSingleNode(propName);
                    if (node != null)
                    {
                        // Split() with no arguments splits on whitespace; any parts after the
                        // second are ignored.
                        string[] parts = node.InnerText.Split();
                        if (parts.Length > 1)
                        {
                            p.X = XmlConvert.ToInt32(parts[0]);
                            p.Y = XmlConvert.ToInt32(parts[1]);
                        }
                    }

                }
                catch
                {
                }
            }
            return p;
        }

        public Size ReadSize(string propName)
        {
            Size s = new Size(-1, -1);
            // Width and Height come from ReadPoint's X and Y, so a missing size reads as (-1, -1).
            Point p = ReadPoint(propName);
            s.Width = p.X;
            s.Height = p.Y;
            return s;
        }

        public int ReadInt(string propName)
        {
            // A stored -1 cannot be told apart from a missing or unparseable value.
            int rv = -1;
            if (d != null)
            {
                try
                {
                    XmlNode node = n.SelectSingleNode(propName);
                    if (node != null)
                    {
                        rv = XmlConvert.ToInt32(node.InnerText);
                    }

                }
                catch
                {
                }
            }
            return rv;
        }

        public bool ReadBool(string propName)
        {
            bool rv = false;
            if (d != null)
            {
                try
                {
                    XmlNode node = n.SelectSingleNode(propName);
                    if (node != null)
                    {
                        rv = XmlConvert.ToBoolean(node.InnerText);
                    }

                }
                catch
                {
                }
            }
            return rv;
        }

        public string ReadString(string propName)
        {
            // A missing element gives null, while an empty element gives "", so callers can tell
            // the two apart.
            string rv = null;
            if (d != null)
            {
                try
                {
                    XmlNode node = n.SelectSingleNode(propName);
                    if (node != null)
                    {
                        rv = node.InnerText;
                    }

                }
                catch
                {
                }
            }
            return rv;
        }

        public double ReadDouble(string propName)
        {
            double rv = -1;
            if (d != null)
            {
                try
                {
                    XmlNode node = n.SelectSingleNode(propName);
                    if (node != null)
                    {
                        rv = XmlConvert.ToDouble(node.InnerText);
                    }

                }
                catch
                {
                }
            }
            return rv;
        }

        public float ReadSingle(string propName)
        {
            float rv = -1;
            if (d != null)
            {
                try
                {
                    XmlNode node = n.SelectSingleNode(propName);
                    if (node != null)
                    {
                        rv = XmlConvert.ToSingle(node.InnerText);
                    }

                }
                catch
                {
                }
            }
            return rv;
        }

        /// <summary>
        /// w is non-null only after a successful BeginSave; d and n are set by BeginLoad and read
        /// by the Read methods.
        /// </summary>
        private XmlWriter w;
        private string appName;
        private string version;
        private bool roaming;
        private XmlDocument d;
        private XmlNode n;
    }
}
