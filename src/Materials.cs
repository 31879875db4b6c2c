using System;
using System.Xml;
using System.Drawing;

namespace MivoVo
{
    #region Materials
    /// <summary>
    /// Represents a standard material, which supports plastic, metal, and various degrees of
    /// roughness.
    /// </summary>
    public class StandardMaterial :
        ElementalMaterial
    {
        ScalarTex m_Reflections;
        ScalarTex m_Opacity;

        /// <summary>
        /// Constructs a new standard material.
        /// </summary>
        /// <param name="s">Scene this should belong to.</param>
        public StandardMaterial(Scene s) : base(s)
        {
            MatType = MaterialType.Standard;
            this.Reflections = new ScalarTex(s, this);
            this.Reflections.Value = 0.0f;
            this.Opacity = new ScalarTex(s, this);
            this.Opacity.Value = 1.0f;
        }
 
        /// <summary>
        /// Generates an image which represents the color, roughness, and reflections.
        /// </summary>
        /// <param name="w">Returned image resolution (w x w)</param>
        /// <returns>The image.</returns>
        public override Bitmap GetThumbnail(int w = 50)
        {
            // Reflection strength fades with roughness by the fourth root of smoothness. With
            // Reflections 0.8 and Roughness 0.5, 0.5^0.25 ≈ 0.841, so 0.8 × 0.841 ≈ 0.67. The
            // third argument grows as opacity drops: opacity 1 gives 1.0 and opacity 0.25 gives
            // 1.75.
            return GetThumbnail(Color, Reflections.Value * (float)System.Math.Pow(1.0f -
                Roughness.Value, 0.25),
                1.0f + (1.0f - Opacity.Value), w, Opacity);
        }

        /// <summary>
        /// Assigns the scene to this, its reflections and its opacity.
        /// </summary>
        /// <param name="s">Scene this belongs to.</param>
        public override void SetScene(Scene s)
        {
            this.Reflections.SetScene(s);
            this.Opacity.SetScene(s);
            base.SetScene(s);
        }

        /// <summary>
        /// Assigns a tranparent texture map to this material.
        /// </summary>
        /// <param name="tm">The texture map.</param>
        public void SetTransparentAlphaMap(TextureMap tm)
        {
            // The texture is registered with the material, then used twice: once as the color map
            // and once, through a separate MaterialMap whose alpha is used as data, as the opacity
            // map. Separate map objects keep the alpha setting off the color map.
            AddTexture(tm);
            MaterialMap mtm = new MaterialMap(m_Scene);
            mtm.Texture = tm;
            Color.MaterialMap = mtm;
            MaterialMap mtma = new MaterialMap(m_Scene);
            mtma.Texture = tm;
            mtma.AlphaUsage = AlphaUsageType.Data;
            Opacity.MaterialMap = mtma;
        }

        /// <summary>
        /// Reflection coefficient.
        /// </summary>
        public ScalarTex Reflections
        {
            get { return m_Reflections; }
            set 
            {
                // The setter only takes effect if the lock is acquired within the attempt.
                // Otherwise the assignment is silently dropped and the old value is kept.
                if (TryLockObject(10, 1) > 0)
                {
                    m_Reflections = value;
                    SetDirty(WhatBits.Materials, false);
                    Unlock();
                }
            }
        }

        /// <summary>
        /// Opacity coefficient.
        /// </summary>
        public ScalarTex Opacity
        {
            get { return m_Opacity; }
            set 
            {
                if (TryLockObject(10, 1) > 0)
                {
                    m_Opacity = value;
                    SetDirty(WhatBits.Materials, false);
                    UnlockObject();
                }
            }
        }

        /// <summary>
        /// Loads an MivoVo 3 (XML) scene file myObj to this object.
        /// </summary>
        /// <param name="n">XML node</param>
        /// <returns>1 if successful, 0 otherwise.</returns>
        public override int Read(System.Xml.XmlNode n)
        {
            BeginRead(n);
            float reflections = 0;
            // Support MivoVo 2 format.
            if (SceneObject.ReadElement(n, "Reflections", ref reflections))
            {
                Reflections.Value = reflections;
            }

            System.Xml.XmlNode node = n.SelectSingleNode("Reflection");
            if (node != null)
            {
                Reflections = ScalarTex.Create(m_Scene, this, node);
            }
            node = n.SelectSingleNode("Opacity");
            if (node != null)
            {
                Opacity = ScalarTex.Create(m_Scene, this, node);
            }
            base.Read(n);
            EndRead();
            return 1;
        }
 
        /// <summary>
        /// Writes this to an MivoVo XML file.
        /// </summary>
        /// <param name="w">XmlWriter.</param>
        /// <returns>1 if successful, 0 otherwise.</returns>
        public override int Write(System.Xml.XmlWriter w)
        {
            // Only values that differ from the constructor defaults (reflection 0) or that carry a
            // map are written. On read, a missing element leaves that default in place, so the
            // value survives a save and load.
            if (Reflections.MaterialMap != null || Reflections.Value != 0.0f)
            {
                w.WriteStartElement("Reflection");
                Reflections.Write(w);
                w.WriteEndElement();
            }
            // This mirrors the constructor default opacity of 1. The element is omitted when the
            // default is unchanged and no map is set.
            if (Opacity.MaterialMap != null || Opacity.Value != 1.0f)
            {
                w.WriteStartElement("Opacity");
                Opacity.Write(w);
                w.WriteEndElement();
            }
            base.Write(w);
            return 1;
        }
    }

