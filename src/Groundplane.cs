/*
 * Keeps one hidden square mesh named "$GP-000" in a scene and edits it as a flat ground plane. The
 * constructor reuses that mesh if the scene already has it; otherwise it builds one and registers
 * it. SetHeightAndExtent rebuilds its four corners and two triangles. Extent and Height are read
 * back from those corners, and Read and Write move them, Enabled and Material through XML.
 */
using System.Xml;
namespace MivoVo
{
	public class Groundplane
	{
		public Groundplane(Scene s)
        {
			// An existing mesh is kept as it is, points and visibility included. Only a missing
			// one is built, hidden, with height 0 and extent 50, so its corners run from
			// (-50,-50,0) to (50,50,0). With a null scene the mesh gets a throwaway Scene and is
			// not registered anywhere.
			if (s == null || !s.Meshes.TryGetValue("$GP-000", out m))
			{
				m = new Mesh(s ?? new Scene());
				m.Name = "$GP-000";
				m.Visible = false;
				SetHeightAndExtent(0.0f, 50.0f);
				s?.Meshes.Add(m.Name, m);
			}
		}
		public Mesh Mesh() { return m; }

		public void SetHeightAndExtent(float Height, float Extent)
		{
			Vec3 _O = new Vec3(0.0f, 0.0f, Height);
			Vec3 _A = new Vec3(_O.x - Extent, _O.y - Extent, _O.z);
			Vec3 _B = new Vec3(_O.x + Extent, _O.y - Extent, _O.z);
			Vec3 _C = new Vec3(_O.x + Extent, _O.y + Extent, _O.z);
			Vec3 _D = new Vec3(_O.x - Extent, _O.y + Extent, _O.z);
			m.m_Points.Clear();
			m.m_Points.Add(_A); m.m_Points.Add(_B); m.m_Points.Add(_C); m.m_Points.Add(_D);
			m.m_Faces.Clear();
			m.m_Faces.Add(new IVec3(0, 1, 2)); m.m_Faces.Add(new IVec3(0, 2, 3));
		}
		
		public bool Enabled
		{
			get { return Mesh().Visible; }
			set { Mesh().Visible = value; }
		}
		public float Extent
		{ 
			// Corner 1 is (Extent, -Extent, Height) because the centre sits at x = y = 0. Its x is
			// therefore the extent and its z the height. Any point count other than four reports
			// 0.
			get => m.m_Points.Count != 4 ? 0f : m.m_Points[1].x;
        }
		public float Height
        {
            get => m.m_Points.Count != 4 ? 0f : m.m_Points[1].z;
		}
		public string Material
        {
			get => m.Material;
        }
		public int Read(XmlNode n)
		{
			// Returns 1 when every step succeeds and 0 if any step throws. Values set before the
			// throw stay applied.
			try
			{
				bool b = false;
				SceneObject.ReadElement(n, "Enabled", ref b);
				Enabled = b;
				float Height=0f, Extent=0f;
				SceneObject.ReadElement(n, "Height", ref Height);
				SceneObject.ReadElement(n, "Extent", ref Extent);
				SetHeightAndExtent(Height, Extent);

				string mat = "";
				SceneObject.ReadElement(n, "Material", ref mat);
				m.Material = mat;
				return 1;
			}
			catch { }
			return 0;
		}
		public int Write(XmlWriter w)
		{
			try
			{
				w.WriteStartElement("Groundplane");
				w.WriteElementString("Enabled", XmlConvert.ToString(Enabled));
				w.WriteElementString("Height", XmlConvert.ToString(Height));
				w.WriteElementString("Extent", XmlConvert.ToString(Extent));
				w.WriteElementString("Material", Material);
				w.WriteEndElement();
				return 1;
			}
			catch { }
			return 0;
		}
		Mesh m;
	}
}
