/*
 * A 4×4 float matrix stored as sixteen public fields named m_rc, for row r and column c, with
 * static builders for identity, rotation, translation and scaling, a product operator, and XML
 * text read/write. Translation puts its offsets in the last column, so the matrices act on column
 * vectors and a*b applies b first. fromColumnMajorArray reads column by column, while
 * ToFloatArray, Read and Write use row-major order, and Transpose relies on the two orders
 * differing. Read accepts the 12-value text that Write produces by default as well as the full
 * 16-value form.
 */
using System;
using System.Linq;
using System.Xml;

namespace MivoVo
{
    public struct Matrix
    {
        public float m_00, m_01, m_02, m_03;
        public float m_10, m_11, m_12, m_13;
        public float m_20, m_21, m_22, m_23;
        public float m_30, m_31, m_32, m_33;
        /// <summary>
        /// Fills this matrix from 16 doubles listed column by column (_D[4] becomes m_01),
        /// narrowing each to float; _D needs at least 16 entries. Returns a copy of the updated
        /// struct.
        /// </summary>
        public Matrix fromColumnMajorArray(double[] _D)
        {
            int _n = 0;

            m_00 = (float)_D[_n++];
            m_10 = (float)_D[_n++];
            m_20 = (float)_D[_n++];
            m_30 = (float)_D[_n++];

            m_01 = (float)_D[_n++];
            m_11 = (float)_D[_n++];
            m_21 = (float)_D[_n++];
            m_31 = (float)_D[_n++];
            
            m_02 = (float)_D[_n++];
            m_12 = (float)_D[_n++];
            m_22 = (float)_D[_n++];
            m_32 = (float)_D[_n++];

            m_03 = (float)_D[_n++];
            m_13 = (float)_D[_n++];
            m_23 = (float)_D[_n++];
            m_33 = (float)_D[_n];

            return this;
        }
        /// <summary>
        /// Writes the fields row by row into _F[0..15], e.g. m_03 goes to _F[3]; _F must hold at
        /// least 16 entries.
        /// </summary>
        public void ToFloatArray(float[] _F)
        {
            int _n = 0;
            _F[_n++] = m_00;
            _F[_n++] = m_01;
            _F[_n++] = m_02;
            _F[_n++] = m_03;

            _F[_n++] = m_10;
            _F[_n++] = m_11;
            _F[_n++] = m_12;
            _F[_n++] = m_13;

            _F[_n++] = m_20;
            _F[_n++] = m_21;
            _F[_n++] = m_22;
            _F[_n++] = m_23;

            _F[_n++] = m_30;
            _F[_n++] = m_31;
            _F[_n++] = m_32;
            _F[_n] = m_33;
        }
        /// <summary>
        /// Transposes in place by dumping row-major and reloading column-major: _M[1] holds the old
        /// m_01 and is stored into m_10. The temporary array is needed because fields are
        /// overwritten as they are read back.
        /// </summary>
        public void Transpose()
        {
            float[] _M = new float[16];

            ToFloatArray(_M);

            int _n = 0;
            m_00 = _M[_n++];
            m_10 = _M[_n++];
            m_20 = _M[_n++];
            m_30 = _M[_n++];
                      
            m_01 = _M[_n++];
            m_11 = _M[_n++];
            m_21 = _M[_n++];
            m_31 = _M[_n++];
                      
            m_02 = _M[_n++];
            m_12 = _M[_n++];
            m_22 = _M[_n++];
            m_32 = _M[_n++];
                      
            m_03 = _M[_n++];
            m_13 = _M[_n++];
            m_23 = _M[_n++];
            m_33 = _M[_n];
        }
        public static Matrix Identity
        {
            get
            {
                // Every field not set here is 0 by struct default.
                return new Matrix() { m_00 = 1, m_11 = 1, m_22 = 1, m_33 = 1 };
            }
        }
        /// <summary>
        /// Axis-angle rotation by theta radians about _A, which must be unit length for the result
        /// to be a pure rotation. Example: _A = (0,0,1), theta = π/2 gives c = 0, C = 1, s = 1, so
        /// m_01 = -1, m_10 = 1 and m_00 = m_11 = 0, turning column vector (1,0,0) into (0,1,0).
        /// </summary>
        public static Matrix Rotation(Vec3 _A, float theta)
        {
            Matrix _R = Identity;
            float c = (float)System.Math.Cos(theta);
            float C = 1 - c;
            float s = (float)System.Math.Sin(theta);

            _R.m_00 = C * _A[0] * _A[0] + c;
            _R.m_01 = C * _A[0] * _A[1] - s * _A[2];
            _R.m_02 = C * _A[0] * _A[2] + s * _A[1];

            _R.m_10 = C * _A[0] * _A[1] + s * _A[2];
            _R.m_11 = C * _A[1] * _A[1] + c;
            _R.m_12 = C * _A[1] * _A[2] - s * _A[0];

            _R.m_20 = C * _A[0] * _A[2] - s * _A[1];
            _R.m_21 = C * _A[1] * _A[2] + s * _A[0];
            _R.m_22 = C * _A[2] * _A[2] + c;

            _R.m_03 = _R.m_13 = _R.m_23 = 0;

            return _R;
        }
        /// <summary>
        /// Returns a rotation matrix whose columns are X = _X, Y = _Y, Z = _Z
        /// </summary>
        /// <returns> 
        /// <![CDATA[
        /// | x0 y0 z0 |
        /// | x1 y1 z1 |
        /// | x2 y2 z2 |
        /// ]]>
        /// </returns>
        public static Matrix Rotation(Vec3 _Z, Vec3 _X, Vec3 _Y)
        {
            // Arguments arrive as Z, X, Y but are stored as columns X, Y, Z; the vectors are used
            // as given, neither normalized nor orthogonalized, and the remaining entries keep
            // Identity's values.
            Matrix _R = Identity;

            _R.m_00 = _X[0];
            _R.m_10 = _X[1];
            _R.m_20 = _X[2];

            _R.m_01 = _Y[0];
            _R.m_11 = _Y[1];
            _R.m_21 = _Y[2];

            _R.m_02 = _Z[0];
            _R.m_12 = _Z[1];
            _R.m_22 = _Z[2];
            return _R;
        }
        /// <summary>
        /// Returns a rotation matrix where Z = _Z, X = _X, Y = Cross(Z, X)
        /// </summary>
        /// <returns>
        /// <![CDATA[
        /// | x0 y0 z0 |
        /// | x1 y1 z1 |
        /// | x2 y2 z2 |
        /// ]]>
        /// </returns>
        public static Matrix Rotation(Vec3 _Z, Vec3 _X)
        {
            // Z × X gives Y for a right-handed frame, so orthonormal Z and X yield a proper
            // rotation.
            Vec3 _Y = Vec3.Cross(_Z, _X);
            return Rotation(_Z, _X, _Y);
        }
        /// <summary>
        /// Returns a rotation matrix where Z = _Z and X, Y are arbitrary axes chosen for it
        /// </summary>
        /// <returns>
        /// <![CDATA[
        /// | x0 y0 z0 |
        /// | x1 y1 z1 |
        /// | x2 y2 z2 |
        /// ]]>
        /// </returns>
        public static Matrix Rotation(Vec3 _Z)
        {
            Vec3 _X = new Vec3(0);
            Vec3 _Y = new Vec3(0);
            // ArbAxes fills _X and _Y from _Z; both start as zero vectors and are passed by ref.
            Utils.ArbAxes(_Z, ref _X, ref _Y, 0.0001f);
            return Rotation(_Z, _X, _Y);
        }
        /// <summary>
        /// Returns a translation matrix
        /// </summary>
        /// <returns>
        /// <![CDATA[
        /// | 1 0 0 x |
        /// | 0 1 0 y |
        /// | 0 0 1 z |
        /// | 0 0 0 1 |
        /// ]]>
        /// </returns>
        public static Matrix Translation(Vec3 _T)
        {
            Matrix m = Identity;
            m.m_03 = _T[0];
            m.m_13 = _T[1];
            m.m_23 = _T[2];
            return m;
        }
        /// <summary>
        /// Returns a scaling matrix
        /// </summary>
        public static Matrix Scaling(Vec3 _S)
        {
            Matrix m = Identity;
            m.m_00 = _S[0];
            m.m_11 = _S[1];
            m.m_22 = _S[2];
            return m;
        }
        public static Matrix operator *(Matrix a, Matrix b)
        {
            // Row-by-column product: entry rc is row r of a dotted with column c of b. For a
            // column vector v, (a * b) v equals a (b v).
            return new Matrix
            {
                m_00 = a.m_00 * b.m_00 + a.m_01 * b.m_10 + a.m_02 * b.m_20 + a.m_03 * b.m_30,
                m_01 = a.m_00 * b.m_01 + a.m_01 * b.m_11 + a.m_02 * b.m_21 + a.m_03 * b.m_31,
                m_02 = a.m_00 * b.m_02 + a.m_01 * b.m_12 + a.m_02 * b.m_22 + a.m_03 * b.m_32,
                m_03 = a.m_00 * b.m_03 + a.m_01 * b.m_13 + a.m_02 * b.m_23 + a.m_03 * b.m_33,
                m_10 = a.m_10 * b.m_00 + a.m_11 * b.m_10 + a.m_12 * b.m_20 + a.m_13 * b.m_30,
                m_11 = a.m_10 * b.m_01 + a.m_11 * b.m_11 + a.m_12 * b.m_21 + a.m_13 * b.m_31,
                m_12 = a.m_10 * b.m_02 + a.m_11 * b.m_12 + a.m_12 * b.m_22 + a.m_13 * b.m_32,
                m_13 = a.m_10 * b.m_03 + a.m_11 * b.m_13 + a.m_12 * b.m_23 + a.m_13 * b.m_33,
                m_20 = a.m_20 * b.m_00 + a.m_21 * b.m_10 + a.m_22 * b.m_20 + a.m_23 * b.m_30,
                m_21 = a.m_20 * b.m_01 + a.m_21 * b.m_11 + a.m_22 * b.m_21 + a.m_23 * b.m_31,
                m_22 = a.m_20 * b.m_02 + a.m_21 * b.m_12 + a.m_22 * b.m_22 + a.m_23 * b.m_32,
                m_23 = a.m_20 * b.m_03 + a.m_21 * b.m_13 + a.m_22 * b.m_23 + a.m_23 * b.m_33,
                m_30 = a.m_30 * b.m_00 + a.m_31 * b.m_10 + a.m_32 * b.m_20 + a.m_33 * b.m_30,
                m_31 = a.m_30 * b.m_01 + a.m_31 * b.m_11 + a.m_32 * b.m_21 + a.m_33 * b.m_31,
                m_32 = a.m_30 * b.m_02 + a.m_31 * b.m_12 + a.m_32 * b.m_22 + a.m_33 * b.m_32,
                m_33 = a.m_30 * b.m_03 + a.m_31 * b.m_13 + a.m_32 * b.m_23 + a.m_33 * b.m_33
            };
        }
        public int Read(XmlNode n)
        {
            // Tokens are whitespace-separated and in row-major order, the order Write uses.
            string[] em = n.InnerText.Split();
            // Fewer than 12 tokens returns 0 with every field untouched.
            if (em.Count() < 12) return 0;

            try
            {
                int eN = 0;
                m_00 = XmlConvert.ToSingle(em[eN++]); m_01 = XmlConvert.ToSingle(em[eN++]); m_02 = XmlConvert.ToSingle(em[eN++]); m_03 = XmlConvert.ToSingle(em[eN++]);
                m_10 = XmlConvert.ToSingle(em[eN++]); m_11 = XmlConvert.ToSingle(em[eN++]); m_12 = XmlConvert.ToSingle(em[eN++]); m_13 = XmlConvert.ToSingle(em[eN++]);
                m_20 = XmlConvert.ToSingle(em[eN++]); m_21 = XmlConvert.ToSingle(em[eN++]); m_22 = XmlConvert.ToSingle(em[eN++]); m_23 = XmlConvert.ToSingle(em[eN++]);
                // With 12 to 15 tokens only the top three rows are read and the bottom row keeps
                // its previous values, e.g. 0 0 0 1 if this started as Identity; tokens beyond the
                // sixteenth are ignored.
                if (em.Count() < 16) return 1;
                m_30 = XmlConvert.ToSingle(em[eN++]); m_31 = XmlConvert.ToSingle(em[eN++]); m_32 = XmlConvert.ToSingle(em[eN++]); m_33 = XmlConvert.ToSingle(em[eN]);
            }
            catch
            {
                // A token that does not parse returns 0, but fields assigned before it keep their
                // new values.
                return 0;
            }
            return 1;
        }
        /// <summary>
        /// Row-major and single-space-separated; by default the bottom row is omitted and only 12
        /// values are written, which Read accepts.
        /// </summary>
        public int Write(XmlWriter w, bool bWriteFourthRow = false)
        {
            if (bWriteFourthRow)
                w.WriteString(XmlConvert.ToString(m_00) + " "
                            + XmlConvert.ToString(m_01) + " "
                            + XmlConvert.ToString(m_02) + " "
                            + XmlConvert.ToString(m_03) + " "
                            + XmlConvert.ToString(m_10) + " "
                            + XmlConvert.ToString(m_11) + " "
                            + XmlConvert.ToString(m_12) + " "
                            + XmlConvert.ToString(m_13) + " "
                            + XmlConvert.ToString(m_20) + " "
                            + XmlConvert.ToString(m_21) + " "
                            + XmlConvert.ToString(m_22) + " "
                            + XmlConvert.ToString(m_23) + " "
                            + XmlConvert.ToString(m_30) + " "
                            + XmlConvert.ToString(m_31) + " "
                            + XmlConvert.ToString(m_32) + " "
                            + XmlConvert.ToString(m_33)
                    );
            else
                w.WriteString(XmlConvert.ToString(m_00) + " "
                            + XmlConvert.ToString(m_01) + " "
                            + XmlConvert.ToString(m_02) + " "
                            + XmlConvert.ToString(m_03) + " "
                            + XmlConvert.ToString(m_10) + " "
                            + XmlConvert.ToString(m_11) + " "
                            + XmlConvert.ToString(m_12) + " "
                            + XmlConvert.ToString(m_13) + " "
                            + XmlConvert.ToString(m_20) + " "
                            + XmlConvert.ToString(m_21) + " "
                            + XmlConvert.ToString(m_22) + " "
                            + XmlConvert.ToString(m_23)
                    );
            // Always returns 1, whichever form was written.
            return 1;
        }
    }
}
