/*
 * Scatters plant instances over a mesh: Generate asks a MeshSampler seeded with Seed for positions
 * and normals, and builds a random rotation and scale for each instance. The Topiary and Density
 * setters call SetDirty with material and object-change bits, and Read and Write persist them
 * along with Seed and the definition names.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Drawing.Imaging;
using System.Drawing.Drawing2D;

namespace MivoVo
{
	public class Groundcover : SceneObject
	{
		public string DefName;
		public string LegacyDefName; // for backward compatibility
		private bool m_Topiary;
		private float m_Density;
		public int Seed;

		public Groundcover(Scene s) : base(s)
		{
			Density = 1.0f;
			// Write and Read save and restore Seed, so a reloaded object gives the sampler the
			// same seed.
			Seed = System.Environment.TickCount;
		}

		public override void SetDirty(WhatBits b = WhatBits.Materials | WhatBits.ObjectsChanged, bool ChangedOnly = false)
		{
			base.SetDirty(b, ChangedOnly);
		}

		public bool Topiary
		{
			get { return m_Topiary; }
			set { SetDirty(); m_Topiary = value; }
		}

		public float Density
		{
			get { return m_Density; }
			set { SetDirty(); m_Density = value; }
		}

		public List<Instance> Generate(Mesh m, PlantDef gcDef)
		{
			List<Instance>	instances = new List<Instance>();

			try
			{

			MeshSampler			sampler = new MeshSampler(m, (uint)Seed);

			// gcDef.GCDensity is the desired density in m2

				int	toMake = (int)(sampler.area * gcDef.GCDensity * Density);
				// toMake is area times definition density times Density, truncated; for example,
				// 10 m² × 5 × 0.5 gives 25 instances.
				for (int i=0; i<toMake; i++)
				{
					Vec3 p, n;
					sampler.Sample(out p, out n);
					Instance			inst = new Instance(null);
					Matrix				t = Matrix.Translation(p);
					float				rz = 2 * (float)Math.PI * gcDef.GCRotationPlusMinus * (sampler.hqRand.Rand() - 0.5f);
					Matrix				r;
					// Without Topiary an instance spins only about world Z; with it, the sampled
					// normal n is used instead.
					if (!Topiary)
					{ r = Matrix.Rotation(new Vec3(0, 0, 1), rz); }
					else
					{ r = Matrix.Rotation(n, rz) * Matrix.Rotation(n); }
					// The scale is centred on 1: a draw 0.25 above the middle with
					// GCScalePlusMinus 0.2 gives 1 + 0.2·2·0.25 = 1.1.
					float				s = sampler.hqRand.Rand() - 0.5f;
					s = 1.0f + gcDef.GCScalePlusMinus * 2.0f * s;
					Matrix				ss = Matrix.Scaling(new Vec3(s));

					inst.m_Transform = t * r * ss;
					instances.Add(inst);
				}

			return instances;

			}
			catch {}
			// An exception returns the instances made so far.
			return instances;
		}

		public override int Read(XmlNode r)
		{
			base.Read(r);

			ReadElement(r, "LegacyDefName", ref LegacyDefName);
			ReadElement(r, "DefName", ref DefName);
			ReadElement(r, "Topiary", ref m_Topiary);
			ReadElement(r, "Density", ref m_Density);
			ReadElement(r, "Seed", ref Seed);

			return 1;
		}

		public override int Write(XmlWriter w)
		{
			base.Write(w);

			w.WriteElementString("LegacyDefName", LegacyDefName);	// for backward compatibility
			w.WriteElementString("DefName", DefName);
			w.WriteElementString("Topiary", XmlConvert.ToString(Topiary));
			w.WriteElementString("Density", XmlConvert.ToString(Density));
			w.WriteElementString("Seed", XmlConvert.ToString(Seed));

			return 1;
		}
	}
}
