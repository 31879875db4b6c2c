using System;
using System.Xml;
using System.Collections.Generic;
using System.Linq;

namespace MivoVo {
   /// <summary>
   /// Branch definition: the joint radii, tapering and tube meshing, and the rules that place child
   /// branches along a parent.
   /// </summary>
   public class BranchDef : BranchDefBase {
        #region member data
        public int nNodes = 1;
        public List<JointDef> joints = new List<JointDef>();
        public float taper = 0.1f;
        public float elongation = 50;
        public float elongationPlusMinus;
        public bool bEndCap;
        public bool flatWiggle;
        public int tesselation = 16;
        public float radiusRatio = 1.0f;
        public float radiusRatioTop = 0.1f;
        public float radiusPlusMinus;
        public int horzTiles = 4;
        public BranchVMappingType vMapping;
        public float vScale = 1.0f;
        public SeasonalProps seasonalProps = new SeasonalProps();
        #endregion

        #region Construction

        private BranchDef(Scene s) : base(s) {
        }

        // Factory methods
        public static BranchDef Trunk(Scene s) {
            BranchDef Ret = new BranchDef(s);
            // Sixteen joints give fifteen segments along the trunk.
            for (int i = 0; i < 16; ++i) Ret.joints.Add(new JointDef());

            Ret.crookedness = 0.1f;
            Ret.rand = new Random();

            Ret.radiusRatio = 0.125f;
            Ret.name = "Trunk";
            Ret.bEndCap = true;
            return Ret;
        }
        /// <summary>
        /// New child branch whose defaults depend on depth: deeper branches get fewer joints, fewer
        /// sides and a different node count.
        /// </summary>
        public static BranchDef Branch(BranchDef parent, Scene s) {
            BranchDef Ret = new BranchDef(s);
            Ret.name = "Branch";
            Ret.parent = parent;

            if (parent != null) Ret.frontMaterial = parent.frontMaterial;

            // Set up defaults for a reasonable sized plant.

            // The order will tell us how big the plant is

            Ret.rand = new Random();
            // Order needs parent to be set first, so this has to stay after the assignment above.
            int order = Ret.Order();
            int nJoints, nTesselation;
            switch (order) {
                case 0:
                    nJoints = 16;  nTesselation = 16;
                    Ret.nNodes = 1;
                    break;
                case 1:
                    nJoints = 10;  nTesselation = 10;
                    Ret.nNodes = 16;
                    break;
                case 2:
                    nJoints = 6; nTesselation = 8;
                    Ret.nNodes = 10;
                    break;
                default:
                    nJoints = 4; nTesselation = 6;
                    Ret.nNodes = 3;
                    break;
            }
            for (int i = 0; i < nJoints; ++i) Ret.joints.Add(new JointDef());

            //  bending, bendplusminus, bendorientation, elongation, elongationplusminus, taper
            Ret.rand = new Random();

            Ret.bending = 0.1f;
            Ret.bendType = BendType.Standard;
            Ret.crookedness = 0.1f;
            Ret.taper = 0.1f;

            // Nnodes, minposition, maxposition, nbranchesayrndm, pplusminusralpos, radius, radoius plus minus, probability, second probabilty
            Ret.tesselation = nTesselation;
            Ret.radiusRatio = 0.4f;
            Ret.branchMin = 0.2f;
            Ret.branchMax = 0.9f;
            Ret.branchOffset = 0.7f;

            // vertical  minplusminus, raneorientation,  top orientaion,  minpluminus | raneposition
            Ret.branchVertMin = 1.3f;
            Ret.branchVertPlusMinus = 0.1f;
            Ret.branchVertMax = 0.2f;

            // horizontalinitialorieantion, plus minus, step, plus minus
            Ret.branchHorzInitial = 0.0f;
            Ret.branchHorzStep = 2.3f;
            Ret.branchHorzStepPlusMinus = 0.1f;
            return Ret;
        }