    /// <summary>
    /// Represents a metallic material which supports reflective and diffuse shading.
    /// </summary>
    public class MetallicMaterial :
        ElementalMaterial
    {
        ScalarTex m_Opacity;

        /// <summary>
        /// Constructs a new metallic material.
        /// </summary>
        /// <param name="s">Scene this should belong to.</param>
        public MetallicMaterial(Scene s)
            : base(s)
        {
            MatType = MaterialType.Metal;
            // Metal starts as a light gray of 0.9 on every channel instead of the base material's
            // color.
            Vec3 grey = new Vec3();
            grey[0] = 0.9f;
            grey[1] = 0.9f;
            grey[2] = 0.9f;
            Color.RGB = grey;
            this.Opacity = new ScalarTex(s, this);
            this.Opacity.Value = 1.0f;
        }
        
        /// <summary>
        /// Generates an image which represents the color, roughness, and reflections.
        /// </summary>
        /// <param name="w">Returned image resolution (w x w)</param>
        /// <returns>The image.</returns>
        public override Bitmap GetThumbnail(int w=50)
        {
            // Metal has no separate reflection input, so reflection comes only from smoothness.
            // Roughness 0.75 gives √0.25 = 0.5, and Roughness 0 gives full reflection of 1.0. The
            // third argument is 1 + (1 − opacity), the same as for the standard material.
            return GetThumbnail(Color, (float)System.Math.Sqrt((1.0f-Roughness.Value)), 
                1.0f + (1.0f - Opacity.Value), 
                w, Opacity);
        }

        /// <summary>
        /// Assigns the scene to this and its opacity.
        /// </summary>
        /// <param name="s">Scene this belongs to.</param>
        public override void SetScene(Scene s)
        {
            this.Opacity.SetScene(s);
            base.SetScene(s);
        }

        /// <summary>
        /// Assigns a tranparent texture map to this material.
        /// </summary>
        /// <param name="tm">The texture map.</param>
        public void SetTransparentAlphaMap(TextureMap tm)
        {
            // This follows the same steps as the standard material: register the texture, drive
            // color from it, and drive opacity from its alpha through its own map.
            AddTexture(tm);
            MaterialMap mtm = new MaterialMap(m_Scene);
            mtm.Texture = tm;
            Color.MaterialMap = mtm;
            MaterialMap mtma = new MaterialMap(m_Scene);
            mtma.Texture = tm;
            mtma.AlphaUsage = AlphaUsageType.Data;
            Opacity.MaterialMap = mtma;
        }

        /// <summary>
        /// Opacity coefficient.
        /// </summary>
        public ScalarTex Opacity
        {
            get { return m_Opacity; }
            set
            {
                if (TryLockObject(10, 1) > 0)
                {
                    m_Opacity = value;
                    SetDirty(WhatBits.Materials, false);
                    UnlockObject();
                }
            }
        }

        /// <summary>
        /// Loads an MivoVo 3 (XML) scene file myObj to this object.
        /// </summary>
        /// <param name="n">xml node</param>
        /// <returns>1 if successful, 0 otherwise.</returns>
        public override int Read(System.Xml.XmlNode n)
        {
            BeginRead(n);
            System.Xml.XmlNode node = n.SelectSingleNode("Opacity");
            if (node != null)
            {
                Opacity = ScalarTex.Create(m_Scene, this, node);
            }
            base.Read(n);
            EndRead();
            return 1;
        }

        /// <summary>
        /// Writes this to an MivoVo XML file.
        /// </summary>
        /// <param name="w">XmlWriter.</param>
        /// <returns>1 if successful, 0 otherwise.</returns>
        public override int Write(System.Xml.XmlWriter w)
        {
            if (Opacity.MaterialMap != null || Opacity.Value != 1.0f)
            {
                w.WriteStartElement("Opacity");
                Opacity.Write(w);
                w.WriteEndElement();
            }
            base.Write(w);
            return 1;
        }
    }

    /// <summary>
    /// Represents a translucent material which supports refraction.
    /// </summary>
    public class RefractiveMaterial :
        ElementalMaterial
    {
        float m_IOR;
        bool m_Thin;

        /// <summary>
        /// Constructs a new refractive material.
        /// </summary>
        /// <param name="s">Scene this should belong to.</param>
        public RefractiveMaterial(Scene s): base(s)
        {
            MatType = MaterialType.Refractive;
            // Glass starts white, so by default it passes light untinted.
            Vec3 white = new Vec3();
            white[0] = 1.0f;
            white[1] = 1.0f;
            white[2] = 1.0f;
            Color.RGB = white;
            // The defaults are a thin surface with IOR 1.5. With Thin set, no refraction occurs,
            // according to the property's description.
            IOR = 1.5f;
            Thin = true;
        }
        /// <summary>
        /// Generates an image which represents the color and refractivity.
        /// </summary>
        /// <param name="w">Returned image resolution (w x w)</param>
        /// <returns>The image.</returns>
        public override Bitmap GetThumbnail(int w = 50)
        {
            // Reflection is IOR² − 1, capped at 1. The default IOR of 1.5 gives 1.25, which caps
            // to 1.0. IOR 1.2 gives 0.44, and IOR 1.0 gives 0. No opacity input is passed.
            return GetThumbnail(Color, System.Math.Min(1.0f, IOR*IOR-1.0f), IOR, w, null);
        }

        /// <summary>
        /// Assigns the scene to this.
        /// </summary>
        /// <param name="s">Scene this belongs to.</param>
        public override void SetScene(Scene s)
        {
            base.SetScene(s);
        }
        /// <summary>
        /// Index of Refraction
        /// </summary>
        public float IOR
        {
            get { return m_IOR; }
            set
            {
                if (TryLockObject(10, 1) > 0)
                {
                    m_IOR = value;
                    SetDirty(WhatBits.Materials, false);
                    UnlockObject();
                }
            }
        }

        /// <summary>
        /// If thin, then front and back refractive material assumed to be same and no refraction
        /// occurs. If thick, then refraction occurs.
        /// </summary>
        public bool Thin
        {
            get { return m_Thin; }
            set 
            {
                if (TryLockObject(10, 1) > 0)
                {
                    m_Thin = value;
                    SetDirty(WhatBits.Materials, false);
                    UnlockObject();
                }
            }
        }

        /// <summary>
        /// Loads an MivoVo 3 (XML) scene file myObj to this object.
        /// </summary>
        /// <param name="n">xml node</param>
        /// <returns>1 if successful, 0 otherwise.</returns>
        public override int Read(System.Xml.XmlNode n)
        {
            BeginRead(n);
            // These write straight into the fields and bypass the property setters, so no lock is
            // taken and no dirty notice is raised per field.
            SceneObject.ReadElement(n, "IOR", ref m_IOR);
            SceneObject.ReadElement(n, "Thin", ref m_Thin);
            base.Read(n);
            EndRead();
            return 1;
        }

        /// <summary>
        /// Writes this to an MivoVo XML file.
        /// </summary>
        /// <param name="w">XmlWriter.</param>
        /// <returns>1 if successful, 0 otherwise.</returns>
        public override int Write(System.Xml.XmlWriter w)
        {
            // XmlConvert writes culture-independent numbers, so files read the same on any locale.
            w.WriteElementString ("IOR", System.Xml.XmlConvert.ToString(IOR));
            // The bool is lowered to "true" or "false", the XML boolean spelling.
            w.WriteElementString("Thin", Thin.ToString().ToLowerInvariant());
            base.Write(w);
            return 1;
        }
    }

