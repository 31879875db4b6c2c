/*
 * Grows plant geometry from definitions. Plant holds placement, seed and override settings, stores
 * them in XML, and finds its PlantDef in the scene by DefName. Generate fills a PlantDrawGeometry
 * with a world matrix and pruning flags, reseeds every branch definition's Random, and passes a
 * one-turtle starting list to the root branch definition. Turtle is a movable frame (X, Y and Z
 * axes, location, radii, length) with rotate, bend and move steps. PlantDrawNode links recorded
 * frames through next and child.
 */
using System;
using System.Collections.Generic;
using System.Xml;
namespace MivoVo
{
	public class PlantDrawNode
	{
		public Mesh mesh;

		public List<Turtle> spine;

        public Vec3 _Pivot;
        public Vec3 _Z;
        public Vec3 _X;

        public Vec3 _ZParent, _XParent;
		/// <summary>
		/// Stores the pivot and the Z and X axes of this turtle and its parent; Y is not kept.
		/// </summary>
		internal void FromTurtles(Turtle _TParent, Turtle _TThis, Vec3 _P)
		{
			_Pivot = _P;
			_Z = _TThis._Z;
			_X = _TThis._X;
			_ZParent = _TParent._Z;
			_XParent = _TParent._X;
		}

		/// <summary>
		/// Walks to the tail of the next chain on every call and links thisList there, together
		/// with any nodes already chained after it. A null list simply becomes thisList.
		/// </summary>
		internal static void Append(ref PlantDrawNode list, PlantDrawNode thisList)
		{
			if (list == null)
			{
				list = thisList;
			}
			else
			{
				PlantDrawNode p = list;
				while (p.next != null)
					p = p.next;
				p.next = thisList;
			}
		}

		public PlantDrawNode next;
		public PlantDrawNode child;

		public BranchDefBase def;
    };
	/// <summary>
	/// A value type, so each copy, such as the one GetChildStartTurtle returns, moves and turns
	/// without changing the list entry it came from.
	/// </summary>
	public struct Turtle
	{
		public Vec3 _X, _Y, _Z, _Location;
		public float startRadius, endRadius, length;
		public float modifyStartRadius, modifyEndRadius;
        public void Init()
        {
            _X = new Vec3(1.0f, 0, 0);
            _Y = new Vec3(0, 1.0f, 0);
            _Z = new Vec3(0, 0, 1.0f);
            _Location = new Vec3(0,0,0);
            startRadius = 1.0f;
            endRadius = 1.0f;
            length = 0;
        }

        /// <summary>
        /// All three axes turn by the same matrix about _A, so they stay mutually perpendicular;
        /// the location does not move. Turning about _Z leaves _Z itself unchanged.
        /// </summary>
        public void Rotate(Vec3 _A, float Theta)
        {
            Matrix _M = Matrix.Rotation(_A, Theta);
            _X = Vec3.TransformVec(_M, _X);
            _Y = Vec3.TransformVec(_M, _Y);
            _Z = Vec3.TransformVec(_M, _Z);
        }
        public void Turn(float Theta)
        {
            Rotate(_Z, Theta);
        }
        public void Roll(float Theta)
        {
            Rotate(_Y, Theta);
        }
        public void Pitch(float Theta)
        {
            Rotate(_X, Theta);
        }

        public void Move(Vec3 _A, float d)
        {
            _Location += _A * d;
        }

        public void Move(float d)
        {
            _Location += _Z * d;
        }
        /// <summary>
        /// Away from vertical, X is rebuilt as the horizontal direction perpendicular to Z, and Y
        /// as Z × X. Near vertical, that cross product would be close to zero, so the frame is left
        /// as it is.
        /// </summary>
        public void Flatten()
        {
            if (Math.Abs(_Z[2]) < 0.9999f)
            {
                _X = Vec3.Cross(_Z, new Vec3(0.0f, 0.0f, 1.0f)).Normalize();
                _Y = Vec3.Cross(_Z, _X);
            }
        }

