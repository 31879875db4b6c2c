/*
 * Wraps Dictionary so the owning scene learns which kind of content changed. Each instance carries
 * one WhatBits flag, and adding, removing, replacing or clearing entries ORs that flag into the
 * scene's IsDirty and IsChanged masks under a spin lock. Add skips kinds the scene does not read,
 * and for an existing key it merges the new object into the stored one through Update instead of
 * replacing it.
 */
using System;
using System.Collections.Generic;



namespace MivoVo
{
    /// <summary>
    /// Custom implementation of a dictionary to work with scene objects
    /// </summary>
    /// <typeparam name="TKey">Type of dictionary keys</typeparam>
    /// <typeparam name="TValue">Type of dictionary values, should be derived from SceneObject</typeparam>
    public class SceneDictionary<TKey, TValue> : Dictionary<TKey, TValue>
    {
        /// <summary>
        /// s may be null; then Add applies no read filter and no flags are raised.
        /// </summary>
        public SceneDictionary(Scene s, WhatBits whatBits)
        {
            m_Scene = s;
            m_WhatBits = whatBits;
            m_SpinLock = new SpinLock(0);
        }

        public bool Lock(int nAttempts = 0, int msSleep = 1)
        {
            // With the default nAttempts of 0, the callers in this class ignore whether the lock
            // was actually taken.
            return m_SpinLock.Acquire(100, msSleep, nAttempts);
        }

        public void Unlock()
        {
            m_SpinLock.Release();
        }

        public void Add(TKey key, TValue value)
        {
            // For example, if m_ReadBits lacks this dictionary's bit, the value is dropped before
            // the lock is taken.
            if (m_Scene != null && (m_Scene.m_ReadBits & m_WhatBits) == 0)
            {
                return; // Scene doesn't read this object, don't add it to the dictionary
            }
            Lock();
            TValue v;
            // Unlike Dictionary.Add, a duplicate key does not throw.
            if (TryGetValue(key, out v) == false)
            {
                base.Add(key, value);

                // Only SceneObject values are marked referenced and told through Add; other value
                // types are just stored.
                SceneObject obj = value as SceneObject;
                if (obj != null)
                {
                    obj.IsReferenced = 1;
                    obj.Add();
                }

                if (m_Scene != null)
                {
                    m_Scene.IsDirty |= m_WhatBits;
                    m_Scene.IsChanged |= m_WhatBits;
                }
            }
            else
            {
                SceneObject existing = v as SceneObject;
                SceneObject added = value as SceneObject;
                if (existing != null && added != null)
                {
                    // The stored object keeps its identity and takes the new values; no dirty
                    // flags are raised on this path.
                    existing.Update(added);
                }
            }
            Unlock();
        }

        /// <summary>
        /// Returns false and raises no flags when the key is absent.
        /// </summary>
        public bool Remove(TKey key)
        {
            bool rc = false;
            Lock();
            TValue v;
            if (TryGetValue(key, out v) == true)
            {
                rc = base.Remove(key);
                if (m_Scene != null)
                {
                    m_Scene.IsDirty |= m_WhatBits;
                    m_Scene.IsChanged |= m_WhatBits;
                }
            }
            Unlock();
            return rc;
        }

        /// <summary>
        /// Because this hides Clear rather than overriding it, a call through a plain Dictionary
        /// reference skips the lock and the flags.
        /// </summary>
        public new void Clear()
        {
            Lock();
            base.Clear();
            if (m_Scene != null)
            {
                m_Scene.IsDirty |= m_WhatBits;
                m_Scene.IsChanged |= m_WhatBits;
            }
            Unlock();
        }

        /// <summary>
        /// The getter takes no lock. The setter replaces the value outright, with no Update merge
        /// and no IsReferenced, and points the object at this scene.
        /// </summary>
        public new TValue this[TKey key]
        {
            get
            {
                return base[key];
            }
            set
            {
                Lock();
                base[key] = value;
                if (m_Scene != null)
                {
                    m_Scene.IsDirty |= m_WhatBits;
                    m_Scene.IsChanged |= m_WhatBits;
                }

                SceneObject obj = value as SceneObject;
                if (obj != null)
                {
                    obj.m_Scene = m_Scene;
                }
                Unlock();
            }
        }

        /// <summary>
        /// The weak reference keeps the dictionary from holding the scene alive; once the scene is
        /// collected, this returns null and every flag update is skipped.
        /// </summary>
        protected Scene m_Scene
        {
            get { return m_SceneRef == null ? null : m_SceneRef.Target as Scene; }
            set { m_SceneRef = new WeakReference(value); }
        }

        private SpinLock m_SpinLock;
        private WeakReference m_SceneRef;
        protected WhatBits m_WhatBits;
    }
}
