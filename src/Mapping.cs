/*
 * Defines texture and decal mappings as SceneObjects that serialize to XML. Mapping, Mapping2D and
 * DecalMapping only forward to SceneObject, while redeclaring SetDirty with WhatBits.Geometry as
 * its default bit set; the concrete mappings call SetDirty with no arguments. Every concrete
 * setter writes only after TryLockObject returns a positive value, then unlocks. Read takes the
 * mapping's own element and fills the private fields directly. Write, after the base output, emits
 * that element itself, named after the class. Coordinate lists travel as one whitespace-separated
 * text node that Read splits into pairs or triples.
 */
using System;
using System.Collections.Generic;
using System.Xml;

namespace MivoVo
{
	/// <summary>
	/// Root of the texture mappings. It adds nothing but the Geometry default for SetDirty.
	/// </summary>
	public abstract class Mapping : SceneObject
	{
		public Mapping(Scene s) : base(s)
		{
		}

		/// <summary>
		/// Passes straight through; the override only redeclares the defaults, Geometry and
		/// ChangedOnly false.
		/// </summary>
		public override void SetDirty(WhatBits b = WhatBits.Geometry, bool ChangedOnly = false)
		{
			base.SetDirty(b, ChangedOnly);
		}

		public override int Read(XmlNode n)
		{
			return base.Read(n);
		}
		public override int Write(XmlWriter w)
		{
			return base.Write(w);
		}

	}
	/// <summary>
	/// Intermediate base for UVMapping, UVQMapping and StandardMapping, forwarding everything
	/// unchanged.
	/// </summary>
	public abstract class Mapping2D : Mapping
	{
		public Mapping2D(Scene s) : base(s)
		{
		}

		public override void SetDirty(WhatBits b = WhatBits.Geometry, bool ChangedOnly = false)
		{
			base.SetDirty(b, ChangedOnly);
		}

		public override int Read(XmlNode n)
		{
			return base.Read(n);
		}
		public override int Write(XmlWriter w)
		{
			return base.Write(w);
		}
	}

	public class UVMapping : Mapping2D
	{
		/// <summary>
		/// Public list that callers can fill or read directly, with no lock and no dirty marking.
		/// </summary>
		public List<Vec2> m_UV;
		
		/// <summary>
		/// Scale and UseMaterialScale go through the setters, so construction already tries the
		/// lock and marks dirty. Offset and Backface keep their field defaults, and m_Scene is
		/// assigned again after base(s).
		/// </summary>
		public UVMapping(Scene s) : base(s)
		{
			m_UV = new List<Vec2>(0);
			this.Scale = new Vec2(1, 1);
			this.UseMaterialScale = false;
			m_Scene = s;

		}

		private Vec2 m_Offset;

		private Vec2 m_Scale;
		
		private bool m_UseMaterialScale;
		private bool m_Backface;

		public override int Read(XmlNode n)
		{
			base.Read(n);
			ReadElement(n, "Offset", ref m_Offset);
			ReadElement(n, "Scale", ref m_Scale);
			ReadElement(n, "UseMaterialScale", ref m_UseMaterialScale);
			ReadElement(n, "Backface", ref m_Backface);
			// Split(null) splits on whitespace, so Write's "0 0 1 0.5 " gives
			// "0","0","1","0.5","". Stepping by two yields (0,0) at i=0 and (1,0.5) at i=2, and
			// the empty token at i=4 is skipped. Pairs are appended, so entries already in m_UV
			// are kept.
			XmlNode child = n.SelectSingleNode("UV");
			if (child != null)
			{
				String[] sa = child.InnerText.Split(null);
				for (int i = 0; i < sa.Length; i += 2)
				{
					Vec2 v = new Vec2();
					if( sa[i] != "" )
					{
						v.x = XmlConvert.ToSingle( sa[i] );
						v.y = XmlConvert.ToSingle( sa[i + 1] );
						m_UV.Add(v);
					}
				}
			}
			// Returns 1 regardless of what the base read returned; the other concrete mappings do
			// the same.
			return 1;
		}
		