        /// <summary>
        /// Z is normalised even when bend is 0 and the method returns early.
        /// </summary>
        public void Bend(int artic, float bend, BendType bendType = BendType.Standard, float pos=0f)
        {
            _Z = _Z.Normalize();
            if (bend == 0f)
                return;

            // The turn is the angle between Z and its horizontal direction, times |bend| / artic *
            // 4, negated when Z points upward. For example, 30° of elevation with bend 0.5 and
            // artic 10 gives 0.5236 * 0.05 * 4 ≈ 0.105, then negated. Dot products are clamped to
            // [-1, 1] so rounding cannot push Acos to NaN.
            if (bendType == BendType.Horizontal)
            {
                Vec3 h;
                if (Math.Abs(_Z[2]) > 0.999f)
                    h = _X;
                else
                    h = new Vec3(_Z[0], _Z[1], 0).Normalize();
                float t = (float)Math.Acos((float)Math.Max(-1.0f, Math.Min(1.0f,
                    Vec3.Dot(_Z, h)))) * Math.Abs(bend) / artic * 4.0f;
                t = _Z[2] > 0 ? -t : t;
                Rotate(_X, t);
                return;
            }

            // The sign of fA chooses the target, straight up or straight down, and also scales the
            // angle toward it. For example, a horizontal Z with bend 1 and artic 8 gives 0.125 *
            // π/2 * 4 ≈ 0.785 rad. SCurve reverses the sign from pos 0.45 on; Hook scales it by
            // pos².
            float fA = bend / artic;

            if (bendType==BendType.SCurve)
                fA = pos < 0.45 ? fA : -fA;
            else if (bendType==BendType.Hook)
                fA = pos * pos * fA;

            Vec3 _H = (fA > 0) ? new Vec3(0, 0, 1.0f) : new Vec3(0, 0, -1.0f);
            float theta = (float)Math.Acos((float)Math.Max(-1.0f, Math.Min(1.0f, Vec3.Dot(_Z, _H)))) * fA * 4.0f;
            Rotate(_X, theta);
        }
        /// <summary>
        /// Bends toward the given direction with the same formula, but has no zero-bend shortcut
        /// and does not normalise Z.
        /// </summary>
        public void Bend(int artic, float bend, Vec3 _Trop)
        {
            float fA = bend / artic;
            float theta = (float)Math.Acos((float)Math.Max(-1.0f, Math.Min(1.0f, Vec3.Dot(_Z, _Trop)))) * fA * 4.0f;
            Rotate(_X, theta);
        }
        /// <summary>
        /// The axis is X spun about Z by a random angle in [0, 2π), or X itself when flat. The tilt
        /// is π/2 * b * w with b in [-0.5, 0.5), so at most about π/4 * w either way.
        /// </summary>
        public void Wiggle(float w, Random rand, bool flat=false)
        {
            if (w > 0)
            {
                double a = rand.NextDouble();
                double b = rand.NextDouble() - 0.5;
                Vec3 _H = Vec3.TransformVec(flat ? Matrix.Identity : Matrix.Rotation(_Z, (float)(a * Math.PI * 2)), _X);
                Rotate(_H, (float)Math.PI * 0.5f * (float)b * w);
            }
        }
		/// <summary>
		/// f is a fraction of the parent's segment count. For example, 4 segments and f = 0.6 give
		/// d = 2.4, so segment 2 is copied and moved 0.4 of its length along its Z. f ≥ 1 clamps to
		/// the last segment moved by its full length.
		/// </summary>
		public static Turtle GetChildStartTurtle(List<Turtle> _TParent, float f)
        {
			float d = Math.Min(1.0f, f) * _TParent.Count;
			int l = Math.Min((int)d, _TParent.Count - 1);
			float residue = d - l;
			Turtle r = _TParent[l];
			r.Move(residue * r.length);
			return r;
		}
		public static float BranchLength(List<Turtle> _TBranch)
		{
			float fLength = 0;
			foreach (var r in _TBranch)
			{
				fLength += r.length;
			}
			return fLength;
		}
	}
    public class JointDef
    {
		public float r = 1f;
    }

    /// <summary>
    /// Output of one generation run. _M starts as identity and season as 1, but Plant.Generate
    /// overwrites both.
    /// </summary>
    public class PlantDrawGeometry
    {
		public Scene s;
		public PlantDrawNode node;
		public Matrix _M;
		public List<Mesh> meshes = new List<Mesh>();
		public List<Material> materials = new List<Material>();
		public List<InstanceDef> instanceDefs = new List<InstanceDef>();
		public List<Instance> instance = new List<Instance>();
		public List<PlantDrawPolyline> polylines = new List<PlantDrawPolyline>();
		public float season = 1f;
		public PlantDrawGeometry() { _M = Matrix.Identity; }

        public bool Cancel { get; set; }
        public bool pruneA { get; set; }
        public bool pruneB { get; set; }
        public float Prune { get; set; }
    }
    public class PlantDrawPolyline
	{
		public List<Vec3> Points = new List<Vec3>();
	}

