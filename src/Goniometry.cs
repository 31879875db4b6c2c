/*
 * Stores a light's intensity distribution as a grid over horizontal and vertical angles, and
 * answers queries by folding a direction through the grid's symmetry and then interpolating
 * bilinearly. LoadIes parses an IES text file into the grid, detects the symmetry, converts the
 * angles to radians and only then integrates Sample over the sphere to get total output. Read and
 * Write keep the same data in XML with angles in radians, and the string helpers wrap them in a
 * Goniometry element.
 */
using System;
using System.Linq;
using System.Text;
using System.Xml;
using System.IO;

namespace MivoVo
{
	public class Goniometry : SceneObject
	{
		public string Name;
		public enum Symmetry
		{
			None,
			Constant,
			Quadrant,
			About0,
			About90,
		}

		public Symmetry symmetry;
		public float[] vAngles;	// vertical
		public float[] hAngles;	// horizontal
		public float[][]	Values;	// [h][v]

		/// <summary>
		/// LoadIes sets this to the peak of Values after the file's multiplier, and sets lumens to
		/// the sphere integral from GetOutput.
		/// </summary>
		public float candelas;
		public float lumens;

		internal System.IntPtr	m_pInternal;
		internal int	m_Internal;

		public Goniometry(Scene s) : base(s) { }

		public override void SetDirty(WhatBits b = WhatBits.Lights, bool ChangedOnly = false)
		{
			base.SetDirty(b, ChangedOnly);
		}

		/// <summary>
		/// Returns false when there is no TILT= line, when the photometric type is not 1, when an
		/// array is short or malformed, or on any exception.
		/// </summary>
		public bool LoadIes(string FileName)
		{
			try {
				var lines = File.ReadAllLines(FileName);

				int index = 0;
				for (; index < lines.Length; index++)
				{
					if (lines[index].Length > 5 && lines[index].Substring(0, 5) == "TILT=")
						break;
				}
				if (index == lines.Length)
					return false;

				// This counts line gives the multiplier in token 2, the vertical count in token 3,
				// the horizontal count in token 4 and the photometric type in token 5.
				string[] header = lines[++index].Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
				int photometricType = Convert.ToInt32(header[5]);
				if (photometricType != 1)
					return false;

				float multiplier = Convert.ToSingle(header[2]);
				vAngles = new float[Convert.ToInt32(header[3])];
				hAngles = new float[Convert.ToInt32(header[4])];
				Values = new float[hAngles.Length][];
				for (int i = 0; i < hAngles.Length; i++)
				{
					Values[i] = new float[vAngles.Length];
				}
				// Skips the counts line and the line after it, so index lands on the first
				// vertical angle.
				index += 2;
				if (!LoadIesArray(ref index, lines, vAngles, 1.0f))
					return false;
				if (!LoadIesArray(ref index, lines, hAngles, 1.0f))
					return false;

				// The angles are tested while still in degrees, so the radian conversion must come
				// after: 0..90 gives Quadrant, 90..270 gives About90 and a single angle gives
				// Constant.
				if (hAngles.Length == 1)
					symmetry = Symmetry.Constant;
				else if (hAngles[0] == 90 && hAngles[hAngles.Length - 1] == 270)
					symmetry = Symmetry.About90;
				else if (hAngles[hAngles.Length - 1] == 90)
					symmetry = Symmetry.Quadrant;
				else if (hAngles[hAngles.Length - 1] == 180)
					symmetry = Symmetry.About0;
				else
					symmetry = Symmetry.None;

				for (int i = 0; i < hAngles.Length; i++)
				{ hAngles[i] = Utils.Radians(hAngles[i]); }
				for (int i = 0; i < vAngles.Length; i++)
				{ vAngles[i] = Utils.Radians(vAngles[i]); }

				float	vmax = 0.0f;
				for (int i = 0; i < Values.Length; i++)
				{
					if (!LoadIesArray(ref index, lines, Values[i], multiplier))
						return false;
					for (int j = 0; j < Values[i].Length; j++)
					{ vmax = Math.Max(Values[i][j], vmax); }
				}

				// vmax already includes the multiplier, so it is the peak intensity itself.
				candelas = vmax;
				// Must run after the angles are converted, since GetOutput samples in radians.
				lumens = GetOutput();

				SetDirty(WhatBits.Lights, false);

				return true;
			}
			catch
			{
			}

			return false;
		}

