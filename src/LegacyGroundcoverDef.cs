/*
 * Holds the settings of an older groundcover definition: name, instance definition, density, seed,
 * rotation and scale randomization, plus an optional thumbnail. Each property setter calls
 * SetDirty before storing its value. Read and Write round-trip the fields through XML, with the
 * thumbnail stored as PNG text from Utils.BitmapOut.
 */
using System;
using System.Xml;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Drawing2D;

namespace MivoVo
{
	public class LegacyGroundcoverDef : SceneObject
	{
		private string	m_Name;
		private string	m_InstanceDef;
		private int		m_Density;
		private uint	m_Seed;
		private float	m_RandomizeRotation;
		private float	m_RandomizeScale;

		public Bitmap	Thumbnail;

		public LegacyGroundcoverDef(Scene s) : base(s)
		{
			// Density is set on the field directly, while the other defaults go through their
			// setters and so call SetDirty.
			m_Density = 40;
			Seed = (uint)Environment.TickCount;
			RandomizeRotation = 1.0f;
			RandomizeScale = 0.2f;
		}

		public override void SetDirty(WhatBits b = WhatBits.Materials | WhatBits.ObjectsChanged, bool ChangedOnly = false)
		{
			base.SetDirty(b, ChangedOnly);
		}

		public string Name
		{
			get { return m_Name; }
			set { SetDirty(); m_Name = value; }
		}
		public string InstanceDef
		{
			get { return m_InstanceDef; }
			set { SetDirty(); m_InstanceDef = value; }
		}
		public int Density
		{
			get { return m_Density; }
			set { SetDirty(); m_Density = value; }
		}
		public uint Seed
		{
			get { return m_Seed; }
			set { SetDirty(); m_Seed = value; }
		}
		public float RandomizeRotation
		{
			get { return m_RandomizeRotation; }
			set { SetDirty(); m_RandomizeRotation = value; }
		}
		public float RandomizeScale
		{
			get { return m_RandomizeScale; }
			set { SetDirty(); m_RandomizeScale = value; }
		}

		/// <summary>
		/// Fills the fields directly, so reading calls no setter and marks nothing dirty; the
		/// instance definition comes from the Def element.
		/// </summary>
		public override int Read(XmlNode r)
		{
			base.Read(r);
			ReadElement(r, "Name", ref m_Name);
			ReadElement(r, "Def", ref m_InstanceDef);
			ReadElement(r, "Density", ref m_Density);
			ReadElement(r, "Seed", ref m_Seed);
			ReadElement(r, "RandomizeRotation", ref m_RandomizeRotation);
			ReadElement(r, "RandomizeScale", ref m_RandomizeScale);

			XmlNode i = r.SelectSingleNode("Thumbnail");
			// Without a Thumbnail element the existing bitmap is kept.
			if (i != null)
			{
				Thumbnail = Utils.BitmapIn(i.InnerText);
			}

			return 1;
		}

		public override int Write(XmlWriter w)
		{
			base.Write(w);
			w.WriteElementString("Name", Name);
			w.WriteElementString("Def", InstanceDef);
			w.WriteElementString("Density", XmlConvert.ToString(Density));
			w.WriteElementString("Seed", XmlConvert.ToString(Seed));
			w.WriteElementString("RandomizeRotation", XmlConvert.ToString(RandomizeRotation));
			w.WriteElementString("RandomizeScale", XmlConvert.ToString(RandomizeScale));
			// The Thumbnail element is written only when a bitmap exists, which matches Read
			// treating it as optional.
			if (Thumbnail != null)
			{
				w.WriteElementString("Thumbnail", Utils.BitmapOut(Thumbnail, ImageFormat.Png));
			}
			return 1;
		}
	}
}
