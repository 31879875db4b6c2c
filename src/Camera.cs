using System;
using System.Runtime.InteropServices;
using System.Xml;

namespace MivoVo
{
    /// Camera interface for two purposes:
    /// 
    /// In the one hand, to interact with a Camera object in a Scene
    /// In the other hand, to provide a standalone Camera object that you can build and use as if it were part of a Scene

    public class Camera : SceneObject
    {
        /// <summary>
        /// These defaults go through the setters, so each one marks the cameras dirty during
        /// construction.
        /// </summary>
        public Camera(Scene scene) : base(scene)
        {
            // Set defaults
            Fov = 0.9f;
            vFov = 0.5f;
			DOFStrength = 0.25f;
			DOFFocalDistance = 1;
            Eye = new Vec3(1.0f, 1.0f, 0);
            Up = new Vec3(0, 0, 1);
        }

        public Vec3 Eye																		// Eye point
        {
            get { return m_Eye; }
            // Camera setters pass false for ChangedOnly, while Background setters pass true.
            set { m_Eye = value; SetDirty(WhatBits.Cameras, false); }
        }

        public Vec3 Target																	// Target point
        {
            get { return m_Target; }
            set { m_Target = value; SetDirty(WhatBits.Cameras, false); }
        }

        public Vec3 Up																		// Up vector
        {
            get { return m_Up; }
            set { m_Up = value; SetDirty(WhatBits.Cameras, false); }
        }

        public float Fov																	// The horizontal field of view in radians

        {
            get { return m_Fov; }
            set { m_Fov = value; SetDirty(WhatBits.Cameras, false); }
        }

        public float vFov																	// The verical field of view in radians
        {
            get { return m_vFov; }
            set { m_vFov = value; SetDirty(WhatBits.Cameras, false); }
        }

        public bool UseVerticalFov															// True if Vertical FOV is used
        {
            get { return m_UseVerticalFov; }
            set { m_UseVerticalFov = value; SetDirty(WhatBits.Cameras, false); }
        }

        public string Name																	// The camera name
        {
            get { return m_Name; }
            set { m_Name = value; SetDirty(WhatBits.Cameras, false); }
        }

		public bool DOF																		// Turn DOF (depth of field) for perspective cameras
		{
			get { return m_DOF; }
			set { m_DOF = value; SetDirty(WhatBits.Cameras, false); }
		}

		public float DOFStrength															// DOF strength factor for perspective cameras
		{
			get { return m_DOFStrength; }
			set { m_DOFStrength = value; SetDirty(WhatBits.Cameras, false); }
		}

		public float DOFFocalDistance														// DOF focal distance for perspective cameras
		{
			get { return m_DOFFocalDistance; }
			set { m_DOFFocalDistance = value; SetDirty(WhatBits.Cameras, false); }
		}

		// Left value for orthographic cameras. Two points at different lengths of the same ray can have different left and top values since the boundaries of a viewing plane are limiting factors based on the current viewing distance
		public float Left
        {
            get { return m_Left; }
            set { m_Left = value; SetDirty(WhatBits.Cameras, false); }
        }

		// Right value for orthographic cameras.
		public float Right
        {
            get { return m_Right; }
            set { m_Right = value; SetDirty(WhatBits.Cameras, false); }
        }

		// Top value for orthographic cameras
		public float Top
        {
            get { return m_Top; }
            set { m_Top = value; SetDirty(WhatBits.Cameras, false); }
        }

		// Bottom value for orthographic cameras
		public float Bottom
        {
            get { return m_Bottom; }
            set { m_Bottom = value; SetDirty(WhatBits.Cameras, false); }
        }

        public CameraProjectionType Projection
        {
            get { return m_Projection; }
            set { m_Projection = value; SetDirty(WhatBits.Cameras, false); }
        }

        /// <summary>
        /// The default argument tags a change as a camera change when a caller omits the bits.
        /// </summary>
        public override void SetDirty(WhatBits b= WhatBits.Cameras, bool ChangedOnly = false)
        {
            base.SetDirty(b, ChangedOnly);
        }

        /// <summary>
        /// Compares only pose, projection, the active FOV and DOF settings; Name and the
        /// orthographic bounds are left out.
        /// </summary>
        public override bool Equals(object obj)
        {
            try
            {
                // A non-Camera or null argument makes o null, the access below throws, and the
                // catch returns false.
                Camera o = obj as Camera;
                if (this.Eye != o.Eye)
                    return false;
                if (this.Target != o.Target)
                    return false;
                if (this.Up != o.Up)
                    return false;
                if (this.Projection != o.Projection)
                    return false;
                // Only the FOV selected by UseVerticalFov is compared, so cameras that differ only
                // in the unused FOV compare equal.
                if (this.UseVerticalFov && (this.vFov != o.vFov))
                    return false;
                if (!this.UseVerticalFov && (this.Fov != o.Fov))
                    return false;
                if (this.DOF != o.DOF)
                    return false;
                if (this.DOFFocalDistance != o.DOFFocalDistance)
                    return false;
                if (this.DOFStrength != o.DOFStrength)
                    return false;
            }
            catch
            {
                return false;
            }
            return true;
        }

