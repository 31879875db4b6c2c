/*
 * Holds a triangle mesh's scene data: points, normals, index-triple faces, a mapping list whose
 * slot 0 is the StandardMapping made in the constructor, and optional decals and groundcover. It
 * moves all of these to and from XML. Named property setters change their field only when
 * TryLockObject returns a positive value, then flag geometry dirty and unlock. Update adopts
 * another mesh's lists. Read appends to whatever the lists already hold rather than replacing
 * them.
 */
using System;
using System.Collections.Generic;
using System.Xml;
namespace MivoVo
{
	public class Mesh : GeometryObject
	{
		public Mesh(Scene s) : base(s)
		{
			m_Points   = new SceneList<Vec3>(0, s, WhatBits.Geometry);
			m_Normals  = new SceneList<Vec3>(0, s, WhatBits.Geometry);
			m_Faces    = new SceneList<IVec3>(0, s, WhatBits.Geometry);
			m_Mapping = new SceneList<Mapping2D>(0, s, WhatBits.Geometry);
			StandardMapping m = new StandardMapping(s);
			m_Mapping.Add(m);
		}
		public override void Update(SceneObject newObject)
		{
			Mesh newMesh = newObject as Mesh;
			if (newMesh == null)
				return;

			// The other mesh's list objects are taken over, not copied, so after this both meshes
			// hold the same point, normal and face lists.
			m_Points = newMesh.m_Points;
			m_Normals  = newMesh.m_Normals;
			m_Faces = newMesh.m_Faces;

			// Starts at 1 so this mesh keeps its own slot-0 StandardMapping. Each later slot is
			// overwritten if it exists, otherwise appended.
			for (int i = 1; i < newMesh.m_Mapping.Count; i++)
			{
				if (m_Mapping.Count > i)
				{
					m_Mapping[i] = newMesh.m_Mapping[i];
					continue;
				}
				m_Mapping.Add(newMesh.m_Mapping[i]);
			}
			// Drops trailing slots the other mesh lacks. For example, this mesh has 4 and the
			// other has 2, so slots 2 and 3 are removed.
			if (m_Mapping.Count > newMesh.m_Mapping.Count)
				m_Mapping.RemoveRange(newMesh.m_Mapping.Count, m_Mapping.Count - newMesh.m_Mapping.Count);


			int gcCount = m_Groundcover != null ? m_Groundcover.Count : 0;
			int newGcCount = newMesh.m_Groundcover != null ? newMesh.m_Groundcover.Count : 0;
            // Groundcover moves the other way. When the incoming mesh has none and this one has
            // some, this mesh's entries are added to the incoming mesh, and this mesh's own list
            // is left unchanged.
            if (newGcCount == 0 && gcCount > 0)
            {
				newMesh.m_Groundcover = newMesh.m_Groundcover ?? new SceneList<Groundcover>(gcCount, m_Scene, WhatBits.Geometry | WhatBits.Groundcover);
                foreach(var gc in m_Groundcover)
                    newMesh.m_Groundcover.Add(gc);
            }

			IsReferenced = 1;
		}

		public override void Add()
		{
			// Instanced meshes and meshes without a scene are never registered. Id is the list
			// count after adding, so the first registered object gets Id 1.
			if (m_Scene == null || Instanced)
				return;
			m_Scene.AllObjects.Add(this);
			Id = m_Scene.AllObjects.Count;
		}

