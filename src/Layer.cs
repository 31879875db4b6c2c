/*
 * Defines a scene layer that carries a name, a material name and a visibility flag, plus a plain
 * record of legacy plant parameters. Each Layer setter takes the scene lock with Lock(0, 1), marks
 * the affected data dirty, changes the field and unlocks, so change tracking sees every edit.
 * Layer Read and Write hand the common elements to the SceneObject base first and then handle the
 * layer's own elements. LegacyPlantOrder maps fields one to one onto XML elements named after
 * them.
 */
using System.Xml;

namespace MivoVo
{
	public class Layer : SceneObject
	{
		#region Members
		string m_Name;
		string m_Material;
		bool m_Visible;
		public int m_Internal;
		#endregion


		#region Constructors
		public Layer(Scene s)
			: base(s)
		{
			// New layers start visible; name and material stay null until set or read.
			m_Visible = true;
		}
		#endregion

		#region SceneObject
		/// <summary>
		/// Defaults to the Layers bit, so a plain SetDirty() on a layer marks only layer data;
		/// everything else is done by the base.
		/// </summary>
		public override void SetDirty(WhatBits b = WhatBits.Layers, bool ChangedOnly = false)
		{
			base.SetDirty(b, ChangedOnly);
		}
		#endregion

		#region Properties

		public string Name
		{
			get
			{
				return m_Name;
			}
			set
			{
				// The dirty bits are set before the field changes, inside the lock, so a reader
				// that waits on the lock never sees the new name without the dirty mark.
				Lock(0, 1);
				SetDirty(WhatBits.Layers);
				m_Name = value;
				Unlock();
			}
		}

		public string Material
		{
			get
			{
				return m_Material;
			}
			set
			{
				Lock(0, 1);

				// Both materials are looked up while m_Material still holds the old name; a name
				// that is missing from scene.Materials leaves that side null and it counts as
				// neither displaced nor illuminant.
				Material oldm = null;
				Material newm = null;

				if (Material != null)
					m_Scene.Materials.TryGetValue(m_Material, out oldm);

				if (value != null)
					m_Scene.Materials.TryGetValue(value, out newm);

				// Check to see if we changed materials from a non-displaced or non-illuminant to a displaced or illuminant, if so we need to rebox.
				if ((oldm != null && oldm.IsDisplaced()) ||
					(newm != null && newm.IsDisplaced()) ||
					(oldm != null && oldm.HasIlluminant()) ||
					(newm != null && newm.HasIlluminant()))
					SetDirty(WhatBits.Triangles | WhatBits.Shapes | WhatBits.Rebox);
				else
					SetDirty(WhatBits.Layers);

				// Assigned only after the dirty bits are chosen, because the lookup above needs
				// the old name. For example, switching from a plain material to a displaced one
				// asks for triangles, shapes and rebox, not just Layers.
				m_Material = value;

				Unlock();
			}
		}

		public bool Visible
		{
			get
			{
				return m_Visible;
			}
			set
			{
				Lock(0, 1);
				// Showing or hiding a layer changes which geometry is rendered, so this always
				// asks for triangles, shapes and rebox, even when the new value equals the old
				// one.
				SetDirty(WhatBits.Triangles | WhatBits.Shapes | WhatBits.Rebox); // SetDirty for rebox
				m_Visible = value;
				Unlock();
			}
		}

		#endregion

		#region Read, Write

		/// <summary>
		/// Element order is base data, then M (the material name), Name and Visible, with Visible
		/// written by XmlConvert as true or false; the return value 1 means success.
		/// </summary>
		public override int Write(XmlWriter w)
		{
			base.Write(w);
			w.WriteElementString("M", this.Material);
			w.WriteElementString("Name", Name);
			w.WriteElementString("Visible", XmlConvert.ToString(Visible));
			return (1);
		}

		/// <summary>
		/// Reads the same element names that Write produces and fills the fields by reference; the
		/// result is 1 whatever the elements held.
		/// </summary>
		public override int Read(XmlNode n)
		{
			base.Read(n);
			SceneObject.ReadElement(n, "M", ref m_Material);
			SceneObject.ReadElement(n, "Name", ref m_Name);
			SceneObject.ReadElement(n, "Visible", ref m_Visible);
			return (1);
		}

		#endregion
	}