		/// <summary>
		/// Fills _A from space-separated tokens across as many lines as needed, skipping the empty
		/// tokens left by repeated spaces. Whole lines are consumed, so extra tokens on the last
		/// line overflow _A and return false, as running out of lines does.
		/// </summary>
		static bool LoadIesArray(ref int index, string[] lines, float[] _A, float m = 1.0f)
		{
			try
			{
				int	i = 0;
				while (i < _A.Length)
				{
					var split = lines[index++].Split(new char[] { ' ' });
					for (int j = 0; j < split.Length; j++)
					{
						if (split[j] != "")
							_A[i++] = Convert.ToSingle(split[j]) * m;
					}
				}
				return true;
			}
			catch {}

			return false;
		}

		public float Sample(float Horz, float Vert)
		{
			try
			{
				// Wrap into [0, 2pi) first, then fold by the symmetry onto the range the data covers.
				Horz = (float)(Horz % (2 * Math.PI));
				if (Horz < 0)
					Horz += 2 * (float)Math.PI;
				// For Quadrant, 200° becomes 160° and then 20°. For About90, 45° becomes 135° and
				// 300° becomes 240°, which keeps the angle in 90..270.
				switch (symmetry)
				{
					case Symmetry.Constant: Horz = 0; break;
					case Symmetry.Quadrant:
						if (Horz > Math.PI)
							Horz = 2 * (float)Math.PI - Horz;
						if (Horz > Math.PI / 2)
							Horz = (float)Math.PI - Horz;
						break;
					case Symmetry.About0:
						if (Horz > Math.PI)
							Horz = 2 * (float)Math.PI - Horz;
						break;
					case Symmetry.About90:
						if (Horz < Math.PI / 2)
							Horz = (float)Math.PI - Horz;
						if (Horz > 3 * Math.PI / 2)
							Horz = 3 * (float)Math.PI - Horz;
						break;
				}

				int i0 = 0;
				int j0 = 0;
				float fi = 0.0f;
				float fj = 0.0f;
				Vert = Math.Abs(Vert);
				// Directions outside the measured vertical range give 0.
				if (Vert < vAngles[0])
					return 0;
				if (Vert > vAngles[vAngles.Length - 1])
					return 0;
				// For example, angles 0, 10 and 20° with Vert 15° give i0=1 and fi=0.5. A single
				// angle skips the loop, and i0=0 with fi=0 selects it.
				for (int i = 0; i < vAngles.Length - 1; i++)
				{
					if (Vert >= vAngles[i] && Vert <= vAngles[i + 1])
					{
						i0 = i;
						fi = (Vert - vAngles[i]) / (vAngles[i + 1] - vAngles[i]);
						break;
					}
				}
				// Horizontal angles outside the data range clamp to an end column with fj=0,
				// unlike the vertical test, which returns 0.
				if (Horz <= hAngles[0])
				{
					j0 = 0;
					fj = 0.0f;
				}
				else if (Horz >= hAngles[hAngles.Length - 1])
				{
					j0 = hAngles.Length - 1;
					fj = 0.0f;
				}
				else for (int j = 0; j < hAngles.Length - 1; j++)
				{
					if (Horz >= hAngles[j] && Horz <= hAngles[j + 1])
					{
						j0 = j;
						fj = (Horz - hAngles[j]) / (hAngles[j + 1] - hAngles[j]);
						break;
					}
				}

				// The fj=0 path keeps j0+1 from indexing past the last column; LerpVertical's
				// vFract=0 path does the same for a single row.
				if (fj == 0.0f)
				{ return LerpVertical(j0, i0, fi); }

				return LerpVertical(j0, i0, fi) * (1.0f - fj) + LerpVertical(j0 + 1, i0, fi) * fj;
			}
			catch {}

			return 0;
		}

		private float LerpVertical(int h, int v, float vFract)
		{
			if (vFract == 0)
				return Values[h][v];
			return Values[h][v] * (1.0f - vFract) + Values[h][v + 1] * vFract;
		}

		/// <summary>
		/// Takes a midpoint sum of intensity times sin(polar angle) on a 256 by 512 grid with steps
		/// of pi/256, with the polar angle va+pi/2 spanning 0..pi. A uniform 100 cd distribution
		/// gives about 100·4π ≈ 1257.
		/// </summary>
		private float GetOutput()
		{
			double step0 = Math.PI / 256;
			double step = step0 * step0;
			double stepV = step0 * 0.5d;
			double sum = 0;
			double va = stepV - Math.PI / 2;

			for (int i = 0; i < 256; i++)
			{
				double ha = stepV;
				for (int j = 0; j < 512; j++)
				{
					double fhorz = ha >= Math.PI ? ha - 2 * Math.PI : ha;
					double _sin = Math.Sin(va + Math.PI / 2);
					float c = Sample((float)fhorz, (float)(va + Math.PI / 2));
					sum += c * _sin * step;
					ha += step0;
				}

				va += step0;
			}

			return (float)sum;
		}

