/*
 * Defines composite materials that hold up to two child materials, built by Create from a type and
 * serialized as nested Material elements. AttachChild and Read both set each child's Parent to
 * this material, so a child's texture lookups resolve through Root to the composite that owns
 * them. Read rebuilds the children through Material.Create and then reads the shared base fields,
 * while Write emits the children first and the base content after them.
 */
using System;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using System.Drawing.Imaging;

namespace MivoVo
{   
    public abstract class BinaryMaterial : Material
    {
        // Main properties
        private Material m_FirstChild;
        /// <summary>
        /// Like the other setters, an assignment takes effect only when TryLockObject returns a
        /// positive value; otherwise the new child is dropped without error.
        /// </summary>
        public Material FirstChild
        {
            get { return m_FirstChild; }
            set
            {
                if (TryLockObject() > 0)
                {
                    m_FirstChild = value;
                    SetDirty(WhatBits.Materials);
                    base.UnlockObject();
                }
            }
        }

        private Material m_SecondChild;
        public Material SecondChild
        {
            get { return m_SecondChild; }
            set
            {
                if (TryLockObject() > 0)
                {
                    m_SecondChild = value;
                    SetDirty(WhatBits.Materials);
                    base.UnlockObject();
                }
            }
        }

        public BinaryMaterial(Scene s)
            : base(s)
        {
        }

        /// <summary>
        /// Maps the four composite kinds to concrete classes: SolidTexture yields a
        /// FractalMaterial, and any type not listed here falls back to BlendedMaterial.
        /// </summary>
        public static BinaryMaterial Create(Scene s, MaterialType type, string name)
        {
            BinaryMaterial mat;

            // Binary types
            if (type == MaterialType.Blended)
            {
                mat = new BlendedMaterial(s);
            }
            else if (type == MaterialType.Coated)
            {
                mat = new CoatedMaterial(s);
            }
            else if (type == MaterialType.SolidTexture)
            {
                mat = new FractalMaterial(s);
            }
            else if (type == MaterialType.Tile)
            {
                mat = new TileMaterial(s);
            }
            else
            { // MaterialType.Blended
                mat = new BlendedMaterial(s);
            }

            mat.Name = name;
            return mat;
        }

        /// <summary>
        /// Index 0 fills FirstChild and any other index, negatives included, fills SecondChild;
        /// Parent is set first so the child is already linked when it is stored.
        /// </summary>
        public void AttachChild(int index, Material child)
        {
            child.Parent = this;
            if (index == 0)
            {
                FirstChild = child;
            }
            else
            {
                SecondChild = child;
            }
        }

        // Serialization
        public override int Read(XmlNode n)
        {
            // The root's texture maps are registered first, so the children find them through
            // their Parent while they read.
            BeginRead(n);
            // Only direct Material child elements are taken, in document order; at least one must
            // exist, as l[0] is dereferenced without a check, and a third or later one is ignored.
            XmlNodeList l = n.SelectNodes("Material");
            MaterialType mt = MaterialType.Standard;
            System.Enum.TryParse<MaterialType>(l[0].Attributes["Type"].Value, true, out mt);
            FirstChild = Material.Create(m_Scene, mt, l[0].Attributes["Name"].Value);
            FirstChild.Parent = this;
            FirstChild.Read(l[0]);

            if (l.Count > 1)
            {
                mt = MaterialType.Standard;
                System.Enum.TryParse<MaterialType>(l[1].Attributes["Type"].Value, true, out mt);
                SecondChild = Material.Create(m_Scene, mt, l[1].Attributes["Name"].Value);
                SecondChild.Parent = this;
                SecondChild.Read(l[1]);
            }

            base.Read(n);
            EndRead();
            return 1;
        }

        public override int Write(XmlWriter w)
        {
            w.WriteStartElement("Material");
            // The child's Name and Type go on its wrapper element, which is what Read and
            // Material.Create consume to rebuild it.
            w.WriteAttributeString("Name", FirstChild.Name);
            w.WriteAttributeString("Type", FirstChild.MatType.ToString());
            FirstChild.Write(w);
            w.WriteEndElement();

            if (SecondChild != null)
            {
                w.WriteStartElement("Material");
                w.WriteAttributeString("Name", SecondChild.Name);
                w.WriteAttributeString("Type", SecondChild.MatType.ToString());
                SecondChild.Write(w);
                w.WriteEndElement();
            }

            base.Write(w);
            return 1;
        }
    }
}