    /// <summary>
    /// Represents a scattering material for stuff like skin, wax, and earth.
    /// </summary>
    public class ScatteringMaterial :
        ElementalMaterial
    {
        float m_Scattering;
        float m_Absorption;
        float m_Direction;
        float m_IOR;

        /// <summary>
        /// Constructs a new scattering material.
        /// </summary>
        /// <param name="s">Scene this should belong to.</param>
        public ScatteringMaterial(Scene s)
            : base(s)
        {
            // Defaults: scattering 0.8, very low absorption, direction −0.8 and IOR 1.3.
            MatType = MaterialType.Scattering;
            this.Scattering = 0.8f;
            this.Absorption = 0.001f;
            this.Direction = -0.8f;
            IOR = 1.3f;
        }

        /// <summary>
        /// Generates an image which represents the color.
        /// </summary>
        /// <param name="w">Returned image resolution (w x w)</param>
        /// <returns>The image.</returns>
        public override Bitmap GetThumbnail(int w = 50)
        {
            // No reflection or opacity input is given, so the preview shows only the color.
            return GetThumbnail(Color, 0.0f, 1.0f, w, null);
        }

        /// <summary>
        /// Assigns the scene to this.
        /// </summary>
        /// <param name="s">Scene this belongs to.</param>
        public override void SetScene(Scene s)
        {
            base.SetScene(s);
        }

        /// <summary>
        /// Scattering strength
        /// </summary>
        public float Scattering
        {
            get { return m_Scattering; }
            set
            {
                if (TryLockObject(10, 1) > 0)
                {
                    m_Scattering = value;
                    SetDirty(WhatBits.Materials, false);
                    UnlockObject();
                }
            }
        }

        /// <summary>
        /// Absorption strength.
        /// </summary>
        public float Absorption
        {
            get { return m_Absorption; }
            set
            {
                if (TryLockObject(10, 1) > 0)
                {
                    m_Absorption = value;
                    SetDirty(WhatBits.Materials, false);
                    UnlockObject();
                }
            }
        }

        /// <summary>
        /// Direction value.
        /// </summary>
        public float Direction
        {
            get { return m_Direction; }
            set
            {
                if (TryLockObject(10, 1) > 0)
                {
                    m_Direction = value;
                    SetDirty(WhatBits.Materials, false);
                    UnlockObject();
                }
            }
        }

        /// <summary>
        /// Index of Refraction.
        /// </summary>
        public float IOR
        {
            get { return m_IOR; }
            set
            {
                if (TryLockObject(10, 1) > 0)
                {
                    m_IOR = value;
                    SetDirty(WhatBits.Materials, false);
                    UnlockObject();
                }
            }
        }
        
        /// <summary>
        /// Loads an MivoVo 3 (XML) scene file myObj to this object.
        /// </summary>
        /// <param name="n">xml node</param>
        /// <returns>1 if successful, 0 otherwise.</returns>
        public override int Read(System.Xml.XmlNode n)
        {
            BeginRead(n);
            // Fields are filled directly, as for the refractive material, so loading raises no
            // per-field dirty notices.
            SceneObject.ReadElement(n, "Scattering", ref m_Scattering);
            SceneObject.ReadElement(n, "Absorption", ref m_Absorption);
            SceneObject.ReadElement(n, "Direction", ref m_Direction);
            SceneObject.ReadElement(n, "IOR", ref m_IOR);
            base.Read(n);
            EndRead();
            return 1;
        }

        /// <summary>
        /// Writes this to an MivoVo XML file.
        /// </summary>
        /// <param name="w">XmlWriter.</param>
        /// <returns>1 if successful, 0 otherwise.</returns>
        public override int Write(System.Xml.XmlWriter w)
        {
            w.WriteElementString("IOR", System.Xml.XmlConvert.ToString(IOR));
            w.WriteElementString("Scattering", System.Xml.XmlConvert.ToString(Scattering));
            w.WriteElementString("Absorption", System.Xml.XmlConvert.ToString(Absorption));
            w.WriteElementString("Direction", System.Xml.XmlConvert.ToString(Direction));
            base.Write(w);
            return 1;
        }
    }

