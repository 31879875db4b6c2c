/*
 * Describes how one texture is applied to a material (strength, tiling, alpha usage, mapping
 * channel and rotation) and moves those settings to and from XML. Every property setter stores its
 * value only when TryLockObject returns a positive count, and calls SetDirty before the store; XML
 * reads instead write the backing fields directly. There are two serialized forms. Read/Write
 * refer to the texture by name and resolve it through the owning Material, while
 * ReadInPlace/WriteInPlace carry the texture data inline. BumpMap and DisplacementMap add their
 * own elements by overriding the node-level Read and Write, which Read(Material, XmlNode) reaches
 * through its virtual Read(n) call.
 */
using System;
using System.Linq;
using System.IO;

using System.Xml;

using System.Drawing.Drawing2D;

namespace MivoVo
{
    public class MaterialMap : SceneObject
    {
        private TextureMap m_Texture;
        private float m_Strength;
        private float m_TileWidth;
        private float m_TileHeight;
        private AlphaUsageType m_AlphaUsage;
        private int m_MappingChannel;
        private float m_Rotation;
        /// <summary>
        /// Defaults go through the locking setters, so each one also marks the new map dirty;
        /// Rotation is left at 0.
        /// </summary>
        public MaterialMap(Scene s) : base(s)
        {
            AlphaUsage = AlphaUsageType.Mask;
            Strength = 1;
            TileWidth = 1;
            TileHeight = 1;
            MappingChannel = 1;
        }
        /// <summary>
        /// Builds a map and fills it from n, resolving the texture against m's texture list.
        /// </summary>
        public static MaterialMap Create(Scene s, Material m, XmlNode n)
        {
            MaterialMap ret = new MaterialMap(s);
            ret.Read(m, n);
            return ret;
        }
        /// <summary>
        /// The texture is shared by reference, not duplicated.
        /// </summary>
        public void Copy(MaterialMap dest)
        {
            // Each assignment goes through dest's setters, so every field set takes dest's lock
            // and marks dest dirty; a field whose lock attempt fails keeps dest's old value.
            dest.AlphaUsage = AlphaUsage;
            dest.Strength = Strength;
            dest.TileWidth = TileWidth;
            dest.TileHeight = TileHeight;
            dest.Texture = Texture;
            dest.MappingChannel = MappingChannel;
            dest.Rotation = Rotation;
        }

