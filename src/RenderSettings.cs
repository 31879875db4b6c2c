/*
 * Holds a scene's render output settings (image size, projection, autosave, output location and
 * format, stop limits, and cloud and render-farm job values) and moves them to and from XML. Every
 * property setter except OutputFormat's takes the object lock through TryLockObject, stores the
 * value, marks the object dirty with the render-settings bit and unlocks. When the lock can't be
 * taken, the value is left unchanged. Read and Write are paired by element name, and
 * CreateFromString and WriteToString wrap them for string round trips. SetOutputFile fills a blank
 * output folder and name from a scene file name, and OutputFile then joins the two into one path.
 */
using System;
using System.Text;
using System.Xml;
using System.Drawing.Imaging;

namespace MivoVo
{
	public class RenderSettings : SceneObject
	{
        private ProjectionType m_Projection;

        private int m_Width;
        private int m_Height;

        private int m_PanoramaWidth;

        private int m_AutosavePasses;

        private bool m_AutosaveOn;

        private string m_OutputFolder;
        private bool m_AppendDateTime;
        private string m_OutputName;
        private OutputType m_OutputFormat;

        private bool m_OpenImageEditor;

        private bool m_AutoStop;
        private int m_Minutes;
        private int m_Iterations;
        private ConstraintType m_Constraint;
        // Cloud render settings
        private string m_ArAzureMachineType;
        private int m_ArAzureMachineCount;
        private int m_ArAzureMinutes;

        private int m_RenderFarmTaskCount;
        private int m_RenderFarmMinutes;
        private int m_RenderFarmIterations;
        private ConstraintType m_RenderFarmConstraint;

		/// <summary>
		/// Defaults are assigned through the property setters, so each one goes through the lock
		/// and dirty marking. AutoStop is never assigned here and so starts as false.
		/// </summary>
		public RenderSettings(Scene s)
			: base(s)
		{
            m_Scene = s;

            this.Projection = ProjectionType.kUseCamera;
            this.Width = 1024;
            this.Height = 768;
            this.PanoramaWidth = 1000;      

            this.AutosaveOn = true;
            this.AutosavePasses = 100;
            this.OpenImageEditor = true;

            this.Minutes = 60;
            this.Iterations = 1000;
            this.Constraint = ConstraintType.Time;

            this.OutputName = "";
            this.OutputFolder = "";
            this.AppendDateTime = true;
            this.OutputFormat = OutputType.ArNative;

            // cloud render settings
            this.ArAzureMachineType = "large";
            this.ArAzureMachineCount = 3;
            this.ArAzureMinutes = 30;

            this.RenderFarmTaskCount = 2;
            this.RenderFarmMinutes = 15;
            this.RenderFarmIterations = 500;
            this.RenderFarmConstraint = ConstraintType.Time;
            
		}

        /// <summary>
        /// Fills only the blanks, so a non-empty OutputFolder or OutputName is kept as is. For
        /// example, with both blank and sceneFileName "C:\scenes\room.xml", the folder becomes
        /// "C:\scenes" and the name becomes "room". Results are stored through the setters, so they
        /// mark the object dirty.
        /// </summary>
        public void SetOutputFile(string sceneFileName)
        {
            // string.IsNullOrEmpty treats null and "" alike for the stored folder. The next line
            // handles an empty directory part, as from a bare "room.xml", by falling back to the
            // user's Personal folder.
            var folder = string.IsNullOrEmpty(this.OutputFolder) ? System.IO.Path.GetDirectoryName(sceneFileName) : this.OutputFolder;
            folder = folder == "" ? Environment.GetFolderPath(Environment.SpecialFolder.Personal) : folder;
            var name = string.IsNullOrEmpty(this.OutputName) ? System.IO.Path.GetFileNameWithoutExtension(sceneFileName) : this.OutputName;

            this.OutputFolder = folder;
            this.OutputName = name;
        }