    /// <summary>
    /// Represents a material which blends between other materials.
    /// </summary>
    public class BlendedMaterial :
        BinaryMaterial
    {
        ScalarTex m_Blend;

        /// <summary>
        /// Constructs a new blended material.
        /// </summary>
        /// <param name="s">Scene this should belong to.</param>
        public BlendedMaterial(Scene s)
            : base(s)
        {
            // A new blend starts with a white first child and a black second child at an even mix.
            // Its preview is therefore mid-gray until edited.
            Name = "Blend";
            MatType = MaterialType.Blended;
            this.Blend = new ScalarTex(s, this);
            Blend.Value = 0.5f;

            StandardMaterial m1 = new StandardMaterial(s);
            Vec3 white = new Vec3();
            white.x = white.y = white.z = 1.0f;
            m1.Color.RGB = white;
            this.FirstChild = m1;
            this.FirstChild.Name = "First";
            StandardMaterial m2 = new StandardMaterial(s);
            white.x = white.y = white.z = 0.0f;
            m2.Color.RGB = white;
            this.SecondChild = m2;
            this.SecondChild.Name = "Second";

            // The children point back to this material as parent.
            this.FirstChild.Parent = this;
            this.SecondChild.Parent = this;
        }

        /// <summary>
        /// Assigns the scene to this and its children.
        /// </summary>
        /// <param name="s">Scene this belongs to.</param>
        public override void SetScene(Scene s)
        {
            // Children and the blend value receive the scene before this object.
            this.FirstChild.SetScene(s);
            this.SecondChild.SetScene(s);
            this.Blend.SetScene(s);
            base.SetScene(s);
        }

        /// <summary>
        /// Generates an image which blends the images of both children.
        /// </summary>
        /// <param name="w">Returned image resolution (w x w)</param>
        /// <returns>The image.</returns>
        public override Bitmap GetThumbnail(int w = 50)
        {
            // The weight handed to Lerp is 1 − Blend. The default Blend of 0.5 yields an even mix,
            // and moving Blend toward 0 or 1 moves the weight the opposite way.
            return Utils.Lerp(FirstChild.GetThumbnail(w), SecondChild.GetThumbnail(w), 1.0f - Blend.Value);
        }

        /// <summary>
        /// Blend coefficient.
        /// </summary>
        public ScalarTex Blend
        {
            get { return m_Blend; }
            set
            {
                if (TryLockObject(10, 1) > 0)
                {
                    m_Blend = value;
                    SetDirty(WhatBits.Materials, false);
                    UnlockObject();
                }
            }
        }

        /// <summary>
        /// Loads an MivoVo 3 (XML) scene file myObj to this object.
        /// </summary>
        /// <param name="n">xml node</param>
        /// <returns>1 if successful, 0 otherwise.</returns>
        public override int Read(System.Xml.XmlNode n)
        {
            BeginRead(n);
            System.Xml.XmlNode node = n.SelectSingleNode("Blend");
            if (node != null)
            {
                Blend = ScalarTex.Create(m_Scene, this, node);
            }
            base.Read(n);
            EndRead();
            return 1;
        }

        /// <summary>
        /// Writes this to an MivoVo XML file.
        /// </summary>
        /// <param name="w">XmlWriter.</param>
        /// <returns>1 if successful, 0 otherwise.</returns>
        public override int Write(System.Xml.XmlWriter w)
        {
            w.WriteStartElement("Blend");
            Blend.Write(w);
            w.WriteEndElement();
            base.Write(w);
            return 1;
        }
    }

    /// <summary>
    /// Represents a material which layers one material on top of another.
    /// </summary>
    public class CoatedMaterial :
        BinaryMaterial
    {
        float m_Reflections;
        float m_Roughness;
        Vec3 m_Color;

        /// <summary>
        /// Constructs a new coated material.
        /// </summary>
        /// <param name="s">Scene this should belong to.</param>
        public CoatedMaterial(Scene s)
            : base(s)
        {
            // The coating starts half-reflective and fully smooth over a white coating color. Only
            // a base child is created, and the second child stays null.
            Name = "Coating";
            MatType = MaterialType.Coated;
            this.Reflections = 0.5f;
            this.Smoothness = 1.0f;
            this.Color = new Vec3(1.0f);

            StandardMaterial m1 = new StandardMaterial(s);
            this.FirstChild = m1;
            this.FirstChild.Name = "Base";
            this.FirstChild.Parent = this;
        }

        /// <summary>
        /// Assigns the scene to this and its children.
        /// </summary>
        /// <param name="s">Scene this belongs to.</param>
        public override void SetScene(Scene s)
        {
            this.FirstChild.SetScene(s);
            // The second child is optional for a coating, unlike the blend, tile and solid-texture
            // materials.
            if (this.SecondChild != null)
                this.SecondChild.SetScene(s);
            base.SetScene(s);
        }

        /// <summary>
        /// Generates an image of the base lightened by the coating's reflections.
        /// </summary>
        /// <param name="w">Returned image resolution (w x w)</param>
        /// <returns>The image.</returns>
        public override Bitmap GetThumbnail(int w = 50)
        {
            Bitmap b1 = FirstChild.GetThumbnail(w);
            // Copying b1 gives the white image the same size as the base thumbnail, so the two
            // images passed to Lerp match in size.
            Bitmap b2 = new Bitmap(b1);
            for (int y = 0; y < b2.Height; y++)
                for (int x = 0; x < b2.Width; x++)
                    b2.SetPixel(x, y, System.Drawing.Color.White);
            // The base is mixed toward white by half the reflection value. The default Reflections
            // of 0.5 gives a weight of 0.25.
            return Utils.Lerp(b1, b2, Reflections * 0.5f);
        }

        /// <summary>
        /// Surface reflective coefficient.
        /// </summary>
        public float Reflections
        {
            get { return m_Reflections; }
            set { 
                if (TryLockObject(10, 1) > 0)
                {
                    m_Reflections = value;
                    SetDirty(WhatBits.Materials, false);
                    UnlockObject();
                }
            }
        }

        /// <summary>
        /// Surface smoothness yield 1-roughness.
        /// </summary>
        public float Smoothness
        {
            // Smoothness has no field of its own and is always derived from roughness. Smoothness
            // 1 means roughness 0, and 0.3 means 0.7.
            get { return (1.0f - m_Roughness); }
            set { 
                if (TryLockObject(10, 1) > 0)
                {
                    // Storing 1 − value keeps Smoothness and Roughness two views of one number.
                    // Setting either one changes the other.
                    m_Roughness = 1.0f - value;
                    SetDirty(WhatBits.Materials, false);
                    UnlockObject();
                }
            }
        }

        /// <summary>
        /// Surface roughness.
        /// </summary>
        public float Roughness
        {
            get { return m_Roughness; }
            set {
                if (TryLockObject(10, 1) > 0)
                {
                    m_Roughness = value;
                    SetDirty(WhatBits.Materials, false);
                    UnlockObject();
                }
            }
        }

        /// <summary>
        /// Surface color.
        /// </summary>
        public Vec3 Color
        {
            get { return m_Color; }
            set
            {
                if (TryLockObject(10, 1) > 0)
                {
                    m_Color = value;
                    SetDirty(WhatBits.Materials, false);
                    UnlockObject();
                }
            }
        }
        /// <summary>
        /// Loads an MivoVo 3 (XML) scene file myObj to this object.
        /// </summary>
        /// <param name="n">xml node</param>
        /// <returns>1 if successful, 0 otherwise.</returns>
        public override int Read(System.Xml.XmlNode n)
        {
            SceneObject.ReadElement(n, "Reflections", ref m_Reflections);
            // This default is only used if the element is found, so a missing Smoothness leaves
            // the roughness untouched.
            float sm = 1.0f;
            // Smoothness is accepted on read and stored as 1 − value in roughness. A "Roughness"
            // element read afterwards overrides it when both are present.
            if (SceneObject.ReadElement(n, "Smoothness", ref sm))
            {
                Smoothness = sm;
            }
            SceneObject.ReadElement(n, "Roughness", ref m_Roughness);
            SceneObject.ReadElement(n, "Color", ref m_Color);
            base.Read(n);
            return 1;
        }

        /// <summary>
        /// Writes this to an MivoVo XML file.
        /// </summary>
        /// <param name="w">XmlWriter.</param>
        /// <returns>1 if successful, 0 otherwise.</returns>
        public override int Write(System.Xml.XmlWriter w)
        {
            // Only roughness is written and Smoothness is not, so a reload goes through the
            // Roughness element.
            w.WriteElementString("Reflections", System.Xml.XmlConvert.ToString(m_Reflections));
            w.WriteElementString("Roughness", System.Xml.XmlConvert.ToString(m_Roughness));
            // The color is written as three space-separated invariant numbers, matching what
            // "Color" is read back from.
            w.WriteElementString("Color", System.Xml.XmlConvert.ToString(Color.x) + " " + 
                System.Xml.XmlConvert.ToString(Color.y) + " " + 
                System.Xml.XmlConvert.ToString(Color.z));
            base.Write(w);
            return 1;
        }
    }

