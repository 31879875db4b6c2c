/*
 * Defines how leaves are grown on a parent branch spine and how a whole plant definition is saved
 * and loaded as XML. LeafDef.Generate walks the parent spine, places one leaf start turtle per
 * node and per leaf within a node, and builds each leaf spine with Construct. Leaves that pass a
 * random probability roll get a PlantDrawNode; if not pruned they are meshed through Draw,
 * DrawLeaf, DrawRow and DrawHalfRow. The new nodes are chained under the parent node or the
 * geometry root, and then the sibling definition generates from the same parent spine. PlantDef
 * reads the branch and leaf tree recursively, linking siblings and children, and CollectMaterials
 * walks the same tree.
 */
using System;
using System.Drawing;
using System.Xml;
using System.Linq;
using System.Collections.Generic;
using System.Drawing.Imaging;

namespace MivoVo
{
	// Leaf that follows from the end of a branch
	//
	public class LeafDef : BranchDefBase
	{
		/// <summary>
		/// Private, so leaves are only created through the static Leaf factories, which also set
		/// the parent.
		/// </summary>
		private LeafDef(Scene s) : base(s) {
		}
		static public LeafDef Leaf(BranchDef parent, Scene s) {
			return new LeafDef(s) {name = "Leaf", parent=parent, rand = new Random(), bending = 0.1f, bendType = BendType.Standard, branchMin = 0.2f, branchMax = 0.9f, branchOffset = 1.0f, 
					branchVertMin = 1.3f, branchVertPlusMinus = 0.1f, branchVertMax = 0.2f, branchHorzInitial = 0, branchHorzStep = 2.3f, branchHorzStepPlusMinus = 0.1f};
		}
		/// <summary>
		/// Copies the base settings first, then every leaf-specific field; seasonalProps is copied
		/// into the existing object rather than replaced.
		/// </summary>
		public void Copy(LeafDef old) {
			base.Copy(old);
			this.leafType = old.leafType;
			NodesPerMeter = old.NodesPerMeter;
			minNodesPerBranch = old.minNodesPerBranch;
			Aspect = old.Aspect;
			nLength = old.nLength;
			nWidth = old.nWidth;
			Length = old.Length;
			Width = old.Width;
			xBend = old.xBend;
			OriginLength = old.OriginLength;
			scalePlusMinus = old.scalePlusMinus;
			rotateZ = old.rotateZ;
			rotateZPlusMinus = old.rotateZPlusMinus;
			Pinch = old.Pinch;
			PinchPlusMinus = old.PinchPlusMinus;
			followParent = old.followParent;
			seasonalProps.Copy(old.seasonalProps);
		}
		/// <summary>
		/// Clones a leaf under a new parent; with bSibs it also clones the whole sibling chain
		/// recursively, choosing BranchDef.Branch or Leaf by each sibling's runtime type.
		/// </summary>
		static public LeafDef Leaf(BranchDef parent, Scene s, LeafDef old, bool bSibs = false) {
			var L = new LeafDef(s);
			L.parent = parent;
			L.Copy(old);
			if (bSibs && old.sib != null)
				L.sib = ((old.sib is BranchDef) ? BranchDef.Branch(parent, s, (BranchDef)old.sib, true) : Leaf(parent, s, (LeafDef)old.sib, bSibs));
			return L;
		}
		// Construct a leaf from the current Turtle
		//
		public List<Turtle> Construct(Turtle _TBranch, float s)
		{
			// Builds the leaf spine as nLength segments of equal length; e.g. Length 1, nLength 4
			// and scale 1 give l = 0.25 and four turtles.
			var TLeaf = new List<Turtle>();
			float scale = PlusMinus(1.0f, scalePlusMinus) * s;
			float l = scale * this.Length / nLength;
			var T = _TBranch;
			T.Rotate(T._Z, PlusMinus(rotateZ, rotateZPlusMinus));			
			T.startRadius = scale * Width;
			T.length = l;
			TLeaf.Add (T);
			T.Move (l);
			for (int i = 0; i < nLength - 1; i++) {
				// The bend fraction runs from 1/nLength up to (nLength-1)/nLength along the spine.
				T.Bend (nLength, bending, bendType, (i + 1) / (float)nLength);
				var vl = new Vec3[3];
				vl [0] = T._X;
				vl [1] = T._Y;
				vl [2] = T._Z;
				T.Wiggle(crookedness, rand, false);
				TLeaf.Add (T);
				T.Move (l); // assume length is same
				// Restoring the axes saved before Wiggle keeps the walking turtle's heading free
				// of the wiggle, so wiggles do not accumulate along the leaf.
				T._X = vl [0];
				T._Y = vl [1];
				T._Z = vl [2];
			}
			return TLeaf;
		}
		/// <summary>
		/// Fills one side of a row outward from the middle, stepping Width/(points-1) and bending
		/// by half of xBend each step to curl the leaf across its width. With an even point count
		/// no point sits on the centre, so the first step is half a step. Example: nWidth 1 gives 2
		/// points and a step of Width; the halves put index 1 at +Width/2 with u 1 and index 0 at
		/// -Width/2 with u 0.
		/// </summary>
		void DrawHalfRow(Turtle _T, Vec3[] _P, Vec3[] _N, Vec2[] _UV, float v, int iStart, int iInc)
		{
			bool bEven = (_P.Length % 2) == 0;
			int iMidRow = _P.Length / 2;
			float w = this.Width / (_P.Length - 1);
			int i = iStart;
			float x = 1 / (_P.Length - 1.0f) * iInc;
			float u = 0.5f;
			// The bend axis flips with the sign of xBend, so positive and negative curl bend
			// opposite ways.
			var DirX = xBend < 0 ? _T._Y : (-_T._Y);
			if (bEven) {
				_T.Bend (iMidRow, xBend * 0.5f, DirX);
				_T.Move (w * 0.5f);
				u += x * 0.5f;
				u = Math.Min (1, Math.Max (0, u));
				_P [i] = _T._Location;
				_N[i] = _T._Y;
				_UV [i] = new Vec2 (u, v);
				i += iInc;
			}
			while(i < _P.Length && i >= 0) {
				_T.Bend (iMidRow, xBend * 0.5f, DirX);
				_T.Move (w);
				u += x;
				u = Math.Min (1, Math.Max (0, u));
				_P [i] = _T._Location;
				_N[i] = _T._Y;
				_UV [i] = new Vec2 (u, v);
				i += iInc;
			}
		}
		/// <summary>
		/// With an odd point count the middle point is the spine location itself, with u 0.5. Each
		/// half then walks away from it: the upper half counts up from just above the middle and
		/// the lower half counts down from just below it.
		/// </summary>
		void DrawRow(PlantDrawGeometry g, Mesh m, Turtle _T, Vec3[] _P, Vec3[] _N, Vec2[] _UV, float v)
		{
			bool bOdd = (_P.Length % 2) == 1;
			int iMidRow = _P.Length / 2;
			if (bOdd) {
				_P[iMidRow] = _T._Location;
				_N[iMidRow] = _T._Y;
				_UV [iMidRow] = new Vec2 (0.5f, v);
			}
			Turtle T = _T;
			// Z is set along the row's X axis here and against it below, so the two halves walk in
			// opposite directions across the leaf.
			T._Z = _T._X;  // take a copy of the local rotation matrix
			T._X = -_T._Z;
			DrawHalfRow (T, _P, _N, _UV, v, bOdd ? iMidRow + 1 : iMidRow, 1);
			T = _T;
			T._Z = - _T._X;  // take a copy of the local rotation matrix
			T._X = _T._Z;
			DrawHalfRow (T, _P, _N, _UV, v, iMidRow - 1, - 1);
			// rely on Mesh.Meshify for removal of null triangles when _P[i]==_P[i+1]
			var UVM = m.Mapping(1) as UVMapping;
			// Points and normals go through the geometry matrix g._M, and normals are negated;
			// each call appends exactly nW vertices, which the face indexing in DrawLeaf depends
			// on.
			for (int i = 0; i < _P.Length; i++) {
				AddPoint (m, Vec3.TransformPoint (g._M, _P [i]));
				AddNormal (m, -Vec3.TransformVec (g._M, _N [i]));
				UVM.m_UV.Add (_UV [i]);
			}
		}
		/// <summary>
		/// Always returns 1, even when DrawLeaf skips an invisible leaf. The polyline holds the
		/// spine start and then each segment's end point, giving nLength+1 points for a Construct
		/// spine.
		/// </summary>
		int Draw(List<Turtle> _TLeaf, PlantDrawGeometry g, PlantDrawNode n) 
		{			
			DrawLeaf (_TLeaf, g, n);
			// A crossed billboard adds a second leaf surface turned 90 degrees about each spine
			// turtle's Z axis.
			if (leafType == LeafType.CrossedBillboard) {
				var aX = new List<Turtle> ();
				foreach (var T in _TLeaf) {
					T.Rotate (T._Z, (float)(0.5 * Math.PI));
					var T90 = T;
					aX.Add (T90);
				}
				DrawLeaf (aX, g, n);
			}
			var polyline = new PlantDrawPolyline ();
			polyline.Points.Add (Vec3.TransformPoint (g._M, _TLeaf [0]._Location));
			foreach (var T in _TLeaf) {
				polyline.Points.Add (Vec3.TransformPoint (g._M, T._Location + T._Z * T.length));
			}
			g.polylines.Add (polyline);
			return 1;
		}
		public int DrawLeaf(List<Turtle> _TLeaf, PlantDrawGeometry g, PlantDrawNode n) 
		{			
			if (!visible)
				return 2; // do not call Generate for siblings
			var m = new Mesh (g.s);
			m.Tag = this;
			m.Material = frontMaterial;
			m.RearMaterial = backMaterial;
			g.meshes.Add (m);
			n.mesh = m;
			n.spine = _TLeaf;

				var UVs = new UVMapping (g.s);
				m.m_Mapping.Add (UVs);	
				// The leaf has Count+1 rows, so v steps by 1/Count from 0 to 1; e.g. four spine
				// turtles give v 0, 0.25, 0.5, 0.75 and then 1 for the tip row.
				float vpb = 1.0f / _TLeaf.Count;	// vs per branch
				float v = 0;
				int nW = nWidth + 1; // nWidth is the number of quads, Width is the number of points
				var p = new Vec3[nW];
				var n1 = new Vec3[nW];
				var uv = new Vec2[nW];
				foreach (var t in _TLeaf) {
					DrawRow (g, m, t, p, n1, uv, v);
					v += vpb;
					v = Math.Min (1, Math.Max (0, v));
				}
				// The extra tip row is drawn after moving the last turtle by its own segment
				// length.
				var T = _TLeaf.Last ();
				T.Move (T.length);
				DrawRow (g, m, T, p, n1, uv, v);
				// Vertex indices assume the mesh started empty and each row added nW vertices;
				// each quad between row l and row l+1 becomes two triangles.
				for (int l = 0; l < _TLeaf.Count; ++l) {		
					int i = l * nW;
					int i1 = i + nW;
					// My winding must be opposite to meshify-normals
					for (var j = 0; j < nW - 1; ++j) {
						AddFace (m, new IVec3 (i + j, i + j + 1, i1 + j));
						AddFace (m, new IVec3 (i + j + 1, i1 + j + 1, i1 + j));
					}
				}
			return 1;
		}
		public override int Generate(List<Turtle> _TParent, PlantDrawGeometry g, PlantDrawNode parentNode, bool bVisible, int Level = 0)
		{
			if (g.Cancel)
				return 0;

			// The chance of keeping a leaf is the seasonal probability times branchProbability.
			float	probability = seasonalProps.Probability(g.season) * branchProbability;

			float b = branchMin;

			// The node count scales with the covered span of the parent and its length. Example:
			// branchMin 0.2, branchMax 0.9, parent length 2 and NodesPerMeter 8 give 0.7*2*8 =
			// 11.2, truncated to 11; minNodesPerBranch then raises it if needed.
			int nBranches = branchMax > branchMin ? (int)Math.Max(1,Math.Max(0, branchMax - branchMin) * Turtle.BranchLength(_TParent) * NodesPerMeter) : 1;
			nBranches = Math.Max(minNodesPerBranch, nBranches);

			// The spacing spreads the nodes from branchMin to branchMax inclusive; for 11 nodes
			// over 0.7 it is 0.07.
			float dist = Math.Max (0f, branchMax - branchMin) / Math.Max (nBranches - 1, 1);
			float horzInitial = PlusMinus(branchHorzInitial, branchHorzInitialPlusMinus);
			PlantDrawNode nChild = null;
			for (int i = 0; i < nBranches; i++)
			{
				var T = Turtle.GetChildStartTurtle(_TParent, b);
				T.Rotate(T._Z, horzInitial);

				// Leaves within one node are spread evenly around the parent axis, narrowed by a
				// jittered Pinch.
				float dR = (float) (Math.PI * 2 / nBranchesPerNode) - PlusMinus(Pinch, PinchPlusMinus);
				float dR2 = 0;
				// The vertical angle is interpolated from branchVertMin to branchVertMax by the
				// node's position in the span. It is jittered once per node here and again per
				// leaf below.
				float VertAngle = branchMax > branchMin ? Utils.Lerp(branchVertMin, branchVertMax, Math.Min(1.0f, Math.Max(0, (b - branchMin) / (branchMax - branchMin)))) : branchVertMin;
				VertAngle = PlusMinus(VertAngle, branchVertPlusMinus);

				for (int j = 0; j < nBranchesPerNode; j++)
				{
					// Rotate about the axis of our parent branch
					var TLeaf = T;
					TLeaf.Rotate (TLeaf._Z, dR2);
					if (followParent) {
						// Rotate about this branches natural turtle's X-Axis and Move down half our radius
						TLeaf.Move (TLeaf._Y, TLeaf.startRadius * branchOffset - Length * OriginLength);
						var v = PlusMinus(VertAngle, branchVertPlusMinus);
						TLeaf.Rotate (TLeaf._X, -v);
					} else {
						TLeaf.Move (TLeaf._Y, TLeaf.startRadius * branchOffset - Length * OriginLength);
						var v = PlusMinus(VertAngle, branchVertPlusMinus);
						TLeaf.Rotate (TLeaf._X, -v);
						// Without followParent the leaf frame is flattened after tilting, unlike
						// the follow case.
						TLeaf.Flatten ();
					}
					var attachPoint = TLeaf._Location;
					// Cancelling returns before this node chain is appended, so partially
					// generated leaves are not linked into the tree.
					if (g.Cancel)
						return 0;
					// The spine is built before the probability roll, whether or not the leaf is
					// kept.
					var TLeaves = Construct (TLeaf, seasonalProps.Scale(g.season));

					if (rand.NextDouble () < probability) {
						var L = new PlantDrawNode ();
						L.FromTurtles (T, TLeaf, attachPoint);
						L.def = this;
						PlantDrawNode.Append (ref nChild, L);
						// A kept leaf always gets a node, but it is drawn only when visible and
						// not pruned. At Level 1, a prune fraction above b skips it, and the A and
						// B prune flags skip it only when set on both the geometry and this
						// definition.
						if ((Level != 1 || !(g.Prune > b)) & bVisible & (!g.pruneA || !this.pruneA) & (!g.pruneB || !this.pruneB))
							Draw (TLeaves, g, L);
					}
					dR2 += PlusMinus(dR, branchHorzStepPlusMinus * 0.5f);
				}
				b = Math.Min(1.0f, b + dist);
				horzInitial += PlusMinus(branchHorzStep, branchHorzStepPlusMinus);
			}
			// The chain of new nodes goes under the parent node, or under the geometry root when
			// there is no parent.
			if (parentNode == null)
				PlantDrawNode.Append (ref g.node, nChild);
			else
				PlantDrawNode.Append (ref parentNode.child, nChild);
			if (sib != null)
				sib.Generate (_TParent, g, parentNode, bVisible, Level);
			return 1;
		}
		/// <summary>
		/// Siblings are written after this element is closed, so they follow it as elements at the
		/// same level; ReadBranch relies on that layout.
		/// </summary>
		public override int Write(XmlWriter w)
		{
			w.WriteStartElement("Leaf");
			base.Write(w);
			w.WriteElementString("LeafType", leafType.ToString());
			w.WriteElementString("NodesPerMeter", XmlConvert.ToString(NodesPerMeter));
			w.WriteElementString("MinNodesPerBranch", XmlConvert.ToString(minNodesPerBranch));
			w.WriteElementString("nLength", nLength.ToString ());
			w.WriteElementString("nWidth", nWidth.ToString ());
			w.WriteElementString("Aspect", Aspect.ToString ());
			w.WriteElementString("Length", XmlConvert.ToString(Length));
			w.WriteElementString("Width", XmlConvert.ToString(Width));
			w.WriteElementString("OriginLength", XmlConvert.ToString(OriginLength));
			w.WriteElementString("ScalePlusMinus", XmlConvert.ToString(scalePlusMinus));
			w.WriteElementString("RotateZ", XmlConvert.ToString(rotateZ));
			w.WriteElementString("RotateZPlusMinus", XmlConvert.ToString(rotateZPlusMinus));
			w.WriteElementString("Pinch", XmlConvert.ToString(Pinch));
			w.WriteElementString("PinchPlusMinus", XmlConvert.ToString(PinchPlusMinus));
			w.WriteElementString("Curl", XmlConvert.ToString(xBend));
			w.WriteElementString("Follow", followParent.ToString().ToLowerInvariant());
			seasonalProps.Write(w, true);
			w.WriteEndElement();
			// we are virtual so no need to call BranchDef.Write
			if (sib != null)
				sib.Write(w);
			return 1;
		}
		public override int Read(XmlNode n)
		{
			// The base fields are read from a nested BranchBase element, while the leaf fields are
			// read from this node itself.
			var N = n.SelectSingleNode("BranchBase");
			base.Read(N);
			ReadElement<LeafType>(n, "LeafType", ref leafType);
			ReadElement(n, "NodesPerMeter", ref NodesPerMeter);
			ReadElement(n, "MinNodesPerBranch", ref minNodesPerBranch);
			ReadElement(n, "nLength", ref nLength);
			ReadElement(n, "nWidth", ref nWidth);
			ReadElement<LeafAspect>(n, "Aspect", ref Aspect);
			ReadElement(n, "Length", ref Length);
			ReadElement(n, "Width", ref Width);
			ReadElement(n, "OriginLength", ref OriginLength);
			ReadElement(n, "ScalePlusMinus", ref scalePlusMinus);
			ReadElement(n, "RotateZ", ref rotateZ);
			ReadElement(n, "RotateZPlusMinus", ref rotateZPlusMinus);
			ReadElement(n, "Pinch", ref Pinch);
			ReadElement(n, "PinchPlusMinus", ref PinchPlusMinus);
			ReadElement(n, "Curl", ref xBend);
			ReadElement(n, "Follow", ref followParent);
			var LSM = n.SelectSingleNode("LeafSeasonProps");
			if (LSM != null)
				seasonalProps.Read (LSM);
			else
				for(int i = 0; i < 4; ++i)
					seasonalProps._P[i] = 1.0f;
			return 1;
		}
		public LeafType leafType;
		public float NodesPerMeter = 8f;
		public int minNodesPerBranch = 1;
		public LeafAspect Aspect;
		/// <summary>
		/// Number of segments along the leaf spine.
		/// </summary>
		public int nLength = 4; // editable by the user
		/// <summary>
		/// Number of quads across the leaf; each row therefore has nWidth+1 points.
		/// </summary>
		public int nWidth = 1;
		public float Length = 1;
		public float Width = 1;
		public float xBend; // x-axis curl
		public float OriginLength; // how far, in branch lengths, to move down the axis before attaching the leaf start at
		public float scalePlusMinus; // a single-scale for this leaf's dimensions
		public float rotateZ; // rotate about the end of the parent branch axis
		public float rotateZPlusMinus;
		public float Pinch;
		public float PinchPlusMinus;
		public bool followParent = false; // does a leaf element follow their parent in direction or is X in the direction of gravity
		public SeasonalProps seasonalProps = new SeasonalProps();
	}