        /// <summary>
        /// Joints are copied into new JointDef objects so the two definitions can be edited
        /// separately.
        /// </summary>
        public void Copy(BranchDef old) {
            base.Copy(old);
            this.nNodes = old.nNodes;
            this.joints = new List<JointDef>();
            foreach (JointDef jd in old.joints) {
                JointDef j = new JointDef();
                j.r = jd.r;
                this.joints.Add(j);
            }
            this.taper = old.taper;
            this.elongation = old.elongation;
            this.elongationPlusMinus = old.elongationPlusMinus;
            this.bEndCap = old.bEndCap;
            this.flatWiggle = old.flatWiggle;
            this.tesselation = old.tesselation;
            this.radiusRatio = old.radiusRatio;
            this.radiusRatioTop = old.radiusRatioTop;
            this.radiusPlusMinus = old.radiusPlusMinus;
            this.horzTiles = old.horzTiles;
            this.vMapping = old.vMapping;
            this.vScale = old.vScale;
            this.seasonalProps.Copy(old.seasonalProps);
        }

        // Creates a duplicate of this branch (on the param's parent branch), and returns it for fine tuning.
        // parent: Parent branch if this is a branch (ignored if it's a leaf)
        // s: scene to which it should be tethered
        // old: the object we're copying from
        // bSibs: if true, continue down the sib chain, making a copy of each. Most frequently used to copy a trunk's branch hierarchy
        public static BranchDef Branch(BranchDef parent, Scene s, BranchDef old, bool bSibs = false) {
            // Deep copy. Siblings stay under the same parent; old's children are copied under Ret
            // as parent.
            BranchDef  Ret = new BranchDef(s);
            Ret.parent = parent;
            // Copy is used on purpose: it carries settings but no links, so the links set here and
            // below are not overwritten.
            Ret.Copy(old);  // Get the new branch's stuff all emptied out and constructed. Do not Dupe it -- Really bad idea. Corrupts the parent chain.

            // now copy down the sib and child chains, duplicating everything, according to whether it's a leaf or a branch.

            if (bSibs && old.sib != null)
                Ret.sib = (old.sib is BranchDef) ? Branch(parent, s, (BranchDef)old.sib, true) : (BranchDefBase)LeafDef.Leaf(parent, s, (LeafDef)old.sib, true);
            if (old.child != null)
                Ret.child = (old.child is BranchDef) ? Branch(Ret, s, (BranchDef)old.child, true) : (BranchDefBase)LeafDef.Leaf(Ret, s, (LeafDef)old.child, true);
            return Ret;
        }

        /// <summary>
        /// How many ancestors does this branch have? 0 = trunk
        /// </summary>
        public int Order() {
            int Ret = 0;
            // Stops at a parent that is not a BranchDef, so a non branch ancestor ends the count.
            for (BranchDef s = this; s != null && s.parent != null; ++Ret) s = s.parent as BranchDef;
            return Ret;
        }
        #endregion

        #region protected methods

        /// <summary>
        /// Move the given turtle repeatedly into children, constructing have (arc) of the internal branch segments
        /// </summary>
        /// <returns>A List of turtles for each segment.</returns>
        public List<Turtle> Construct(Turtle _TBranch) {
            // Builds one turtle per segment, i.e. joints.Count - 1 turtles. Needs at least two
            // joints.
            List<Turtle> _TRet = new List<Turtle>();

            int nSections = joints.Count - 1;
            float rad0 = _TBranch.startRadius;
            // Radius loss per segment. Example: rad0 = 1, taper 0.1, 15 sections gives 0.06 each,
            // about 0.1 at the tip.
            float radinc = rad0 * (1 - taper) / (nSections);
            // Segment length scales with the start radius. Example: elongation 50, rad0 0.1, 16
            // joints gives about 0.31 per segment.
            float rlen = PlusMinus(elongation, elongationPlusMinus * elongation) * rad0 / joints.Count;

            // emit a turtle, and move it forward by rlen
            // now, move this first turtle forward by rLen, and emit it and every turtle up to jointCount - 1

            var _tmpT = _TBranch;
            _tmpT.endRadius = Math.Max(rad0 - radinc, 0);
            _tmpT.length = rlen;      // This is used by BendOrientation
            var torig = _tmpT;
            torig.modifyStartRadius = joints[0].r;
            torig.modifyEndRadius = joints[1].r;
            _TRet.Add(torig);
            _tmpT.Move(rlen);            // Advance the turtle by rlen

            for (int i = 1; i < nSections; ++i) {
                var T = _tmpT;
                // The bend is applied at the current point, so bending builds up from one segment
                // to the next.
                T.Bend(nSections, bending, bendType, (float)i / (float)nSections);

                // Apply wiggle. We perserve the _X, _Y, and _Z vectors, so that the wiggle doesn't permanently mess with them


                var v = new Vec3[3] { T._X, T._Y, T._Z };
                // Wiggle changes only this emitted segment; the axes are restored below so the
                // offsets don't add up along the branch.
                T.Wiggle(crookedness, rand, flatWiggle);
                T.modifyStartRadius = joints[i].r;
                T.modifyEndRadius = joints[i + 1].r;
                // Each segment starts where the previous one ended, one radius step thinner.
                T.startRadius = _tmpT.endRadius;
                T.endRadius = Math.Max(0, T.startRadius - radinc);
                // Turtle is added by value, so the later Move and axis reset don't change the copy
                // in the list.
                _TRet.Add(T);       // copies

                T.Move(rlen);
                T._X = v[0];      // Rebase _X, _Y, _Z so the wiggle doesn't persist
                T._Y = v[1];
                T._Z = v[2];
                _tmpT = T;
            }
            return _TRet;
        }