        /// <summary>
        /// Overridden only to give b a default of WhatBits.RenderSettings, so the parameterless
        /// SetDirty() calls in the setters flag this kind of change.
        /// </summary>
        public override void SetDirty(WhatBits b = WhatBits.RenderSettings, bool ChangedOnly = false)
        {
            base.SetDirty(b, ChangedOnly);
        }

        #region Public Properties

        public ProjectionType Projection
        {
            get { return m_Projection; }
            // Setter pattern repeated below: the value is stored and SetDirty called only when
            // TryLockObject(10, 1) returns a positive result. Otherwise the assignment is skipped
            // without notice and the old value remains.
            set { if (TryLockObject(10, 1) > 0) { m_Projection = value; SetDirty(); UnlockObject(); } }
        }

        public int Width
        {
            get { return m_Width; }
            set { if (TryLockObject(10, 1) > 0) { m_Width = value; SetDirty(); UnlockObject(); } }
        }

        public int Height
        {
            get { return m_Height; }
            set { if (TryLockObject(10, 1) > 0) { m_Height = value; SetDirty(); UnlockObject(); } }
        }

        public int PanoramaWidth
        {
            get { return m_PanoramaWidth; }
            set { if (TryLockObject(10, 1) > 0) { m_PanoramaWidth = value; SetDirty(); UnlockObject(); } }
        }
        
        public int AutosavePasses
        {
            get { return m_AutosavePasses; }
            set { if (TryLockObject(10, 1) > 0) { m_AutosavePasses = value;  SetDirty(); UnlockObject(); } }
        }

        public bool AutosaveOn
        {
            get { return m_AutosaveOn; }
            set { if (TryLockObject(10, 1) > 0) { m_AutosaveOn = value; SetDirty(); UnlockObject(); } }
        }

        public string OutputFolder 
        {
            get { return m_OutputFolder; }
            set { if (TryLockObject(10, 1) > 0) { m_OutputFolder = value;  SetDirty(); UnlockObject(); } }
        }

        public bool AppendDateTime
        {
            get { return m_AppendDateTime; }
            set { if (TryLockObject(10, 1) > 0) { m_AppendDateTime = value; SetDirty(); UnlockObject(); } }
        }

        public string OutputName
        {
            get { return m_OutputName; }
            set { if (TryLockObject(10, 1) > 0) { m_OutputName = value; SetDirty(); UnlockObject(); } }
        }

        /// <summary>
        /// Joined from the current folder and name with the platform separator and no extension;
        /// for example, "C:\scenes" and "room" give "C:\scenes\room". Call SetOutputFile first if
        /// either part may be blank.
        /// </summary>
        public string OutputFile
        {
            get { return OutputFolder + System.IO.Path.DirectorySeparatorChar + OutputName; }
        }

        public OutputType OutputFormat
        {
            get { return m_OutputFormat; }
            set { m_OutputFormat = value; }
        }

        public bool OpenImageEditor
        {
            get { return m_OpenImageEditor; }
            set { if (TryLockObject(10, 1) > 0) { m_OpenImageEditor = value; SetDirty(); UnlockObject(); } }
        }

        public bool AutoStop
        {
            get { return m_AutoStop; }
            set { if (TryLockObject(10, 1) > 0) { m_AutoStop = value; SetDirty(); UnlockObject(); } }
        }

        public int Minutes
        {
            get { return m_Minutes; }
            set { if (TryLockObject(10, 1) > 0) { m_Minutes = value; SetDirty(); UnlockObject(); } }
        }

        public int Iterations
        {
            get { return m_Iterations; }
            set { if (TryLockObject(10, 1) > 0) { m_Iterations = value; SetDirty(); UnlockObject(); } }
        }

        public ConstraintType Constraint
        {
            get { return m_Constraint; }
            set { if (TryLockObject(10, 1) > 0) { m_Constraint = value; SetDirty(); UnlockObject(); } }
        }