	public class PlantDef : SceneObject
	{
		public PlantDef(Scene s) : base(s) {}
		string m_name;
		/// <summary>
		/// Null or whitespace names are ignored by the setter, but Read assigns m_name directly and
		/// bypasses this rule.
		/// </summary>
		public string name { get {return m_name;} set { if(!string.IsNullOrWhiteSpace(value)) m_name = value;} }
		public string botanical;
		public int maxBranchOrder = 2;
		public BranchDef branches;
		public bool visible = true;
		public float defaultSeason = 0;	// Summer
		/// <summary>
		/// Defaults to the tick count at construction, so new plants start with differing seeds
		/// unless one is read from file.
		/// </summary>
		public int Seed = Environment.TickCount;
		public bool pruneA { get; set; }
		public bool pruneB { get; set; }
		public float InitialRotation = 0;
		public bool IsGroundcover;
		public bool OverrideSeed;
		public int GCDensity = 40;
		public float GCScalePlusMinus = 0.2f;
		public float GCRotationPlusMinus = 1;
		public int GCSeed = System.Environment.TickCount;	// seed used to select new branch structures
		public InstanceDef GCInstanceDef;
		public Bitmap Thumbnail = null;
		/// <summary>
		/// Recursively gathers the front and back materials of b, its children and its siblings by
		/// name lookup in the scene, adding each material only once.
		/// </summary>
		public void CollectMaterials(BranchDefBase b, Scene s, List<Material> materials)
		{
			Material m;
			if (b.frontMaterial != null && s.Materials.TryGetValue(b.frontMaterial, out m))
				if (!materials.Contains(m))
					materials.Add(m);
			if (b.backMaterial != null && s.Materials.TryGetValue(b.backMaterial, out m))
				if (!materials.Contains(m))
					materials.Add(m);

			if (b.child != null)
				CollectMaterials(b.child, s, materials);
			if (b.sib != null)
				CollectMaterials(b.sib, s, materials);
		}
		public Bitmap GetThumbnail(int w)
		{
			// Without a stored thumbnail, a blank square bitmap of the requested size is returned.
			if (Thumbnail == null)
				return new Bitmap(w, w);
			else
				return Utils.ResizeImage(Thumbnail, w);
		}
		public override int Write(XmlWriter w)
		{
			w.WriteElementString("Name", name);
			w.WriteElementString("Botanical", botanical);
			w.WriteElementString("MaxOrder", XmlConvert.ToString(maxBranchOrder));
			w.WriteElementString("Season", XmlConvert.ToString(defaultSeason));
			w.WriteElementString("Groundcover", XmlConvert.ToString(IsGroundcover));
			w.WriteElementString("GCDensity", XmlConvert.ToString(GCDensity));
			w.WriteElementString("GCScalePlusMinus", XmlConvert.ToString(GCScalePlusMinus));
			w.WriteElementString("GCRotationPlusMinus", XmlConvert.ToString(GCRotationPlusMinus));
			w.WriteElementString("GCSeed", XmlConvert.ToString(GCSeed));
			w.WriteElementString("OverrideSeed", XmlConvert.ToString(OverrideSeed));
			w.WriteElementString("Seed", XmlConvert.ToString(Seed));
			w.WriteElementString("InitialRotation", XmlConvert.ToString(InitialRotation));
			w.WriteElementString("PruneA", XmlConvert.ToString(pruneA));
			w.WriteElementString("PruneB", XmlConvert.ToString(pruneB));
			// The thumbnail is stored as JPEG text produced by Utils.BitmapOut and read back with
			// Utils.BitmapIn.
			if (Thumbnail != null)
				w.WriteElementString("Thumbnail", Utils.BitmapOut(Thumbnail, ImageFormat.Jpeg));
			branches.Write(w);
			return 1;
		}
		public override int Read(XmlNode n)
		{
			ReadElement(n, "Name", ref m_name);
			ReadElement(n, "Botanical", ref botanical);
			ReadElement(n, "MaxOrder", ref maxBranchOrder);
			ReadElement(n, "Season", ref defaultSeason);
			ReadElement(n, "Groundcover", ref IsGroundcover);
			ReadElement(n, "GCDensity", ref GCDensity);
			ReadElement(n, "GCScalePlusMinus", ref GCScalePlusMinus);
			ReadElement(n, "GCRotationPlusMinus", ref GCRotationPlusMinus);
			ReadElement(n, "GCSeed", ref GCSeed);
			ReadElement(n, "OverrideSeed", ref OverrideSeed);
			ReadElement(n, "Seed", ref Seed);
			ReadElement(n, "InitialRotation", ref InitialRotation);
			pruneA = ReadBooleanElement(n, "PruneA");
			pruneB = ReadBooleanElement(n, "PruneB");
			var Thumb = n.SelectSingleNode ("Thumbnail");
			if (Thumb != null)
				this.Thumbnail = Utils.BitmapIn (Thumb.InnerText);
			// The tree is read through ReadBranch; with the as-cast, a top level holding no Branch
			// element yields null.
			branches = ReadBranch(n, null) as BranchDef;
			return 1;
		}
		/// <summary>
		/// Reads all Branch elements before all Leaf elements, so after a round trip leaves follow
		/// branches in the sibling order. Each new definition is chained after the previous one.
		/// Returns the first definition read, or null when there are none.
		/// </summary>
		public BranchDefBase ReadBranch(XmlNode n, BranchDef parent)
		{
			// Scan the siblings in this method
			BranchDefBase L = null;
			BranchDefBase last = null;
			var nodes = n.SelectNodes("Branch");
			foreach (XmlNode bn in nodes)
			{
				var B = BranchDef.Branch(parent, m_Scene);
				B.Read(bn);
				if (L == null)
					L = B;
				else
					BranchDefBase.AddSibling(B, last);
				last = B;
				var child = bn.SelectSingleNode("Child");
				if(child != null)
					B.child = ReadBranch(child, B);
			}
			nodes = n.SelectNodes("Leaf");
			foreach (XmlNode bn in nodes)
			{
				var B = LeafDef.Leaf(parent, m_Scene);
				B.Read(bn);
				if (L == null)
					L = B;
				else
					BranchDefBase.AddSibling(B, last);
				last = B;
			}
			return L;
		}
	}
}