		public override int Write(XmlWriter w)
		{
			base.Write(w);
			w.WriteStartElement("UVMapping");
			// Offset and Scale are written as "x y". XmlConvert writes the booleans that follow as
			// lowercase true or false.
			w.WriteElementString("Offset", System.Xml.XmlConvert.ToString(Offset.x) + " " + System.Xml.XmlConvert.ToString(Offset.y));
			w.WriteElementString("Scale", System.Xml.XmlConvert.ToString(Scale.x) + " " + System.Xml.XmlConvert.ToString(Scale.y));
			w.WriteElementString("UseMaterialScale", System.Xml.XmlConvert.ToString(UseMaterialScale));
			w.WriteElementString("Backface", System.Xml.XmlConvert.ToString(Backface));
			// All pairs go into one text node, each followed by a space; an empty list writes an
			// empty UV element.
			w.WriteStartElement("UV");
			foreach (Vec2 v in m_UV)
			{
				w.WriteString( System.Xml.XmlConvert.ToString(v.x) + " " + System.Xml.XmlConvert.ToString(v.y) + " " );
			}
			// The first call closes UV, the second the UVMapping element.
			w.WriteEndElement();
			w.WriteEndElement();
			return 1;
		}
		
		public Vec2 Offset
		{
			get { return m_Offset; }
			set
			{
				// A failed lock drops the new value without notice. Every setter in this file
				// follows this pattern.
				if (TryLockObject() > 0)
				{
					m_Offset = value; SetDirty();
					UnlockObject();
				}
			}
		}
		
		public Vec2 Scale
		{
			get { return m_Scale; }
			set
			{
				if (TryLockObject() > 0)
				{
					m_Scale = value; SetDirty();
					UnlockObject();
				}
			}
		}
		
		public bool UseMaterialScale
		{
			get { return m_UseMaterialScale; }
			set
			{
				if (TryLockObject() > 0)
				{
					m_UseMaterialScale = value; SetDirty();
					UnlockObject();
				}
			}
		}

		public bool Backface
		{
			get { return m_Backface; }
			set
			{
				if (TryLockObject() > 0)
				{
					m_Backface = value; SetDirty();
					UnlockObject();
				}
			}
		}
	}
	
	public class UVQMapping : Mapping2D
	{
		/// <summary>
		/// Public list of three-component coordinates, changed directly with no lock or dirty
		/// marking.
		/// </summary>
		public List<Vec3> m_UVQ;
		
		/// <summary>
		/// As in UVMapping, the setters run during construction.
		/// </summary>
		public UVQMapping(Scene s) : base(s)
		{
			m_UVQ = new List<Vec3>(0);
			this.Scale = new Vec2(1, 1);
			this.UseMaterialScale = false;
			m_Scene = s;
		}

		private Vec2 m_Offset;
		private Vec2 m_Scale;

		private bool m_UseMaterialScale;
		private bool m_Backface;
		
		public override int Read(XmlNode n)
		{
			base.Read(n);
			ReadElement(n, "Offset", ref m_Offset);
			ReadElement(n, "Scale", ref m_Scale);
			ReadElement(n, "UseMaterialScale", ref m_UseMaterialScale);
			ReadElement(n, "Backface", ref m_Backface);
			// Tokens are taken in threes: "0 0 1 1 1 1 " splits into seven, giving (0,0,1) at i=0
			// and (1,1,1) at i=3, and the empty token at i=6 is skipped.
			XmlNode child = n.SelectSingleNode("UVQ");
			if (child != null)
			{
				String[] sa = child.InnerText.Split(null);
				for (int i = 0; i < sa.Length; i += 3)
				{
					Vec3 v = new Vec3();
					if( sa[i] != "" )
					{
						v.x = XmlConvert.ToSingle( sa[i] );
						v.y = XmlConvert.ToSingle( sa[i + 1] );
						v.z = XmlConvert.ToSingle( sa[i + 2] );
						m_UVQ.Add(v);
					}
				}
			}
			return 1;
		}
		
