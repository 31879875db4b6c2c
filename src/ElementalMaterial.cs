/*
 * Implements single-layer materials that carry a color texture, a roughness texture, bump and
 * displacement maps and an optional light-emitting illuminant. Create picks the concrete class for
 * a basic type, and ChangeMaterialType copies the shared state from one instance onto a freshly
 * created one of another type. Property setters lock the object and mark it dirty, and Read and
 * Write handle these fields as child elements before handing over to Material for the common
 * fields.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using System.Drawing;
using System.Drawing.Imaging;

namespace MivoVo
{   
    public abstract class ElementalMaterial : Material
    {
        #region Constructor and Create

        /// <summary>
        /// Every instance starts with a color and a roughness texture, so Write and Smoothness can
        /// use them without null checks; the bump defaults of 1.0 and 0.3 are the same values Write
        /// treats as not worth emitting.
        /// </summary>
        public ElementalMaterial(Scene s)
            : base(s)
        {
            BumpStrength = 1.0f;
            BumpScale = 0.3f;
            Color = new ColorTex(s, this);
            Roughness = new ScalarTex(s, this);
        }

        /// <summary>
        /// Metal, Standard, Refractive and Scattering map to their own classes; any other type,
        /// including a composite one passed here directly, yields a StandardMaterial.
        /// </summary>
        public static ElementalMaterial Create(Scene s, MaterialType type, string name)
        {
            ElementalMaterial mat;

            // Basic types
            if (type == MaterialType.Metal)
            {
                mat = new MetallicMaterial(s);
            }
            else
            {
                if (type == MaterialType.Standard)
                {
                    mat = new StandardMaterial(s);
                }
                else if (type == MaterialType.Refractive)
                {
                    mat = new RefractiveMaterial(s);
                }
                else if (type == MaterialType.Scattering)
                {
                    mat = new ScatteringMaterial(s);
                }
                else
                { // MaterialType.Standard
                    mat = new StandardMaterial(s);
                }
            }
            mat.Name = name;
            return mat;
        }


        #endregion Constructor and Create

        /// <summary>
        /// Assigns the color through whichever concrete type matches; a subclass outside these four
        /// is left unchanged.
        /// </summary>
        private static void SetMaterialColor(ElementalMaterial mat, ColorTex col)
        {
            StandardMaterial m1 = mat as StandardMaterial;
            if (m1 != null)
            {
                m1.Color = col;
            }
            MetallicMaterial m2 = mat as MetallicMaterial;
            if (m2 != null)
            {
                m2.Color = col;
            }
            RefractiveMaterial m3 = mat as RefractiveMaterial;
            if (m3 != null)
            {
                m3.Color = col;
            }
            ScatteringMaterial m4 = mat as ScatteringMaterial;
            if (m4 != null)
            {
                m4.Color = col;
            }
        }

        /// <summary>
        /// Only Standard and Metallic materials carry an opacity here, so for Refractive or
        /// Scattering targets this does nothing.
        /// </summary>
        private static void SetMaterialOpacity(ElementalMaterial mat, ScalarTex op)
        {
            StandardMaterial m1 = mat as StandardMaterial;
            if (m1 != null)
            {
                m1.Opacity = op;
            }
            MetallicMaterial m2 = mat as MetallicMaterial;
            if (m2 != null)
            {
                m2.Opacity = op;
            }
        }

        /// <summary>
        /// Returns null for any subclass not tested, which ChangeMaterialType reads as nothing to
        /// carry over.
        /// </summary>
        private static ColorTex ExtractColor(ElementalMaterial mat)
        {
            StandardMaterial m1 = mat as StandardMaterial;
            if (m1 != null)
            {
                return m1.Color;
            }
            MetallicMaterial m2 = mat as MetallicMaterial;
            if (m2 != null)
            {
                return m2.Color;
            }
            RefractiveMaterial m3 = mat as RefractiveMaterial;
            if (m3 != null)
            {
                return m3.Color;
            }
            ScatteringMaterial m4 = mat as ScatteringMaterial;
            if (m4 != null)
            {
                return m4.Color;
            }
            return null;
        }

        private static ScalarTex ExtractOpacity(ElementalMaterial mat)
        {
            StandardMaterial m1 = mat as StandardMaterial;
            if (m1 != null)
            {
                return m1.Opacity;
            }
            MetallicMaterial m2 = mat as MetallicMaterial;
            if (m2 != null)
            {
                return m2.Opacity;
            }
            return null;
        }

        /// <summary>
        /// Color and opacity are read before anything else is copied. Texture registry entries that
        /// are still alive are re-added to emNew, landing on emNew's root, and dead weak references
        /// are dropped. Properties are copied through their setters, so each copy needs the lock
        /// and marks emNew dirty, while emNew's Name, Parent and MatType stay as created. For
        /// example, moving a Standard material to Refractive keeps its color, but its opacity is
        /// skipped because SetMaterialOpacity has no Refractive branch.
        /// </summary>
        public static void ChangeMaterialType(ElementalMaterial em, ElementalMaterial emNew)
        {
            ColorTex c = ExtractColor(em);
            ScalarTex o = ExtractOpacity(em);

            if (em.m_Textures != null)
            {
                foreach (KeyValuePair<string, WeakReference> kvp in em.m_Textures)
                {
                    if (kvp.Value.IsAlive)
                    {
                        TextureMap m = (TextureMap)kvp.Value.Target;
                        if (m != null)
                        {
                            emNew.AddTexture(m);
                        }
                    }
                }
            }

            emNew.PreviewerScale = em.PreviewerScale;
            emNew.PreviewerFloor = em.PreviewerFloor;

            emNew.DisplacementTex = em.DisplacementTex;
            emNew.Bump = em.Bump;
            emNew.BumpScale = em.BumpScale;
            emNew.BumpStrength = em.BumpStrength;
            emNew.BumpTex = em.BumpTex;
            emNew.Illuminant = em.Illuminant;
            emNew.IsDecal = em.IsDecal;
            emNew.IsPlant = em.IsPlant;
            emNew.Roughness = em.Roughness;
            if (c != null)
                SetMaterialColor(emNew, c);
            if (o != null)
                SetMaterialOpacity(emNew, o);
        }

        /// <summary>
        /// True only when a displacement map exists, has a texture, and that texture's Map is
        /// non-null; a map without a loaded Map does not count.
        /// </summary>
        public override bool IsDisplaced()
        {
            return (m_DisplacementTex != null && m_DisplacementTex.Texture != null && m_DisplacementTex.Texture.Map != null);
        }

        /// <summary>
        /// An illuminant that exists but is switched off does not count, which matters because Read
        /// creates lights in the off state.
        /// </summary>
        public override bool HasIlluminant()
        {
            return (Illuminant != null && Illuminant.On);
        }

        /// <summary>
        /// Only Color is handed the new scene here, before the base class switches its own.
        /// </summary>
        public override void SetScene(Scene s)
        {
            Color.SetScene(s);
            base.SetScene(s);
        }


        // Main properties
        private ColorTex m_Color;
        public ColorTex Color
        {
            get { return m_Color; }
            set
            {
                if (TryLockObject() > 0)
                {
                    m_Color = value;
                    SetDirty(WhatBits.Materials);
                    base.UnlockObject();
                }
            }
        }

        /// <summary>
        /// Backs both Roughness and Smoothness, so the two properties always describe the same
        /// stored texture.
        /// </summary>
        private ScalarTex m_Roughness = null;
        // Scalar texture Roughnesss. Smoothness is (1-Roughness)
        public float Smoothness
        {
            get
            {
                return (1.0f - m_Roughness.Value);
            }
            set
            {
                // Unlike the other setters this blocks on Lock instead of trying, and it changes
                // Value on the existing roughness texture rather than replacing it; setting
                // Smoothness to 0.8 stores a roughness of 0.2.
                Lock();
                m_Roughness.Value = (1.0f - value);
                SetDirty(WhatBits.Materials);
                Unlock();
            }
        }
        public ScalarTex Roughness
        {
            get { return m_Roughness; }
            set
            {
                if (TryLockObject() > 0)
                {
                    m_Roughness = value;
                    SetDirty(WhatBits.Materials);
                    base.UnlockObject();
                }
            }
        }

        private BumpMap m_BumpTex = null;
        public BumpMap BumpTex
        {
            get { return m_BumpTex; }
            set
            {
                if (TryLockObject() > 0)
                {
                    m_BumpTex = value;
                    SetDirty(WhatBits.Materials);
                    base.UnlockObject();
                }
            }
        }

        private BumpType m_Bump = BumpType.None;
        public BumpType Bump
        {
            get { return m_Bump; }
            set
            {
                if (TryLockObject() > 0)
                {
                    m_Bump = value;
                    SetDirty(WhatBits.Materials);
                    base.UnlockObject();
                }
            }
        }
        /// <summary>
        /// Only the Map and NormalMap kinds rely on a bitmap; None or any other bump kind returns
        /// false.
        /// </summary>
        public bool HasBitmapBump()
        {
            return (Bump == BumpType.Map || Bump == BumpType.NormalMap);
        }

        private float m_BumpStrength;
        public float BumpStrength
        {
            get { return m_BumpStrength; }
            set
            {
                if (TryLockObject() > 0)
                {
                    m_BumpStrength = value;
                    SetDirty(WhatBits.Materials);
                    base.UnlockObject();
                }
            }
        }

        private float m_BumpScale;
        public float BumpScale
        {
            get { return m_BumpScale; }
            set
            {
                if (TryLockObject() > 0)
                {
                    m_BumpScale = value;
                    SetDirty(WhatBits.Materials);
                    base.UnlockObject();
                }
            }
        }

        private DisplacementMap m_DisplacementTex = null;
        public DisplacementMap DisplacementTex
        {
            get { return m_DisplacementTex; }
            set
            {
                if (TryLockObject() > 0)
                {
                    m_DisplacementTex = value;
                    // Unlike most setters this also flags Geometry, as does the Illuminant setter.
                    SetDirty(WhatBits.Materials | WhatBits.Geometry);
                    base.UnlockObject();
                }
            }
        }

        private MaterialLight m_Illuminant;
        public MaterialLight Illuminant
        {
            get { return m_Illuminant; }
            set
            {
                if (TryLockObject() > 0)
                {
                    m_Illuminant = value;
                    SetDirty(WhatBits.Materials | WhatBits.Geometry);
                    base.UnlockObject();
                }
            }
        }

        // Serialization
        public override int Read(XmlNode n)
        {
            // A missing Color element keeps the texture the constructor created, since only
            // elements that are present replace the current values.
            XmlNode node = n.SelectSingleNode("Color");
            if (node != null)
            {
                Color = ColorTex.Create(m_Scene, this, node);
            }

            float smoothnessVal = 1.0f;
            // A Smoothness element wins over a Roughness element; when both are present the
            // Roughness element is never read, and Write only ever emits Roughness.
            if (ReadElement(n, "Smoothness", ref smoothnessVal))
            {
                Smoothness = smoothnessVal;
            }
            else
            {
                node = n.SelectSingleNode("Roughness");
                if (node != null)
                {
                    Roughness = ScalarTex.Create(m_Scene, this, node);
                }
            }

            node = n.SelectSingleNode("BumpMap");
            if (node != null)
            {
                BumpTex = BumpMap.Create(m_Scene, this, node);
            }
            node = n.SelectSingleNode("Bump");
            if (node != null)
            {
                // Parses case-insensitively straight into the field, bypassing the Bump setter, so
                // no lock is taken and nothing is marked dirty.
                System.Enum.TryParse<BumpType>(node.InnerText, true, out m_Bump);
            }
            ReadElement(n, "BumpStrength", ref m_BumpStrength);
            ReadElement(n, "BumpScale", ref m_BumpScale);

            node = n.SelectSingleNode("DisplacementMap");
            if (node != null)
            {
                DisplacementTex = DisplacementMap.Create(m_Scene, this, node);
            }

            node = n.SelectSingleNode("Illuminant");
            if (node != null)
            {
                // A light created here starts switched off, so only the stored element decides
                // whether it shines; an existing Illuminant is updated in place.
                if (Illuminant == null)
                {
                    Illuminant = new MaterialLight(m_Scene);
                    Illuminant.On = false;
                }
                Illuminant.Read(node);
            }

            base.Read(n);
            return 1;
        }

        public override int Write(XmlWriter w)
        {
            // Color and Roughness are always written, relying on the constructor having supplied
            // them; the remaining elements appear only when they differ from the defaults or are
            // set.
            w.WriteStartElement("Color");
            Color.Write(w);
            w.WriteEndElement();

            w.WriteStartElement("Roughness");
            Roughness.Write(w);
            w.WriteEndElement();

            if (Bump != BumpType.None)
            {
                w.WriteElementString("Bump", Bump.ToString());
            }
            // Exact comparison with the constructor defaults: 1.0 and 0.3 are omitted, so a
            // BumpScale of 0.30001 is written but 0.3 is not.
            if (BumpStrength != 1.0f)
            {
                w.WriteElementString("BumpStrength", XmlConvert.ToString(BumpStrength));
            }
            if (BumpScale != 0.3f)
            {
                w.WriteElementString("BumpScale", XmlConvert.ToString(BumpScale));
            }
            if (BumpTex != null)
            {
                w.WriteStartElement("BumpMap");
                BumpTex.Write(w);
                w.WriteEndElement();
            }
            if (DisplacementTex != null)
            {
                w.WriteStartElement("DisplacementMap");
                DisplacementTex.Write(w);
                w.WriteEndElement();
            }
            if (Illuminant != null)
            {
                w.WriteStartElement("Illuminant");
                Illuminant.Write(w);
                w.WriteEndElement();
            }

            base.Write(w);
            return 1;
        }
    }
}
