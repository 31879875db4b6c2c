using System;
using System.Xml;

namespace MivoVo
{
    // Background interface object

    public class Background : SceneObject
    {
        /// <summary>
        /// Defaults cover the whole image, starting at origin (0, 0) with size 1 by 1.
        /// </summary>
        public Background(Scene scene) : base(scene)
        {
            OriginX = 0;
            OriginY = 0;
            Width = 1;
            Height = 1;
        }

        // Public properties. Each time a value changes, the SDK is informed, so the renderer(s) can pick it up

        public TextureMap BackgroundImage											// An image to use as background (can be null)
		{
			get { return m_BackgroundImage; }
			set { m_BackgroundImage = value; SetDirty(WhatBits.Background, true); }
		}

		public bool UseBackground													// If true, the background image will be rendered if it exists (otherwise a clean background is rendered)
		{
			get { return m_UseBackground; }
			set { m_UseBackground = value; SetDirty(WhatBits.Background, true); }
		}

		public float OriginX														// If not 0 and 1 0, the background image will be partially displayed horizontally
		{
			get { return m_OriginX; }
			set { m_OriginX = value; SetDirty(WhatBits.Background, true); }
		}

		public float OriginY														// If not 0 and 1 0, the background image will be partially displayed vertically
		{
			get { return m_OriginY; }
			set { m_OriginY = value; SetDirty(WhatBits.Background, true); }
		}

		public float Width															// If not 0 and 1 0, the background image will be partially displayed horizontally
		{
			get { return m_Width; }
			set { m_Width = value; SetDirty(WhatBits.Background, true); }
		}

		public float Height															// If not 0 and 1 0, the background image will be partially displayed vertically
		{
			get { return m_Height; }
			set { m_Height = value; SetDirty(WhatBits.Background, true); }
		}

		// Private fields

		private bool m_UseBackground;
        private TextureMap m_BackgroundImage;
        private float m_OriginX;
        private float m_OriginY;
        private float m_Width;
        private float m_Height;

        /// XML Save / Load

        public override int Read(XmlNode n)
        {
            // Reading assigns fields through ref, so only BackgroundImage goes through a setter
            // here and marks the background dirty.
            base.Read(n);
            ReadElement(n, "UseBackground", ref m_UseBackground);
            XmlNode inner = n.SelectSingleNode("BackgroundImage");
            if (inner != null)
            {
                // A BackgroundImage element with no Name attribute still creates a texture, using
                // an empty name.
                string name = "";
                XmlAttribute attrName = inner.Attributes["Name"];
                if (attrName != null)
                    name = attrName.Value;
                BackgroundImage = TextureMap.Create(m_Scene, name, inner);
            }
            ReadElement(n, "OriginX", ref m_OriginX);
            ReadElement(n, "OriginY", ref m_OriginY);
            ReadElement(n, "Width", ref m_Width);
            ReadElement(n, "Height", ref m_Height);
            return 1;
        }
        public override int Write(XmlWriter xw)
        {
            base.Write(xw);
            xw.WriteStartElement("Background");
            // Written in lowercase, because XmlConvert reading, used for the other values, accepts
            // "true" and "false".
            xw.WriteElementString("UseBackground", UseBackground.ToString().ToLowerInvariant());
            if (BackgroundImage != null)
            {
                xw.WriteStartElement("BackgroundImage");
                xw.WriteAttributeString("Name", BackgroundImage.Name);
                BackgroundImage.Write(xw);
                xw.WriteEndElement();
            }
            xw.WriteElementString("OriginX", XmlConvert.ToString(OriginX));
            xw.WriteElementString("OriginY", XmlConvert.ToString(OriginY));
            xw.WriteElementString("Width", XmlConvert.ToString(Width));
            xw.WriteElementString("Height", XmlConvert.ToString(Height));
            xw.WriteEndElement();
            return 1;
        }
   }
}