    /// <summary>
    /// Represents a material which tiles a first material on top of a second material.
    /// </summary>
    public class TileMaterial :
        BinaryMaterial
    {
        Vec2 m_Scale;
        Vec2 m_Joint;
        float m_Step;
        bool  m_Randomize;

        /// <summary>
        /// Constructs a new tile material.
        /// </summary>
        /// <param name="s">Scene this should belong to.</param>
        public TileMaterial(Scene s)
            : base(s)
        {
            // The defaults are tiles 0.25 wide with joints 0.0125 wide, one twentieth of a tile,
            // no stagger and randomized colors. The base is white and the joint black.
            Name = "Tile";
            MatType = MaterialType.Tile;
            Step = 0.0f;
            Randomize = true;
            Scale = new Vec2(0.25f, 0.25f);
            Joint = new Vec2(0.0125f, 0.0125f);

            StandardMaterial m1 = new StandardMaterial(s);
            Vec3 white = new Vec3();
            white.x = white.y = white.z = 1.0f;
            m1.Color.RGB = white;
            this.FirstChild = m1;
            this.FirstChild.Name = "Base";
            StandardMaterial m2 = new StandardMaterial(s);
            white.x = white.y = white.z = 0.0f;
            m2.Color.RGB = white;
            this.SecondChild = m2;
            this.SecondChild.Name = "Joint";

            this.FirstChild.Parent = this;
            this.SecondChild.Parent = this;
        }

        /// <summary>
        /// Assigns the scene to this and its children.
        /// </summary>
        /// <param name="s">Scene this belongs to.</param>
        public override void SetScene(Scene s)
        {
            this.FirstChild.SetScene(s);
            this.SecondChild.SetScene(s);
            base.SetScene(s);
        }

        /// <summary>
        /// Generates an image of the base material.
        /// </summary>
        /// <param name="w">Returned image resolution (w x w)</param>
        /// <returns>The image.</returns>
        public override Bitmap GetThumbnail(int w = 50)
        {
            // The preview shows only the tile material and leaves out the joint.
            return FirstChild.GetThumbnail(w);
        }

        /// <summary>
        /// The tile size.
        /// </summary>
        public Vec2 Scale
        {
            get { return m_Scale; }
            set 
            {
                if (TryLockObject(10, 1) > 0)
                {
                    m_Scale = value;
                    SetDirty(WhatBits.Materials, false);
                    UnlockObject();
                }
            }
        }

        /// <summary>
        /// The joint mortar size.
        /// </summary>
        public Vec2 Joint
        {
            get { return m_Joint; }
            set 
            {
                if (TryLockObject(10, 1) > 0)
                {
                    m_Joint = value;
                    SetDirty(WhatBits.Materials, false);
                    UnlockObject();
                }
            }
        }

        /// <summary>
        /// The staggering step.
        /// </summary>
        public float Step
        {
            get { return m_Step; }
            set 
            {
                if (TryLockObject(10, 1) > 0)
                {
                    m_Step = value;
                    SetDirty(WhatBits.Materials, false);
                    UnlockObject();
                }
            }
        }

        /// <summary>
        /// Randomize colors true or false.
        /// </summary>
        public bool Randomize
        {
            get { return m_Randomize; }
            set 
            {
                if (TryLockObject(10, 1) > 0)
                {
                    m_Randomize = value;
                    SetDirty(WhatBits.Materials, false);
                    UnlockObject();
                }
            }
        }
        
        /// <summary>
        /// Loads an MivoVo 3 (XML) scene file myObj to this object.
        /// </summary>
        /// <param name="n">xml node</param>
        /// <returns>1 if successful, 0 otherwise.</returns>
        public override int Read(System.Xml.XmlNode n)
        {
            // These are direct field reads with no lock or dirty notice per value.
            SceneObject.ReadElement(n, "Step", ref m_Step);
            SceneObject.ReadElement(n, "Randomize", ref m_Randomize);
            SceneObject.ReadElement(n, "Scale", ref m_Scale);
            SceneObject.ReadElement(n, "Joint", ref m_Joint);
            base.Read(n);
            return 1;
        }

        /// <summary>
        /// Writes this to an MivoVo XML file.
        /// </summary>
        /// <param name="w">XmlWriter.</param>
        /// <returns>1 if successful, 0 otherwise.</returns>
        public override int Write(System.Xml.XmlWriter w)
        {
            w.WriteElementString("Step", System.Xml.XmlConvert.ToString(m_Step));
            w.WriteElementString("Randomize", m_Randomize.ToString().ToLowerInvariant());
            // Two-component values are written as two space-separated invariant numbers.
            w.WriteElementString("Scale", System.Xml.XmlConvert.ToString(Scale.x) + " " +
                System.Xml.XmlConvert.ToString(Scale.y));
            w.WriteElementString("Joint", System.Xml.XmlConvert.ToString(Joint.x) + " " +
                System.Xml.XmlConvert.ToString(Joint.y));
            base.Write(w);
            return 1;
        }
    }

