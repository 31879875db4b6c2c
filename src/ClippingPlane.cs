using System;
using System.Xml;

namespace MivoVo
{
    // A scene plane object. 

    public class ClippingPlane : SceneObject
    {
        /// <summary>
        /// Setting On here needs the object lock; if TryLockObject fails, On keeps its default of
        /// false.
        /// </summary>
        public ClippingPlane(Scene scene) : base(scene)
        {
            On = true;
        }

        // Public properties. Each time a value changes, the SDK is informed, so the renderer(s) can pick it up

        public bool On																		// If false, the plane is temporarily cut for the renderer
		{
			// Atomically change just this one value
			get { return m_On; }
			set
            {
                // The write is skipped silently when the lock cannot be taken, so the new value
                // can be lost.
                if (TryLockObject(10, 1) > 0)
                {
                    m_On = value; SetDirty(WhatBits.ClippingPlanes); UnlockObject();
                }
            }
		}

		public Vec3 Normal																	// The normal to the plane (a normalized vector)
        {
            // Atomically change just this one value
            get { return m_Normal; }
			set
            {
                if (TryLockObject(10, 1) > 0)
                {
               		// The normal is stored normalized whatever length the caller passes.
               		m_Normal = value.Normalize(); SetDirty(WhatBits.ClippingPlanes); UnlockObject();
                }
            }
		}

		public Vec3 PointOnPlane															// Any point in the plane
        {
			// Atomically change just this one value
			get { return m_PointOnPlane; }
			set
            {
                if (TryLockObject(10, 1) > 0)
                {
                    m_PointOnPlane = value; SetDirty(WhatBits.ClippingPlanes); UnlockObject();
                }
            }
		}

		public override void SetDirty(WhatBits b = WhatBits.ClippingPlanes, bool ChangedOnly = false)
        {
            base.SetDirty(b, ChangedOnly);
        }

        // Private fields

		private bool m_On;
		private Vec3 m_Normal;
		private Vec3 m_PointOnPlane;

        /// XML Save / Load

        public override int Read(XmlNode n)
        {
            base.Read(n);
            ReadElement(n, "On", ref m_On);
            XmlNode inner = n.SelectSingleNode("Normal");
            if (inner != null)
            {
                // Goes through the locking setters, so a failed lock drops the value that was
                // read; the setter normalizes it again.
                Normal = Utils.ReadVec3(inner.InnerText).Normalize();
            }
            inner = n.SelectSingleNode("PointOnPlane");
            if (inner != null)
            {
                PointOnPlane = Utils.ReadVec3(inner.InnerText);
            }
            return 1;
        }
        public override int Write(XmlWriter xw)
        {
            base.Write(xw);

            xw.WriteStartElement("ClippingPlane");
            // Written with bool.ToString, which gives "True" or "False" with capitals, unlike the
            // other boolean writers.
            xw.WriteElementString("On", On.ToString());
            xw.WriteElementString("Normal", XmlConvert.ToString(Normal.x) + " " + XmlConvert.ToString(Normal.y) + " " + XmlConvert.ToString(Normal.z));
            xw.WriteElementString("PointOnPlane", XmlConvert.ToString(PointOnPlane.x) + " " + XmlConvert.ToString(PointOnPlane.y) + " " + XmlConvert.ToString(PointOnPlane.z));
            xw.WriteEndElement();
            return 1;
        }
    }
}
