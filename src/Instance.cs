/*
 * InstanceDef groups named meshes and nested Instance placements, keeps an axis-aligned box around
 * them, and reads and writes both as XML. Instance is one placement: a definition name plus a
 * transform matrix. The box starts as an inverted sentinel and only grows, either from mesh points
 * during Read or from CalculateExtents. Pruning depends on call order: ResetReferences zeroes
 * every child's IsReferenced, and anything that sets it back to 1, as Instance.Update does, keeps
 * that child. RemoveUnreferenced then drops every child still at 0.
 */
using System;
using System.Linq;

namespace MivoVo
{
    public class InstanceDef : SceneObject
    {
        private string m_Name;
        public SceneDictionary<string, Mesh> Meshes;
        public SceneDictionary<string, Instance> Instances;

        internal int m_Internal;
        internal IntPtr pInternal;
        /// <summary>
        /// The sentinels start min at 1e8 and max at -1e8, so the first point folded in through
        /// Vec3.Min/Max replaces both; until then min exceeds max, which marks an empty box.
        /// </summary>
        private Vec3 m_ExtentsMin = new Vec3(1.0e8f);
        private Vec3 m_ExtentsMax = new Vec3(-1.0e8f);

        public InstanceDef(Scene s)
            : base(s)
        {
            Meshes = new SceneDictionary<string, Mesh>(s, WhatBits.Geometry | WhatBits.Meshes);
            Instances = new SceneDictionary<string, Instance>(s, WhatBits.Geometry | WhatBits.Instances);

            pInternal = IntPtr.Zero;
            m_Internal = -1;
        }

        public override void SetDirty(WhatBits b = WhatBits.Geometry, bool ChangedOnly = false)
        {
            base.SetDirty(b, ChangedOnly);
        }

        /// <summary>
        /// Ignores newObject: it resets the box to the sentinels, ready for Read or
        /// CalculateExtents to rebuild it, and marks this definition referenced.
        /// </summary>
        public override void Update(SceneObject newObject)
        {
            m_ExtentsMin = new Vec3(1.0e8f);
            m_ExtentsMax = new Vec3(-1.0e8f);
            IsReferenced = 1;
        }

        /// <summary>
        /// First step of pruning: only children marked again before RemoveUnreferenced survive it.
        /// </summary>
        internal void ResetReferences()
        {
            foreach (var c in Meshes)
                c.Value.IsReferenced = 0;

            foreach (var i in Instances)
                i.Value.IsReferenced = 0;
        }

        internal void RemoveUnreferenced()
        {
            // ToList copies the entries first, so the Remove calls don't alter the sequence being
            // enumerated.
            foreach (var ci in Meshes.ToList())
                if (ci.Value.IsReferenced == 0)
                    Meshes.Remove(ci.Key);

            foreach (var ii in Instances.ToList())
                if (ii.Value.IsReferenced == 0)
                    Instances.Remove(ii.Key);
        }

        public string Name
        {
            get { return m_Name; }
            // The name is stored between Lock and Unlock, after Geometry has been marked dirty.
            set { Lock(0, 1); SetDirty(WhatBits.Geometry, false); m_Name = value; Unlock(); }
        }

        /// <summary>
        /// Rebuilds the box from scratch from every mesh point and the transformed corners of each
        /// nested definition's box. It reads those definitions' ExtentsMin/Max as they currently
        /// stand, so they must be calculated first.
        /// </summary>
        public void CalculateExtents()
        {
            ExtentsMin = new Vec3(1.0e8f);
            ExtentsMax = new Vec3(-1.0e8f);
            foreach (var i in Meshes)
            {
                foreach (var v in i.Value.m_Points)
                {
                    ExtentsMin = Vec3.Min(ExtentsMin, v);
                    ExtentsMax = Vec3.Max(ExtentsMax, v);
                }
            }
            foreach (var i in Instances)
            {
                InstanceDef id;
                // Nested placements are looked up by their definition name in the scene's
                // definitions; names not found there add nothing.
                if (i.Value.m_Def != null && m_Scene.InstanceDefs.TryGetValue(i.Value.m_Def, out id))
                {
                    Matrix mx = i.Value.m_Transform;

                    // All eight corners are transformed because a rotation can carry any corner to
                    // an extreme. For example, the box [0,1]³ rotated 45° about z spans x from
                    // about -0.71 to 0.71, yet its original min and max corners both land at x 0.
                    Vec3[] pt = new Vec3[8];

                    Vec3 Min = id.ExtentsMin;
                    Vec3 Max = id.ExtentsMax;

                    pt[0] = Vec3.TransformPoint(mx, new Vec3(Min[0], Min[1], Min[2]));
                    pt[1] = Vec3.TransformPoint(mx, new Vec3(Min[0], Min[1], Max[2]));
                    pt[2] = Vec3.TransformPoint(mx, new Vec3(Min[0], Max[1], Min[2]));
                    pt[3] = Vec3.TransformPoint(mx, new Vec3(Min[0], Max[1], Max[2]));
                    pt[4] = Vec3.TransformPoint(mx, new Vec3(Max[0], Min[1], Min[2]));
                    pt[5] = Vec3.TransformPoint(mx, new Vec3(Max[0], Min[1], Max[2]));
                    pt[6] = Vec3.TransformPoint(mx, new Vec3(Max[0], Max[1], Min[2]));
                    pt[7] = Vec3.TransformPoint(mx, new Vec3(Max[0], Max[1], Max[2]));

                    foreach (var v in pt)
                    {
                        ExtentsMin = Vec3.Min(ExtentsMin, v);
                        ExtentsMax = Vec3.Max(ExtentsMax, v);
                    }
                }
            }
        }

