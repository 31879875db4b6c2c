/*
 * Serializes scene objects to and from XML: a legacy plant definition with growth, foliage and
 * texture parameters plus a list of order records, a placed legacy plant that names its
 * definition, and lights with a material-light variant and a colour/texture holder. The plant,
 * plant-definition, light and light-colour classes each override Read and Write, and these look up
 * or emit child elements by name. The scene-object classes call the base Read or Write first.
 * Property setters on plants and lights call SetDirty so the scene learns what to rebuild, and
 * most Light setters only assign while holding the object lock from TryLockObject. A plant finds
 * its definition in the scene's LegacyPlantDefs by its DefName, and a light resolves its
 * goniometry from the scene's Goniometries table by name at the end of Read.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Text;
using System.Xml;

namespace MivoVo
{
	/// <summary>
	/// Plain parameter holder; LegacyPlant.Def fetches instances of this class from the scene's
	/// LegacyPlantDefs using a plant's DefName as the key.
	/// </summary>
	public class LegacyPlantDef : SceneObject
	{
		public LegacyPlantDef (Scene s) : base (s)
		{
			// Created here so Read can append without a null check; Read only appends, so reading
			// twice into one instance accumulates Order entries.
			m_Order = new List<LegacyPlantOrder> ();
		}
		public string Name { get; set; }
		public string Type { get; set; }
		public int NumTrunks { get; set; }
		public float TrunkAngle { get; set; }
		public float TrunkAngle0 { get; set; }
		public float TrunkBending { get; set; }
		public float TrunkHorizontal { get; set; }
		public float TrunkHeight { get; set; }
		public float TrunkSpread { get; set; }
		public int NumRoots { get; set; }
		public float Bending { get; set; }
		public float HorzBending { get; set; }
		public float Crookedness { get; set; }
		public float Angle { get; set; }
		public float FirstBranch { get; set; }
		public float Spacing { get; set; }
		public float Taper { get; set; }
		public float Fullness { get; set; }
		public float Thickness { get; set; }
		public float Scale { get; set; }
		public float SubBending { get; set; }
		public float SubHorizontal { get; set; }
		public float SubSpacing { get; set; }
		public int Flat { get; set; }
		public string TrunkTexture { get; set; }
		public string BarkTexture { get; set; }
		public string ShootTexture { get; set; }
		public string LeafTexture { get; set; }
		public string FlowerTexture { get; set; }
		public int FoliageFlags { get; set; }
		public float LeafWidth { get; set; }
		public float LeafLength { get; set; }
		public float LeafSpacing { get; set; }
		public int nLeaves { get; set; }
		public float LeafHighlight { get; set; }
		public float LeafTranslucency { get; set; }
		public float LeafAngle { get; set; }
		public float FlowerWidth { get; set; }
		public float FlowerLength { get; set; }
		public float FlowerSpacing { get; set; }
		public int nFlowers { get; set; }
		public int nFlowerWhorl { get; set; }
		public int Density { get; set; }
		public float Neatness { get; set; }
		public float ShootHorz { get; set; }
		public int LeafPattern { get; set; }
		public int LeafFlags { get; set; }
		public int FlowerFlags { get; set; }
		public int Age { get; set; }
		public int m_bFan { get; set; }
		public string m_FrondTexture { get; set; }
		public int m_frondM { get; set; }
		public int m_frondN { get; set; }

		/// <summary>
		/// One entry per &lt;Order&gt; child, kept in document order; Write emits them back in list
		/// order, each wrapped in its own Order element.
		/// </summary>
		public List<LegacyPlantOrder> m_Order;
		public int m_nMaxOrder { get; set; }
		public int m_nSegs { get; set; }
		public float m_R0 { get; set; }
		public float m_L0 { get; set; }
		public Bitmap Thumbnail { get; set; }
		
		public override int Read (XmlNode r)
		{
			// Scratch values shared by every ReadElement call below; each assignment takes the
			// scratch only when ReadElement returns true, so a value left over from an earlier
			// element never reaches a field whose element is absent.
			float f = 0;
			int i = 0;
			string s = null;
			base.Read (r);
			// Every property keeps its current value when its element is missing, so a partial
			// document overlays whatever the object already holds.
			Name                = ReadElement (r, "Name",                ref s) ? s : Name;
			Type                = ReadElement (r, "Type",                ref s) ? s : Type;
			NumTrunks           = ReadElement (r, "NumTrunks",           ref i) ? i : NumTrunks;
			TrunkAngle          = ReadElement (r, "TrunkAngle",          ref f) ? f : TrunkAngle;
			TrunkAngle0         = ReadElement (r, "TrunkAngle0",         ref f) ? f : TrunkAngle0;
			TrunkBending        = ReadElement (r, "TrunkBending",        ref f) ? f : TrunkBending;
			TrunkHorizontal     = ReadElement (r, "TrunkHorizontal",     ref f) ? f : TrunkHorizontal;
			TrunkHeight         = ReadElement (r, "TrunkHeight",         ref f) ? f : TrunkHeight;
			TrunkSpread         = ReadElement (r, "TrunkSpread",         ref f) ? f : TrunkSpread;
			NumRoots            = ReadElement (r, "NumRoots",            ref i) ? i : NumRoots;
			Bending             = ReadElement (r, "Bending",             ref f) ? f : Bending;
			HorzBending         = ReadElement (r, "HorzBending",         ref f) ? f : HorzBending;
			Crookedness         = ReadElement (r, "Crookedness",         ref f) ? f : Crookedness;
			Angle               = ReadElement (r, "Angle",               ref f) ? f : Angle;
			FirstBranch         = ReadElement (r, "FirstBranch",         ref f) ? f : FirstBranch;
			Spacing             = ReadElement (r, "Spacing",             ref f) ? f : Spacing;
			Taper               = ReadElement (r, "Taper",               ref f) ? f : Taper;
			Fullness            = ReadElement (r, "Fullness",            ref f) ? f : Fullness;
			Thickness           = ReadElement (r, "Thickness",           ref f) ? f : Thickness;
			Scale               = ReadElement (r, "Scale",               ref f) ? f : Scale;
			SubBending          = ReadElement (r, "SubBending",          ref f) ? f : SubBending;
			SubHorizontal       = ReadElement (r, "SubHorizontal",       ref f) ? f : SubHorizontal;
			SubSpacing          = ReadElement (r, "SubSpacing",          ref f) ? f : SubSpacing;
			Flat                = ReadElement (r, "Flat",                ref i) ? i : Flat;
			TrunkTexture        = ReadElement (r, "TrunkTexture",        ref s) ? s : TrunkTexture;
			BarkTexture         = ReadElement (r, "BarkTexture",         ref s) ? s : BarkTexture;
			LeafTexture         = ReadElement (r, "LeafTexture",         ref s) ? s : LeafTexture;
			FlowerTexture       = ReadElement (r, "FlowerTexture",       ref s) ? s : FlowerTexture;
			FoliageFlags        = ReadElement (r, "FoliageFlags",        ref i) ? i : FoliageFlags;
			LeafWidth           = ReadElement (r, "LeafWidth",           ref f) ? f : LeafWidth;
			LeafLength          = ReadElement (r, "LeafLength",          ref f) ? f : LeafLength;
			LeafSpacing         = ReadElement (r, "LeafSpacing",         ref f) ? f : LeafSpacing;
			nLeaves             = ReadElement (r, "nLeaves",             ref i) ? i : nLeaves;
			// The element name "LeafHight" is matched by Write, so renaming it on only one side
			// would stop this value from round-tripping in files already written.
			LeafHighlight       = ReadElement (r, "LeafHight",           ref f) ? f : LeafHighlight;
			LeafTranslucency    = ReadElement (r, "LeafTranslucency",    ref f) ? f : LeafTranslucency;
			LeafAngle           = ReadElement (r, "LeafAngle",           ref f) ? f : LeafAngle;
			FlowerWidth         = ReadElement (r, "FlowerWidth",         ref f) ? f : FlowerWidth;
			FlowerLength        = ReadElement (r, "FlowerLength",        ref f) ? f : FlowerLength;
			FlowerSpacing       = ReadElement (r, "FlowerSpacing",       ref f) ? f : FlowerSpacing;
			nFlowers            = ReadElement (r, "nFlowers",            ref i) ? i : nFlowers;
			nFlowerWhorl        = ReadElement (r, "nFlowerWhorl",        ref i) ? i : nFlowerWhorl;
			Density             = ReadElement (r, "Density",             ref i) ? i : Density;
			Neatness            = ReadElement (r, "Neatness",            ref f) ? f : Neatness;
			ShootHorz           = ReadElement (r, "ShootHorz",           ref f) ? f : ShootHorz;
			LeafPattern         = ReadElement (r, "LeafPattern",         ref i) ? i : LeafPattern;
			FlowerFlags         = ReadElement (r, "FlowerFlags",         ref i) ? i : FlowerFlags;
			Age                 = ReadElement (r, "Age",                 ref i) ? i : Age;
			XmlNode n           = r.SelectSingleNode ("Thumbnail");
			// Use the <Thumbnail> element, if any:
			if (n != null)
				Thumbnail       = Utils.BitmapIn (n.InnerText);
			m_bFan              = ReadElement   (r, "m_bFan",              ref i) ? i : m_bFan;
			m_FrondTexture      = ReadElement   (r, "m_FrondTexture",      ref s) ? s : m_FrondTexture;
			m_frondM            = ReadElement   (r, "m_frondM",            ref i) ? i : m_frondM;
			m_frondN            = ReadElement   (r, "m_frondN",            ref i) ? i : m_frondN;
			// A relative name selects only direct Order children of r; each gets a fresh
			// LegacyPlantOrder that reads its own subtree and is appended to m_Order.
			XmlNodeList ns      = r.SelectNodes ("Order");
			for (int j = 0; j < ns.Count; j++)
			{
				LegacyPlantOrder o = new LegacyPlantOrder ();
				o.Read (ns [j]);
				m_Order.Add (o);
			}
			m_nMaxOrder         = ReadElement   (r, "m_nMaxOrder",         ref i) ? i : m_nMaxOrder;
			m_nSegs             = ReadElement   (r, "m_nSegs",             ref i) ? i : m_nSegs;
			m_R0                = ReadElement   (r, "m_R0",                ref f) ? f : m_R0;
			m_L0                = ReadElement   (r, "m_L0",                ref f) ? f : m_L0;
			// There is no failure path here: the result is 1 whatever the node holds.
			return 1;
		}
		/// <summary>
		/// Writes child elements into the element the caller has already started, under the same
		/// names Read looks for.
		/// </summary>
		public override int Write (XmlWriter w)
		{
			base.Write (w);
			w.WriteElementString ("Name",               Name);
			w.WriteElementString ("Type",               Type);
			// XmlConvert formats numbers culture-invariantly, so a float such as 0.5 is always
			// written as "0.5" and never with a comma decimal separator.
			w.WriteElementString ("NumTrunks",          XmlConvert.ToString (NumTrunks));
			w.WriteElementString ("TrunkAngle",         XmlConvert.ToString (TrunkAngle));
			w.WriteElementString ("TrunkAngle0",        XmlConvert.ToString (TrunkAngle0));
			w.WriteElementString ("TrunkBending",       XmlConvert.ToString (TrunkBending));
			w.WriteElementString ("TrunkHorizontal",    XmlConvert.ToString (TrunkHorizontal));
			w.WriteElementString ("TrunkHeight",        XmlConvert.ToString (TrunkHeight));
			w.WriteElementString ("TrunkSpread",        XmlConvert.ToString (TrunkSpread));
			w.WriteElementString ("NumRoots",           XmlConvert.ToString (NumRoots));
			w.WriteElementString ("Bending",            XmlConvert.ToString (Bending));
			w.WriteElementString ("HorzBending",        XmlConvert.ToString (HorzBending));
			w.WriteElementString ("Crookedness",        XmlConvert.ToString (Crookedness));
			w.WriteElementString ("Angle",              XmlConvert.ToString (Angle));
			w.WriteElementString ("FirstBranch",        XmlConvert.ToString (FirstBranch));
			w.WriteElementString ("Spacing",            XmlConvert.ToString (Spacing));
			w.WriteElementString ("Taper",              XmlConvert.ToString (Taper));
			w.WriteElementString ("Fullness",           XmlConvert.ToString (Fullness));
			w.WriteElementString ("Thickness",          XmlConvert.ToString (Thickness));
			w.WriteElementString ("Scale",              XmlConvert.ToString (Scale));
			w.WriteElementString ("SubBending",         XmlConvert.ToString (SubBending));
			w.WriteElementString ("SubHorizontal",      XmlConvert.ToString (SubHorizontal));
			w.WriteElementString ("SubSpacing",         XmlConvert.ToString (SubSpacing));
			w.WriteElementString ("Flat",               XmlConvert.ToString (Flat));
			w.WriteElementString ("TrunkTexture",       TrunkTexture);
			w.WriteElementString ("BarkTexture",        BarkTexture);
			w.WriteElementString ("LeafTexture",        LeafTexture);
			w.WriteElementString ("FlowerTexture",      FlowerTexture);
			w.WriteElementString ("FoliageFlags",       XmlConvert.ToString (FoliageFlags));
			w.WriteElementString ("LeafWidth",          XmlConvert.ToString (LeafWidth));
			w.WriteElementString ("LeafLength",         XmlConvert.ToString (LeafLength));
			w.WriteElementString ("LeafSpacing",        XmlConvert.ToString (LeafSpacing));
			w.WriteElementString ("nLeaves",            XmlConvert.ToString (nLeaves));
			w.WriteElementString ("LeafHight",          XmlConvert.ToString (LeafHighlight));
			w.WriteElementString ("LeafTranslucency",   XmlConvert.ToString (LeafTranslucency));
			w.WriteElementString ("LeafAngle",          XmlConvert.ToString (LeafAngle));
			w.WriteElementString ("FlowerWidth",        XmlConvert.ToString (FlowerWidth));
			w.WriteElementString ("FlowerLength",       XmlConvert.ToString (FlowerLength));
			w.WriteElementString ("FlowerSpacing",      XmlConvert.ToString (FlowerSpacing));
			w.WriteElementString ("nFlowers",           XmlConvert.ToString (nFlowers));
			w.WriteElementString ("nFlowerWhorl",       XmlConvert.ToString (nFlowerWhorl));
			w.WriteElementString ("Density",            XmlConvert.ToString (Density));
			w.WriteElementString ("Neatness",           XmlConvert.ToString (Neatness));
			w.WriteElementString ("ShootHorz",          XmlConvert.ToString (ShootHorz));
			w.WriteElementString ("LeafPattern",        XmlConvert.ToString (LeafPattern));
			w.WriteElementString ("FlowerFlags",        XmlConvert.ToString (FlowerFlags));
			w.WriteElementString ("Age",                XmlConvert.ToString (Age));
			// The thumbnail is emitted only when present, encoded by Utils.BitmapOut as PNG;
			// Read's null check on the node mirrors this, so a plant without one round-trips as
			// null.
			if (Thumbnail != null)
				w.WriteElementString ("Thumbnail",      Utils.BitmapOut (Thumbnail, ImageFormat.Png));
			w.WriteElementString ("m_bFan",             XmlConvert.ToString (m_bFan));
			w.WriteElementString ("m_FrondTexture",     m_FrondTexture);
			w.WriteElementString ("m_frondM",           XmlConvert.ToString (m_frondM));
			w.WriteElementString ("m_frondN",           XmlConvert.ToString (m_frondN));
			foreach (LegacyPlantOrder order in m_Order)
			{
				// LegacyPlantOrder.Write fills in only the contents, so the wrapper element opened
				// here is what Read later finds with SelectNodes("Order").
				w.WriteStartElement ("Order");
				order.Write (w);
				w.WriteEndElement ();
			}
			w.WriteElementString ("m_nMaxOrder",        XmlConvert.ToString (m_nMaxOrder));
			w.WriteElementString ("m_nSegs",            XmlConvert.ToString (m_nSegs));
			w.WriteElementString ("m_R0",               XmlConvert.ToString (m_R0));
			w.WriteElementString ("m_L0",               XmlConvert.ToString (m_L0));
			return 1;
		}
	}
	/// <summary>
	/// A placed plant instance: location, rotation, scale, seed and layer, plus the name of the
	/// definition it draws its shape from.
	/// </summary>
	public class LegacyPlant : SceneObject
	{
		public LegacyPlant (Scene s) : base (s)
		{
			// Goes through the property, so SetDirty already runs during construction; every other
			// field starts at its type's default.
			Scale = 1;
		}
		/// <summary>
		/// The default bits are what the argument-less SetDirty calls in the setters below send, so
		/// those changes mark geometry as well as the object list.
		/// </summary>
		public override void SetDirty (WhatBits b = WhatBits.Geometry | WhatBits.ObjectsChanged, bool ChangedOnly = false)
		{
			base.SetDirty (b, ChangedOnly);
		}
		/// <summary>
		/// Appends to the scene's AllObjects and sets Id to the list's new count. For example, the
		/// first object added to an empty list gets Id 1. With no scene, nothing is added and Id
		/// stays 0.
		/// </summary>
		public override void Add ()
		{
			if (m_Scene != null) {
				m_Scene.AllObjects.Add (this);
				Id = m_Scene.AllObjects.Count;
			}
		}
		private string m_Name;
		private string m_Layer;
		private string m_defName;
		private int    m_Seed;
		private Vec3   m_Location;
		private float  m_Rotation;
		private float  m_Scale;
		/// <summary>
		/// Only Add assigns this in the code shown.
		/// </summary>
		public int     Id                  { get; internal set; }
		public object userId               { get; set; }
		public string Name {
			get { return m_Name; }
			// Unlike the other setters, this one takes the object lock and marks only
			// WhatBits.Geometry; when TryLockObject does not return a positive value the new name
			// is dropped without notice.
			set { if (TryLockObject(10, 1) > 0) {m_Name = value; SetDirty (WhatBits.Geometry); UnlockObject ();} }
		}
		public string Layer {
			get { return m_Layer; }
			// These setters call SetDirty before storing the value and do not take the object
			// lock.
			set { SetDirty (); m_Layer = value; }
		}
		public string DefName {
			get { return m_defName; }
			set { SetDirty (); m_defName = value; }
		}
		public int Seed {
			get { return m_Seed; }
			set { SetDirty (); m_Seed = value; }
		}
		public Vec3 Location {
            get {return m_Location;} 
			set {SetDirty (); m_Location = value;}
		}
        public float Rotation {
			get { return m_Rotation; }
			set { SetDirty (); m_Rotation = value; }
		}
        public float Scale {
			get { return m_Scale; }
            set { SetDirty (); m_Scale = value; }
		}

		/// <summary>
		/// Looked up on every access rather than cached, so it reflects the scene's current
		/// definitions and returns null when DefName has no entry.
		/// </summary>
		public LegacyPlantDef Def
		{
			get {
				LegacyPlantDef def;
				if (!m_Scene.LegacyPlantDefs.TryGetValue (DefName, out def))
					return null;
				return def;
			}
		}
		public bool IsGroundcover ()
		{
			// False when no definition resolves; otherwise a case-sensitive, exact match of the
			// definition's Type against "Groundcover".
			return Def == null ? false : Def.Type == "Groundcover";
		}
		/// <summary>
		/// Reads straight into the backing fields and bypasses the setters, so loading a plant
		/// raises no SetDirty calls.
		/// </summary>
		public override int Read (XmlNode r)
		{
			base.Read (r);
			ReadElement (r, "Location", ref m_Location);
			ReadElement (r, "Scale",    ref m_Scale);
			ReadElement (r, "Rotation", ref m_Rotation);
			ReadElement (r, "Seed",     ref m_Seed);
			ReadElement (r, "PlantDef", ref m_defName);
			// A missing Layer leaves it null: the plant takes its layer from its container.
			ReadElement (r, "Layer", ref m_Layer);
			return 1;
		}
		public override int Write (XmlWriter w)
		{
			base.Write (w);
			// Location is written as three invariant numbers separated by spaces, for example "1
			// 2.5 0".
			w.WriteElementString ("Location", XmlConvert.ToString (Location.x) + " " +
			                      XmlConvert.ToString (Location.y) + " " + XmlConvert.ToString (Location.z));
			w.WriteElementString ("Scale",       XmlConvert.ToString (Scale));
			w.WriteElementString ("Rotation",    XmlConvert.ToString (Rotation));
			w.WriteElementString ("Seed",        XmlConvert.ToString (Seed));
			// DefName is stored under the element name PlantDef, which is the name Read looks for.
			w.WriteElementString ("PlantDef",    DefName);
			if (m_Layer != null)				// Don't write the Mask if it is from the containing Plants
				w.WriteElementString ("Layer",   Layer);
			return 1;
		}

	}
	/// <summary>
	/// A light source with power, beam, colour or texture, direction and an optional goniometry
	/// looked up by name from the scene.
	/// </summary>
	public class Light : SceneObject
	{
		private string m_Name;
		private string m_Channel;
		private string m_GoniometryName;
		private Goniometry m_Goniometry;
		private bool m_GetPowerFromGoniometry;
		private bool m_On;
		private float m_Power;
		private LightPowerUnits m_PowerUnits;
		private float m_Beam;
		private LightColorTex m_Color;
		private bool m_UseObjectColor = false;
		private LightDirectionType m_DirectionType;
		private Vec3 m_CustomDirection;
		private Vec3 m_XAxis;
		internal List<Mesh> m_MeshList;
		internal IntPtr m_pInternal;
		internal int m_Internal = -1;

		/// <summary>
		/// All defaults go through the locking setters, so each one also calls SetDirty. The beam
		/// starts at 120, the top of the range Read clamps to, and the direction starts pointing
		/// down -Z.
		/// </summary>
		public Light (Scene s) : base (s) 
		{
			m_MeshList = new List<Mesh>();	// C# init lets derived classes overwrite it
			Name = "Light";
			On = true;
			Power = 800;
			Beam = 120;
			// ColorT must exist before its RGB is set; it is constructed with this light as its
			// owner.
			ColorT = new LightColorTex (s, this);
			ColorT.RGB = new Vec3 (1);
			UseObjectColor = false;
			DirectionType = LightDirectionType.Normal;
			CustomDirection = new Vec3 (0, 0, -1);
			XAxis = new Vec3 (1, 0, 0);
			GoniometryName = "";
			GetPowerFromGoniometry = true;
			
		}
		/// <summary>
		/// Builds a new light in scene s from lt's settings. It gets its own LightColorTex, which
		/// receives lt's RGB and MaterialMap, and it starts with an empty mesh list rather than
		/// lt's meshes.
		/// </summary>
		public Light (Light lt, Scene s) : base (s)
		{
			m_MeshList = new List<Mesh>();	// C# init lets derived classes overwrite it
			Name = lt.Name;
			Channel = lt.Channel;
			userID = lt.userID;
			On = lt.On;
			Power = lt.Power;
			PowerUnits = lt.PowerUnits;
			Beam = lt.Beam;
			ColorT = new LightColorTex (s, this);
			ColorT.RGB = lt.ColorT.RGB;
			ColorT.MaterialMap = lt.ColorT.MaterialMap;
			UseObjectColor = lt.UseObjectColor;
			DirectionType = lt.DirectionType;
			CustomDirection = lt.CustomDirection;
			XAxis = lt.XAxis;
			GoniometryName = lt.GoniometryName;
			Goniometry = lt.Goniometry;
			GetPowerFromGoniometry = lt.GetPowerFromGoniometry;
		}
		/// <summary>
		/// The default bits mark the lights and the object list, so the argument-less calls in
		/// every setter below dirty the lights.
		/// </summary>
		public override void SetDirty (WhatBits b = WhatBits.Lights | WhatBits.ObjectsChanged, bool ChangedOnly = false)
		{
			base.SetDirty (b, ChangedOnly);
		}
		public override bool Changed {
			get {return base.Changed;}
			set {
				base.Changed = value;
			}
		}
		public string Name {
			get { return m_Name; }
			// Every locked setter here assigns only when TryLockObject returns a positive value,
			// then marks the light dirty and unlocks; on failure the new value is dropped without
			// notice.
			set { if (TryLockObject(10, 1) > 0) {m_Name = value; SetDirty (); UnlockObject ();} }
		}
		public string Channel {
			get { return m_Channel; }
			set { if (TryLockObject(10, 1) > 0) {m_Channel = value; SetDirty (); UnlockObject ();} }
		}
		public string GoniometryName {
			get { return m_GoniometryName; }
			set { if (TryLockObject(10, 1) > 0) {m_GoniometryName = value; SetDirty (); UnlockObject ();} }
		}
		public Goniometry Goniometry {
			get { return m_Goniometry; }
			set { if (TryLockObject(10, 1) > 0) {m_Goniometry = value; SetDirty (); UnlockObject ();} }
		}
		public bool GetPowerFromGoniometry {
			get { return m_GetPowerFromGoniometry; }
			set { if (TryLockObject(10, 1) > 0) {m_GetPowerFromGoniometry = value; SetDirty (); UnlockObject ();} }
		}
		public bool On {
			get { return m_On; }
			set { if (TryLockObject(10, 1) > 0) {m_On = value; SetDirty (); UnlockObject ();} }
		}
		/* Power property:
		 * 	A. Always returns m_Power.  For the scene editor to get the power value.
		 * 	B. Is used to set the power (float) value.
		 */
		public float Power {
			get { return m_Power; }
			set { if (TryLockObject(10, 1) > 0) {m_Power = value; SetDirty (); UnlockObject ();} }
		}
		/* readonly Power property:
		 * 	If the light is a goniometry, and m_GetPowerFromGoniometry, then returns goniometry value,
		 *  otherwise returns m_Power.  Intended for use throughout the code.
		 *
		 *  Not writable.
		 */
		public float PowerEx {
			get { return (IsGoniometric && GetPowerFromGoniometry) ? this.Goniometry.lumens : m_Power; }
		}
		/* PowerUnits property:
		 * 	A. Always returns m_PowerUnits.  For the scene editor to get the power units.
		 * 	B. Is used to set the power units.
		 */
		public LightPowerUnits PowerUnits {
			get { return m_PowerUnits; }
			set { if (TryLockObject(10, 1) > 0) {m_PowerUnits = value; SetDirty (); UnlockObject ();} }
		}
		/* readonly PowerUnits Ex property:
		 * 	If the light is a goniometry, and m_GetPowerFromGoniometry, then returns Lumens,
		 *  otherwise returns m_PowerUnits.  Intended for use throughout the code.
		 *
		 *  Not writable.
		 */
		public LightPowerUnits PowerUnitsEx {
			get { return (IsGoniometric && GetPowerFromGoniometry) ? LightPowerUnits.Lumens
										 : m_PowerUnits; }
		}
		public float Beam {
			get { return m_Beam; }
			set { if (TryLockObject(10, 1) > 0) {m_Beam = value; SetDirty (); UnlockObject ();} }
		}
		public LightColorTex ColorT {
			get { return m_Color; }
			set { if (TryLockObject(10, 1) > 0) {m_Color = value; SetDirty (); UnlockObject ();} }
		}
		public bool UseObjectColor {
			get { return m_UseObjectColor; }
			set { if (TryLockObject(10, 1) > 0) {m_UseObjectColor = value; SetDirty (); UnlockObject ();} }
		}
		public LightDirectionType DirectionType {
			get { return m_DirectionType; }
			set { if (TryLockObject(10, 1) > 0) {m_DirectionType = value; SetDirty (); UnlockObject ();} }
		}
		public Vec3 CustomDirection {
			get { return m_CustomDirection; }
			set { if (TryLockObject(10, 1) > 0) {m_CustomDirection = value; SetDirty (); UnlockObject ();} }
		}
		public Vec3 XAxis {
			get { return m_XAxis; }
			set { if (TryLockObject(10, 1) > 0) {m_XAxis = value; SetDirty (); UnlockObject ();} }
		}
		/// <summary>Rotation about Direction axis, in degrees.</summary>
		public float Rotation
		{get
	     {
				// The rotation is not stored. ArbAxes builds a reference axis perpendicular to
				// -CustomDirection, and the getter measures the angle from that reference to XAxis
				// around -CustomDirection, in degrees.
				Vec3 temp = new Vec3 (0);
				Vec3 xAxis = new Vec3 (0);
				Utils.ArbAxes (-CustomDirection, ref xAxis, ref temp);
				return Utils.Degrees (Utils.AngleBetweenTwoVectors (-CustomDirection,xAxis, XAxis));
		     }
		 set
		 {
			if (TryLockObject(10, 1) > 0)
			{
				// The setter rebuilds the same reference axis, rotates it by the requested angle
				// around -CustomDirection and stores the result as XAxis. Reading Rotation back
				// therefore depends on the current CustomDirection.
				Vec3 temp = new Vec3 (0);
				Vec3 xAxis = new Vec3 (0);
				Utils.ArbAxes (-CustomDirection, ref xAxis, ref temp);
				float angle = Utils.Radians (value);
				Matrix m = Matrix.Rotation(-CustomDirection, angle);
				XAxis = Vec3.TransformVec (m, xAxis);
				SetDirty ();
				UnlockObject ();
			}
		 }
		}
		public bool IsGoniometric
		{get
		    {
		    	// A name that did not resolve to a loaded Goniometry counts as non-goniometric, so
		    	// PowerEx and PowerUnitsEx then fall back to Power and PowerUnits.
		    	return (GoniometryName != null && GoniometryName != "" && Goniometry != null);
		    }
		}
		/// <summary>
		/// Mixes direct field writes, which skip locking and dirtying, with setter calls for
		/// colour, direction and axis, which lock and call SetDirty.
		/// </summary>
		public override int Read (XmlNode n)
		{
			base.Read (n);
			ReadElement (n, "Name",       ref m_Name);
			ReadElement (n, "On",         ref m_On);
			ReadElement (n, "Power",      ref m_Power);
			if (ReadElement (n, "Beam",   ref m_Beam))	// Clamp the beam to the supported range
				m_Beam = Math.Max(5, Math.Min(120, m_Beam));	
			ReadElement (n, "Channel",    ref m_Channel);
			ReadElement (n, "UseObjectColor", ref m_UseObjectColor);
			// The plain Color element is read first, and a ColorT element read next can overwrite
			// its RGB; Write only ever emits ColorT.
			XmlNode node = n.SelectSingleNode ("Color");
			if (node != null)
				ColorT.RGB = Utils.ReadVec3 (node.InnerText);
			node = n.SelectSingleNode ("ColorT");
			if (node != null)
				ColorT.Read (node);
			node = n.SelectSingleNode ("DirectionType");
			if (node != null)
				Enum.TryParse<LightDirectionType> (node.InnerText, true, out m_DirectionType);
			node = n.SelectSingleNode ("CustomDirection");
			if (node != null)
				CustomDirection = Utils.ReadVec3 (node.InnerText);
			// Normalisation runs whether or not the element was present, so the value kept from
			// construction or an earlier Read is normalised too.
			CustomDirection = CustomDirection.Normalize ();
			node = n.SelectSingleNode ("XAxis");
			if (node != null)
				XAxis = Utils.ReadVec3 (node.InnerText);
			XAxis = XAxis.Normalize ();
			node = n.SelectSingleNode ("PowerUnits");
			if (node != null)
				Enum.TryParse<LightPowerUnits> (node.InnerText, true, out m_PowerUnits);
			ReadElement (n, "GoniometryName", ref m_GoniometryName);
			ReadElement (n, "GetPowerFromGoniometry", ref m_GetPowerFromGoniometry);
			// Only the name is serialized, so the Goniometry object is re-resolved from the scene
			// here. Any exception from the lookup or the cast is swallowed and leaves Goniometry
			// as it was, so IsGoniometric can stay false.
			if (m_Scene != null && GoniometryName != null && GoniometryName != "")
			{
				try 
				{
					Goniometry = (Goniometry) (m_Scene.Goniometries [GoniometryName].Target);
				}
				catch
				{
				}
			}
			return 1;
		}
		/// <summary>
		/// Writes into the element the caller has opened; WriteToString wraps it in Light.
		/// </summary>
		public override int Write (XmlWriter w)
		{
			base.Write (w);
			w.WriteElementString ("Name",  Name);
			// bool.ToString gives "True" or "False", while UseObjectColor below is lowercased to
			// "true" or "false"; GetPowerFromGoniometry keeps the capitalised form.
			w.WriteElementString ("On",    On.ToString ());
			w.WriteElementString ("Power", XmlConvert.ToString (Power));
			w.WriteElementString ("Beam",  XmlConvert.ToString (Beam));
			w.WriteElementString ("Channel", Channel);
			w.WriteStartElement ("ColorT");
			ColorT.Write (w);
			w.WriteEndElement ();
			w.WriteElementString ("UseObjectColor", UseObjectColor.ToString ().ToLowerInvariant ());
			// Enum names are written as text and read back in Read with a case-insensitive
			// TryParse.
			w.WriteElementString ("DirectionType", DirectionType.ToString ());
			w.WriteElementString ("CustomDirection", XmlConvert.ToString (CustomDirection.x) + " " +
				XmlConvert.ToString (CustomDirection.y) + " " + XmlConvert.ToString (CustomDirection.z));
			w.WriteElementString ("XAxis", XmlConvert.ToString (XAxis.x) + " " +
				XmlConvert.ToString (XAxis.y) + " " + XmlConvert.ToString (XAxis.z));
			w.WriteElementString ("PowerUnits", PowerUnits.ToString ());
			// Only the goniometry name is written; Read uses it to look the object up again in the
			// scene.
			w.WriteElementString ("GoniometryName", GoniometryName);
			w.WriteElementString ("GetPowerFromGoniometry", GetPowerFromGoniometry.ToString ());
			return 1;
		}
		/// <summary>
		/// Creates a Light from an XML string.
		/// </summary>
		/// <returns>The created Light, or null on fail.</returns>
		public static Light CreateFromString (string s, Scene sc)
		{
			// Expects a root element named Light, matching WriteToString. Any exception from
			// parsing or from Read, including one caused by a missing root, turns into a null
			// result.
			try
			{
				XmlDocument doc = new XmlDocument ();
				doc.LoadXml (s);
				XmlNode n  = doc.SelectSingleNode ("Light");
				// The new light belongs to sc, so the goniometry lookup in Read uses sc's
				// Goniometries.
				Light lt = new Light (sc);
				lt.Read (n);
				return lt;
			} catch {
				return null;
			}
		}
		/// <summary>
		/// Returns the Light, serialized as XML.
		/// </summary>
		/// <returns>The string of serialized XML, or null on fail.</returns>
		public string WriteToString ()
		{
			try
			{
				// The writer must be disposed by the using block before sb is read, because
				// disposal flushes the buffered output into sb.
				StringBuilder sb = new StringBuilder();
				using (XmlWriter w = XmlWriter.Create(sb)) {
					// The same root name CreateFromString selects, so the two methods round-trip a
					// light.
					w.WriteStartElement ("Light");
					Write (w);
					w.WriteEndElement ();
				}
				return sb.ToString ();
			} catch {
				return null;
			}
		}
	}	
	/// <summary>
	/// A light whose SetDirty also marks materials; its defaults are set in luminance units rather
	/// than the base light's.
	/// </summary>
	public class MaterialLight : Light
	{
		public MaterialLight (Scene s) : base (s)
		{
			// These override the base constructor's 800, and each assignment goes through the
			// locking setters.
			PowerUnits = LightPowerUnits.CandelasPerMeterSquared;
			Power = 8000;
		}
		/// <summary>
		/// In addition to the base light bits, this also dirties WhatBits.Materials, because the
		/// material's look depends on the light.
		/// </summary>
		public override void SetDirty (WhatBits b = WhatBits.Lights | WhatBits.ObjectsChanged | WhatBits.Materials, bool ChangedOnly = false)
		{
			base.SetDirty (b, ChangedOnly);
		}
	}
	/// <summary>
	/// Colour and optional texture map owned by a light, serialized as an RGB element and an
	/// optional Texture element.
	/// </summary>
	public class LightColorTex : ColorTex
	{
		public LightColorTex (Scene s, SceneObject lt) : base (s, lt)
		{
		}
		public override void SetDirty (WhatBits b, bool ChangedOnly = false)
		{
			// Any colour or texture change also dirties the lights, whichever bits the caller
			// passed.
			b |= WhatBits.Lights | WhatBits.ObjectsChanged;
			base.SetDirty (b, ChangedOnly);
		}
		/// <summary>
		/// Does not call the base Read. RGB is replaced only when present, and a missing Texture
		/// element keeps any existing map rather than clearing it.
		/// </summary>
		public override int Read (XmlNode n)
		{
			XmlNode node = n.SelectSingleNode ("RGB");
			if (node != null)
				RGB = Utils.ReadVec3 (node.InnerText);
			node = n.SelectSingleNode ("Texture");
			if (node != null)
			{
				// The texture is parsed into a new MaterialMap and assigned only when ReadInPlace
				// returns a positive result, so a failed read leaves the current map in place.
				MaterialMap mm = new MaterialMap (m_Scene);
				if (mm.ReadInPlace (node) > 0)
					MaterialMap = mm;
			}
			return 1;
		}
		public override int Write (XmlWriter w)
		{
			// RGB is written as three invariant numbers separated by spaces, matching what
			// Utils.ReadVec3 parses in Read.
			w.WriteElementString ("RGB", XmlConvert.ToString (RGB.x) + " " + XmlConvert.ToString (RGB.y)
				+ " " + XmlConvert.ToString (RGB.z));
			// The Texture element is emitted only when a map exists, mirroring Read's null check
			// on that node.
			if (MaterialMap != null)
			{
				w.WriteStartElement ("Texture");
				MaterialMap.WriteInPlace (w);
				w.WriteEndElement ();
			}
			return 1;
		}
	}
}
