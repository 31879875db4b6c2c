/*
 * Base settings and tree links shared by branch definitions, which form a tree where child points
 * to a first child and further children hang off that child's sib chain. Copy transfers the
 * settings but none of the links. The static helpers splice nodes into and out of those child and
 * sib chains. PlusMinus and ProportionalPlusMinus draw from rand, so rand must be assigned before
 * they run. Write emits a BranchBase element whose element names Read looks up again.
 */
using System;
using System.Xml;
using System.Collections.Generic;

namespace MivoVo {
    public abstract class BranchDefBase : SceneObject {

        #region member data
        private string m_name;
        /// <summary>
        /// child holds only the first child; AddChild appends later children to that child's sib
        /// chain, and each of them keeps the same parent.
        /// </summary>
        public BranchDefBase child;
        public BranchDefBase sib;
        public BranchDefBase parent;
        /// <summary>
        /// Has no initializer and is not copied by Copy, so it stays null until a factory or caller
        /// assigns it; the jitter helpers below dereference it.
        /// </summary>
        public Random rand;

        public string frontMaterial;  // Changing these strings into Material entries would impact the XML a lot
        public string backMaterial;

        public bool visible = true;

        public int nBranchesPerNode = 1;

        public float bending;
        public BendType bendType;
        public float crookedness;
        /// <summary>
        /// BranchDef.Generate uses branchMin as the first position along the parent and steps it
        /// toward branchMax once per node; Read raises branchMax to branchMin if it is lower.
        /// </summary>
        public float branchMin = 0.2f;
        public float branchMax = 0.9f;
        public float branchOffset = 0;
        public float branchProbability = 1.0f;

        public float branchVertMin;
        public float branchVertMax;
        public float branchVertPlusMinus;
        public float branchHorzInitial;
        public float branchHorzInitialPlusMinus;
        public float branchHorzStep;
        public float branchHorzStepPlusMinus;

        public float branchZOffset;
        #endregion

        #region Construction

        public BranchDefBase(Scene s) : base(s) {
        }
        #endregion

        #region virtual and abstract methods

        /// <summary>
        /// Only supplies PlantDefs as the default for b; the work is done by the base class.
        /// </summary>
        public override void SetDirty(WhatBits b = WhatBits.PlantDefs, bool ChangedOnly = false) {
            base.SetDirty(b, ChangedOnly);
        }

        /// <summary>
        /// Copies settings only; the child, sib, parent and rand links are left as they are.
        /// Visible is always reset to true.
        /// </summary>
        public void Copy(BranchDefBase old) {
            this.frontMaterial = old.frontMaterial;
            this.backMaterial = old.backMaterial;
            this.visible = true;
            this.nBranchesPerNode = old.nBranchesPerNode;
            this.bending = old.bending;
            this.bendType = old.bendType;
            this.crookedness = old.crookedness;
            this.branchMin = old.branchMin;
            this.branchMax = old.branchMax;
            this.branchOffset = old.branchOffset;
            this.branchZOffset = old.branchZOffset;
            this.branchProbability = old.branchProbability;

            this.branchVertMin = old.branchVertMin;
            this.branchVertMax = old.branchVertMax;
            this.branchVertPlusMinus = old.branchVertPlusMinus;
            this.branchHorzInitial = old.branchHorzInitial;
            this.branchHorzInitialPlusMinus = old.branchHorzInitialPlusMinus;
            this.branchHorzStep = old.branchHorzStep;
            this.branchHorzStepPlusMinus = old.branchHorzStepPlusMinus;
            this.pruneA = old.pruneA;
            this.pruneB = old.pruneB;
            // Goes through the name setter, so if the lock is not obtained or old's name is blank,
            // this object's name is left unchanged.
            this.name = old.name;
        }
        #endregion

        #region protected methods

        /// <summary>
        /// The BranchDef implementation returns 0 when g.Cancel is set and 1 otherwise, and then
        /// continues along its own sib chain.
        /// </summary>
        public abstract int Generate(List<Turtle> _TParent, PlantDrawGeometry g, PlantDrawNode parentNode = null, bool bVisible = true, int level = 0);
        #endregion

        #region helper methods. public.

        public string name {
            get { return this.m_name; }
            // A value is stored only when TryLockObject returns a positive result; a null, empty
            // or whitespace value is dropped with the lock released. Read writes m_name directly
            // and so skips both checks.
            set { if (TryLockObject(10, 1) > 0) {
                    if (string.IsNullOrWhiteSpace(value)) { UnlockObject(); return; }  // Must have a name. Must not be blank.
                    SetDirty(WhatBits.PlantDefs);
                    this.m_name = value;
                    UnlockObject();
                }
            }
        }

        public bool pruneA { get; set; }
        public bool pruneB { get; set; }

        /// <summary>
        /// Counts parent links up to the root, so a trunk gives 0 and a child of a trunk gives 1;
        /// any exception ends the walk and returns the count reached.
        /// </summary>
        public int GetChildIndex() {
            int Ret = 0;
            try {
                for (BranchDefBase p = this.parent; p != null; p = p.parent) ++Ret;
            }
            catch {
                ;
            }
            return Ret;
        }