        /// <summary>
        /// Makes a new map in the same scene with the same settings via Copy; its texture is still
        /// shared with this one.
        /// </summary>
        public MaterialMap Clone()
        {
            MaterialMap l = new MaterialMap(m_Scene);
            Copy(l);
            return l;
        }
        /// <summary>
        /// Only changes the default flags to Materials; the work is done by the base class.
        /// </summary>
        public override void SetDirty(WhatBits b = WhatBits.Materials, bool ChangedOnly = false)
        {
            base.SetDirty(b, ChangedOnly);
        }
        public TextureMap Texture
        {
            get { return m_Texture; }
            set
            {
                // Pattern shared by every setter here: the value is stored only if the lock is
                // taken (positive result), SetDirty runs before the store, and the lock is
                // released after; if TryLockObject returns 0 or less the assignment is dropped
                // without notice.
                if (TryLockObject() > 0)
                {
                    SetDirty();
                    m_Texture = value;
                    UnlockObject();
                }
            }
        }
        public float Strength {
            get { return m_Strength; }
            set
            {
                if (TryLockObject() > 0)
                {
                    SetDirty();
                    m_Strength = value;
                    UnlockObject();
                }
            }
        }
        public float TileWidth
        {
            get { return m_TileWidth; }
            set {
                if (TryLockObject() > 0)
                {
                    SetDirty();
                    m_TileWidth = value;
                    UnlockObject();
                }
            }
        }
        public float TileHeight
        {
            get { return m_TileHeight; }
            set {
                if (TryLockObject() > 0)
                {
                    SetDirty();
                    m_TileHeight = value;
                    UnlockObject();
                }
            }
        }
        public AlphaUsageType AlphaUsage
        {
            get { return m_AlphaUsage; }
            set {
                if (TryLockObject() > 0)
                {
                    SetDirty();
                    m_AlphaUsage = value;
                    UnlockObject();
                }
            }
        }
        public int MappingChannel
        {
            get { return m_MappingChannel; }
            set {
                if (TryLockObject() > 0)
                {
                    SetDirty();
                    m_MappingChannel = value;
                    UnlockObject();
                }
            }
        }
        public float Rotation
        {
            get { return m_Rotation; }
            set {
                if (TryLockObject() > 0)
                {
                    SetDirty();
                    m_Rotation = value;
                    UnlockObject();
                }
            }
        }
        /// <summary>
        /// Reads the base data through the virtual Read(n), so a BumpMap or DisplacementMap reads
        /// its extra elements first; then resolves the texture and finally loads the scalar
        /// settings. Always returns 1, even when no texture is found.
        /// </summary>
        public int Read(Material m, XmlNode n)
        {
            Read(n);

            // Current form: the "Texture" element's text is looked up by name in m, and the
            // fallback chain below is not tried in this branch whatever that lookup yields.
            XmlNode tn = n.SelectSingleNode("Texture");
            if (tn != null)
            {
                Texture = m.GetTexture(tn.InnerText);
            }
            else // OLD WAY!!!
            {
                // Legacy form: "MapName" may hold a full path; only its file name is used for the
                // lookup in m, while the full string is kept in texture for the cache lookup and
                // FullPath.
                tn = n.SelectSingleNode("MapName");
                // A node with neither "Texture" nor "MapName" names no file, and its map is read
                // with no texture.
                string texture = tn != null ? tn.InnerText : "";

                if (tn != null)
                {
                    Texture = m.GetTexture(Path.GetFileName(texture));
                }
                // Either way, we might need to load the texture from an embedded file
                if (Texture == null)
                {
                    // Reached only when the name lookup found nothing: a bitmap is built from
                    // inline data, else from the scene cache, else from the file itself, in that
                    // order.
                    InternalBitmap bm;
                    XmlNode en = n.SelectSingleNode("Embed");
                    if (en != null)
                    {
                        // OK, get it from the embedded data
                        bm = InternalBitmap.FromNativeBitmap(Utils.BitmapIn(en.InnerText)); // Auto resize here
                    }
                    else // No Embedded data, find it on disk, by one means or another
                    {
                        // Try the shared texture cache, when there is a scene that holds it
                        bm = m_Scene?.GetTextureMap(texture)?.Map;
                        if (bm == null)
                        {
                            // No luck there - try loading it at its original path
                            try
                            {
                                // When no "MapName" node exists tn is null, so this throws and the
                                // empty catch leaves bm null; a missing or unreadable file ends
                                // the same way.
                                bm = InternalBitmap.Create(tn.InnerText);
                            }
                            catch { }
                        }

                    }
                    // If we've got there, we have an internal bitmap, so stick a texture on it.
                    if (bm != null)
                    {
                        // The new texture is named by file name only (e.g. "maps/wood.png" gives
                        // "wood.png"), matching the GetTexture lookup above, and keeps the full
                        // string as FullPath.
                        TextureMap tex = new TextureMap(m_Scene, Path.GetFileName(texture))
                        {
                            FullPath = texture,
                            Map = bm
                        };
                        // Texture is set only if the material accepts the new entry; otherwise the
                        // bitmap is dropped and the map stays without a texture.
                        if (m.AddTexture(tex))
                            Texture = tex;
                    }
                }

            }
            // Scalars are read straight into the fields by ref, bypassing the setters, so reading
            // takes no lock and does not call SetDirty.
            ReadElement(n, "Strength", ref m_Strength);
            ReadElement(n, "TileWidth", ref m_TileWidth);
            ReadElement(n, "TileHeight", ref m_TileHeight);
            ReadElement(n, "AlphaUsage", ref m_AlphaUsage);
            ReadElement(n, "MappingChannel", ref m_MappingChannel);
            ReadElement(n, "Rotation", ref m_Rotation);
            return 1;
        }
        /// <summary>
        /// Writes only the texture's name, which Read resolves back through the material's texture
        /// list; Texture must be set before calling, as Texture.Name is read directly.
        /// </summary>
        public override int Write(XmlWriter w)
        {
            base.Write(w);
            w.WriteElementString("Texture", Texture.Name);
            w.WriteElementString("Strength", XmlConvert.ToString(Strength));
            w.WriteElementString("TileWidth", XmlConvert.ToString(TileWidth));
            w.WriteElementString("TileHeight", XmlConvert.ToString(TileHeight));
            w.WriteElementString("AlphaUsage", AlphaUsage.ToString());
            w.WriteElementString("MappingChannel", XmlConvert.ToString(MappingChannel));
            w.WriteElementString("Rotation", XmlConvert.ToString(Rotation));
            return 1;
        }
        /// <summary>
        /// Reads a self-contained map whose texture data is stored inline; returns 0 as soon as the
        /// "Texture" or "TextureMap" element is missing or the texture fails to read.
        /// </summary>
        public int ReadInPlace(XmlNode n)
        {
            // Calls SceneObject's Read non-virtually, so subclass elements such as a BumpMap's
            // Type are not read here, matching WriteInPlace.
            base.Read(n);

            XmlNode tn = n.SelectSingleNode("Texture");
            if (tn == null) return 0;
            // A fresh TextureMap is made from the name alone and is not added to any material; its
            // data comes from the "TextureMap" element read next.
            Texture = new TextureMap(m_Scene, tn.InnerText);
            // Texture can be null here only when the setter could not take the lock.
            if (Texture == null) return 0;

            tn = n.SelectSingleNode("TextureMap");
            if (tn == null) return 0;
            // A texture that fails to read stays assigned, and 0 is returned before any scalar is
            // read.
            if (Texture.Read(tn) <= 0) return 0;

            ReadElement(n, "Strength", ref m_Strength);
            ReadElement(n, "TileWidth", ref m_TileWidth);
            ReadElement(n, "TileHeight", ref m_TileHeight);
            ReadElement(n, "AlphaUsage", ref m_AlphaUsage);
            ReadElement(n, "MappingChannel", ref m_MappingChannel);
            ReadElement(n, "Rotation", ref m_Rotation);
            return 1;
        }
        /// <summary>
        /// Writes the texture inline so ReadInPlace can rebuild it without the material's texture
        /// list.
        /// </summary>
        public int WriteInPlace(XmlWriter w)
        {
            // Non-virtual base call, mirroring ReadInPlace, so subclass elements are not written.
            base.Write(w);
            // With no texture both texture elements are omitted, and ReadInPlace returns 0 for
            // such output because it requires "Texture".
            if (Texture != null)
            {
                w.WriteElementString("Texture", Texture.Name);
                w.WriteStartElement("TextureMap");
                w.WriteAttributeString("Name", Texture.Name);
                Texture.Write(w);
                w.WriteEndElement(); // TextureMap
            }
            w.WriteElementString("Strength", XmlConvert.ToString(Strength));
            w.WriteElementString("TileWidth", XmlConvert.ToString(TileWidth));
            w.WriteElementString("TileHeight", XmlConvert.ToString(TileHeight));
            w.WriteElementString("AlphaUsage", AlphaUsage.ToString());
            w.WriteElementString("MappingChannel", XmlConvert.ToString(MappingChannel));
            w.WriteElementString("Rotation", XmlConvert.ToString(Rotation));
            return 1;
        }
    }
	/// <summary>
	/// Adds a bump map type, stored as a "Type" element ahead of the shared map elements.
	/// </summary>
	public class BumpMap : MaterialMap
	{
	    BumpMapType m_MapType;