		public string			Name
		{
			get { return m_Name; }
			set
			{
				// If the lock is not obtained, the new value is dropped without notice. The other
				// locked setters below behave the same way.
				if (TryLockObject() > 0)
				{
					m_Name = value;
					SetDirty(WhatBits.Geometry);
					UnlockObject();
				}
			}
		}
		public string			Material
		{
			get { return m_Material; }
			set
			{
				if (TryLockObject() > 0)
				{
					m_Material = value;
					SetDirty(WhatBits.Geometry);
					UnlockObject();
				}
			}
		}
		public string			RearMaterial
		{
			get { return m_RearMaterial; }
			set
			{
				if (TryLockObject() > 0)
				{
					m_RearMaterial = value;
					SetDirty(WhatBits.Geometry);
					UnlockObject();
				}
			}
		}
        public bool             Instanced { get; set; }
        public string			Layer
		{
			get { return m_Layer; }
			set
			{
				if (TryLockObject() > 0)
				{
					m_Layer = value;
					SetDirty(WhatBits.Geometry);
					UnlockObject();
				}
			}
		}
		public Light			LightSource
		{
			get { return m_LightSource; }
			set
			{
				if (TryLockObject() > 0)
				{
					m_LightSource = value;
					// A light change flags Lights as well as Geometry.
					SetDirty(WhatBits.Geometry|WhatBits.Lights);
					UnlockObject();
				}
			}
		}
        public int              Id { get; internal set; }
        /// <summary>
        /// Returns the new mapping's index; on a fresh mesh the first added mapping is 1, since
        /// slot 0 is the standard one. Neither overload locks or marks the mesh dirty.
        /// </summary>
        public int              AddMapping(out UVMapping m)
		{
            m = new UVMapping(m_Scene);
			m_Mapping.Add(m);
			return m_Mapping.Count - 1;
		}
		public int AddMapping(out UVQMapping m)
		{
			// No locking on a mesh append
            m = new UVQMapping(m_Scene);
			m_Mapping.Add(m);
			return m_Mapping.Count - 1;
		}
		public Mapping2D		Mapping(int i)
        {
            // Only indexes at or past the count give null.
            if (i >= m_Mapping.Count)
				return null;
			return m_Mapping[i];
		}
		public int				NumMappings()
		{
			return m_Mapping.Count;
		}
		public StandardMapping	DefaultMapping()
		{
			if (m_Mapping.Count == 0)
				return null;
			// Gives null if slot 0 holds some other mapping type.
			return m_Mapping[0] as StandardMapping;
		}
		public void				AddDecal(Decal d)
		{
			if (m_Decals == null)
                m_Decals = new SceneList<Decal>(1, m_Scene, WhatBits.Geometry);
                    
			m_Decals.Add(d);
			SetDirty(WhatBits.Geometry);
		}
		public override int		Read(XmlNode n)
		{
			base.Read(n);

			// nV and nF are required: if either is missing, Read returns 0 after base.Read and
			// before any geometry is read. Their values cap how many points, normals and faces are
			// taken.
			XmlNode nV = n.SelectSingleNode("nV");
			if (nV == null)
				return 0;
			int nV_ = XmlConvert.ToInt32(nV.InnerText);
			XmlNode nF = n.SelectSingleNode("nF");
			if (nF == null)
				return 0;
			int nF_ = XmlConvert.ToInt32(nF.InnerText);

			ReadElement(n, "L", ref m_Layer);

			ReadElement(n, "M", ref m_Material);
			ReadElement(n, "RM", ref m_RearMaterial);

			XmlNode lt = n.SelectSingleNode("Light");
			if (lt != null)
			{
				if (m_LightSource == null)
                    m_LightSource = new Light(m_Scene);
				m_LightSource.Read(lt);
				m_LightSource.Changed = false;
			}

			XmlNode p = n.SelectSingleNode("P");
			if (p != null)
			{
				string[] tokens = p.InnerText.Split();
				// Whitespace splitting leaves an empty token after the trailing space Write emits.
				// For example, 4 points give 12 numbers plus 1 empty token = 13 tokens, and 13 / 3
				// = 4, so the extra token is ignored. The count is also capped at nV.
				int count = Math.Max(0, Math.Min(nV_, tokens.Length / 3));
				m_Points.Capacity = m_Points.Count + count;

				int i = 0, k = 0;
				while (i < count)
				{
					Vec3 v=new Vec3();
					v.x = XmlConvert.ToSingle(tokens[k + 0]);
					v.y = XmlConvert.ToSingle(tokens[k + 1]);
					v.z = XmlConvert.ToSingle(tokens[k + 2]);
					m_Points.Add(v);
					++i;
					k += 3;
				}
			}
			XmlNode nd = n.SelectSingleNode("N");
			if (nd != null)
			{
				string[] tokens = nd.InnerText.Split();
				// Normals are read up to the larger of the point count (existing points included)
				// and the whole triples present, capped at nV. Entries past the tokens, or that
				// fail to parse, fall into the catch and become (0,0,1). For example, nV = 4 with
				// an empty N element gives four (0,0,1) normals.
				int count = Math.Max(0, Math.Min(nV_, Math.Max(m_Points.Count, tokens.Length / 3)));
				m_Normals.Capacity = m_Normals.Count + count;

				int i = 0, k = 0;
				while (i < count)
				{
					Vec3 v = new Vec3();
                    try
                    {
                        v.x = XmlConvert.ToSingle(tokens[k + 0]);
                        v.y = XmlConvert.ToSingle(tokens[k + 1]);
                        v.z = XmlConvert.ToSingle(tokens[k + 2]);
                    }
                    catch
                    {
                        v = new Vec3(0f, 0f, 1f);
                    }
					m_Normals.Add(v);
					++i;
					k += 3;
				}
			}
			XmlNode f = n.SelectSingleNode("F");
			if (f != null)
			{
				string[] tokens = f.InnerText.Split();
				// Faces are parsed like points but capped at nF. Their indices are not compared
				// with the point count here.
				int count = Math.Max(0, Math.Min(nF_, tokens.Length / 3));
				m_Faces.Capacity = m_Faces.Count + count;

				int i = 0, k = 0;
				while (i < count)
				{
					IVec3 v=new IVec3();
					v.i0 = XmlConvert.ToInt32(tokens[k + 0]);
					v.i1 = XmlConvert.ToInt32(tokens[k + 1]);
					v.i2 = XmlConvert.ToInt32(tokens[k + 2]);
					m_Faces.Add(v);
					++i;
					k += 3;
				}
			}
			// Read into the existing slot 0 rather than appended, so the constructor's
			// StandardMapping must still be there.
			XmlNode sm = n.SelectSingleNode("StandardMapping");
			if (sm != null)
			{
				(m_Mapping[0] as StandardMapping).Read(sm);
			}
			// UV and UVQ mappings are read in document order, which is their list order.
			XmlNodeList um_list = n.SelectNodes("UVMapping|UVQMapping");
			// Each mapping is appended after those already present, so on a fresh mesh the first
			// one lands at index 1.
			foreach (XmlNode um_node in um_list)
			{
				if (um_node.Name == "UVMapping")
				{
					UVMapping uvMapping;
					AddMapping(out uvMapping);
					uvMapping.Read(um_node);
				}
				else
				{
					UVQMapping uvqMapping;
					AddMapping(out uvqMapping);
					uvqMapping.Read(um_node);
				}
			}

			XmlNodeList de_node = n.SelectNodes("Decal");
			foreach (XmlNode de in de_node)
			{
				var d = new Decal(m_Scene);
				d.Read(de);
				if (m_Decals == null)
					m_Decals = new SceneList<Decal>(1, m_Scene, WhatBits.Geometry);
				m_Decals.Add(d);
			}


			XmlNodeList gc_node = n.SelectNodes("Groundcover");
			// The list is created only when the first Groundcover element is met, so a mesh with
			// none keeps a null list.
			foreach (XmlNode gc_n in gc_node)
			{
				Groundcover g = new Groundcover(m_Scene);
				g.Read(gc_n);
				if (m_Groundcover == null)
                    m_Groundcover = new SceneList<Groundcover>(1, m_Scene, WhatBits.Geometry | WhatBits.Groundcover);
				m_Groundcover.Add(g);
			}

			UserData.Read(n, m_UserData);


			return 1;
		}
		public override int		Write(XmlWriter w)
		{
			base.Write(w);
			w.WriteElementString("nV", m_Points.Count.ToString());
			w.WriteElementString("nF", m_Faces.Count.ToString());
			if (Layer!=null)
				w.WriteElementString("L", Layer);
			if (Material != null)
				w.WriteElementString("M", Material);
			if (RearMaterial!=null)
				w.WriteElementString("RM", RearMaterial);
			if (m_LightSource != null)
			{
				w.WriteStartElement("Light");
				m_LightSource.Write(w);
				w.WriteEndElement();
			}

			// P and F are always written, even when empty. Each number triple ends with a space,
			// which Read's whole-triple division absorbs.
			w.WriteStartElement("P");
			
			foreach (var v in m_Points)
			{
				w.WriteString(XmlConvert.ToString(v.x) + " " + XmlConvert.ToString(v.y) + " " + XmlConvert.ToString(v.z)+ " " );
			}
			w.WriteEndElement();

			// N is left out when there are no normals; reading such output back gives a mesh with
			// no normals.
			if (m_Normals.Count > 0)
			{
				w.WriteStartElement("N");
				foreach (var v in m_Normals)
				{
					w.WriteString(XmlConvert.ToString(v.x) +" "+ XmlConvert.ToString(v.y) +" "+ XmlConvert.ToString(v.z)+ " " );
				}
				w.WriteEndElement();
			}

			w.WriteStartElement("F");
			foreach (var v in m_Faces)
			{
				w.WriteString(v.i0 + " " + v.i1 + " " + v.i2 + " ");
			}
			w.WriteEndElement();

			// Every mapping writes its own element, slot 0 included. Read matches them by the
			// names StandardMapping, UVMapping and UVQMapping.
			foreach (var v in m_Mapping)
            {
				v.Write(w);
            }
			if (m_Decals != null)
			{
				foreach(var v in m_Decals)
					v.Write(w);
			}

			if (m_Groundcover != null)
			{
				foreach (var g in m_Groundcover)
				{
					// Groundcover entries are wrapped in a Groundcover element here, which is the
					// node Read hands to Groundcover.Read.
					w.WriteStartElement("Groundcover");
					g.Write(w);
					w.WriteEndElement();
				}
			}

			UserData.Write(w, m_UserData);

			return 1;
		}

		string					m_Name;
		string					m_Material;
		string					m_RearMaterial;
		string					m_Layer;
		Light					m_LightSource;
		public SceneList<Decal>	m_Decals;
		public SceneList<Groundcover> m_Groundcover;
		public SceneList<Vec3>	m_Points;
		public SceneList<Vec3>	m_Normals;
		public SceneList<IVec3>	m_Faces;
		internal SceneList<Mapping2D>	m_Mapping;
        public Dictionary<string,string> m_UserData = new Dictionary<string,string>();
		public IntPtr pInternal;
	}
}