        /// <summary>
        /// Top-level objects (no parent) are counted along def.branches, others along parent.child.
        /// For a chain A, B, C, C gives 2; an object not in its chain gives the chain's length.
        /// </summary>
        public int GetSiblingIndex(PlantDef def) {
            int Ret = 0;
            try {
                BranchDefBase p = this.parent != null ? this.parent.child : def.branches;
                for (; ; ++Ret) {
                    if (p == this || p == null) break;
                    p = p.sib;
                }
            }
            catch {
                ;
            }
            return Ret;
        }

        /// <summary>
        /// Returns 1 if child was unlinked from its parent's chain and 0 otherwise; the removed
        /// object's own parent and sib fields are left as they were.
        /// </summary>
        public static int RemoveChildFromParent(BranchDefBase child) {
            if (child == null || child.parent == null || child.parent.child == null) return 0;

            BranchDefBase cur = child.parent.child;
            BranchDefBase prev = null;
            while (cur != null) {
                if (cur == child) {
                    // cur is child here, so this replaces the parent's first child with the next
                    // sibling.
                    if (prev == null) cur.parent.child = cur.sib;
                    else prev.sib = cur.sib;
                    return 1;
                }
                else {
                    prev = cur;
                    cur = cur.sib;
                }
            }
            return 0;   // Didn't find it?
        }

        /// <summary>
        /// Returns the head of the trunk chain after removal. With chain T1, T2, T3, removing T1
        /// returns T2 and removing T2 returns T1. A lone trunk returns null without being unlinked,
        /// as does a sib not found.
        /// </summary>
        public static BranchDefBase RemoveSiblingTrunk(BranchDefBase sib, BranchDefBase trunk) {
            if (trunk.sib == null) return null;

            BranchDefBase cur = trunk;
            BranchDefBase prev = null;
            while (cur != null) {
                if (cur == sib) {
                    if (prev == null) trunk = cur.sib;
                    else prev.sib = cur.sib;
                    return trunk;   // Don't return the trunk being deleted! Return its sibling
                }
                else {
                    prev = cur;
                    cur = cur.sib;
                }
            }
            return null;   // Didn't find it?
        }

        /// <summary>
        /// child.parent must already be set; the new child goes to the end of the parent's chain,
        /// so sibling order is insertion order.
        /// </summary>
        public static int AddChild(BranchDefBase child) {
            if (child == null || child.parent == null) return 0;
            if (child.parent.child == null) {
                child.parent.child = child;
                return 1;
            }
            BranchDefBase it = child.parent.child;
            while (it.sib != null) it = it.sib;
            it.sib = child;
            return 1;
        }

        /// <summary>
        /// Appends to the end of the chain containing existingsib without touching newsib.parent,
        /// so the caller sets that.
        /// </summary>
        public static int AddSibling(BranchDefBase newsib, BranchDefBase existingsib) {
            if (newsib == null || existingsib == null) return 0;
            BranchDefBase it = existingsib;
            while (it.sib != null) it = it.sib;
            it.sib = newsib;
            return 1;
        }

        #endregion

        #region helper methods. Private to branch code.

        /// <summary>
        /// d is a fraction of f: the result is uniform in [f - d*f, f + d*f), so f = 10 and d = 0.1
        /// give 9 up to but excluding 11.
        /// </summary>
        public float ProportionalPlusMinus(float f, float d) {
            return f + ((float)rand.NextDouble() - 0.5f) * d * 2 * f;
        }

        /// <summary>
        /// d is absolute: f = 1.3 and d = 0.1 give a value in [1.2, 1.4); the upper end is excluded
        /// because NextDouble is below 1.
        /// </summary>
        public float PlusMinus(float f, float d) {
            return f + ((float)rand.NextDouble() - 0.5f) * d * 2;
        }

        /// <summary>
        /// Means finite, not normal in the floating-point sense: zero and subnormal values pass.
        /// </summary>
        public static bool IsNormal(float f) {
            if (float.IsNaN(f) || float.IsInfinity(f)) return false;
            return true;
        }

        public static bool IsNormal(Vec3 _P) {
            if (!IsNormal(_P.x) || !IsNormal(_P.y) || !IsNormal(_P.z)) return false;
            return true;
        }

        public void AddPoint(Mesh m, Vec3 _P) { m.m_Points.Add(_P); }
        /// <summary>
        /// Normals are stored normalized, so callers may pass unscaled direction vectors.
        /// </summary>
        public void AddNormal(Mesh m, Vec3 _P) { m.m_Normals.Add(_P.Normalize()); }
        /// <summary>
        /// The indices must refer to points already added. Triangles with two corners equal under
        /// Vec3's == operator, or with a NaN or infinite coordinate, are dropped, so the face count
        /// can be lower than the number of calls.
        /// </summary>
        public static void AddFace(Mesh m, IVec3 _I) {
            // Degenerate test
            Vec3 P0 = m.m_Points[_I.i0];
            Vec3 P1 = m.m_Points[_I.i1];
            Vec3 P2 = m.m_Points[_I.i2];
            if (P0 == P1 || P0 == P2 || P1 == P2) return;
            if (!IsNormal(P0) || !IsNormal(P1) || !IsNormal(P2)) return;
            m.m_Faces.Add(_I);
        }
        #endregion