        // Interactions helper

        // Sets cameras perspective 
        public void SetPerspective(Vec3 _Eye, Vec3 _Target, Vec3 _Up, float hFovRadians)
        {
            // Sets only the horizontal FOV; UseVerticalFov and vFov are left as they were.
            Fov = hFovRadians;
            Eye = _Eye;
            Target = _Target;
            Up = _Up;
            Projection = CameraProjectionType.kPerspective;
        }

        // Changes the camera's horizontal FOV to match a vertical FOV
        public float SetHorizontalFOV(double verticalFOVRadians, int xRes, int yRes)
        {
            Fov = VerticalToHorizontalFOV(verticalFOVRadians, xRes, yRes);
            return Fov;
        }

        // Converts a vertical FOV to the corresponding horizontal FOV value
        public static float VerticalToHorizontalFOV(double verticalFOVRadians, int xRes, int yRes)
        {
            // A yRes of 0 gives an infinite aspect, so the result tends to pi.
            double aspect = (double)xRes / (double)yRes;
            // hFov = 2 * atan(aspect * tan(vFov / 2)); for example vFov 0.5 at 1920x1080 gives
            // about 0.84 radians.
            return (float)(2 * Math.Atan(aspect * Math.Tan(verticalFOVRadians / 2)));
        }

        // Private fields

		private Vec3 m_Eye;
		private Vec3 m_Target;
		private Vec3 m_Up;
		private float m_Fov;
		private float m_vFov;
		private bool m_UseVerticalFov;
		private string m_Name;
		private bool m_DOF;
		private float m_DOFStrength;
		private float m_DOFFocalDistance;
		private float m_Left;
		private float m_Right;
		private float m_Top;
		private float m_Bottom;
		public CameraProjectionType m_Projection;
       
        /// XML Save / Load

		public override int Read(XmlNode n)
        {
            // Unlike the other scene objects, Camera does not call base.Read, and its Write does
            // not call base.Write or open a wrapping element.
            ReadElement(n, "Eye", ref m_Eye);
            ReadElement(n, "Target", ref m_Target);
            ReadElement(n, "Up", ref m_Up);
            // Normalizing goes through the Up setter, so it marks the cameras dirty, which the
            // direct field reads do not.
            Up = this.Up.Normalize();
            ReadElement(n, "Fov", ref m_Fov);
            ReadElement(n, "DOF", ref m_DOF);
            ReadElement(n, "DOFStrength", ref m_DOFStrength);
            ReadElement(n, "DOFFocalDistance", ref m_DOFFocalDistance);
            // Projection is stored by its enum name, written through ToString.
            ReadElement<CameraProjectionType>(n, "Projection", ref m_Projection);
            ReadElement(n, "UseVerticalFov", ref m_UseVerticalFov);
            ReadElement(n, "VerticalFov", ref m_vFov);
            ReadElement(n, "Left", ref m_Left);
            ReadElement(n, "Right", ref m_Right);
            ReadElement(n, "Top", ref m_Top);
            ReadElement(n, "Bottom", ref m_Bottom);
            return 1;
        }
        public override int Write(XmlWriter xw)
        {
            xw.WriteElementString("Eye", XmlConvert.ToString(Eye.x) + " " + XmlConvert.ToString(Eye.y) + " " + XmlConvert.ToString(Eye.z));
            xw.WriteElementString("Target", XmlConvert.ToString(Target.x) + " " + XmlConvert.ToString(Target.y) + " " + XmlConvert.ToString(Target.z));
            xw.WriteElementString("Up", XmlConvert.ToString(Up.x) + " " + XmlConvert.ToString(Up.y) + " " + XmlConvert.ToString(Up.z));
            xw.WriteElementString("Fov", XmlConvert.ToString(Fov));
            xw.WriteElementString("DOF", XmlConvert.ToString(DOF));
            xw.WriteElementString("DOFStrength", XmlConvert.ToString(DOFStrength));
            xw.WriteElementString("DOFFocalDistance", XmlConvert.ToString(DOFFocalDistance));
            xw.WriteElementString("Projection", Projection.ToString());
            xw.WriteElementString("UseVerticalFov", XmlConvert.ToString(UseVerticalFov));
            xw.WriteElementString("VerticalFov", XmlConvert.ToString(vFov));
            xw.WriteElementString("Left", XmlConvert.ToString(Left));
            xw.WriteElementString("Right", XmlConvert.ToString(Right));
            xw.WriteElementString("Top", XmlConvert.ToString(Top));
            xw.WriteElementString("Bottom", XmlConvert.ToString(Bottom));
            return 1;
        }
    }
}
