/*
 * Provides the base for all materials: type dispatch when creating one from a MaterialType, a
 * texture registry kept on the root of a parent chain, thumbnail rendering and XML serialization.
 * Composite materials form trees through Parent, and AddTexture and GetTexture always walk to the
 * top via Root, so every material in one tree shares a single name-to-texture table of weak
 * references. A composite's Read calls BeginRead to register TextureMap elements before its
 * children read, and EndRead afterward; Clone, CreateFromString and WriteToString wrap Write and
 * Read in a Material element carrying Name and Type.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;

namespace MivoVo
{
    public abstract class Material : SceneObject
    {
        private MaterialType m_MatType;
        private bool m_IsDecal = false;
        private bool m_IsPlant = false;

        private Material m_Parent = null;
        public IntPtr pInternal;
        public int m_Internal;
        /// <summary>
        /// String pairs passed to UserData.Read and UserData.Write alongside the material's own
        /// elements.
        /// </summary>
        public System.Collections.Generic.Dictionary<string, string> m_UserData = new System.Collections.Generic.Dictionary<string, string>();
        public string Name { get; set; }
        public object userObject { get; set; }
        public int userInt { get; set; }
        public Bitmap Thumbnail { get; set; }
        /// <summary>
        /// Name-to-texture registry; GetTexture consults only the root's table, and entries are
        /// weak references, so the registry alone does not keep a TextureMap alive. AddTextureI
        /// creates it on first use.
        /// </summary>
        public SceneDictionary<string, WeakReference> m_Textures = null;


        public Material(Scene s)
            : base(s)
        {
            PreviewerScale = 1.0f;
        }


        /// <summary>
        /// Blended, Coated, SolidTexture and Tile go to BinaryMaterial.Create; every other value,
        /// including unknown ones, goes to ElementalMaterial.Create, which falls back to
        /// StandardMaterial.
        /// </summary>
        public static Material Create(Scene s, MaterialType type, string name)
        {
            Material mat;

            // Composite types
            if (type == MaterialType.Blended
                || type == MaterialType.Coated
                || type == MaterialType.SolidTexture
                || type == MaterialType.Tile)
            {
                mat = BinaryMaterial.Create(s, type, name);
            }
            else
            {
                mat = ElementalMaterial.Create(s, type, name);
            }

            return mat;
        }

        /// <summary>
        /// Copies by serializing to an in-memory XML document and reading it back into a new
        /// material of the same type on the same scene, so only what Write emits and Read accepts
        /// survives. The copy is marked unchanged. Any exception during the round trip yields a
        /// fresh StandardMaterial with no scene rather than propagating.
        /// </summary>
        public static Material Clone(Material m)
        {
            try
            {
                System.IO.MemoryStream s = new System.IO.MemoryStream();
                System.Xml.XmlWriter w = System.Xml.XmlWriter.Create(s);
                w.WriteStartElement("Material");
                w.WriteAttributeString("Name", m.Name);
                w.WriteAttributeString("Type", m.MatType.ToString());
                m.Write(w);
                w.WriteEndElement();
                w.Flush();

                // The stream must be rewound after flushing, or the load would start at the end
                // and find no content.
                s.Position = 0;
                XmlDocument doc = new XmlDocument();
                doc.Load(s);
                XmlNode n = doc.SelectSingleNode("Material");

                MaterialType type = MaterialType.Standard;
                string name = "";
                System.Enum.TryParse<MaterialType>(n.Attributes["Type"].Value, true, out type);
                name = n.Attributes["Name"].Value;

                Material newMat = Material.Create(m.m_Scene, type, name);
                newMat.Read(n);
                newMat.Changed = false;
                return newMat;
            }
            catch
            {
                Material mat = new StandardMaterial(null);
                return mat;
            }
        }

        /// <summary>
        /// A stored thumbnail is resized to w; without one a plain mid-grey w by w square is drawn,
        /// for example 50 by 50 pixels of RGB 120, 120, 120.
        /// </summary>
        public virtual Bitmap GetThumbnail(int w = 50)
        {
            if (Thumbnail != null)
            {
                return Utils.ResizeImage(Thumbnail, w);
            }
            else
            {
                Bitmap bmp = new Bitmap(w, w);
                Graphics g = Graphics.FromImage(bmp);
                SolidBrush sb = new SolidBrush(Color.FromArgb(255, 120, 120, 120));
                g.FillRectangle(sb, 0, 0, w, w);
                sb.Dispose();
                g.Dispose();
                return bmp;
            }
        }

        public virtual bool IsDisplaced()
        {
            return false;
        }

        public virtual bool HasIlluminant()
        {
            return false;
        }

        /// <summary>
        /// Builds a preview in layers on one bitmap: a flat or hatched base color, the color
        /// texture map on top, an alpha mask taken from the opacity map, and finally a reflection
        /// overlay. Each texture layer is wrapped in its own try, so a failure there keeps the
        /// layers already drawn and the thumbnail is still returned.
        /// </summary>
        internal Bitmap GetThumbnail(ColorTex col, float reflection = 0, float ior = 1.0f, int w = 50, ValueTex opacity = null)
        {
            if (Thumbnail != null)
            {
                return Utils.ResizeImage(Thumbnail, w);
            }
            else
            {
                Bitmap bmp = new Bitmap(w, w);
                Graphics g = Graphics.FromImage(bmp);

                Brush b;
                Vec3 c = col.RGB;
                // An ior of exactly 1.0 means a solid fill; channels are rounded and clamped, so
                // 0.5 becomes (int)(127.5 + 0.5) = 128 and anything above 1.0 ends at 255.
                if (ior == 1.0f)
                {
                    b = new SolidBrush(Color.FromArgb(255, Math.Min(255, (int)(c[0] * 255.0f + 0.5f)), Math.Min(255, (int)(c[1] * 255.0f + 0.5f)), Math.Min(255, (int)(c[2] * 255.0f + 0.5f))));
                }
                else
                {
                    // Refractive
                    HatchStyle hatchstyle = HatchStyle.Percent90;
                    // Higher ior gives a sparser hatch: 2.5 picks Percent50, 1.5 picks Percent80,
                    // and values up to 1.4 other than exactly 1.0 keep Percent90. Channels here
                    // are capped at 245 instead of 255.
                    if (ior > 2.0f)
                    {
                        hatchstyle = HatchStyle.Percent50;
                    }
                    else if (ior > 1.8f)
                    {
                        hatchstyle = HatchStyle.Percent60;
                    }
                    else if (ior > 1.6f)
                    {
                        hatchstyle = HatchStyle.Percent70;
                    }
                    else if (ior > 1.4f)
                    {
                        hatchstyle = HatchStyle.Percent80;
                    }
                    b = new System.Drawing.Drawing2D.HatchBrush(hatchstyle, Color.FromArgb(255, Math.Min(245, (int)(col.RGB[0] * 255.0f + 0.5f)), Math.Min(245, (int)(col.RGB[1] * 255.0f + 0.5f)), Math.Min(245, (int)(col.RGB[2] * 255.0f + 0.5f))));
                }
                g.FillRectangle(b, 0, 0, w, w);

                if (col.MaterialMap != null && col.MaterialMap.Texture != null)
                {
                    try
                    {
                        Bitmap tex = col.MaterialMap.Texture.Map.ToBitmap();
                        g.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;
                        g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;

                        ColorMatrix cm = new ColorMatrix();
                        // Matrix33 scales alpha, so a map Strength of 0.5 draws the texture at
                        // half opacity over the base color.
                        cm.Matrix33 = col.MaterialMap.Strength;
                        ImageAttributes iA = new ImageAttributes();
                        iA.SetColorMatrix(cm);

                        // Fits the texture inside the square while keeping its shape: with w 50, a
                        // 200 by 100 texture has aspect 2, so th is 25, ty is 12 and it spans the
                        // full width; a 100 by 200 one gets tw 25 centred at tx 12.
                        float aspect = (float)tex.Width / tex.Height;
                        int tw, th, tx, ty;
                        if (aspect <= 1.0f)
                        {
                            tw = (int)(aspect * bmp.Width);
                            tx = (w - tw) / 2;
                            th = bmp.Height;
                            ty = 0;
                        }
                        else
                        {
                            th = (int)(bmp.Height / aspect);
                            ty = (w - th) / 2;
                            tw = bmp.Width;
                            tx = 0;
                        }
                        Rectangle r = new Rectangle(tx, ty, tw, th);
                        g.DrawImage(tex, r, 0, 0, tex.Width, tex.Height, GraphicsUnit.Pixel, iA);
                    }
                    catch { }
                }

                if (opacity != null && opacity.MaterialMap != null && opacity.MaterialMap.Texture != null)
                {
                    try
                    {
                        // The opacity map is drawn into a separate mask of the same size using the
                        // same centring, and the mask's pixels then drive the alpha of the
                        // thumbnail.
                        Bitmap omask = new Bitmap(w, w);
                        Graphics g2 = Graphics.FromImage(omask);

                        Bitmap tex = opacity.MaterialMap.Texture.Map.ToBitmap();
                        g2.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;
                        g2.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                        g2.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
                        float aspect = (float)tex.Width / tex.Height;
                        int tw, th, tx, ty;
                        if (aspect <= 1.0f)
                        {
                            tw = (int)(aspect * omask.Width);
                            tx = (w - tw) / 2;
                            th = omask.Height;
                            ty = 0;
                        }
                        else
                        {
                            th = (int)(omask.Height / aspect);
                            ty = (w - th) / 2;
                            tw = omask.Width;
                            tx = 0;
                        }
                        Rectangle r = new Rectangle(tx, ty, tw, th);
                        g2.DrawImage(tex, r, 0, 0, tex.Width, tex.Height, GraphicsUnit.Pixel);

                        for (int i = 0; i < w; i++)
                        {
                            for (int j = 0; j < w; j++)
                            {
                                System.Drawing.Color c1 = bmp.GetPixel(j, i);
                                System.Drawing.Color c2 = omask.GetPixel(j, i);
                                // Transparency channel from Data as opposed to Fraction
                                int x;
                                // With Data usage the mask's own alpha is used; otherwise the
                                // brightest of R, G and B becomes the alpha, so a mask pixel of
                                // (200, 40, 90) gives alpha 200.
                                if (opacity.MaterialMap.AlphaUsage == AlphaUsageType.Data)
                                {
                                    x = c2.A;
                                }
                                else
                                {
                                    x = Math.Max(c2.R, Math.Max(c2.G, c2.B));
                                }
                                // Areas of the mask that the texture did not cover stay
                                // transparent black, so those thumbnail pixels become fully
                                // transparent.
                                bmp.SetPixel(j, i, Color.FromArgb(x, c1.R, c1.G, c1.B));
                            }
                        }
                    }
                    catch { }
                }

                // Paint a flag for reflective
                if (reflection > 0.0f)
                {
                    try
                    {
                        Bitmap reflBmp = MivoVo.Properties.Resources.reflections;
                        g.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;
                        g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;

                        ColorMatrix cm = new ColorMatrix();
                        // The overlay from the embedded resource fades with reflection: 0.5 gives
                        // an alpha scale of 0.45, and 1.0 gives 0.9. It is drawn after the opacity
                        // mask, onto the already masked bitmap.
                        cm.Matrix33 = 0.9f * reflection;
                        ImageAttributes iA = new ImageAttributes();
                        iA.SetColorMatrix(cm);

                        Rectangle r = new Rectangle(0, 0, bmp.Width, bmp.Height);
                        g.DrawImage(reflBmp, r, 0, 0, reflBmp.Width, reflBmp.Height, GraphicsUnit.Pixel, iA);
                    }
                    catch { }
                }

                return bmp;
            }
        }

        public bool IsChild()
        {
            return (Parent != null);
        }

        public bool IsCompound()
        {
            return this is BinaryMaterial;
        }

        /// <summary>
        /// Walks Parent links recursively to the top; the links must not form a cycle, or this
        /// recurses without end.
        /// </summary>
        public Material Root()
        {
            if (Parent == null)
                return this;
            else
                return Parent.Root();
        }

        public bool AddTexture(TextureMap m)
        {
            // Textures without a usable name are refused, since the name is the registry key.
            if (m == null || m.Name == null || m.Name == "")
                return false;

            return AddTextureI(m);
        }

        /// <summary>
        /// Always stores on the root, under the root's lock, creating its table on first use. A map
        /// whose name is already present replaces the old entry, so the last registration for a
        /// name wins; any exception returns false.
        /// </summary>
        private bool AddTextureI(TextureMap m)
        {
            try
            {
                Material r = Root();
                r.Lock();
                if (r.m_Textures == null)
                {
                    r.m_Textures = new SceneDictionary<string, WeakReference>(m_Scene, WhatBits.Materials | WhatBits.Textures);
                }
                if (r.m_Textures.ContainsKey(m.Name))
                {
                    r.m_Textures.Remove(m.Name);
                }
                r.m_Textures.Add(m.Name, new WeakReference(m));
                r.Unlock();
                return true;
            }
            catch
            {
                return false;
            }
        }

        public TextureMap GetTexture(string k, bool bRemoveDead = true)
        {
            return GetTextureI(k, bRemoveDead);
        }

        /// <summary>
        /// Looks up by name on the root. With bRemoveDead, an entry whose texture has been
        /// collected is deleted and null returned; without it the entry stays and its null Target
        /// is returned, so callers get null either way for a dead map.
        /// </summary>
        private TextureMap GetTextureI(string k, bool bRemoveDead = true)
        {
            Material r = Root();
            if (r.m_Textures == null)
                return null;

            WeakReference r1;
            r.m_Textures.TryGetValue(k, out r1);
            if (r1 == null)
                return null;

            if (bRemoveDead && !r1.IsAlive)
            {
                r.m_Textures.Remove(k);
                return null;
            }
            return r1.Target as TextureMap;
        }

        /// <summary>
        /// Moves this material's own live entries into the root's table through AddTexture, then
        /// empties the local table, dead entries included; on the root itself nothing happens,
        /// since its table already is the shared one.
        /// </summary>
        public void PushTexturesToRoot()
        {
            if (Root() == this)
                return;

            if (m_Textures != null)
            {
                foreach (KeyValuePair<string, WeakReference> kvp in m_Textures)
                {
                    if (kvp.Value.IsAlive)
                    {
                        AddTexture((TextureMap)kvp.Value.Target);
                    }
                }
                m_Textures.Clear();
            }
        }

        /// <summary>
        /// Re-registers each live entry of an old root's table on newMat's root; the old keys are
        /// not reused, as AddTexture files each map under its own Name.
        /// </summary>
        public static void GetTexturesFromOldRoot(Material newMat, SceneDictionary<string, WeakReference> Textures)
        {
            if (Textures != null)
            {
                foreach (KeyValuePair<string, WeakReference> kvp in Textures)
                {
                    if (kvp.Value.IsAlive)
                    {
                        newMat.AddTexture((TextureMap)kvp.Value.Target);
                    }
                }
            }
        }

        /// <summary>
        /// Checks only this material's own table, which AddTexture fills on the root, so a child
        /// normally reports false even when its tree holds textures.
        /// </summary>
        public virtual bool IsTextured()
        {
            if (m_Textures == null)
            {
                return false;
            }
            else
            {
                return (m_Textures.Count > 0);
            }
        }

        public override void SetDirty(WhatBits b = WhatBits.Materials, bool ChangedOnly = false)
        {
            base.SetDirty(b, ChangedOnly);
        }

        public override void SetScene(Scene s)
        {
            base.SetScene(s);
        }

        // Main properties
        public MaterialType MatType
        {
            // Settable only from Material and its subclasses; Write and Clone emit it as the Type
            // attribute that Create later dispatches on.
            get { return m_MatType; }
            protected set
            {
                if (TryLockObject() > 0)
                {
                    m_MatType = value;
                    SetDirty(WhatBits.Materials);
                    base.UnlockObject();
                }
            }
        }

        public bool IsDecal
        {
            get { return m_IsDecal; }
            set
            {
                if (TryLockObject() > 0)
                {
                    m_IsDecal = value;
                    SetDirty(WhatBits.Materials);
                    base.UnlockObject();
                }
            }
        }

        public bool IsPlant
        {
            get { return m_IsPlant; }
            set
            {
                if (TryLockObject() > 0)
                {
                    m_IsPlant = value;
                    SetDirty(WhatBits.Materials);
                    base.UnlockObject();
                }
            }
        }

        /// <summary>
        /// Changing Parent changes which table AddTexture and GetTexture use, as both go through
        /// Root.
        /// </summary>
        public Material Parent
        {
            get { return m_Parent; }
            set
            {
                if (TryLockObject() > 0)
                {
                    m_Parent = value;
                    SetDirty(WhatBits.Materials);
                    base.UnlockObject();
                }
            }
        }

        private float m_PreviewerScale;
        public float PreviewerScale
        {
            get { return m_PreviewerScale; }
            set
            {
                if (TryLockObject() > 0)
                {
                    m_PreviewerScale = value;
                    SetDirty(WhatBits.Materials);
                    base.UnlockObject();
                }
            }
        }

        private bool m_PreviewerFloor;
        public bool PreviewerFloor
        {
            get { return m_PreviewerFloor; }
            set
            {
                if (TryLockObject() > 0)
                {
                    m_PreviewerFloor = value;
                    SetDirty(WhatBits.Materials);
                    base.UnlockObject();
                }
            }
        }

        /// <summary>
        /// Color is available for any elemental material and Opacity only for Standard and Metallic
        /// ones; composite materials, other components and any null link in the Color or Opacity
        /// chain return null, the last through the catch.
        /// </summary>
        public Bitmap GetTextureMap(TextureComponent c)
        {
            ElementalMaterial m = this as ElementalMaterial;
            if (m != null)
            {
                try
                {
                    switch (c)
                    {
                        case TextureComponent.Color:
                            return m.Color.MaterialMap.Texture.Map.ToBitmap();
                        case TextureComponent.Opacity:
                            StandardMaterial m1 = this as StandardMaterial;
                            if (m1 != null)
                            {
                                return m1.Opacity.MaterialMap.Texture.Map.ToBitmap();
                            }
                            MetallicMaterial m2 = this as MetallicMaterial;
                            if (m2 != null)
                            {
                                return m2.Opacity.MaterialMap.Texture.Map.ToBitmap();
                            }
                            break;
                        default:
                            break;
                    }
                    return null;
                }
                catch
                {
                    return null;
                }
            }
            else
            {
                return null;
            }
        }

        // Serialization

        public virtual void BeginRead(XmlNode c)
        {
            // Runs once per read: while m_TempTextures is set, later calls return at once. Each
            // TextureMap element with attributes is created and registered through AddTexture,
            // which files it on the root; an element that fails, for example one without a Name
            // attribute, is skipped.
            if (m_TempTextures != null)
                return;
            m_TempTextures = new System.Collections.Generic.Dictionary<string, TextureMap>();
            foreach (XmlNode n in c.SelectNodes("TextureMap"))
            {
                if (n.Attributes.Count > 0)
                {
                    try
                    {
                        string key = n.Attributes["Name"].Value;
                        TextureMap m = TextureMap.Create(m_Scene, key, n);
                        AddTexture(m);
                        m_TempTextures.Add(key, m);
                    }
                    catch
                    {
                    }
                }
            }
        }

        public virtual void EndRead()
        {
            // Clearing the table re-arms BeginRead for the next read.
            m_TempTextures = null;
        }

        System.Collections.Generic.Dictionary<string, TextureMap> m_TempTextures = null;

        public override int Read(XmlNode n)
        {
            base.Read(n);

            XmlNode node = null;
            ReadElement(n, "IsDecal", ref m_IsDecal);
            ReadElement(n, "IsPlant", ref m_IsPlant);
            ReadElement(n, "PreviewerScale", ref m_PreviewerScale);
            ReadElement(n, "PreviewerFloor", ref m_PreviewerFloor);

            // Only a root reads its thumbnail, mirroring Write; this relies on Parent having been
            // set before Read, as BinaryMaterial.Read does for its children.
            if (IsChild() == false)
            {
                node = n.SelectSingleNode("Thumbnail");
                if (node != null)
                {
                    Thumbnail = Utils.BitmapIn(node.InnerText);
                }
            }

            UserData.Read(n, m_UserData);

            return 1;
        }

        public override int Write(XmlWriter w)
        {
            base.Write(w);

            // Writes every live entry of this material's own table under its registry key; since
            // AddTexture files on the root, these elements normally come from the root only.
            if (m_Textures != null)
            {
                foreach (KeyValuePair<string, WeakReference> kvp in m_Textures)
                {
                    if (kvp.Value.IsAlive)
                    {
                        TextureMap m = (TextureMap)kvp.Value.Target;
                        if (m != null)
                        {
                            w.WriteStartElement("TextureMap");
                            w.WriteAttributeString("Name", kvp.Key);
                            m.Write(w);
                            w.WriteEndElement();
                        }
                    }
                }
            }

            // Booleans are lower-cased to match XML's true/false spelling, and the float goes
            // through XmlConvert so the output does not depend on the current culture.
            w.WriteElementString("IsDecal", IsDecal.ToString().ToLowerInvariant());
            w.WriteElementString("IsPlant", IsPlant.ToString().ToLowerInvariant());
            w.WriteElementString("PreviewerScale", XmlConvert.ToString(PreviewerScale));
            w.WriteElementString("PreviewerFloor", PreviewerFloor.ToString().ToLowerInvariant());

            if (IsChild() == false && Thumbnail != null)
            {
                w.WriteElementString("Thumbnail", Utils.BitmapOut(Thumbnail, ImageFormat.Jpeg));
            }

            UserData.Write(w, m_UserData);

            return 1;
        }

        /// <summary>
        /// Parses a Material element whose Type and Name attributes are both optional, defaulting
        /// to Standard and an empty name; sc may be null. Malformed XML, a missing root element or
        /// any failure while reading returns null.
        /// </summary>
        public static Material CreateFromString(string s, Scene sc = null)
        {
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.LoadXml(s);
                XmlNode n = doc.SelectSingleNode("Material");

                MaterialType type = MaterialType.Standard;
                string name = "";
                if (n.Attributes.Count > 0)
                {
                    XmlAttribute a = n.Attributes["Type"];
                    if (a != null)
                    {
                        System.Enum.TryParse<MaterialType>(a.Value, true, out type);
                    }
                    a = n.Attributes["Name"];
                    if (a != null)
                    {
                        name = a.Value;
                    }
                }

                Material newMat = Material.Create(sc, type, name);
                newMat.Read(n);
                return newMat;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Produces the same wrapper that CreateFromString expects; the writer is disposed before
        /// the builder is read so all output is flushed into it, and any exception returns null.
        /// </summary>
        public string WriteToString()
        {
            try
            {
                System.Text.StringBuilder sb = new System.Text.StringBuilder();
                using (System.Xml.XmlWriter w = System.Xml.XmlWriter.Create(sb))
                {
                    w.WriteStartElement("Material");
                    w.WriteAttributeString("Type", MatType.ToString());
                    w.WriteAttributeString("Name", Name);
                    Write(w);
                    w.WriteEndElement();
                }
                return sb.ToString();
            }
            catch
            {
                return null;
            }
        }
    }
}
