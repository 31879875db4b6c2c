/*
 * Four probability and four size multipliers, one pair per season, blended by a fractional season
 * value and stored in XML as space-separated lists.
 */
using System;
using System.Xml;

namespace MivoVo {
    public class SeasonalProps  {
        public float[] _P = { 1, 1, 1, 1 };   // Probability vs season
        public float[] _S = { 1, 1, 1, 1 };  // Size multipler (0..1)

        #region Copying

        public void Copy(SeasonalProps old) {
            // The arrays are copied, so each object's _P and _S can be edited separately.
            this._P = (float[])old._P.Clone();
            this._S = (float[])old._S.Clone();
        }
        #endregion
        #region Eval at a seasonal level

        /// <summary>
        /// Clamps season to 0 through 3.99 and blends entry i toward the next, wrapping 3 to 0.
        /// Season 2.25 blends _P[2] and _P[3] by 0.25; season 3.5 blends _P[3] and _P[0] by 0.5.
        /// </summary>
        public float Probability(float season) {
            season = Math.Min(3.99f, Math.Max(0.0f, season));
            int i = (int)season;
            int t = (i + 1) % 4;
            float mu = season - i;
            return Utils.Lerp(_P[i], _P[t], mu);
        }
        public float Scale(float season) {
            season = Math.Min(3.99f, Math.Max(0.0f, season));
            int i = (int)season;
            int t = (i + 1) % 4;
            float mu = season - i;
            return Utils.Lerp(_S[i], _S[t], mu);
        }
        #endregion
        #region Write

        /// <summary>
        /// bLeaf only picks the wrapper element name. Each number is followed by a space.
        /// </summary>
        public int Write(XmlWriter w, bool bLeaf=true) {
            if (bLeaf) w.WriteStartElement("LeafSeasonProps");
            else w.WriteStartElement("BranchSeasonProps");
            w.WriteStartElement("P");
            foreach (float f in this._P) w.WriteString(XmlConvert.ToString(f) + " ");
            w.WriteEndElement();
            w.WriteStartElement("S");
            foreach (float f in this._S) w.WriteString(XmlConvert.ToString(f) + " ");
            w.WriteEndElement();
            w.WriteEndElement();
            return 1;
        }
        #endregion
        #region Read

        public int Read(XmlNode n) {
            XmlNode n1 = n.SelectSingleNode("P");
            if (n1 != null) {
                // Split with no arguments splits on whitespace, so the trailing space written by
                // Write yields an extra empty entry, hence the at-least-four check; only the first
                // four are used, and fewer leave the array unchanged.
                var s = n1.InnerText.Split();
                if (s.Length >= 4) {
                    for (int i = 0; i < 4; ++i)
                        _P[i] = XmlConvert.ToSingle(s[i]);
                }
            }
            n1 = n.SelectSingleNode("S");
            if (n1 != null) {
                var s = n1.InnerText.Split();
                if (s.Length >= 4) {
                    for (int i = 0; i < 4; ++i)
                        _S[i] = XmlConvert.ToSingle(s[i]);
                }
            }
            return 1;
        }
        #endregion
    }
}