        /// <summary>
        /// Static and computed on each access: the user's Personal folder with an "ArCloud"
        /// subfolder appended, independent of any instance's settings.
        /// </summary>
        public static string ArAzureFolder
        {
            get { return Environment.GetFolderPath(Environment.SpecialFolder.Personal) + System.IO.Path.DirectorySeparatorChar + "ArCloud"; }
        }

        public string ArAzureMachineType
        {
            get { return m_ArAzureMachineType; }
            set { if (TryLockObject(10, 1) > 0) { m_ArAzureMachineType = value; SetDirty(); UnlockObject(); } }
        }

        public int ArAzureMachineCount
        {
            get { return m_ArAzureMachineCount; }
            set { if (TryLockObject(10, 1) > 0) { m_ArAzureMachineCount = value; SetDirty(); UnlockObject(); } }
        }

        public int ArAzureMinutes
        {
            get { return m_ArAzureMinutes; }
            set { if (TryLockObject(10, 1) > 0) { m_ArAzureMinutes = value; SetDirty(); UnlockObject(); } }
        }

        public int RenderFarmTaskCount
        {
            get { return m_RenderFarmTaskCount; }
            set { if (TryLockObject(10, 1) > 0) { m_RenderFarmTaskCount = value; SetDirty(); UnlockObject(); } }
        }

        public int RenderFarmMinutes
        {
            get { return m_RenderFarmMinutes; }
            set { if (TryLockObject(10, 1) > 0) { m_RenderFarmMinutes = value; SetDirty(); UnlockObject(); } }
        }

        public int RenderFarmIterations
        {
            get { return m_RenderFarmIterations; }
            set { if (TryLockObject(10, 1) > 0) { m_RenderFarmIterations = value; SetDirty(); UnlockObject(); } }
        }

        public ConstraintType RenderFarmConstraint
        {
            get { return m_RenderFarmConstraint; }
            set { if (TryLockObject(10, 1) > 0) { m_RenderFarmConstraint = value; SetDirty(); UnlockObject(); } }
        }

        #endregion Public Properties

        #region Public Methods

    	/// <summary>
    	/// Lets the base class write its part first, then emits one child element per setting
    	/// inside a RenderSettings element. Enum values are written by name, and booleans are
    	/// lowercased so they appear as "true"/"false" rather than .NET's "True"/"False". Always
    	/// returns 1.
    	/// </summary>
    	public override int Write(XmlWriter w)
		{
			base.Write(w);
            w.WriteStartElement("RenderSettings");

            w.WriteElementString("Projection", Projection.ToString());

            w.WriteElementString("Width", Width.ToString());
            w.WriteElementString("Height", Height.ToString());

            w.WriteElementString("PanoramaWidth", PanoramaWidth.ToString());

            w.WriteElementString("AutosavePasses", AutosavePasses.ToString());
            w.WriteElementString("AutosaveOn", AutosaveOn.ToString().ToLowerInvariant());

            // Blank strings are still written as empty elements, so a blank folder or name
            // survives a round trip as empty.
            w.WriteElementString("OutputFolder", OutputFolder);
            w.WriteElementString("OutputFormat", OutputFormat.ToString());

            w.WriteElementString("AppendDateTime", AppendDateTime.ToString().ToLowerInvariant());
            w.WriteElementString("OutputName", OutputName);

            w.WriteElementString("OpenImageEditor", OpenImageEditor.ToString().ToLowerInvariant());

            w.WriteElementString("AutoStop", AutoStop.ToString().ToLowerInvariant());
            w.WriteElementString("Minutes", Minutes.ToString());
            w.WriteElementString("Iterations", Iterations.ToString());
            w.WriteElementString("Constraint", Constraint.ToString());

            // cloud render settings
            w.WriteElementString("ArAzureMachineType", ArAzureMachineType);
            w.WriteElementString("ArAzureMachineCount", ArAzureMachineCount.ToString());
            w.WriteElementString("ArAzureMinutes", ArAzureMinutes.ToString());
            
            w.WriteElementString("RenderFarmTaskCount", RenderFarmTaskCount.ToString());
            w.WriteElementString("RenderFarmMinutes", RenderFarmMinutes.ToString());
            w.WriteElementString("RenderFarmIterations", RenderFarmIterations.ToString());
            w.WriteElementString("RenderFarmConstraint", RenderFarmConstraint.ToString());

            w.WriteEndElement();

			return 1;
		}