        #region Write

        /// <summary>
        /// BranchDef.Read selects this BranchBase element and hands it to Read below. Booleans are
        /// lowercased to match XML's true and false.
        /// </summary>
        public override int Write(XmlWriter w) {
            w.WriteStartElement("BranchBase");  
            w.WriteElementString("Name", name);
            w.WriteElementString("FrontMaterial", frontMaterial);
            w.WriteElementString("BackMaterial", backMaterial);

            w.WriteElementString("Visible", this.visible.ToString().ToLowerInvariant());
            w.WriteElementString("BranchesPerNode", nBranchesPerNode.ToString());
            w.WriteElementString("BranchMin", XmlConvert.ToString(this.branchMin));
            w.WriteElementString("BranchMax", XmlConvert.ToString(this.branchMax));
            w.WriteElementString("BranchOffset", XmlConvert.ToString(this.branchOffset));
            w.WriteElementString("BranchZOffset", XmlConvert.ToString(this.branchZOffset));
            w.WriteElementString("BranchProbability", XmlConvert.ToString(this.branchProbability));
            w.WriteElementString("Bending", XmlConvert.ToString(this.bending));
            w.WriteElementString("BendType", this.bendType.ToString());
            w.WriteElementString("Crookedness", XmlConvert.ToString(this.crookedness));
            w.WriteElementString("BranchVertMin", XmlConvert.ToString(this.branchVertMin));
            w.WriteElementString("BranchVertMax", XmlConvert.ToString(this.branchVertMax));
            w.WriteElementString("BranchVertPlusMinus", XmlConvert.ToString(this.branchVertPlusMinus));
            w.WriteElementString("BranchHorzInitial", XmlConvert.ToString(this.branchHorzInitial));
            w.WriteElementString("BranchHorzInitialPlusMinus", XmlConvert.ToString(this.branchHorzInitialPlusMinus));
            w.WriteElementString("BranchHorzStep", XmlConvert.ToString(this.branchHorzStep));
            w.WriteElementString("BranchHorzStepPlusMinus", XmlConvert.ToString(this.branchHorzStepPlusMinus));
            w.WriteElementString("PruneA", XmlConvert.ToString(this.pruneA));
            w.WriteElementString("PruneB", XmlConvert.ToString(this.pruneB));

            w.WriteEndElement();
            return 1;
        }
        #endregion
        #region Read

        public override int Read(XmlNode n) {
            ReadElement(n, "Name", ref this.m_name);
            ReadElement(n, "FrontMaterial", ref this.frontMaterial);
            ReadElement(n, "BackMaterial", ref this.backMaterial);

            ReadElement(n, "Visible", ref this.visible);
            ReadElement(n, "BranchesPerNode", ref this.nBranchesPerNode);
            ReadElement(n, "BranchMin", ref this.branchMin);
            ReadElement(n, "BranchMax", ref this.branchMax);
            ReadElement(n, "BranchOffset", ref this.branchOffset);
            ReadElement(n, "BranchZOffset", ref this.branchZOffset);
            ReadElement(n, "BranchProbability", ref this.branchProbability);
            ReadElement(n, "Bending", ref this.bending);
            // The Horizontal flag is applied before BendType is read, so a BendType element
            // present in the same node takes precedence over it.
            bool horizontal = false; ReadElement(n, "Horizontal", ref horizontal);
            if (horizontal) this.bendType = BendType.Horizontal;
            ReadElement(n, "BendType", ref this.bendType);
            ReadElement(n, "Crookedness", ref this.crookedness);
            ReadElement(n, "BranchVertMin", ref this.branchVertMin);
            ReadElement(n, "BranchVertMax", ref this.branchVertMax);
            ReadElement(n, "BranchVertPlusMinus", ref this.branchVertPlusMinus);
            ReadElement(n, "BranchHorzInitial", ref this.branchHorzInitial);
            ReadElement(n, "BranchHorzInitialPlusMinus", ref this.branchHorzInitialPlusMinus);
            ReadElement(n, "BranchHorzStep", ref this.branchHorzStep);
            ReadElement(n, "BranchHorzStepPlusMinus", ref this.branchHorzStepPlusMinus);
            this.pruneA = ReadBooleanElement(n, "PruneA");
            this.pruneB = ReadBooleanElement(n, "PruneB");
            // fix up inconsistent ranges
            if (this.branchMax < this.branchMin) this.branchMax = this.branchMin;

            return 1;
        }
        #endregion
    } // End branchdef base
}
