/*
 * Holds a scene's lighting settings and its light channels as SceneObjects whose setters mark the
 * object dirty, and moves both to and from XML. LightChannel setters, and Lighting's Sky, Sun and
 * Lights switches, write only when TryLockObject returns a positive value, then unlock; Lighting's
 * other setters write without locking. Read fills private fields straight from child elements, so
 * loading marks nothing dirty, and Write emits the matching elements. Lighting also round-trips
 * through a string with WriteToString and CreateFromString, which return null instead of throwing.
 */
using System;
using System.Xml;

namespace MivoVo
{
	public class LightChannel : SceneObject
	{
		private string m_Name;
		private bool m_On;
		private float m_Strength;
		private Vec3 m_Color;

		public LightChannel(Scene s) : base(s)
		{
			Strength = 1.0F;
			Color = new Vec3(1.0F);
			On = true;
			// m_Internal and m_pInternal are assigned nowhere else in this class, so -1 is what a
			// new channel carries until other code sets it.
			m_Internal = -1;
			
		}

		/// <summary>
		/// Copies Strength, Color and On through the setters, so each still takes the lock and
		/// marks dirty only on change. Name is not copied, and an argument that is not a
		/// LightChannel leaves this object unchanged.
		/// </summary>
		public override void  Update(SceneObject newObject)
		{
			LightChannel c = newObject as LightChannel;
			if (c != null)
			{
				this.Strength = c.Strength;
				this.Color = c.Color;
				this.On = c.On;
			}
		}

		public string Name
		{
			get { return m_Name; }
			set
			{
				// If the lock is not taken, the new name is silently dropped. Unlike the other
				// setters, this one marks dirty even when the name is unchanged and passes no
				// second argument to SetDirty.
				if (TryLockObject() > 0)
				{
					m_Name = value;
					SetDirty(WhatBits.Lights);
					UnlockObject();
				}
			}
		}

		public bool On
		{
			get { return m_On; }
			set
			{
				if (TryLockObject() > 0)
				{
					// An equal value skips SetDirty, so reassigning the current state raises no
					// Lights change, though the lock is still taken and released.
					if (m_On != value)
					{
						SetDirty(WhatBits.Lights, true);
						m_On = value;
					}
					UnlockObject();
				}
			}
		}
		
		public float Strength
		{
			get { return m_Strength; }
			set
			{
				if (TryLockObject() > 0)
				{
					if (m_Strength != value)
					{
						m_Strength = value;
						SetDirty(WhatBits.Lights, true);
					}
					UnlockObject();
				}
			}
		}

		public Vec3 Color
		{
			get { return m_Color; }
			set
			{
				if (TryLockObject() > 0)
				{
					if (m_Color != value)
					{
						m_Color = value;
						SetDirty(WhatBits.Lights, true);
					}
					UnlockObject();
				}
			}
		}


		internal IntPtr m_pInternal;
		internal int m_Internal;

		/// <summary>
		/// Bypasses the setters, so loading takes no lock and marks nothing dirty; it returns 1
		/// whatever the base read returned.
		/// </summary>
		public override int Read(XmlNode n)
		{
			base.Read(n);
			ReadElement(n, "On", ref m_On);
			ReadElement(n, "Strength", ref m_Strength);
			ReadElement(n, "Color", ref m_Color);
			ReadElement(n, "Name", ref m_Name);

			// Each Light child gets a new Light in this channel's scene. A child with no
			// attributes is skipped; otherwise its Name attribute names the light before the light
			// reads the rest of the element.
			XmlNodeList l = n.SelectNodes("Light");
			foreach (XmlNode child in l)
			{
				Light light = new Light(this.m_Scene);
				if (child.Attributes.Count > 0)
				{
					light.Name = child.Attributes["Name"].Value;
					light.Read(child);
				}
			}

			return 1;
		}
		/// <summary>
		/// Writes sibling elements under whatever element the caller has open, without opening one
		/// of its own.
		/// </summary>
		public override int Write(XmlWriter w)
		{
			base.Write(w);
			// Booleans are lowercased to "true"/"false", and numbers go through XmlConvert so they
			// use the invariant format in any culture.
			w.WriteElementString("On", On.ToString().ToLowerInvariant());
			w.WriteElementString("Strength", System.Xml.XmlConvert.ToString(Strength));
			// Three space-separated floats, so the default white is "1 1 1".
			w.WriteElementString("Color", System.Xml.XmlConvert.ToString(Color[0]) + " " + System.Xml.XmlConvert.ToString(Color[1]) + " " + System.Xml.XmlConvert.ToString(Color[2]));
			w.WriteElementString("Name", Name);

			return 1;
		}
	}

	
	public class Lighting : SceneObject
	{
		private bool m_SkyOn;

