/*
 * Keeps a list of scene items behind a spin lock. Every Add, Insert or indexed set marks the
 * owning scene's dirty and changed flags with the list's bits and points the item at that scene.
 * The scene is held only weakly, so the list does not keep it alive; once the scene is collected,
 * changes no longer set any flags. Reads by index take no lock, and Lock and Unlock let callers
 * guard longer work such as iteration.
 */
using System;
using System.Collections.Generic;

namespace MivoVo
{
    /// <summary>
    /// base class for map to store Lights, etc.
    /// </summary>
    public class SceneList<T> : List<T>
    {
        SpinLock m_Lock;
        WeakReference SceneRef;
        WhatBits m_DirtyBits;
        public SceneList(int count, Scene s, WhatBits dirtyBits) : base(count)
        {
            m_Scene = s;
            m_DirtyBits = dirtyBits;
            m_Lock = new SpinLock(0);
        }
        public void Lock()
        {
            m_Lock.Acquire();
        }
        public void Unlock()
        {
            m_Lock.Release();
        }
        /// <summary>
        /// These members hide the List&lt;T&gt; ones rather than override them, so calls made
        /// through a List&lt;T&gt; reference skip the lock and the dirty marking.
        /// </summary>
        public new void Add(T value)
        {
            m_Lock.Acquire();
            base.Add(value);
            if (m_Scene != null)
            {
                m_Scene.IsDirty |= m_DirtyBits;
                m_Scene.IsChanged |= m_DirtyBits;
            }
            var v = value as MivoVo.SceneObject;
            if (v != null)
            {
                v.m_Scene = this.m_Scene;
                // Only Add calls the item's own Add; Insert and the indexer just set its scene.
                v.Add();
            }
            m_Lock.Release();
        }
        public new void Insert(int index, T value)
        {
            m_Lock.Acquire();
            base.Insert(index, value);
            if (m_Scene != null)
            {
                m_Scene.IsDirty |= m_DirtyBits;
                m_Scene.IsChanged |= m_DirtyBits;
            }
            var v = value as MivoVo.SceneObject;
            if (v != null)
            {
                v.m_Scene = this.m_Scene;
            }
            m_Lock.Release();
        }
        public new T this[int i]
        {
            get
            {
                return base[i];
            }
            set
            {
                m_Lock.Acquire();
                base[i] = value;
                if (m_Scene != null)
                {
                    m_Scene.IsDirty |= m_DirtyBits;
                    m_Scene.IsChanged |= m_DirtyBits;
                }
                var v = value as MivoVo.SceneObject;
                if (v != null)
                {
                    v.m_Scene = this.m_Scene;
                }
                m_Lock.Release();
            }
        }
        Scene m_Scene
        {
            get { return SceneRef == null ? null : SceneRef.Target as Scene; }
            set { SceneRef = new WeakReference(value); }
        }
    }
}