        /// <summary>
        /// Builds a tube mesh with one ring of tesselation + 1 points per segment, the first and
        /// last point of a ring sitting at the same place for the UV seam, plus a closing ring and
        /// an optional cone cap. Returns 2 when hidden so children are skipped too.
        /// </summary>
        public int Draw(List<Turtle> _TBranch, PlantDrawGeometry g, PlantDrawNode n) {
            if (!this.visible) return 2;  // Special result code: the invoker abandons child branches as well
            var mesh = new Mesh(g.s);
            mesh.Tag = this;
            g.meshes.Add(mesh);
            n.mesh = mesh;
            n.spine = _TBranch;
            mesh.Material = frontMaterial;  // This must be drawn separately for trunks and branches, as they look different V. Tiling even with per segment
            var u = new UVMapping(g.s);
            mesh.m_Mapping.Add(u);

            float FullLength = 0;
            foreach (var T in _TBranch) FullLength += T.length;
            // Angle between ring points. Example: 16 sides gives about 0.39 rad.
            var fStep = (float)(2 * Math.PI) / this.tesselation;

            // U step per point so the texture repeats horzTiles times round the tube. Example: 4
            // tiles over 16 sides gives 0.25.
            float horzStep = (float)this.horzTiles / this.tesselation;
            float v = 0;

            for (int t = 0; t < _TBranch.Count; ++t) {
                float fmax = 0;
                var T = _TBranch[t];

                for (int i = 0; i <= tesselation; ++i) {
                    AddPoint(mesh, Vec3.TransformPoint(g._M, T._Location + T._X * T.startRadius * T.modifyStartRadius));  // Version for no torsion
                    AddNormal(mesh, Vec3.TransformVec(g._M, T._X));
                    u.m_UV.Add(new Vec2(fmax, v));

                    T.Rotate(T._Z, fStep);  // Rotate the T for the next point

                    fmax += horzStep;  // horzStep is in terms of how many times the texture repeats while wrapping around the cylinder. If it's a cap, then we only want one full repeat.
                }

                // The lameness of the uv orientation function is evident by the fact that we now have to divide the v up in a ton of ways to prevent the texture from streaking up.
                if (vMapping == BranchVMappingType.PerSegment) v += 1.0f;
                else if (vMapping == BranchVMappingType.PerBranch) v += (T.length / FullLength);
                else v += (T.length / vScale);
            }

            {
                Turtle last = _TBranch.Last();
                // Now do the end cap.

                {
                    float fmax = 0;
                    // The last segment's end ring sits one segment length beyond its start.
                    last.Move(last.length);  // convert from the turtles to a ring of Xs where the end cap is.
                    for (int i = 0; i <= tesselation; ++i) {
                        AddPoint(mesh, Vec3.TransformPoint(g._M, last._Location + last._X * last.endRadius * last.modifyEndRadius));  // Version for no torsion
                        AddNormal(mesh, Vec3.TransformVec(g._M, last._X));
                        u.m_UV.Add(new Vec2(fmax, v));
                        last.Rotate(last._Z, fStep);  // Rotate the T for the next point
                        fmax += horzStep;
                    }

                    // Add a conical section at the end to complete the cap.

                    if (bEndCap) {
                        // 1/√2 of the cap height goes to the 45° ring and the rest to the tip, so
                        // together the two V steps add up to r/vScale.
                        float compress = 1 / (float)Math.Sqrt(2);

                        Turtle t1 = _TBranch.Last();
                        t1.Move(t1.length);
                        Turtle ret = t1;
                        fmax = 0;
                        float r = t1.endRadius * t1.modifyEndRadius;
                        v += compress * r / vScale;		      // This needs to be the same V for both of the scaled cicles, so the texture doesn't wrap
                        Vec3 axisZ = t1._Z;
                        // Tilts the ring normals 45° to match the cone's slope.
                        t1.Rotate(t1._Y, -Utils.Radians(45.0f));    // readjust the normal to compensate for the cylinder->cone tangency transition. Why 45?
                        // ObjectCircle rings around it and stretches it to conform
                        for (int i = 0; i <= tesselation; ++i) {
                            AddPoint(mesh, Vec3.TransformPoint(g._M, t1._Location + t1._X * r));
                            AddNormal(mesh, Vec3.TransformVec(g._M, t1._X));
                            u.m_UV.Add(new Vec2(fmax, v));
                            t1.Rotate(axisZ, fStep);  // Rotate the T for the next point
                            fmax += horzStep;
                        }

                        // Second circle ring. This redomes the sphere into a cone. can't just stretch it like the first one, or the normals won't taper correctly
                        t1 = ret;
 
                        // The tip sits one end radius past the end ring, along the branch axis.
                        t1.Move(r);
                        v += (1 - compress) * r / vScale;
                        fmax = 0;
                        AddPoint(mesh, Vec3.TransformPoint(g._M, t1._Location));
                        AddNormal(mesh, Vec3.TransformVec(g._M, t1._Z));
                        u.m_UV.Add(new Vec2(fmax, v));
                    }
                    // Faces join ring t to ring t+1. The last segment joins to the end ring, which
                    // is ring Count.
                    for (int t = 0; t < _TBranch.Count; ++t) {
                        int offset = (t * (tesselation + 1));
                        int offset1 = offset + tesselation + 1;
                        for (int i = 0; i < tesselation; ++i) {
                            int A = i, B = A + 1;
                            AddFace(mesh, new IVec3(offset + A, offset + B, offset1 + A));
                            AddFace(mesh, new IVec3(offset + B, offset1 + B, offset1 + A));
                        }
                    }
                    if (bEndCap) {
                        // Draw the end cap -- the turtle version is just a circle, too
                        var endPt = _TBranch.Count * (tesselation + 1);
                        var endPt2 = endPt + tesselation + 1;
                        for (int i = 0; i < tesselation; ++i) {
                            int A = i, B = A + 1;
                            AddFace(mesh, new IVec3(endPt + A, endPt + B, endPt2 + A));
                            AddFace(mesh, new IVec3(endPt + B, endPt2 + B, endPt2 + A));
                        }
                        // The cone is a fan from the tilted ring to the single tip point.
                        endPt = (_TBranch.Count + 1) * (tesselation + 1);
                        endPt2 = endPt + tesselation + 1;
                        // The cone
                        for (int i = 0; i < tesselation; ++i) {
                            int A = i, B = A + 1;
                            AddFace(mesh, new IVec3(endPt + A, endPt + B, endPt2));
                        }
                    }
                }

                // Make the branch a polyline so it can cast tropism forces
                var p = new PlantDrawPolyline();
                // Add the start
                p.Points.Add(Vec3.TransformPoint(g._M, _TBranch[0]._Location));
                // now add each end
                foreach (var b in _TBranch) p.Points.Add(Vec3.TransformPoint(g._M, b._Location + b._Z * b.length));
                g.polylines.Add(p);

                return 1;  // Success
            }
        }