		public override int Write(XmlWriter w)
		{
			base.Write(w);
			w.WriteStartElement("UVQMapping");
			w.WriteElementString("Offset", System.Xml.XmlConvert.ToString(Offset.x) + " " + System.Xml.XmlConvert.ToString(Offset.y));
			w.WriteElementString("Scale", System.Xml.XmlConvert.ToString(Scale.x) + " " + System.Xml.XmlConvert.ToString(Scale.y));
			w.WriteElementString("UseMaterialScale", System.Xml.XmlConvert.ToString(UseMaterialScale));
			w.WriteElementString("Backface", System.Xml.XmlConvert.ToString(Backface));
			w.WriteStartElement("UVQ");
			foreach (Vec3 v in m_UVQ)
			{
				// Each triple is followed by a space, and the trailing space is dropped on read as
				// shown above.
				w.WriteString(System.Xml.XmlConvert.ToString(v.x) + " " + System.Xml.XmlConvert.ToString(v.y) + " " + System.Xml.XmlConvert.ToString(v.z) + " ");
			}
			w.WriteEndElement();
			w.WriteEndElement();
			return 1;
		}

		public Vec2 Offset
		{
			get { return m_Offset; }
			set
			{
				if (TryLockObject() > 0)
				{
					m_Offset = value; SetDirty();
					UnlockObject();
				}
			}
		}
		
		public Vec2 Scale
		{
			get { return m_Scale; }
			set
			{
				if (TryLockObject() > 0)
				{
					m_Scale = value; SetDirty();
					UnlockObject();
				}
			}
		}
		
		public bool UseMaterialScale
		{
			get { return m_UseMaterialScale; }
			set
			{
				if (TryLockObject() > 0)
				{
					m_UseMaterialScale = value; SetDirty();
					UnlockObject();
				}
			}
		}

		public bool Backface
		{
			get { return m_Backface; }
			set
			{
				if (TryLockObject() > 0)
				{
					m_Backface = value; SetDirty();
					UnlockObject();
				}
			}
		}
	}

	/// <summary>
	/// A mapping described by a projection kind, an origin, a rotation, a 2D scale, and X and Z
	/// axis vectors.
	/// </summary>
	public class StandardMapping : Mapping2D
	{

		/// <summary>
		/// Only code in this assembly can construct one. Scale starts at one in both directions and
		/// the axes as unit vectors along x and z; Origin and Rotation keep their field defaults.
		/// </summary>
		internal StandardMapping(Scene s)
			: base(s)
		{
			this.Scale = new Vec2(1, 1);
			this.XAxis = new Vec3(1, 0, 0);
			this.ZAxis = new Vec3(0, 0, 1);
			this.Projection = MappingProjection.Box;

		}
		private MappingProjection m_Projection;
		private Vec3	m_Origin;
		private Vec3	m_Rotation;
		private Vec2	m_Scale;
		private Vec3	m_XAxis;
		private Vec3	m_ZAxis;

		public override int Read(XmlNode n)
		{
			base.Read(n);
			// Projection is read into the enum; Write stores the enum's name through ToString.
			ReadElement(n, "Projection", ref m_Projection);
			ReadElement(n, "Origin", ref m_Origin);
			ReadElement(n, "Rotation", ref m_Rotation);
			ReadElement(n, "Scale", ref m_Scale);
			ReadElement(n, "XAxis", ref m_XAxis);
			ReadElement(n, "ZAxis", ref m_ZAxis);
			return 1;
		}

		public override int Write(XmlWriter w)
		{
			base.Write(w);
			w.WriteStartElement("StandardMapping");
			w.WriteElementString("Projection", this.Projection.ToString());
			w.WriteElementString("Origin", System.Xml.XmlConvert.ToString(Origin.x) + " " + System.Xml.XmlConvert.ToString(Origin.y) + " " + System.Xml.XmlConvert.ToString(Origin.z));
			w.WriteElementString("Rotation", System.Xml.XmlConvert.ToString(Rotation.x) + " " + System.Xml.XmlConvert.ToString(Rotation.y) + " " + System.Xml.XmlConvert.ToString(Rotation.z));
			w.WriteElementString("Scale", System.Xml.XmlConvert.ToString(Scale.x) + " " + System.Xml.XmlConvert.ToString(Scale.y));
			// ZAxis is written before XAxis, the reverse of Read's order.
			w.WriteElementString("ZAxis", System.Xml.XmlConvert.ToString(ZAxis.x) + " " + System.Xml.XmlConvert.ToString(ZAxis.y) + " " + System.Xml.XmlConvert.ToString(ZAxis.z));
			w.WriteElementString("XAxis", System.Xml.XmlConvert.ToString(XAxis.x) + " " + System.Xml.XmlConvert.ToString(XAxis.y) + " " + System.Xml.XmlConvert.ToString(XAxis.z));
			w.WriteEndElement();
			return 1;
		}