    public class Plant : GeometryObject
	{
		public Plant(Scene s) : base(s)
		{
			// Seeding from the tick count makes fresh plants differ between runs until a Seed is
			// set or read.
			Seed = System.Environment.TickCount;
			Radius = 1f;
			Scale = 1f;
			Location = new Vec3(0f,0f,0f);
			Rotation = 0f;
		}
		/// <summary>
		/// The default bits add Plants, so setters calling SetDirty() flag both. Name passes
		/// Geometry alone, and only Name goes through the object lock.
		/// </summary>
		public override void SetDirty(WhatBits b = WhatBits.Geometry | WhatBits.Plants, bool ChangedOnly = false)
		{
			base.SetDirty(b, ChangedOnly);
		}
		public string		Name
		{
			get { return m_Name; }
			set
			{
				if (TryLockObject() > 0)
				{
					m_Name = value;
					SetDirty(WhatBits.Geometry);
					UnlockObject();
				}
			}
		}
		public string		DefName
		{
			get { return m_defName; }
			set { SetDirty(); m_defName = value; }
		}
		
		public int			Seed
		{
			get { return m_Seed; }
			set { SetDirty(); m_Seed = value; }
		}
		public float		Radius
		{
			get { return m_Radius; }
			set { SetDirty(); m_Radius = value; }
		}
		public float		Scale
		{
			get { return m_Scale; }
			set { SetDirty(); m_Scale = value; }
		}
		public Vec3			Location
		{
			get { return m_Location; }
			set { SetDirty(); m_Location = value; }
		}
		public float		Rotation
		{
			get { return m_Rotation; }
			set { SetDirty(); m_Rotation = value; }
		}

		public string		Layer	
		{
			get { return m_Layer; }
			set { SetDirty(); m_Layer = value; }
		}

		public bool			OverrideSeason
        {
            get { return m_OverrideSeason; }
			set { SetDirty(); m_OverrideSeason = value; }
		}
		public float		Season
        {
            get { return m_Season; }
			set { SetDirty(); m_Season = value; }
		}

        public bool          OverridePruning
        {
            get { return m_OverridePruning; }
            set { SetDirty(); m_OverridePruning = value; }
        }
        public bool         pruneA
        {
            get { return m_pruneA; }
            set { SetDirty(); m_pruneA = value; }
        }
        public bool         pruneB
        {
            get { return m_pruneB; }
            set { SetDirty(); m_pruneB = value; }
        }

        public float        pruneLevelOneBranch
        {
            get { return m_pruneLevelOneBranch; }
            set { SetDirty(); m_pruneLevelOneBranch = value; }
        }

        public int          Id { get; internal set; }

        /// <summary>
        /// All siblings at one level get Random(seed) with the same seed, and their children get
        /// seed * 13 (wrapping on overflow in the default unchecked context). For example, seed 5
        /// gives 5, then 65, then 845.
        /// </summary>
        private void SeedBranch(BranchDefBase b, int seed)
        {
            while (b!=null)
            {
                b.rand = new Random(seed);
                if (b.child != null)
                    SeedBranch(b.child, seed * 13);
                b = b.sib;
            }
        }

        /// <summary>
        /// Null when the scene has no definition under DefName.
        /// </summary>
        public PlantDef Def
        {
            get 
            {
                PlantDef p = null;
                if (!m_Scene.PlantDefs.TryGetValue(DefName, out p))
                    return null;
                return p;
            }
        }

        /// <summary>
        /// Unlike Mesh.Add, there is no Instanced check, so every plant with a scene is registered.
        /// Id is the count after adding.
        /// </summary>
        public override void Add()
        {
            if (m_Scene == null)
                return;
            m_Scene.AllObjects.Add(this);
            Id = m_Scene.AllObjects.Count;
        }

        public PlantDrawGeometry Generate(float season = 0f)
        {
            PlantDrawGeometry g = new PlantDrawGeometry();
            Generate(g, season);
            return g;
        }
        public void Generate(PlantDrawGeometry g, float season = 0f)
        {
            if (m_Scene.PlantDefs.TryGetValue(DefName, out PlantDef def))
                Generate(g, def, season);
        }
        /// <summary>
        /// Any exception during generation is swallowed and null returned. The other overloads let
        /// exceptions through, and the (g, season) overload does nothing when the definition is
        /// missing.
        /// </summary>
        public PlantDrawGeometry Generate(PlantDef def, float season = 0f)
        {
            try
            {
                PlantDrawGeometry g = new PlantDrawGeometry();
                Generate(g, def, season);
                return g;
            }
            catch { }
            return null;
        }

