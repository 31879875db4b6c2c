/*
 * Draws random points on a mesh surface, with each triangle chosen in proportion to its area. Init
 * builds a running area table scaled to 0..1. GetFace binary-searches that table for a random
 * draw, and Sample picks uniform barycentric weights inside the chosen face to blend its positions
 * and normals. The mesh needs at least one face and a normal for every point.
 */
using System;
namespace MivoVo
{
	public class MeshSampler
	{
		float[] _CDF;

		public HQRandom hqRand;
		Mesh mesh;
		public float area;

		public MeshSampler(Mesh m, uint seed)
        { Init(m,seed); }
		float Area(Mesh m, IVec3 f)
		{
			Vec3 _P0 = m.m_Points[f[0]];
			Vec3 _P1 = m.m_Points[f[1]];
			Vec3 e2 = m.m_Points[f[2]] - _P1;
			var cp = Vec3.Cross(_P0 - _P1, e2); // crossproduct of e1*e2
			return cp.Length() * 0.5f;
		}

		public void Init(Mesh m, uint seed)
		{
			mesh = m;
			hqRand = new HQRandom(seed);

			int n = m.m_Faces.Count;
			_CDF = new float[n];
			area = 0.0f;
			for (int i = 0; i < n - 1; i++)
			{
				area += Area(m, m.m_Faces[i]);
				_CDF[i] = area;
			}
			area += Area(m, m.m_Faces[n - 1]);
			float inv_area = 1 / area;
			for (int i = 0; i < n - 1; i++)
				_CDF[i] *= inv_area;
			// The last entry is pushed just above 1 so rounding in the sum cannot leave a draw
			// past the table. For example, with areas 1 and 3 the table is [0.25, 1.00001], and r
			// = 0.3 selects face 1.
			_CDF[n - 1] = 1.00001f;
		}
		int GetFace(float r)
		{
			int n = _CDF.Length;
			var first = 0;
			int len = n - first - 1;

			while (first < len)
			{
				var middle = (first + len) >> 1;
				if (middle >= len) break;
				if (_CDF[middle] < r)
				{
					first = middle + 1;
				}
				else
					len = middle;
			}
			return Math.Max(0, Math.Min(n - 1, len));
		}
		public void Sample(out Vec3 _P, out Vec3 _N)
        {
			var f = mesh.m_Faces[GetFace(hqRand.Rand())];

			// Taking the square root keeps samples evenly spread over the triangle's area rather
			// than bunched at vertex 0.
			float r = (float)Math.Sqrt(hqRand.Rand());
			float b0 = 1.0f - r;
			float b1 = hqRand.Rand() * r;
			float b2 = 1.0f - b0 - b1;

			_P = mesh.m_Points[f[0]] * b0 + mesh.m_Points[f[1]] * b1 + mesh.m_Points[f[2]] * b2;
			_N = mesh.m_Normals[f[0]] * b0 + mesh.m_Normals[f[1]] * b1 + mesh.m_Normals[f[2]] * b2;
			_N = _N.Normalize();
		}
	}
}