		public MappingProjection Projection
		{
			get { return m_Projection; }
			set
			{
				if (TryLockObject() > 0)
				{
					m_Projection = value;
					SetDirty(); 
					UnlockObject();
				}
			}
		}

		public Vec3	Origin
		{
			get { return m_Origin; }
			set
			{
				if (TryLockObject() > 0)
				{
					m_Origin = value; SetDirty();
					UnlockObject();
				}
			}
		}

		public Vec3 Rotation
		{
			get { return m_Rotation; }
			set
			{
				if (TryLockObject() > 0)
				{
					m_Rotation = value; SetDirty();
					UnlockObject();
				}
			}
		}

		public Vec2 Scale
		{
			get { return m_Scale; }
			set
			{
				if (TryLockObject() > 0)
				{
					m_Scale = value; SetDirty();
					UnlockObject();
				}
			}
		}

		public Vec3 XAxis
		{
			get { return m_XAxis; }
			set
			{
				if (TryLockObject() > 0)
				{
					m_XAxis = value; SetDirty();
					UnlockObject();
				}
			}
		}

		public Vec3 ZAxis
		{
			get { return m_ZAxis; }
			set
			{
				if (TryLockObject() > 0)
				{
					m_ZAxis = value; SetDirty();
					UnlockObject();
				}
			}
		}
	}

	/// <summary>
	/// Root of the decal mappings. Like Mapping, it only forwards and redeclares Geometry as
	/// SetDirty's default.
	/// </summary>
	public abstract class DecalMapping : Mapping
	{
		public DecalMapping(Scene s) : base(s)
		{
		}

		public override void SetDirty(WhatBits b = WhatBits.Geometry, bool ChangedOnly = false)
		{
			base.SetDirty(b, ChangedOnly);
		}

		public override int Read(XmlNode n)
		{
			return base.Read(n);
		}
		public override int Write(XmlWriter w)
		{
			return base.Write(w);
		}
	}

	/// <summary>
	/// A planar decal fixed by three corner points, a projection type, a depth and a double-sided
	/// flag.
	/// </summary>
	public class DecalPlanarMapping : DecalMapping
	{
		public DecalPlanarMapping(Scene s) : base(s)
		{
			// The corners start as a unit square in the z=0 plane: LowerLeft at the origin,
			// LowerRight one unit along x, UpperLeft one unit along y.
			this.LowerLeft = new Vec3(0, 0, 0);
			this.LowerRight = new Vec3(1, 0, 0);
			this.UpperLeft = new Vec3(0, 1, 0);
			this.Depth = 0.01F;
			this.DoubleSided = false;
			this.ProjectionType = DecalProjectionType.Depth;
		}
		private Vec3 m_LowerLeft;
		private Vec3 m_UpperLeft;
		private Vec3 m_LowerRight;
		private DecalProjectionType m_ProjectionType;
		private float m_Depth;
		private bool m_DoubleSided;

		public override int Read(XmlNode n)
		{
			base.Read(n);
			ReadElement(n, "LowerLeft", ref m_LowerLeft);
			ReadElement(n, "LowerRight", ref m_LowerRight);
			ReadElement(n, "UpperLeft", ref m_UpperLeft);
			// The projection type is read into the enum from its element; Write stores the enum
			// name.
			ReadElement(n, "ProjectionType", ref m_ProjectionType);
			ReadElement(n, "Depth", ref m_Depth);
			ReadElement(n, "DoubleSided", ref m_DoubleSided);

			return 1;
		}

