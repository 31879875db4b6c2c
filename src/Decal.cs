using System;
using System.Xml;

namespace MivoVo
{
    // Decal interface object

    // A decal is effectively two things: First, it defines a texture (which can be a material that has transparency or sharp edges).
    // Second, it defines a mapping for the mesh -- This mapping is done here using first a subtree selection, then a function that
    // will effectively 'unwrap' the selected meshes' UVs to fit the decal.

    public class Decal : SceneObject
    {
        /// <summary>
        /// Changes to the decal's properties do not mark anything dirty; only an explicit SetDirty
        /// call does, tagged as geometry.
        /// </summary>
        public Decal(Scene scene) : base(scene) { }

        // Public properties

        public string Name																	// The name of the decal
        {
            get { return m_Name; }
            set { m_Name = value; }
        }

        public string Mat																	// The name of a decal material (can be null)
        {
            get { return m_Mat; }
            set { m_Mat = value; }
        }

        public DecalMapping Mapping															// The decal mapping to use
        {
            get;
            set;
        }

        // Private fields

		private string m_Name;
		private string m_Mat;

        internal IntPtr pInternal;
        public object userId { get; set; }

        public override void SetDirty(WhatBits b = WhatBits.Geometry, bool ChangedOnly = false)
        {
            base.SetDirty(b, ChangedOnly);
        }

        // XML Save / Load

        public override int Read(XmlNode n)
        {
            base.Read(n);
            ReadElement(n, "Name", ref m_Name);
            ReadElement(n, "Mat", ref m_Mat);

            // The element name picks the mapping type and the first match wins: UV, then planar,
            // then cylindrical.
            XmlNode mapping = n.SelectSingleNode("DecalUVMapping");
            if (mapping != null)
            {
                Mapping = new DecalUVMapping(m_Scene);
                Mapping.Read(mapping);
            }
            else
            {
                mapping = n.SelectSingleNode("DecalPlanarMapping");
                if (mapping != null)
                {
                    Mapping = new DecalPlanarMapping(m_Scene);
                    Mapping.Read(mapping);
                }
                else
                {
                    mapping = n.SelectSingleNode("DecalCylindricalMapping");
                    if (mapping != null)
                    {
                        Mapping = new DecalCylindricalMapping(m_Scene);
                        Mapping.Read(mapping);
                    }
                }
            }
            return 1;
        }
        public override int Write(XmlWriter xw)
        {
            // Name and a mapping are both needed; a null Mapping makes Write throw, while a null
            // Mat is simply omitted.
            base.Write(xw);
            xw.WriteStartElement("Decal");
            xw.WriteElementString("Name", Name);
            if (Mat!=null)
                xw.WriteElementString("Mat", Mat);
            Mapping.Write(xw);
            xw.WriteEndElement();
            return 1;
        }
    }
}