        public Vec3 ExtentsMin
        {
            get { return m_ExtentsMin; }
            internal set { m_ExtentsMin = value; }
        }

        public Vec3 ExtentsMax
        {
            get { return m_ExtentsMax; }
            internal set { m_ExtentsMax = value; }
        }

        /// <summary>
        /// Writes base fields, then one Mesh and one Instance element per entry, each named by its
        /// dictionary key; always returns 1.
        /// </summary>
        public override int Write(System.Xml.XmlWriter w)
        {
            base.Write(w);

            foreach (var ci in Meshes)
            {
                // In plugin mode a mesh is written only if it has a LightSource that reports
                // Changed; otherwise every mesh is written.
                if (ci.Value.m_Scene.PluginMode == false || (ci.Value.LightSource!=null && ci.Value.LightSource.Changed))
                {
                    w.WriteStartElement("Mesh");
                    w.WriteAttributeString("Name", ci.Key);
                    ci.Value.Write(w);
                    w.WriteEndElement();
                }
            }
            foreach (var ii in Instances)
            {
                w.WriteStartElement("Instance");
                w.WriteAttributeString("Name", ii.Key);
                ii.Value.Write(w);
                w.WriteEndElement();
            }

            return 1;
        }

        /// <summary>
        /// A child with no attributes or an empty Name gets a counter name, 0, 1, 2 and so on,
        /// counted separately for meshes and instances. Mesh points grow the stored box without
        /// resetting it, and nested instances don't affect it here.
        /// </summary>
        public override int Read(System.Xml.XmlNode n)
        {
            base.Read(n);

            int ct = 0;
            foreach (System.Xml.XmlNode cn in n.SelectNodes("Mesh"))
            {
                Mesh c = new Mesh(m_Scene);
                if (cn.Attributes.Count > 0)
                {
                    c.Name = cn.Attributes["Name"].Value;
                }
                if (c.Name == null || c.Name == "")
                    c.Name = ct++.ToString();

                c.Read(cn);
                c.Instanced = true;
                // If Add throws, the empty catch skips the mesh, and because Add runs first, its
                // points never reach the extents.
                try
                {
                    Meshes.Add(c.Name, c);
                    foreach (Vec3 v in c.m_Points)
                    {
                        ExtentsMin = Vec3.Min(ExtentsMin, v);
                        ExtentsMax = Vec3.Max(ExtentsMax, v);
                    }
                }
                catch { };
            }

            ct = 0;
            foreach (System.Xml.XmlNode cn in n.SelectNodes("Instance"))
            {
                Instance i = new Instance(m_Scene);
                if (cn.Attributes.Count > 0)
                {
                    i.Name = cn.Attributes["Name"].Value;
                }

                if (i.Name == null || i.Name == "")
                    i.Name = ct++.ToString();
                i.Read(cn);
                try
                {
                    Instances.Add(i.Name, i);
                }
                catch { };
            }
            return 1;
        }
    }

    public class Instance : SceneObject
    {
        /// <summary>
        /// Key into the scene's InstanceDefs that CalculateExtents looks up; stored as the D
        /// element.
        /// </summary>
        public string m_Def;
        public Matrix m_Transform;
        private string m_Name;

        public Instance(Scene s) : base(s)
        {
            // Identity by default, so a placement read without a T element stays untransformed.
            m_Transform = Matrix.Identity;
        }

        /// <summary>
        /// Copies only the transform and marks this placement referenced; anything that isn't an
        /// Instance leaves the flag unchanged.
        /// </summary>
        public override void Update(SceneObject newObject)
        {
            Instance i = newObject as Instance;
            if (i != null)
            {
                m_Transform = i.m_Transform;
                IsReferenced = 1;
            }
        }

        public string Name
        {
            get { return m_Name; }
            set { Lock(0, 1); SetDirty(WhatBits.Geometry, false); m_Name = value; Unlock(); }
        }
        public Int32 Id { get; internal set; }
        
        internal int m_Internal;
        internal IntPtr pInternal;
        /// <summary>
        /// Id becomes the list count after the append, i.e. a one-based position: with four objects
        /// already present the new Id is 5. Without a scene, Id stays 0.
        /// </summary>
        public override void Add()
        {
            if (m_Scene != null)
            {
                m_Scene.AllObjects.Add(this);
                Id = m_Scene.AllObjects.Count;
            }
        }

        public bool DeInstance { get; set; }
        public Mesh GroundcoverParentMesh { get; set; }

        public override int Write(System.Xml.XmlWriter w)
        {
            base.Write(w);

            w.WriteElementString("D", m_Def);

            w.WriteStartElement("T");
            m_Transform.Write(w, false);
            w.WriteEndElement();

            return 1;
        }

        public override int Read(System.Xml.XmlNode n)
        {
            base.Read(n);

            ReadElement(n, "D", ref m_Def);
            System.Xml.XmlNode tn = n.SelectSingleNode("T");
            if (tn != null)
                m_Transform.Read(tn);

            return 1;
        }
    }
}