		/// <summary>
		/// Reads by element name straight into the backing fields, so loading bypasses the lock and
		/// SetDirty used by the setters. The element names here must stay in step with those
		/// written by Write. Always returns 1.
		/// </summary>
		public override int Read(XmlNode n)
		{
            base.Read(n);

            ReadElement<ProjectionType>(n, "Projection", ref m_Projection);

            ReadElement(n, "Width", ref m_Width);
            ReadElement(n, "Height", ref m_Height);
            ReadElement(n, "PanoramaWidth", ref m_PanoramaWidth);

            ReadElement(n, "AutosavePasses", ref m_AutosavePasses);
            ReadElement(n, "AutosaveOn", ref m_AutosaveOn);

            ReadElement(n, "OutputFolder", ref m_OutputFolder);
            ReadElement<OutputType>(n, "OutputFormat", ref m_OutputFormat);

            ReadElement(n, "AppendDateTime", ref m_AppendDateTime);
            ReadElement(n, "OutputName", ref m_OutputName);

            ReadElement(n, "OpenImageEditor", ref m_OpenImageEditor);

            ReadElement(n, "AutoStop", ref m_AutoStop);
            ReadElement(n, "Minutes", ref m_Minutes);
            ReadElement(n, "Iterations", ref m_Iterations);
            ReadElement<ConstraintType>(n, "Constraint", ref m_Constraint);

            // cloud render settings
            ReadElement(n, "ArAzureMachineType", ref m_ArAzureMachineType);
            ReadElement(n, "ArAzureMachineCount", ref m_ArAzureMachineCount);
            ReadElement(n, "ArAzureMinutes", ref m_ArAzureMinutes);

            ReadElement(n, "RenderFarmTaskCount", ref m_RenderFarmTaskCount);
            ReadElement(n, "RenderFarmMinutes", ref m_RenderFarmMinutes);
            ReadElement(n, "RenderFarmIterations", ref m_RenderFarmIterations);
            ReadElement<ConstraintType>(n, "RenderFarmConstraint", ref m_RenderFarmConstraint);
            return 1;
		}

        public static RenderSettings CreateFromString(string s, Scene sc)
        {
            try
            {
                XmlDocument xml = new XmlDocument();
                // A null resolver stops the parser from fetching external DTDs or entities
                // referenced by the input string.
                xml.XmlResolver = null;
                xml.LoadXml(s);
                // Matches only a RenderSettings element at the document root. The new instance
                // starts from constructor defaults, and Read then overwrites whatever it finds.
                XmlNode root = xml.SelectSingleNode("RenderSettings");

                RenderSettings rs = new RenderSettings(sc);
                rs.Read(root);

                return rs;
            }
            catch
            {
            }
            // Any exception from parsing or reading is swallowed and shows up only as a null
            // result.
            return null;
        }

        public string WriteToString()
        {
            try
            {
                StringBuilder sb = new StringBuilder();
                // The writer must be disposed before sb.ToString() so that buffered output,
                // including closing tags, is flushed into the builder.
                using (XmlWriter wr = XmlWriter.Create(sb))
                {
                    Write(wr);
                }

                return sb.ToString();
            }
            catch
            {
            }
            // Any failure while writing yields null instead of an exception.
            return null;
        }

        #endregion Public Methods
	}
}