		/// <summary>
		/// v is scaled by pi to a vertical angle, and the nu azimuths run from 0 to just under 2pi;
		/// for example, nu=4 gives 0, pi/2, pi and 3pi/2.
		/// </summary>
		public float[] GetScanline(float v, int nu)
		{
			float[]	scan = new float[nu];
			double fv = v * Math.PI;
			for (int i = 0; i < nu; i++)
			{
				double fu = (double)i / (double)nu * Math.PI * 2;	// from 0 to 2pi
				scan[i] = Sample((float)fu, (float)fv);
			}
			return scan;
		}

		/// <summary>
		/// The counts are read first to size the arrays, and Values is flat with [i][j] at i*nV+j,
		/// matching Write. A missing H, V or Values element leaves zeros, and any parse failure
		/// returns 0.
		/// </summary>
		public override int Read(XmlNode r)
		{
			try
			{
				base.Read(r);
				ReadElement(r, "Name", ref Name);
				int nH = 0;
				ReadElement(r, "nH", ref nH);
				int nV = 0;
				ReadElement(r, "nV", ref nV);

				hAngles = new float[nH];
				vAngles = new float[nV];
				Values = new float[nH][];
				for (int i = 0; i < nH; i++)
				{
					Values[i] = new float[nV];
				}

				XmlNode s = r.SelectSingleNode("H");
				if (s != null)
				{
					// An empty separator array splits on whitespace, and the trailing empty token
					// from Write's final space lies past nH, so it is never read.
					string[] lines = s.InnerText.Split(new char[0]);
					for (int i = 0; i < nH; i++)
					{
						hAngles[i] = XmlConvert.ToSingle(lines[i]);
					}
				}
				s = r.SelectSingleNode("V");
				if (s != null)
				{
					string[] lines = s.InnerText.Split(new char[0]);
					for (int i = 0; i < nV; i++)
					{
						vAngles[i] = XmlConvert.ToSingle(lines[i]);
					}
				}
				s = r.SelectSingleNode("Values");
				if (s != null)
				{
					string[] lines = s.InnerText.Split(new char[0]);
					for (int i = 0; i < nH; i++)
					{
						for (int j = 0; j < nV; j++)
						{
							Values[i][j] = XmlConvert.ToSingle(lines[i * nV + j]);
						}
					}
				}

				ReadElement(r, "Symmetry", ref symmetry);
				ReadElement(r, "Output", ref lumens);
				ReadElement(r, "Intensity", ref candelas);

				return 1;
			}
			catch { }
			return 0;
		}

		public override int Write(XmlWriter w)
		{
			base.Write(w);

			w.WriteElementString("Name", Name);

			w.WriteElementString("nH", XmlConvert.ToString(hAngles.Length));
			w.WriteElementString("nV", XmlConvert.ToString(vAngles.Length));

			w.WriteStartElement("H");
			foreach (var h in hAngles)
			{ w.WriteString(XmlConvert.ToString(h) + " "); }
			w.WriteEndElement();

			w.WriteStartElement("V");
			foreach (var v in vAngles)
			{ w.WriteString(XmlConvert.ToString(v) + " "); }
			w.WriteEndElement();

			w.WriteStartElement("Values");
			foreach (var x in Values)
			{
				foreach (var y in x)
				{ w.WriteString(XmlConvert.ToString(y) + " "); }
			}
			w.WriteEndElement();

			w.WriteElementString("Symmetry", symmetry.ToString());

			w.WriteElementString("Output", XmlConvert.ToString(lumens));
			w.WriteElementString("Intensity", XmlConvert.ToString(candelas));

			return 1;
		}

		/// <summary>
		/// Expects a Goniometry root element; returns null if the XML or its content cannot be parsed.
		/// </summary>
		public static Goniometry CreateFromString(string s, Scene sc)
		{
			try
			{
				XmlDocument d = new XmlDocument();
				d.LoadXml(s);
				XmlNode r = d.SelectSingleNode("Goniometry");
				Goniometry n = new Goniometry(sc);
				if (n.Read(r) == 0)
					return null;
				return n;
			}
			catch {}
			return null;
		}

		/// <summary>
		/// The root name and Id attribute match what CreateFromString selects; returns null if
		/// writing throws.
		/// </summary>
		public string WriteToString()
		{
			try
			{
				StringBuilder s = new StringBuilder();
				using (var w = System.Xml.XmlWriter.Create(s))
				{
					w.WriteStartElement("Goniometry");
					w.WriteAttributeString("Id", Name);
					Write(w);
					w.WriteEndElement();
				}
				return s.ToString();
			}
			catch { return null; }
		}
	}
}