		public BumpMap(Scene s) : base(s) { m_Scene = s; }

        public static BumpMap Create(Scene s, Material m, XmlNode n)
        {
            BumpMap ret = new BumpMap(s);
            ret.Read(m, n);
            return ret;
        }
        public BumpMapType MapType
        {
            get { return m_MapType; }
            set
            {
                if (TryLockObject() > 0)
                {
                    SetDirty();
                    m_MapType = value;
                    UnlockObject();
                }
            }
        }
        /// <summary>
        /// Type is written before everything from MaterialMap.Write, including the base SceneObject
        /// data.
        /// </summary>
        public override int Write(XmlWriter w)
        {
            w.WriteElementString("Type", MapType.ToString());
            return base.Write(w);
        }
        /// <summary>
        /// Reached from MaterialMap.Read(Material, XmlNode) through its virtual Read(n) call, so
        /// Type is read before the base data; ReadInPlace bypasses this override.
        /// </summary>
        public override int Read(XmlNode n)
        {
            ReadElement(n, "Type", ref m_MapType);
            return base.Read(n);
        }

	}
	/// <summary>
	/// A map that also affects geometry: adds displacement amount, offset and edge length, and
	/// flags geometry as well as materials when it changes.
	/// </summary>
	public class DisplacementMap : MaterialMap
	{
        private float m_Displacement;
        private float m_Offset;
        private float m_EdgeLength;
		/// <summary>
		/// Defaults: displacement 0.05, edge length 0.01, offset -0.5, strength 1, all set through
		/// the locking setters like the base defaults.
		/// </summary>
		public DisplacementMap(Scene s) : base(s)
        {
            m_Scene = s;
            Displacement = 0.05f;
            EdgeLength = 0.01f;
            Offset = -0.5f;
            Strength = 1f;
        }
        public static DisplacementMap Create(Scene s, Material m, XmlNode n)
        {
            DisplacementMap ret = new DisplacementMap(s);
            ret.Read(m, n);
            return ret;
        }
        /// <summary>
        /// Widens the default flags to Geometry and Materials, so parameterless SetDirty calls
        /// bound to this class, such as those in the setters below, also mark geometry dirty.
        /// </summary>
        public override void SetDirty(WhatBits b = WhatBits.Geometry | WhatBits.Materials, bool ChangedOnly = false)
        {
            base.SetDirty(b, ChangedOnly);
        }
        public float Displacement
        {
            get { return m_Displacement; }
            set
            {
                if (TryLockObject() > 0)
                {
                    SetDirty();
                    m_Displacement = value;
                    UnlockObject();
                }
            }
        }
        public float Offset
        {
            get { return m_Offset; }
            set
            {
                if (TryLockObject() > 0)
                {
                    SetDirty();
                    m_Offset = value;
                    UnlockObject();
                }
            }
        }
        /// <summary>
        /// Maximum displacement edge length in world units
        /// </summary>
        public float EdgeLength
        {
            get { return m_EdgeLength; }
            set
            {
                if (TryLockObject() > 0)
                {
                    SetDirty();
                    m_EdgeLength = value;
                    UnlockObject();
                }
            }
        }
        /// <summary>
        /// The three displacement values are written before the MaterialMap elements and read back
        /// by Read below in the same order.
        /// </summary>
        public override int Write(XmlWriter w)
        {
            w.WriteElementString("Displacement", XmlConvert.ToString(Displacement));
            w.WriteElementString("Offset", XmlConvert.ToString(Offset));
            w.WriteElementString("EdgeLength", XmlConvert.ToString(EdgeLength));

            return base.Write(w);
        }
        /// <summary>
        /// Like BumpMap.Read, reached through MaterialMap.Read's virtual Read(n); the fields are
        /// filled directly by ref, with no lock or SetDirty.
        /// </summary>
        public override int Read(XmlNode n)
        {
            ReadElement(n, "Displacement", ref m_Displacement);
            ReadElement(n, "Offset", ref m_Offset);
            ReadElement(n, "EdgeLength", ref m_EdgeLength);

            return base.Read(n);
        }
    }
}