		private bool m_SunOn;
		private bool m_LightsOn;

		private bool m_NightMode;

		private bool m_SunChannelOn;
		private float m_SunChannel;
		private Vec3 m_SunColor;

		private bool m_SkyChannelOn;
		private float m_SkyChannel;
		private Vec3 m_SkyColor;


		private bool m_RemoveFireflies;
		private bool m_Denoise;
		private float m_Exposure;

		public Lighting(Scene s) : base(s)
		{
			SkyOn = true;
			SunOn = true;
			LightsOn = true;

			SunChannelOn = true;
			SunChannel = 1.0F;
			SunColor = new Vec3(1.0F);

			SkyChannelOn = true;
			SkyChannel = 1.0F;
			SkyColor = new Vec3(1.0F);
			NightMode = false;

			RemoveFireflies = false;
			Denoise = true;
			Exposure = 1.0F;
		}

		public bool SkyOn
		{
			get { return m_SkyOn; }
			set
			{
				// The three master switches lock, mark dirty even when the value is unchanged, and
				// add Sky, Sun or Lights to the Lighting bit.
				if (TryLockObject() > 0)
				{
					m_SkyOn = value;
					SetDirty(WhatBits.Lighting | WhatBits.Sky);
					UnlockObject();
				}
			}
		}

		public bool SunOn
		{
			get { return m_SunOn; }
			set
			{
				if (TryLockObject() > 0)
				{
					m_SunOn = value;
					SetDirty(WhatBits.Lighting | WhatBits.Sun);
					UnlockObject();
				}
			}
		}

		public bool LightsOn
		{
			get { return m_LightsOn; }
			set
			{
				if (TryLockObject() > 0)
				{
					m_LightsOn = value;
					SetDirty(WhatBits.Lighting | WhatBits.Lights);
					UnlockObject();
				}
			}
		}

		public bool NightMode
		{
			get { return m_NightMode; }
			set
			{
				// The remaining setters take no lock, always assign, and pass only
				// WhatBits.Lighting with true as the second argument.
				m_NightMode = value;
				SetDirty(WhatBits.Lighting, true);
			}
		}

		public bool SunChannelOn
		{
			get { return m_SunChannelOn; }
			set
			{
				m_SunChannelOn = value;
				SetDirty(WhatBits.Lighting, true);
			}
		}

		public float SunChannel
		{
			get { return m_SunChannel; }
			set
			{
				m_SunChannel = value;
				SetDirty(WhatBits.Lighting, true);
			}
		}

		public Vec3 SunColor
		{
			get { return m_SunColor; }
			set
			{
				m_SunColor = value;
				SetDirty(WhatBits.Lighting, true);
			}
		}


		public bool SkyChannelOn
		{
			get { return m_SkyChannelOn; }
			set
			{
				m_SkyChannelOn = value;
				SetDirty(WhatBits.Lighting, true);
			}
		}

		public float SkyChannel
		{
			get { return m_SkyChannel; }
			set
			{
				m_SkyChannel = value;
				SetDirty(WhatBits.Lighting, true);
			}
		}

		public Vec3 SkyColor
		{
			get { return m_SkyColor; }
			set
			{
				m_SkyColor = value;
				SetDirty(WhatBits.Lighting, true);
			}
		}

		public bool RemoveFireflies
		{
			get { return m_RemoveFireflies; }
			set
			{
				m_RemoveFireflies = value;
				SetDirty(WhatBits.Lighting, true);
			}
		}