    /// <summary>
    /// Represents a material which creates a solid texture between a first material on top of a second material.
    /// </summary>
    public class FractalMaterial :
        BinaryMaterial
    {
        SolidTextureType m_TextureType;
        Vec3 m_Scale;
        float m_Weight;
        float m_Turbulence;
        float m_Blur;

        /// <summary>
        /// Constructs a new texture material.
        /// </summary>
        /// <param name="s">Scene this should belong to.</param>
        public FractalMaterial(Scene s)
            : base(s)
        {
            // The defaults are a Sine texture, scale 0.1 on each axis, weight 0.2, blur 0.5 and
            // turbulence 2. The first child is white and the second black.
            Name = "Solid Texture";
            MatType = MaterialType.SolidTexture;
            TextureType = SolidTextureType.Sine;
            Scale = new Vec3(0.1f);
            Weight = 0.2f;
            Blur = 0.5f;
            Turbulence = 2.0f;

            StandardMaterial m1 = new StandardMaterial(s);
            Vec3 white = new Vec3();
            white.x = white.y = white.z = 1.0f;
            m1.Color.RGB = white;
            this.FirstChild = m1;
            this.FirstChild.Name = "First";
            StandardMaterial m2 = new StandardMaterial(s);
            white.x = white.y = white.z = 0.0f;
            m2.Color.RGB = white;
            this.SecondChild = m2;
            this.SecondChild.Name = "Second";

            this.FirstChild.Parent = this;
            this.SecondChild.Parent = this;
        }

        /// <summary>
        /// Assigns the scene to this and its children.
        /// </summary>
        /// <param name="s">Scene this belongs to.</param>
        public override void SetScene(Scene s)
        {
            // Both children receive the scene before this object does.
            this.FirstChild.SetScene(s);
            this.SecondChild.SetScene(s);
            base.SetScene(s);
        }

        /// <summary>
        /// Generates an image which blends the images of both children.
        /// </summary>
        /// <param name="w">Returned image resolution (w x w)</param>
        /// <returns>The image.</returns>
        public override Bitmap GetThumbnail(int w = 50)
        {
            // Weight is passed straight through as the mix factor. The default of 0.2 gives a mix
            // lying closer to one child than the other.
            return Utils.Lerp(FirstChild.GetThumbnail(w), SecondChild.GetThumbnail(w), Weight);
        }

        /// <summary>
        /// Texture type.
        /// </summary>
        public SolidTextureType TextureType
        {
            get { return m_TextureType; } 
            set 
            {
                if (TryLockObject(10, 1) > 0)
                {
                    m_TextureType = value;
                    SetDirty(WhatBits.Materials, false);
                    UnlockObject();
                }
            }
        }

        /// <summary>
        /// Texture scale.
        /// </summary>
        public Vec3 Scale
        {
            get { return m_Scale; }
            set
            {
                if (TryLockObject(10, 1) > 0)
                {
                    m_Scale = value;
                    SetDirty(WhatBits.Materials, false);
                    UnlockObject();
                }
            }
        }

        /// <summary>
        /// Weight coeffienct.
        /// </summary>
        public float Weight
        {
            get { return m_Weight; }
            set 
            {
                if (TryLockObject(10, 1) > 0)
                {
                    m_Weight = value;
                    SetDirty(WhatBits.Materials, false);
                    UnlockObject();
                }
            }
        }

        /// <summary>
        /// Texture turbulence.
        /// </summary>
        public float Turbulence
        {
            get { return m_Turbulence; }
            set 
            {
                if (TryLockObject(10, 1) > 0)
                {
                    m_Turbulence = value;
                    SetDirty(WhatBits.Materials, false);
                    UnlockObject();
                }
            }
        }

        /// <summary>
        /// Blur amount.
        /// </summary>
        public float Blur
        {
            get { return m_Blur; }
            set
            {
                if (TryLockObject(10, 1) > 0)
                {
                    m_Blur = value;
                    SetDirty(WhatBits.Materials, false);
                    UnlockObject();
                }
            }
        }

        /// <summary>
        /// Loads an MivoVo 3 (XML) scene file myObj to this object.
        /// </summary>
        /// <param name="n">xml node</param>
        /// <returns>1 if successful, 0 otherwise.</returns>
        public override int Read(System.Xml.XmlNode n)
        {
            string t = "";
            SceneObject.ReadElement(n, "SolidTextureType", ref t);
            // When the element is absent or names no known type, TryParse fails and its out
            // parameter gets the enum's default. That overwrites the Sine set in the constructor.
            // Case is ignored, so the names written by Write parse back.
            Enum.TryParse<SolidTextureType>(t, true, out m_TextureType);
            SceneObject.ReadElement(n, "Weight", ref m_Weight);
            SceneObject.ReadElement(n, "Scale", ref m_Scale);
            SceneObject.ReadElement(n, "Turbulence", ref m_Turbulence);
            SceneObject.ReadElement(n, "Blur", ref m_Blur);
            base.Read(n);
            return 1;
        }

        /// <summary>
        /// Writes this to an MivoVo XML file.
        /// </summary>
        /// <param name="w">XmlWriter.</param>
        /// <returns>1 if successful, 0 otherwise.</returns>
        public override int Write(System.Xml.XmlWriter w)
        {
            // The enum is written by its name, and Read parses it back without regard to case.
            w.WriteElementString ("SolidTextureType", TextureType.ToString());
            w.WriteElementString ("Weight", System.Xml.XmlConvert.ToString(m_Weight));
            // The three scale components are space-separated, mirroring the Scale read above.
            w.WriteElementString ("Scale", System.Xml.XmlConvert.ToString(Scale.x) + " " +
                System.Xml.XmlConvert.ToString(Scale.y) + " " + 
                System.Xml.XmlConvert.ToString(Scale.z));
            w.WriteElementString ("Turbulence", System.Xml.XmlConvert.ToString(m_Turbulence));
            w.WriteElementString ("Blur", System.Xml.XmlConvert.ToString(m_Blur));
            base.Write(w);
            return 1;
        }
    }

