/*
 * Base for scene contents: it keeps weak links to its Scene and to an owning object, carries a
 * source string, a user ID and a changed flag, and reads and writes these as child XML elements.
 * SetDirty pushes change bits into the scene and, while the scene records object changes and is
 * not being created, flags this object and its live owner as changed. Lock and TryLockObject wrap
 * a per-object spin lock. The static ReadElement overloads parse named child elements and leave
 * the target untouched, returning false, when the element is missing.
 */
using System;
using System.Xml;

namespace MivoVo
{
    /// <summary>
    /// base class for stuff that will be in a scene, geometry, lights, etc.
    /// </summary>
    public class SceneObject
    {
        SpinLock m_SpinLock;
        /// <summary>
        /// Held weakly, so an object does not keep its scene alive; m_Scene returns null once the
        /// scene is collected.
        /// </summary>
        WeakReference SceneRef;
        /// <summary>
        /// Weak link to an owning SceneObject whose Changed flag SetDirty also raises.
        /// </summary>
        public WeakReference m_Owner;
        string m_Source;
        string m_userID;
        bool m_Changed;
        public SceneObject(Scene s)
        {
            m_Scene = s;
            m_SpinLock = new SpinLock(0);
        }
        public Scene m_Scene
        {
            get { return SceneRef == null ? null : SceneRef.Target as Scene; }
            // Each assignment, including null, makes a new weak reference rather than retargeting
            // the old one.
            set { SceneRef = new WeakReference(value); }
        }
        internal int IsReferenced { get; set; } //bitfield to indicate which systems refer to this object (only set for objects that are materials)
        /// <summary>
        /// Where this object came from.  
        /// </summary>
        public string Source
        {
            get
            {
                return m_Source;
            }
            set
            {
                m_Source = value;
            }
        }
        public string userID
        {
            get { return m_userID; }
            set { m_userID = value; }
        }
        public virtual bool Changed
        {
            get { return m_Changed; }
            set { m_Changed = value; }
        }
        public virtual void Update(SceneObject newObject)
        {
        }
        public virtual void Add()
        {
        }
        public virtual int Write(XmlWriter w)
        {
            if (Source != null) w.WriteElementString("Source", Source);
            if (userID != null) w.WriteElementString("userID", userID);
            // Written only when true and the scene records changes, so on Read a missing element
            // leaves m_Changed as it was.
            if (Changed && m_Scene.RecordSceneObjectChanges) w.WriteElementString("Changed", XmlConvert.ToString(Changed));
            return 1;
        }
        public virtual int Read(XmlNode r)
        {
            // Missing elements leave the current field values in place, so defaults set before
            // Read survive.
            ReadElement(r, "Source", ref m_Source);
            ReadElement(r, "userID", ref m_userID);
            ReadElement(r, "Changed", ref m_Changed);
            return 1;
        }
        public virtual void SetDirty(WhatBits b, bool ChangedOnly = false)
        {
            if (m_Scene != null)
            {
                // ChangedOnly records the change without marking the scene dirty; for example,
                // SetDirty(b, true) ORs b into IsChanged only.
                if (!ChangedOnly) m_Scene.IsDirty |= b;
                m_Scene.IsChanged |= b;
                // Per-object flags are skipped while the scene is being created, so objects built
                // then are not flagged.
                if (m_Scene.RecordSceneObjectChanges && !m_Scene.CreatingScene)
                {
                    Changed = true;
                    // Only a still-alive owner is flagged, so a changed part also marks its owner
                    // changed.
                    if (m_Owner != null && m_Owner.IsAlive)
                    {
                        (m_Owner.Target as SceneObject).Changed = true;
                    }
                }
            }
        }
        /// <summary>
        /// just sets the new scene. used for copying a scene.
        /// </summary>
        public virtual void SetScene(Scene s)
        {
            m_Scene = s;
        }
        public bool Lock(int nAttempts = 0, int msSleep = 1)
        {
            // Returns the spin lock's Acquire result, passing 100 and the caller's sleep and
            // attempt counts straight through.
            return m_SpinLock.Acquire(100, msSleep, nAttempts);
        }
        public void Unlock()
        {
            m_SpinLock.Release();
        }
        /// <summary>
        /// Integer form of Lock with 10 attempts by default: 1 when the lock was taken, 0
        /// otherwise.
        /// </summary>
        public int TryLockObject(int nAttempts=10, int msSleep = 1)
        {
            if (!Lock(nAttempts, msSleep))
                return 0;
              return 1;
        }
        /// <summary>
        /// Always returns 1 and releases unconditionally, so pair it only with a TryLockObject that
        /// returned 1.
        /// </summary>
        public int UnlockObject()
        {
            Unlock();
            return 1;
        }
        /// <summary>
        /// utility read from string.
        /// </summary>
        static public bool ReadElement(XmlNode n, string s, ref float r)
        {
            // SelectSingleNode takes an XPath, so a plain name finds the first matching child
            // only.
            XmlNode m = n.SelectSingleNode(s);
            if (m == null) return false;
            try
            {
                // XmlConvert uses invariant XML formats: "1.5" parses regardless of culture, while
                // "1,5" throws and the method returns false.
                r = XmlConvert.ToSingle(m.InnerText);
            }
            catch
            {
                return false;
            }
            return true;
        }
        static public bool ReadElement(XmlNode n, string s, ref int r)
        {
            XmlNode m = n.SelectSingleNode(s);
            if (m == null) return false;
            try
            {
                r = XmlConvert.ToInt32(m.InnerText);
            }
            catch
            {
                return false;
            }
            return true;
        }
        static public bool ReadElement(XmlNode n, string s, ref uint r)
        {
            XmlNode m = n.SelectSingleNode(s);
            if (m == null) return false;
            try
            {
                r = XmlConvert.ToUInt32(m.InnerText);
            }
            catch
            {
                return false;
            }
            return true;
        }
        static public bool ReadElement(XmlNode n, string s, ref bool r)
        {
            XmlNode m = n.SelectSingleNode(s);
            if (m == null) return false;
            try
            {
                // XmlConvert accepts only true, false, 1 and 0, so the text is lowercased first
                // and "True" becomes "true"; anything else falls back to Convert.ToBoolean.
                r = XmlConvert.ToBoolean(m.InnerText.ToLowerInvariant());
            }
            catch
            {
                try
                {
                    r = Convert.ToBoolean(m.InnerText);
                }
                catch
                {
                    return false;
                }
                return true;
            }
            return true;
        }
        static public bool ReadElement(XmlNode n, string s, ref string r)
        {
            XmlNode m = n.SelectSingleNode(s);
            if (m == null) return false;
            // Takes the inner text as it is and never fails once the element exists.
            r = m.InnerText;
            return true;
        }
        static public bool ReadElement(XmlNode n, string s, ref Vec3 _C)
        {
            XmlNode m = n.SelectSingleNode(s);
            if (m == null) return false;
            // Parsing is left to Utils.ReadVec3; this overload returns true whenever the element
            // exists.
            _C = Utils.ReadVec3(m.InnerText);
            return true;
        }
        static public bool ReadElement(XmlNode n, string s, ref Vec2 _C)
        {
            XmlNode m = n.SelectSingleNode(s);
            if (m == null) return false;
            _C = Utils.ReadVec2(m.InnerText);
            return true;
        }
        static public bool ReadElement<TEnum>(XmlNode n, string s, ref TEnum t) where TEnum : struct
        {
            XmlNode m = n.SelectSingleNode(s);
            if (m == null) return false;
            TEnum ret = new TEnum();
            // Case-sensitive parse; Enum.TryParse also accepts numeric text, so "2" sets t to the
            // value 2 whether or not a member defines it.
            if (Enum.TryParse(m.InnerText, false, out ret))
            {
                t = ret;
                return true;
            }
            return false;
        }
        static public bool ReadBooleanElement(XmlNode n, string s)
        {
            // Unlike ReadElement, this returns the value itself, and false for a missing or
            // unparsable element, so false and absent cannot be told apart.
            bool r=false;
            XmlNode m = n.SelectSingleNode(s);
            if (m == null) return false;
            try
            {
                r = XmlConvert.ToBoolean(m.InnerText.ToLowerInvariant());
            }
            catch
            {
                try
                {
                    r = Convert.ToBoolean(m.InnerText);
                    return r;
                }
                catch
                {
                    return r;
                }
            }
            return r;
        }
    }
}