		public override int Write(XmlWriter w)
		{
			base.Write(w);
			w.WriteStartElement("DecalPlanarMapping");
			w.WriteElementString("LowerLeft", System.Xml.XmlConvert.ToString(LowerLeft.x) + " " + System.Xml.XmlConvert.ToString(LowerLeft.y) + " " + System.Xml.XmlConvert.ToString(LowerLeft.z));
			w.WriteElementString("LowerRight", System.Xml.XmlConvert.ToString(LowerRight.x) + " " + System.Xml.XmlConvert.ToString(LowerRight.y) + " " + System.Xml.XmlConvert.ToString(LowerRight.z));
			w.WriteElementString("UpperLeft", System.Xml.XmlConvert.ToString(UpperLeft.x) + " " + System.Xml.XmlConvert.ToString(UpperLeft.y) + " " + System.Xml.XmlConvert.ToString(UpperLeft.z));
			w.WriteElementString("ProjectionType", this.ProjectionType.ToString());
			w.WriteElementString("Depth", System.Xml.XmlConvert.ToString(Depth));
			// Lowercased bool.ToString gives the same true/false text that XmlConvert writes
			// elsewhere.
			w.WriteElementString("DoubleSided", DoubleSided.ToString().ToLowerInvariant());
			w.WriteEndElement();
			return 1;
		}

		public Vec3 LowerLeft
		{
			get { return m_LowerLeft; }
			set
			{
				if (TryLockObject() > 0)
				{
					m_LowerLeft = value; SetDirty();
					UnlockObject();
				}
			}
		}

		public Vec3 UpperLeft
		{
			get { return m_UpperLeft; }
			set
			{
				if (TryLockObject() > 0)
				{
					m_UpperLeft = value; SetDirty();
					UnlockObject();
				}
			}
		}

		public Vec3 LowerRight
		{
			get { return m_LowerRight; }
			set
			{
				if (TryLockObject() > 0)
				{
					m_LowerRight = value; SetDirty();
					UnlockObject();
				}
			}
		}

		public DecalProjectionType ProjectionType
		{
			get { return m_ProjectionType; }
			set
			{
				if (TryLockObject() > 0)
				{
					m_ProjectionType = value; SetDirty();
					UnlockObject();
				}
			}
		}

		public float Depth
		{
			get { return m_Depth; }
			set
			{
				if (TryLockObject() > 0)
				{
					m_Depth = value; SetDirty();
					UnlockObject();
				}
			}
		}

		public bool DoubleSided
		{
			get { return m_DoubleSided; }
			set
			{
				if (TryLockObject() > 0)
				{
					m_DoubleSided = value; SetDirty();
					UnlockObject();
				}
			}
		}
	}

	/// <summary>
	/// A cylindrical decal placed by an origin, X and Z axes, a width and a height.
	/// </summary>
	public class DecalCylindricalMapping : DecalMapping
	{
		public DecalCylindricalMapping(Scene s) : base(s)
		{
			this.Origin = new Vec3(0, 0, 0);
			this.ZAxis = new Vec3(0, 0, 1);
			this.XAxis = new Vec3(1, 0, 0);
			this.Height = 1.0F;
			// Width starts at twice Utils.PI and Height at 1. Forward is the default projection
			// type here, whereas the planar decal defaults to Depth.
			this.Width = 2 * Utils.PI;
			this.ProjectionType = DecalProjectionType.Forward;
		}

		private Vec3 m_Origin;
		private Vec3 m_XAxis;
		private Vec3 m_ZAxis;
		private float m_Width;
		private float m_Height;
		private bool m_DoubleSided;
		private DecalProjectionType m_ProjectionType;

		public override int Read(XmlNode n)
		{
			base.Read(n);
			ReadElement(n, "Origin", ref m_Origin);
			ReadElement(n, "XAxis", ref m_XAxis);
			ReadElement(n, "ZAxis", ref m_ZAxis);
			ReadElement(n, "Width", ref m_Width);
			ReadElement(n, "Height", ref m_Height);
			ReadElement(n, "ProjectionType", ref m_ProjectionType);
			ReadElement(n, "DoubleSided", ref m_DoubleSided);

			return 1;
		}