    /// <summary>
    /// This is the base for a material input that holds a plain value and may instead be driven by
    /// a texture map. Subclasses add the value and write it after the shared part.
    /// </summary>
    public abstract class ValueTex :
        SceneObject
    {
        private MaterialMap m_Texture;
        
        /// <summary>
        /// These bits are added to Materials whenever the map changes, so the map can also flag
        /// other kinds of change.
        /// </summary>
        public WhatBits extraBits;

        public ValueTex(Scene s, SceneObject owner)
            : base(s)
        {
            // The owner is held weakly, so a value object does not keep its material alive.
            this.m_Owner = new WeakReference(owner);
        }

        /// <summary>
        /// The material map.
        /// </summary>
        public MaterialMap MaterialMap
        {
            get { return m_Texture; }
            set
            {
                // Changing the map dirties the owner's materials plus any extra bits a caller set
                // in extraBits.
                Lock(0, 1);
                m_Texture = value;
                // The object is only materials dirty, if this is changing.
                SetDirty(WhatBits.Materials | this.extraBits, false);
                Unlock();
            }
        }

        /// <summary>
        /// Sets this dirty.
        /// </summary>
        /// <param name="b">Type of dirtiness.</param>
        /// <param name="ChangedOnly">Only notify of change.</param>
        public override void SetDirty(WhatBits b, bool ChangedOnly = false)
        {
            base.SetDirty(b, ChangedOnly);
        }
        /// <summary>
        /// Removes the texture map from the scene.
        /// </summary>
        /// <returns>1 if successful, 0 otherwise.</returns>
        public int RemoveTexture()
        {
            this.MaterialMap = null;
            return 1;
        }
        /// <summary>
        /// Inserts a texture map from a file.
        /// </summary>
        /// <param name="m">The material this should be attached to.</param>
        /// <param name="FullPath">The filename to use (path and extension).</param>
        /// <returns>1 if successful, 0 otherwise.</returns>
        public int AddTexture(Material m, String FullPath)
        {
            int retVal = 1;
            // The material is locked before this object, and the two are released in the reverse
            // order at the end.
            m.Lock(0, 1);

            Lock(0, 1);
            String file = System.IO.Path.GetFileName(FullPath);
            MaterialMap mtm = new MaterialMap(m_Scene);
            // The field is set directly rather than through the MaterialMap setter, so no dirty
            // notice is raised here. On failure it is reset to null and 0 is returned.
            m_Texture = mtm;
            // MivoVo 2 materials may appear multiple times.
            mtm.Texture = m.GetTexture(file, true);
            if (mtm.Texture == null)
            {
                // Doesn't exist, so create it.
                InternalBitmap map = InternalBitmap.Create(FullPath);
                if (map == null)
                {
                    retVal = 0;
                    m_Texture = null;
                }
                else
                {
                    mtm.Texture = new TextureMap(m_Scene, file);
                    mtm.Texture.Map = map;
                    mtm.Texture.FullPath = FullPath;
                    // If the material refuses the new texture, this value is left without a map
                    // and the call reports 0.
                    if (!m.AddTexture(mtm.Texture))
                    {
                        retVal = 0;
                        m_Texture = null;
					}
                }
            }
            Unlock();
            m.Unlock();
            return retVal;
        }

        /// <summary>
        /// Inserts a texture map built from bitmap data.
        /// </summary>
        /// <param name="m">The material.</param>
        /// <param name="FullPath">File path.</param>
        /// <param name="data">Bitmap data.</param>
        /// <param name="w">Width of data.</param>
        /// <param name="h">Height of data.</param>
        /// <returns>1 if successful, 0 othewise.</returns>
        public int AddTexture(Material m, String FullPath, byte []data, int w, int h)
        {
            int retVal = 1;
            m.Lock(0, 1);
        	Lock (0,1);
        	String file = System.IO.Path.GetFileName(FullPath);
            MaterialMap mtm = new MaterialMap(m_Scene);
        	m_Texture = mtm;
        	// MivoVo 2 materials may appear multiple times.
        	mtm.Texture = m.GetTexture (file, true);
            if (mtm.Texture == null)
            {
            	// Doesn't exist, so create it.
                InternalBitmap map = InternalBitmap.Create(data, w, h);
                if (map == null)
                {
                    retVal = 0;
                    m_Texture = null;
                }
                else
                {
                    mtm.Texture = new TextureMap(m_Scene, file);
                    mtm.Texture.Map = map;
                    mtm.Texture.FullPath = FullPath;
                    // If the material refuses the texture, the map is cleared and 0 is returned.
                    if (!m.AddTexture(mtm.Texture))
                    {
                        retVal = 0;
                        m_Texture = null;
					}
                }
            }
        	Unlock ();
            m.Unlock();
            return retVal;
        }

        /// <summary>
        /// Not supported; use Read(Material, XmlNode).
        /// </summary>
        /// <param name="n">xml node</param>
        /// <returns>Never returns.</returns>
        public override int Read(System.Xml.XmlNode n)
        {
            // A value needs the owning material to resolve its texture, so only the two-argument
            // overload is usable.
            throw new Exception("Not implemented.");
        }

        /// <summary>
        /// Read a material node.
        /// </summary>
        /// <param name="m">The material to add this to.</param>
        /// <param name="n">Node to read.</param>
        /// <returns>1 if successful, 0 otherwise.</returns>
        public virtual int Read(Material m, XmlNode n)
        {
            // The shared fields are read first, then the optional Texture child. When that child
            // is absent, the current map is kept.
            base.Read(n);
            XmlNode tm = n.SelectSingleNode("Texture");
            if (tm != null)
            {
                // The material is passed along so the map can be resolved against textures the
                // material already holds.
                MaterialMap = MivoVo.MaterialMap.Create(m_Scene, m, tm);
            }
            return 1;
        }

        /// <summary>
        /// Writes this to an MivoVo XML file.
        /// </summary>
        /// <param name="w">XmlWriter.</param>
        /// <returns>1 if successful, 0 otherwise.</returns>
        public override int Write(System.Xml.XmlWriter w)
        {
            // Write order is shared fields, then the optional Texture element, then whatever the
            // subclass appends (RGB or Value).
            base.Write(w);
            if (this.MaterialMap != null)
            {
                w.WriteStartElement("Texture");
                MaterialMap.Write(w);
                w.WriteEndElement();
            }
            return 1;
        }
    }

