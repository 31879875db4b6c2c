/*
 * Holds the scene's sky settings: type, saturation, rotation and an HDR file name. Each setter
 * changes its value only if the object lock is obtained, then marks the sky dirty. Read and Write
 * map these settings to child elements of a Sky node. Read also makes sure the named HDR is in the
 * scene's Hdris collection, creating it with Hdr.Create when it is missing. CreateFromString and
 * WriteToString wrap the same round trip in strings and return null on any exception.
 */
using System;
using System.Text;
using System.Xml;

namespace MivoVo
{
    /// <summary>
    /// entirely attempting to match Incremental Edit's Sky object.
    /// </summary>
    public class Sky : SceneObject
    {
        SkyType m_Type;
        float m_Saturation;
        float m_Rotation;
        string m_HdrFileName;
        public Sky(Scene s) : base(s) 
        {
            m_Scene = s;
            // Going through the property marks the new sky dirty at once.
            Saturation = 0;
        }
        public SkyType Type
        {
            get
            {
                return m_Type;
            }
            set
            {
                // TryLockObject must return a positive value for the change to happen; otherwise
                // the assignment is dropped without notice and nothing is marked dirty.
                if(TryLockObject(10,1)>0)
                {
                    m_Type = value;
                    SetDirty(WhatBits.Sky);
                    UnlockObject();
                }
            }
        }
        public float Saturation
        {
            get
            {
                return m_Saturation;
            }
            set
            {
                if (TryLockObject(10, 1) > 0)
                {
                    m_Saturation = value;
                    SetDirty(WhatBits.Sky);
                    UnlockObject();
                }
            }
        }
        public float Rotation
        {
            get
            {
                return m_Rotation;
            }
            set
            {
                if (TryLockObject(10, 1) > 0)
                {
                    m_Rotation = value;
                    SetDirty(WhatBits.Sky);
                    UnlockObject();
                }
            }
        }
        public string HdrFileName
        {
            get
            {
                return m_HdrFileName;
            }
            set
            {
                if (TryLockObject(10, 1) > 0)
                {
                    m_HdrFileName = value;
                    SetDirty(WhatBits.Sky);
                    UnlockObject();
                }
            }
        }
        public override int Read(XmlNode n)
        {
            base.Read(n);
            XmlNode m=n.SelectSingleNode("Type");
            if(m!=null)
            {
                // Case is ignored, and an unknown name leaves m_Type at the enum's default because
                // TryParse writes default on failure. Writing the field directly skips the dirty
                // mark.
                Enum.TryParse<SkyType>(m.InnerText, true, out m_Type);
            }
            m = n.SelectSingleNode("HdrFileName");
            if (m != null)
            {
                HdrFileName = m.InnerText;
            }
            ReadElement(n, "Saturation", ref m_Saturation);
            ReadElement(n, "Rotation", ref m_Rotation);
            // A Read that returns 0 has still applied every field read above; only the HDR could
            // not be created.
            if (HdrFileName != null)
            {
                Hdr hdr;
                if (!m_Scene.Hdris.TryGetValue(HdrFileName, out hdr))
                {
                    hdr = Hdr.Create(m_Scene, this.HdrFileName);
                    if (hdr != null)
                    {
                        m_Scene.Hdris.Add(HdrFileName, hdr);
                    }
                    else
                    {
                        return 0;
                    }
                }
                else
                {
                    m_Scene.Hdris.Add(HdrFileName, hdr);
                }
            }
            return 1;
        }
        public override int Write(XmlWriter w)
        {
            base.Write(w);
            w.WriteStartElement("Sky");
            // Type is written by name, which matches the case-insensitive parse in Read.
            w.WriteElementString("Type", this.Type.ToString());
            if (HdrFileName!=null)
            {
                w.WriteElementString("HdrFileName", this.HdrFileName);
            }
            w.WriteElementString("Saturation", XmlConvert.ToString(this.Saturation));
            w.WriteElementString("Rotation", XmlConvert.ToString(this.Rotation));
            w.WriteEndElement();
            return 1;
        }
        public static Sky CreateFromString(string s, Scene sc)
        {
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.LoadXml(s);
                // The string must have Sky as its root element. Otherwise m is null, Read fails
                // with an exception, and the catch turns that into null.
                XmlNode m = doc.SelectSingleNode("Sky");
                Sky sky = new Sky(sc);
                sky.Read(m);
                return sky;
            }
            catch
            {
                return null;
            }
        }
        public string WriteToString()
        {
            try
            {
                StringBuilder s = new StringBuilder();
                using (System.Xml.XmlWriter w = System.Xml.XmlWriter.Create(s))
                {
                    this.Write(w);
                }
                return s.ToString();
            }
            catch
            {
                return null;
            }
        }
        /// <summary>
        /// Only changes the default bits to Sky, so a bare SetDirty() call marks the sky.
        /// </summary>
        public override void SetDirty(WhatBits b = WhatBits.Sky, bool ChangedOnly = false)
        {
            base.SetDirty(b, ChangedOnly);
        }
    }
}