        /// <summary>
        /// Places nNodes whorls along the parent between branchMin and branchMax, each with
        /// nBranchesPerNode branches, then goes on into children and siblings. Returns 0 when
        /// cancelled.
        /// </summary>
        public override int Generate(List<Turtle> _TParent, PlantDrawGeometry g, PlantDrawNode parentNode, bool bVisible = true, int Level = 0) {
            if (g.Cancel) return 0;

            float prob = this.seasonalProps.Probability(g.season) * this.branchProbability;  // This is the probability of each node
            // parent can be null, if we are a low level object (like a trunk that is selected for preview, or a leaf!)
            float bMin = this.parent != null ? this.branchMin : 0;
            // Step between nodes. Example: 0.2..0.9 over 8 nodes gives 0.1. With no parent all
            // nodes sit at 0.
            float bStep = this.parent != null ?
                Math.Max(0, Math.Abs(this.branchMax - this.branchMin)) / Math.Max(nNodes - 1, 1) : 0;  // step beteen each branch node

            float parTaper = 0;
            if (this.parent != null) {
                var parb = this.parent as BranchDef;
                if (parb != null) parTaper = parb.taper;
            }
            // Child radius goes from radiusRatio at the parent's base to radiusRatioTop at its
            // tip, scaled by the parent's start radius.
            float radMin = _TParent[0].startRadius * radiusRatioTop;
            float radMax = _TParent[0].startRadius * radiusRatio;

            float fhorz = PlusMinus(this.branchHorzInitial, branchHorzInitialPlusMinus);
            PlantDrawNode lastNode = null;

            for (int i = 0; i < nNodes; ++i) {
                var _TChild = Turtle.GetChildStartTurtle(_TParent, bMin);
                _TChild.startRadius = Utils.Lerp(radMax, radMin, bMin);
                _TChild.Move(branchZOffset);

                _TChild.Rotate(_TChild._Z, fhorz);

                // ring around tree
                float actBranchesPerNode = (float)(2.0f * Math.PI / this.nBranchesPerNode);
                float horzInc = 0;

                // Tilt is blended from branchVertMin to branchVertMax by position within the
                // range. When the range is empty the min is used.
                float r = this.branchMax > this.branchMin ? Utils.Lerp(this.branchVertMin, this.branchVertMax, Math.Min(1f, Math.Max(0, (bMin - this.branchMin) / (this.branchMax - this.branchMin)))) : this.branchVertMin;
                r = this.PlusMinus(r, this.branchVertPlusMinus);

                for (int j = 0; j < this.nBranchesPerNode; ++j) {  // now for each of the branches on this ring
                    var tBranchInitial = _TChild;  // Copies

                    tBranchInitial.Rotate(tBranchInitial._Z, horzInc);

                    // Pushes the branch out from the parent's axis by branchOffset of the radius,
                    // shrinking with the parent's taper along its length.
                    tBranchInitial.Move(tBranchInitial._Y, tBranchInitial.startRadius * this.branchOffset * Utils.Lerp(1,parTaper,bMin));
                    var angle = this.PlusMinus(r, this.branchVertPlusMinus);

                    tBranchInitial.Rotate(tBranchInitial._X, -angle);  // Theta
                    tBranchInitial.Flatten();  // Orient it as if the branches were vertical, before the trunk's rotation is undone. Also, don't let these tilt branches horizontally, lest the ring's initial branches skew badly.

                    var loc = tBranchInitial._Location;
                    tBranchInitial.startRadius = this.PlusMinus(tBranchInitial.startRadius, this.radiusPlusMinus);

                    if (g.Cancel) return 0;  // RIP from the token
                    // The spine is built before the probability test so the random sequence is
                    // used the same way whether or not a node is made.
                    var spine = this.Construct(tBranchInitial);

                    if (this.rand.NextDouble() < prob) {  // Make node?
                        PlantDrawNode newNode = new PlantDrawNode();
                        newNode.FromTurtles(_TChild, tBranchInitial, loc);
                        newNode.def = this;
                        PlantDrawNode.Append(ref lastNode, newNode);
                        // Prune hides first level branches placed below g.Prune. Hidden branches
                        // still pass bDraw down so their children are hidden as well.
                        bool bDraw = bVisible && (Level != 1 || !(g.Prune > bMin));
                        bDraw = bDraw && (!g.pruneA || !this.pruneA) && (!g.pruneB || !this.pruneB);
                        if (bDraw && Draw(spine, g, newNode) == 2) bDraw = false;
                        if (this.child != null) child.Generate(spine, g, newNode, bDraw, Level + 1);
                    }
                    horzInc += PlusMinus(actBranchesPerNode, this.branchHorzStepPlusMinus * 0.5f);
                }
                bMin += bStep;
                fhorz += PlusMinus(this.branchHorzStep, this.branchHorzStepPlusMinus);
            }
            // Nodes from this definition are linked under the parent node, or at the root when
            // there isn't one.
            if (parentNode == null) PlantDrawNode.Append(ref g.node, lastNode); else PlantDrawNode.Append(ref parentNode.child, lastNode);
            // Siblings grow off the same parent spine at the same level.
            if (this.sib != null) sib.Generate(_TParent, g, parentNode, bVisible, Level);
            return 1;
        }
        #endregion