    /// <summary>
    /// This represents a generic color value specified as RGB. Items such as the Tint of the
    /// surface of a material can use this.
    /// </summary>
    public class ColorTex :
        ValueTex
    {
        Vec3 m_RGB;

		public IntPtr pInternal = IntPtr.Zero;

        public ColorTex(Scene s, SceneObject owner)
            : base(s, owner)
        {
            Lock(0, 1);
            // Simple default tint is a medium gray.
            m_RGB = new Vec3();
            m_RGB.x = 0.7f;
            m_RGB.y = 0.7f;
            m_RGB.z = 0.7f;

            Unlock();
        }

		/// <summary>
		/// This builds a color bound to material m and fills it from node n. Fields missing from
		/// the node keep the default gray.
		/// </summary>
		public static ColorTex Create(Scene s, Material m, System.Xml.XmlNode n)
		{
			ColorTex mm = new ColorTex(s, m);
			mm.Read (m, n);
			return mm;
		}

        /// <summary>
        /// Sets this dirty.
        /// </summary>
        /// <param name="b">Type of dirtiness.</param>
        /// <param name="ChangedOnly">Only notify of change.</param>
        public override void SetDirty(WhatBits b, bool ChangedOnly = false)
        {
            base.SetDirty(b, ChangedOnly);
        }

        /// <summary>
        /// RGB color.
        /// </summary>
        public Vec3 RGB
        {
            get { return m_RGB; }
            set
            {
                Lock(0, 1);
                m_RGB = value;
                SetDirty(WhatBits.Materials, false);
                UnlockObject();
                Unlock();
            }
        }

        /// <summary>
        /// Not supported; use Read(Material, XmlNode).
        /// </summary>
        /// <param name="n">xml node</param>
        /// <returns>Never returns.</returns>
        public override int Read(System.Xml.XmlNode n)
        {
            throw new Exception("Not implemented.");
        }

        /// <summary>
        /// Read a material node.
        /// </summary>
        /// <param name="m">The material to add this to.</param>
        /// <param name="n">Node to read.</param>
        /// <returns>1 if successful, 0 otherwise.</returns>
        public override int Read(Material m, XmlNode n)
        {
            base.Read(m, n);
            SceneObject.ReadElement(n, "RGB", ref m_RGB);
            return 1;
        }

        /// <summary>
        /// Writes this to an MivoVo XML file.
        /// </summary>
        /// <param name="w">XmlWriter.</param>
        /// <returns>1 if successful, 0 otherwise.</returns>
        public override int Write(System.Xml.XmlWriter w)
        {
            base.Write(w);
            // The three channels are written space-separated in invariant form, the same layout
            // read back through "RGB".
            w.WriteElementString("RGB", System.Xml.XmlConvert.ToString(RGB.x) + " " + 
                System.Xml.XmlConvert.ToString(RGB.y) + " " + 
                System.Xml.XmlConvert.ToString(RGB.z));
            return 1;
        }
    }

    /// <summary>
    /// This represents a generic scalar value. Items such as the Reflection of a surface can use this.
    /// </summary>
    public class ScalarTex :
        ValueTex
    {
        float m_Value;

        public ScalarTex(Scene s, SceneObject owner)
            : base(s, owner)
        {
        }

		/// <summary>
		/// This builds a scalar bound to material m and fills it from node n. A missing Value keeps
		/// the field's zero default.
		/// </summary>
		public static ScalarTex Create(Scene s, Material m, System.Xml.XmlNode n)
		{
			ScalarTex mm = new ScalarTex(s, m);
			mm.Read (m, n);
			return mm;
		}

        /// <summary>
        /// Value of this value. Read documentation as to what this represents and ranges.
        /// </summary>
        public float Value
        {
            get { return m_Value; }
            set 
            {
                // A value set while the lock cannot be taken is dropped without notice. Callers
                // cannot tell from the setter whether it applied.
                if (TryLockObject(10, 1) > 0)
                {
                    m_Value = value;
                    SetDirty(WhatBits.Materials, false);
                    UnlockObject();
                }
            }
        }

        /// <summary>
        /// Not supported; use Read(Material, XmlNode).
        /// </summary>
        /// <param name="n">xml node</param>
        /// <returns>Never returns.</returns>
        public override int Read(System.Xml.XmlNode n)
        {
            throw new Exception("Not implemented.");
        }

        /// <summary>
        /// Read a material node.
        /// </summary>
        /// <param name="m">The material to add this to.</param>
        /// <param name="n">Node to read.</param>
        /// <returns>1 if successful, 0 otherwise.</returns>
        public override int Read(Material m, XmlNode n)
        {
            base.Read(m, n);
            SceneObject.ReadElement(n, "Value", ref m_Value);
            return 1;
        }

        /// <summary>
        /// Writes this to an MivoVo XML file.
        /// </summary>
        /// <param name="w">XmlWriter.</param>
        /// <returns>1 if successful, 0 otherwise.</returns>
        public override int Write(System.Xml.XmlWriter w)
        {
            base.Write(w);
            // The value is written after the shared part and any Texture element.
            w.WriteElementString("Value", System.Xml.XmlConvert.ToString(Value));
            return 1;
        }
    }
    #endregion
}