	/// <summary>
	/// Plain holder of legacy plant settings with no scene, lock or dirty tracking; nothing here
	/// checks the values.
	/// </summary>
	public class LegacyPlantOrder
	{
		public float m_a1, m_a2, m_r1, m_r2, m_e1, m_e2, m_b, m_h, m_p1, m_d0, m_d1, m_d2, m_ka1, m_c, m_ar, m_dr, m_p, m_ks, m_ks1, m_e0;
		public int m_nBranches, m_nSubSegs, m_nP, m_Flags;
		/// <summary>
		/// Each element is looked up by name and written into its field by reference; the method
		/// always returns 1.
		/// </summary>
		public int Read(XmlNode r)
		{
			SceneObject.ReadElement(r, "m_a1", ref m_a1);
			SceneObject.ReadElement(r, "m_a2", ref m_a2);
			SceneObject.ReadElement(r, "m_r1", ref m_r1);
			SceneObject.ReadElement(r, "m_r2", ref m_r2);
			SceneObject.ReadElement(r, "m_e1", ref m_e1);
			SceneObject.ReadElement(r, "m_b", ref m_b);
			SceneObject.ReadElement(r, "m_h", ref m_h);
			SceneObject.ReadElement(r, "m_p1", ref m_p1);
			SceneObject.ReadElement(r, "m_d0", ref m_d0);
			SceneObject.ReadElement(r, "m_d1", ref m_d1);
			SceneObject.ReadElement(r, "m_d2", ref m_d2);
			SceneObject.ReadElement(r, "m_ka1", ref m_ka1);
			SceneObject.ReadElement(r, "m_c", ref m_c);
			SceneObject.ReadElement(r, "m_ar", ref m_ar);
			SceneObject.ReadElement(r, "m_dr", ref m_dr);
			SceneObject.ReadElement(r, "m_p", ref m_p);
			SceneObject.ReadElement(r, "m_ks", ref m_ks);
			SceneObject.ReadElement(r, "m_ks1", ref m_ks1);
			SceneObject.ReadElement(r, "m_e0", ref m_e0);
			SceneObject.ReadElement(r, "m_nBranches", ref m_nBranches);
			SceneObject.ReadElement(r, "m_nSubSegs", ref m_nSubSegs);
			SceneObject.ReadElement(r, "m_nP", ref m_nP);
			SceneObject.ReadElement(r, "m_Flags", ref m_Flags);
			return (1);
		}
		/// <summary>
		/// Writes one element per field through XmlConvert, so numbers use invariant XML formatting
		/// that Read can parse back.
		/// </summary>
		public int Write(XmlWriter w)
		{
			w.WriteElementString("m_a1", XmlConvert.ToString(m_a1));
			w.WriteElementString("m_a2", XmlConvert.ToString(m_a2));
			w.WriteElementString("m_r1", XmlConvert.ToString(m_r1));
			w.WriteElementString("m_r2", XmlConvert.ToString(m_r2));
			w.WriteElementString("m_e1", XmlConvert.ToString(m_e1));
			w.WriteElementString("m_b", XmlConvert.ToString(m_b));
			w.WriteElementString("m_h", XmlConvert.ToString(m_h));
			w.WriteElementString("m_p1", XmlConvert.ToString(m_p1));
			w.WriteElementString("m_d0", XmlConvert.ToString(m_d0));
			w.WriteElementString("m_d1", XmlConvert.ToString(m_d1));
			w.WriteElementString("m_d2", XmlConvert.ToString(m_d2));
			w.WriteElementString("m_ka1", XmlConvert.ToString(m_ka1));
			w.WriteElementString("m_c", XmlConvert.ToString(m_c));
			w.WriteElementString("m_ar", XmlConvert.ToString(m_ar));
			w.WriteElementString("m_dr", XmlConvert.ToString(m_dr));
			w.WriteElementString("m_p", XmlConvert.ToString(m_p));
			w.WriteElementString("m_ks", XmlConvert.ToString(m_ks));
			w.WriteElementString("m_ks1", XmlConvert.ToString(m_ks1));
			w.WriteElementString("m_e0", XmlConvert.ToString(m_e0));
			w.WriteElementString("m_nBranches", XmlConvert.ToString(m_nBranches));
			w.WriteElementString("m_nSubSegs", XmlConvert.ToString(m_nSubSegs));
			w.WriteElementString("m_nP", XmlConvert.ToString(m_nP));
			w.WriteElementString("m_Flags", XmlConvert.ToString(m_Flags));
			return (1);
		}
	}
}