        #region Write

        /// <summary>
        /// Siblings are written after this element closes, as flat siblings in the XML, and
        /// children are nested in a Child element.
        /// </summary>
        public override int Write(XmlWriter w) {
            w.WriteStartElement("Branch");
            base.Write(w);
            w.WriteStartElement("J");
            // Joint radii as one space separated list.
            foreach (JointDef jd in this.joints) w.WriteString(XmlConvert.ToString(jd.r) + " ");
            w.WriteEndElement();
            w.WriteElementString("Nodes", nNodes.ToString());
            w.WriteElementString("Radius", XmlConvert.ToString(this.radiusRatio));
            w.WriteElementString("RadiusTop", XmlConvert.ToString(this.radiusRatioTop));
            w.WriteElementString("RadiusPlusMinus", XmlConvert.ToString(this.radiusPlusMinus));
            w.WriteElementString("Taper", XmlConvert.ToString(this.taper));
            w.WriteElementString("Elongation", XmlConvert.ToString(this.elongation));
            w.WriteElementString("ElongationPlusMinus", XmlConvert.ToString(this.elongationPlusMinus));
            w.WriteElementString("FlatWiggle", this.flatWiggle.ToString().ToLowerInvariant());
            w.WriteElementString("Tesselation", XmlConvert.ToString(this.tesselation));
            w.WriteElementString("HorzTiles", XmlConvert.ToString(this.horzTiles));
            w.WriteElementString("VMapping", this.vMapping.ToString());
            w.WriteElementString("VScale", XmlConvert.ToString(this.vScale));
            w.WriteElementString("EndCap", this.bEndCap.ToString().ToLowerInvariant());
            this.seasonalProps.Write(w, false);
            if (this.child != null) {
                w.WriteStartElement("Child");
                this.child.Write(w);
                w.WriteEndElement();
            }
            w.WriteEndElement();
            if (this.sib != null) this.sib.Write(w);
            return 1;
        }
        #endregion
        #region Read