		public override int Write(XmlWriter w)
		{
			base.Write(w);
			w.WriteStartElement("DecalCylindricalMapping");
			w.WriteElementString("Origin", System.Xml.XmlConvert.ToString(Origin.x) + " " + System.Xml.XmlConvert.ToString(Origin.y) + " " + System.Xml.XmlConvert.ToString(Origin.z));
			w.WriteElementString("ZAxis", System.Xml.XmlConvert.ToString(ZAxis.x) + " " + System.Xml.XmlConvert.ToString(ZAxis.y) + " " + System.Xml.XmlConvert.ToString(ZAxis.z));
			w.WriteElementString("XAxis", System.Xml.XmlConvert.ToString(XAxis.x) + " " + System.Xml.XmlConvert.ToString(XAxis.y) + " " + System.Xml.XmlConvert.ToString(XAxis.z));
			// Height is written before Width, and ZAxis before XAxis, unlike Read's order.
			w.WriteElementString("Height", System.Xml.XmlConvert.ToString(Height));
			w.WriteElementString("Width", System.Xml.XmlConvert.ToString(Width));
			w.WriteElementString("ProjectionType", this.ProjectionType.ToString());
			w.WriteElementString("DoubleSided", DoubleSided.ToString().ToLowerInvariant());
			w.WriteEndElement();
			return 1;
		}

		public Vec3 Origin
		{
			get { return m_Origin; }
			set
			{
				if (TryLockObject() > 0)
				{
					m_Origin = value; SetDirty();
					UnlockObject();
				}
			}
		}
		public Vec3 XAxis
		{
			get { return m_XAxis; }
			set
			{
				if (TryLockObject() > 0)
				{
					m_XAxis = value; SetDirty();
					UnlockObject();
				}
			}
		}

		public Vec3 ZAxis
		{
			get { return m_ZAxis; }
			set
			{
				if (TryLockObject() > 0)
				{
					m_ZAxis = value; SetDirty();
					UnlockObject();
				}
			}
		}

		public float Width
		{
			get { return m_Width; }
			set
			{
				if (TryLockObject() > 0)
				{
					m_Width = value; SetDirty();
					UnlockObject();
				}
			}
		}
		public float Height
		{
			get { return m_Height; }
			set
			{
				if (TryLockObject() > 0)
				{
					m_Height = value; SetDirty();
					UnlockObject();
				}
			}
		}
		public bool DoubleSided
		{
			get { return m_DoubleSided; }
			set
			{
				if (TryLockObject() > 0)
				{
					m_DoubleSided = value; SetDirty();
					UnlockObject();
				}
			}
		}

		public DecalProjectionType ProjectionType
		{
			get { return m_ProjectionType; }
			set
			{
				if (TryLockObject() > 0)
				{
					m_ProjectionType = value; SetDirty();
					UnlockObject();
				}
			}
		}

	}

	/// <summary>
	/// A decal whose placement is only a list of 2D coordinate pairs, with no other settings or
	/// setters.
	/// </summary>
	public class DecalUVMapping : DecalMapping
	{
		/// <summary>
		/// Public list, changed directly by callers with no lock or dirty marking.
		/// </summary>
		public List<Vec2> m_UV;

		public DecalUVMapping(Scene s) : base(s)
		{
			m_UV = new List<Vec2>(0);
		}

		public override int Read(XmlNode n)
		{
			base.Read(n);
			XmlNode child = n.SelectSingleNode("UV");
			if (child != null)
			{
				// Parsed like UVMapping.Read: whitespace-split tokens are taken in pairs, empty
				// tokens are skipped, and results are appended.
				String[] sa = child.InnerText.Split(null);
				for (int i = 0; i < sa.Length; i += 2)
				{
					Vec2 v = new Vec2();
					if( sa[i] != "" )
					{
						v.x = XmlConvert.ToSingle( sa[i] );
						v.y = XmlConvert.ToSingle( sa[i + 1] );
						m_UV.Add(v);
					}
				}
			}
			return 1;
		}


		public override int Write(XmlWriter w)
		{
			base.Write(w);
			// Writes a DecalUVMapping element holding one UV text node of "x y " pairs.
			w.WriteStartElement("DecalUVMapping");
			w.WriteStartElement("UV");
			foreach (Vec2 v in m_UV)
			{
				w.WriteString(System.Xml.XmlConvert.ToString(v.x) + " " + System.Xml.XmlConvert.ToString(v.y) + " ");
			}
			w.WriteEndElement();
			w.WriteEndElement();
			return 1;
		}
	}

}