		public bool Denoise
		{
			get { return m_Denoise; }
			set
			{
				m_Denoise = value;
				SetDirty(WhatBits.Lighting, /* ChangedOnly= */ true);
			}
		}

		public float Exposure
		{
			get { return m_Exposure; }
			set
			{
				m_Exposure = value;
				SetDirty(WhatBits.Lighting, /* ChangedOnly= */ true);
			}
		}

		public override int Read(XmlNode n)
		{
			base.Read(n);
			// Elements Sun, Sky and Lights fill SunOn, SkyOn and LightsOn. n must be the Lighting
			// element itself, as CreateFromString passes it, because Write nests the values inside
			// one.
			ReadElement(n, "Sun", ref m_SunOn);

			ReadElement(n, "NightMode", ref m_NightMode);

			ReadElement(n, "RemoveFireflies", ref m_RemoveFireflies);
			ReadElement(n, "Denoise", ref m_Denoise);
			ReadElement(n, "Exposure", ref m_Exposure);

			ReadElement(n, "SunChannelOn", ref m_SunChannelOn);
			ReadElement(n, "SunChannel", ref m_SunChannel);
			ReadElement(n, "SunColor", ref m_SunColor);


			ReadElement(n, "Sky", ref m_SkyOn);
			ReadElement(n, "SkyChannelOn", ref m_SkyChannelOn);
			ReadElement(n, "SkyChannel", ref m_SkyChannel);
			ReadElement(n, "SkyColor", ref m_SkyColor);

			ReadElement(n, "Lights", ref m_LightsOn);


			return 1;
		}
		
		public override int Write(XmlWriter w)
		{
			base.Write(w);
			// Unlike LightChannel.Write, the values are wrapped in a Lighting element, opened
			// after base.Write has written.
			w.WriteStartElement("Lighting");
			w.WriteElementString("Sun", SunOn.ToString().ToLowerInvariant());

			w.WriteElementString("NightMode", NightMode.ToString().ToLowerInvariant());

			w.WriteElementString("RemoveFireflies", RemoveFireflies.ToString().ToLowerInvariant());
			w.WriteElementString("Denoise", Denoise.ToString().ToLowerInvariant());
			w.WriteElementString("Exposure", System.Xml.XmlConvert.ToString(Exposure));

			w.WriteElementString("SunChannelOn", SunChannelOn.ToString().ToLowerInvariant());
			w.WriteElementString("SunChannel", System.Xml.XmlConvert.ToString(SunChannel));
			w.WriteElementString("SunColor", System.Xml.XmlConvert.ToString(SunColor[0]) + " " + System.Xml.XmlConvert.ToString(SunColor[1]) + " " + System.Xml.XmlConvert.ToString(SunColor[2]));

			w.WriteElementString("Sky", SkyOn.ToString().ToLowerInvariant());
			w.WriteElementString("SkyChannelOn", SkyChannelOn.ToString().ToLowerInvariant());
			w.WriteElementString("SkyChannel", System.Xml.XmlConvert.ToString(SkyChannel));
			w.WriteElementString("SkyColor", System.Xml.XmlConvert.ToString(SkyColor[0]) + " " + System.Xml.XmlConvert.ToString(SkyColor[1]) + " " + System.Xml.XmlConvert.ToString(SkyColor[2]));


			w.WriteElementString("Lights", LightsOn.ToString().ToLowerInvariant());
			w.WriteEndElement();

			return 1;
		}

		public static Lighting CreateFromString(string s, Scene sc)
		{
			try
			{
				XmlDocument d = new XmlDocument();
				d.LoadXml(s);
				// Parsing, selecting the top-level Lighting element and reading all sit in the
				// try, so any exception along the way gives null.
				XmlNode n = d.SelectSingleNode("Lighting");

				Lighting l = new Lighting(sc);
				l.Read(n);

				return l;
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
				System.Text.StringBuilder sb = new System.Text.StringBuilder();

				// Disposing the writer flushes it, which is why the StringBuilder is read only
				// after the using block.
				using (XmlWriter w = XmlWriter.Create(sb))
				{
					this.Write(w);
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
