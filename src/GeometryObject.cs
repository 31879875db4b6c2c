/*
 * Adds a visibility flag and an untyped Tag to a scene object. Changing Visible marks geometry
 * dirty, and the flag is stored as a Visible element after the base object's data.
 */
using System.Xml;

namespace MivoVo
{
    /// <summary>
    /// base class for geometry.
    /// </summary>
    public class GeometryObject : SceneObject
    {
        bool m_Visible;
        public GeometryObject(Scene s) : base(s)
        {
            m_Visible=true;
        }
        public object Tag { get; set; }
        public bool Visible
        {
            get { return m_Visible; }
            set
            {
                m_Visible = value;
                SetDirty(WhatBits.Geometry);
            }
        }
        public override int Write(XmlWriter w)
        {
            base.Write(w);
            w.WriteElementString("Visible", System.Xml.XmlConvert.ToString(Visible));
            return 1;
        }
        public override int Read(XmlNode r)
        {
            base.Read(r);
            // Reads straight into the field, so loading does not mark geometry dirty.
            ReadElement(r, "Visible", ref m_Visible);
            return 1;
        }
    }
}