        public void Generate(PlantDrawGeometry g, PlantDef def, float season = 0f)
        {
            g.s = null;
            g.season = season;
            // Plant pruning flags replace the definition's only when OverridePruning is set, but
            // Prune always comes from the plant. The season argument is stored as passed; Season
            // and OverrideSeason are not consulted here.
            g.pruneA = OverridePruning ? pruneA : def.pruneA;
            g.pruneB = OverridePruning ? pruneB : def.pruneB;
            g.Prune = pruneLevelOneBranch;

            List<Turtle> _t = new List<Turtle>();
            Turtle t = new Turtle();
            t.Init();
            t.startRadius = Radius;
            t.endRadius = Radius;
            _t.Add(t);

            // The rotation is about the fresh turtle's Z, (0,0,1), by the plant's Rotation plus
            // the definition's InitialRotation, and the scaling is uniform.
            Matrix _Ttl = Matrix.Translation(Location);
            Matrix _Sc = Matrix.Scaling(new Vec3(Scale));
            Matrix _Res = Matrix.Rotation(t._Z, Rotation + def.InitialRotation);

            g._M = _Ttl * (_Res * _Sc);

            // Nothing is generated for an invisible definition or one without branches, though _M
            // and the flags are already set. Reseeding first makes repeated calls with one seed
            // restart every branch Random from the same sequence.
            if (def.branches != null && def.visible)
            {
                SeedBranch(def.branches, def.OverrideSeed ? def.Seed : Seed);
                def.branches.Generate(_t, g, null, true, 0);
            }
        }

        public override int Read(XmlNode r)
        {
            base.Read(r);

            ReadElement(r, "Location", ref m_Location);
			ReadElement(r, "Radius", ref m_Radius);
			ReadElement(r, "Rotation", ref m_Rotation);
			ReadElement(r, "Seed", ref m_Seed);
			ReadElement(r, "Scale", ref m_Scale);
			ReadElement(r, "PlantDef", ref m_defName);
			ReadElement(r, "OverrideSeason", ref m_OverrideSeason);
			ReadElement(r, "Season", ref m_Season);
            ReadElement(r, "Layer", ref m_Layer);

            ReadElement(r, "OverridePruning", ref m_OverridePruning);
            ReadElement(r, "PruneA", ref m_pruneA);
            ReadElement(r, "PruneB", ref m_pruneB);
			ReadElement(r, "PruneLevelOneBranch", ref m_pruneLevelOneBranch);

            return 1;
        }

        /// <summary>
        /// Location is written as three space-separated numbers, and Layer only when it is not
        /// null. The element names match those Read looks for.
        /// </summary>
        public override int Write(XmlWriter w)
        {
            base.Write(w);
            w.WriteElementString("Location", XmlConvert.ToString(Location.x) + " " + XmlConvert.ToString(Location.y) + " " + XmlConvert.ToString(Location.z));
			w.WriteElementString("Radius", XmlConvert.ToString(Radius));
			w.WriteElementString("Rotation", XmlConvert.ToString(Rotation));
			w.WriteElementString("Seed", XmlConvert.ToString(Seed));
			w.WriteElementString("Scale", XmlConvert.ToString(Scale));
			w.WriteElementString("PlantDef", DefName);
			w.WriteElementString("OverrideSeason", XmlConvert.ToString(OverrideSeason));
			w.WriteElementString("Season", XmlConvert.ToString(Season));
            if (Layer!=null)
                w.WriteElementString("Layer", Layer);
            w.WriteElementString("OverridePruning", XmlConvert.ToString(OverridePruning));
            w.WriteElementString("PruneA", XmlConvert.ToString(pruneA));
            w.WriteElementString("PruneB", XmlConvert.ToString(pruneB));
			w.WriteElementString("PruneLevelOneBranch", XmlConvert.ToString(pruneLevelOneBranch));
			return 1;
        }

        string		m_Name, m_defName;
		int			m_Seed;
		float		m_Radius;
		float		m_Scale;
		Vec3		m_Location;
		float		m_Rotation;
		string		m_Layer;
        bool        m_OverrideSeason;
        float       m_Season;
        bool        m_OverridePruning;
        bool        m_pruneA;
        bool        m_pruneB;
		float		m_pruneLevelOneBranch;
	}
}