        public override int Read(XmlNode n) {
            XmlNode n1 = n.SelectSingleNode("BranchBase");
            base.Read(n1);
            this.joints.Clear();
            n1 = n.SelectSingleNode("J");
            if (n1 != null) {
                // Split with no arguments splits on whitespace; empty entries are skipped. With no
                // J element there are no joints.
                foreach (string s in n1.InnerText.Split()) {
                    if (s != "") {
                        JointDef j = new JointDef();
                        j.r = XmlConvert.ToSingle(s);
                        this.joints.Add(j);
                    }
                }
            }
            ReadElement(n, "Nodes", ref this.nNodes);
            ReadElement(n, "Radius", ref this.radiusRatio);
            ReadElement(n, "RadiusPlusMinus", ref this.radiusPlusMinus);
            ReadElement(n, "RadiusTop", ref this.radiusRatioTop);
            ReadElement(n, "Taper", ref this.taper);
            ReadElement(n, "Elongation", ref this.elongation);
            ReadElement(n, "ElongationPlusMinus", ref this.elongationPlusMinus);
            // An older Wiggle element fills crookedness if it is present.
            ReadElement(n, "Wiggle", ref this.crookedness);
            ReadElement(n, "FlatWiggle", ref this.flatWiggle);
            ReadElement(n, "Tesselation", ref this.tesselation);
            ReadElement(n, "HorzTiles", ref this.horzTiles);
            ReadElement(n, "VMapping", ref this.vMapping);
            ReadElement(n, "VScale", ref this.vScale);
            // The old OneVPerSegment flag, when true, overrides VMapping.
            bool oneVPerSegment = false; ReadElement(n, "OneVPerSegment", ref oneVPerSegment);
            if (oneVPerSegment) this.vMapping = BranchVMappingType.PerSegment;
            ReadElement(n, "EndCap", ref this.bEndCap);
            n1 = n.SelectSingleNode("BranchSeasonProps");
            if (n1 != null) this.seasonalProps.Read(n1);
            else {
                // Files without seasonal data grow branches in every season.
                for (int i = 0; i < 4; ++i) this.seasonalProps._P[i] = 1;
            }
            return 1;
        }
        #endregion
    }
      
}
