/*
 * Holds a whole scene in name-keyed collections (materials, layers, cameras, meshes, instances,
 * plants, textures, lights and more) plus single objects for sun, sky, lighting, render settings
 * and background, and moves it to and from an XML document rooted at ArScene. Read walks the child
 * elements by tag name and Write emits them in a fixed order, both gated by a WhatBits mask held
 * in m_ReadBits or m_WriteBits only for the length of the call. Several property setters OR
 * category bits into IsDirty, and the file-level Read and Write clear IsChanged when they finish
 * without an exception. Geometry from one source is refreshed by a mark-and-sweep pair,
 * BeginUpdateGeometry then EndUpdateGeometry. The camera named "_Free" serves as the current
 * camera and "_Original" is a one-time snapshot of it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using System.Drawing;
using System.Drawing.Imaging;

// this is the C# API intended for assisting porting from V1

namespace MivoVo {
    public class Scene {
        /// <summary>
        /// Each collection is handed this scene and the WhatBits category it belongs to. Version
        /// starts at 2.0, and Read rejects documents whose Major is above 2.
        /// </summary>
        public Scene() {
            // maintain V1 default ordering for easy detection of parsing errors
            Materials = new SceneDictionary<string, Material>(this, WhatBits.Materials);
            Layers = new SceneDictionary<string, Layer>(this, WhatBits.Layers);
            Cameras = new SceneDictionary<string, Camera>(this, WhatBits.Cameras);
            // A plain Dictionary, not a SceneDictionary, so it gets no scene or category;
            // UserData.Read and UserData.Write fill and emit it.
            userData = new Dictionary<string, string>();
            Meshes = new SceneDictionary<string, Mesh>(this, WhatBits.Geometry | WhatBits.Meshes);
            PlantDefs = new SceneDictionary<string, PlantDef>(this, WhatBits.PlantDefs);
            Plants = new SceneDictionary<string, Plant>(this, WhatBits.Geometry | WhatBits.Plants);
            LegacyPlantDefs = new SceneDictionary<string, LegacyPlantDef>(this, WhatBits.PlantDefs);
            LegacyPlants = new SceneDictionary<string, LegacyPlant>(this, WhatBits.Geometry | WhatBits.Plants);
            LegacyGroundcovers = new SceneDictionary<string, LegacyGroundcoverDef>(this, WhatBits.PlantDefs);
            InstanceDefs = new SceneDictionary<string, InstanceDef>(this, WhatBits.Geometry | WhatBits.InstanceDefs);
            Instances = new SceneDictionary<string, Instance>(this, WhatBits.Geometry | WhatBits.Instances);
            Textures = new SceneDictionary<string, TextureMap>(this, WhatBits.Textures);
            Hdris = new SceneDictionary<string, Hdr>(this, WhatBits.Hdr);
            // Values are WeakReferences, so a Goniometry stays reachable through this collection
            // only while something else holds it; Write skips entries whose target has been
            // collected.
            Goniometries = new SceneDictionary<string, WeakReference>(this, WhatBits.Lights);
            sun = new Sun(this);
            sky = new Sky(this);
            lighting = new Lighting(this);
            renderSettings = new RenderSettings(this);
            background = new Background(this);
            ClippingPlanes = new SceneList<ClippingPlane>(4, this, WhatBits.ClippingPlanes);
            AllObjects = new List<object>();
            Channels = new SceneDictionary<string, LightChannel>(this, WhatBits.Lights);
            // Keyed by the light's Id string. Read fills it from Light elements, and Write adds
            // mesh lights to it under their userID.
            Lights = new Dictionary<string, Light>(); 
            // A fresh scene always has this "_Default" light channel; a LightChannel of the same
            // name in loaded data meets it as an existing key.
            LightChannel newChannel = new LightChannel(this);
            newChannel.Name = "_Default";
            this.Channels.Add(newChannel.Name, newChannel);
            m_Major = 2;
            m_Minor = 0;
            m_VertexScale = 1.0f;
            // The lock object behind Lock and Unlock.
            m_Lock = new SpinLock(0);
        }

        private SpinLock m_Lock;
        public int Major
        {
            get { return m_Major; }
        }

        public int Minor
        {
            get { return m_Minor; }
        }

        public System.Drawing.Bitmap Thumbnail
        {
            get { return m_Thumbnail; }
            // Uses |= so earlier dirty categories are kept; the setters here only add bits, and
            // nothing in this class clears them.
            set { m_Thumbnail = value; IsDirty |= WhatBits.Scene; }
        }

        //
        // V1+ Parameters
        //
        public float VertexScale
        {
            get { return m_VertexScale; }
            // The value is stored and flagged, but CalculateExtents reads mesh points without
            // applying it.
            set { m_VertexScale = value; IsDirty |= WhatBits.Geometry; }
        }

        public DisplayUnitType DisplayUnits
        {
            get { return m_DisplayUnits; }
            // Unlike the neighbouring setters, this does not touch IsDirty.
            set { m_DisplayUnits = value; }
        }

        /// <summary>
        /// Write emits this only when it is non-null, so an unset name leaves no ImportFileName
        /// element.
        /// </summary>
        public string ImportFileName {
            get;
            set;
        }


        /// <summary>
        /// Returns the Boolean from Acquire unchanged, with the arguments passed as fixed values;
        /// Unlock releases the same lock object.
        /// </summary>
        public Boolean Lock()
        {
            return m_Lock.Acquire(100, 1, 0);
        }

        public void Unlock()
        {
            m_Lock.Release();
        }
        //
        // Basic entry points for V1 support code
        //

        public Sky sky
        {
            get { return m_sky; }
            // Replacing the whole Sky object counts as a lighting change.
            set { m_sky = value; IsDirty |= WhatBits.Lighting; }
        }

        public Lighting lighting
        {
            get { return m_lighting; }
            set { m_lighting = value; IsDirty |= WhatBits.Lighting; }
        }


        public float Season
        {
            get { return m_Season; }
            // Stored as a float and written with XmlConvert, so it round-trips in the invariant
            // format.
            set { m_Season = value; IsDirty |= WhatBits.Geometry; }
        }

        public bool CustomSeason
        {
            get { return m_CustomSeason; }
            set { m_CustomSeason = value; IsDirty |= WhatBits.Geometry; }
        }

        //
        // Computed Values from Scene:
        //

        public Groundplane GroundPlane
        {
            // Constructs a new Groundplane from this scene on every get, so two reads return two
            // distinct objects.
            get { return new Groundplane( this ); }
        }


        //
        // Calculates from whole-scene contents.  
        //
        public void CalculateExtents()
        {
            // Starts with min above max so that the first point compared replaces both bounds. For
            // example, Min((1e8,1e8,1e8),(2,3,4)) gives (2,3,4). A scene with no mesh points and
            // no resolvable instances keeps min at 1e8 and max at -1e8.
            ExtentsMin = new Vec3(1e+8f);
            ExtentsMax = new Vec3(-1e+8f);
            // Each InstanceDef recomputes its own box first, because the instance loop below reads
            // idef.ExtentsMin and ExtentsMax. The defs do not feed the scene box directly, only
            // through instances that use them.
            foreach (KeyValuePair<string, InstanceDef> kvp in InstanceDefs)
                kvp.Value.CalculateExtents();

            // Points are taken exactly as stored in m_Points, with no transform applied.
            foreach (KeyValuePair<string, Mesh> kvp in Meshes)
                foreach (Vec3 p in kvp.Value.m_Points) {
                    ExtentsMin = Vec3.Min(ExtentsMin, p);
                    ExtentsMax = Vec3.Max(ExtentsMax, p);
                }

            foreach (KeyValuePair<string, Instance> kvp in Instances) {
                InstanceDef idef;
                // Instances with no def name, or with a name missing from InstanceDefs, add
                // nothing to the box.
                if (kvp.Value.m_Def != null && InstanceDefs.TryGetValue(kvp.Value.m_Def, out idef)) {
                    Matrix m = kvp.Value.m_Transform;
                    // A transformed box can be rotated, so its extremes lie at its corners. Taking
                    // min and max over all eight transformed corners yields an axis-aligned box
                    // that encloses it. In index i, bit 2 picks x, bit 1 y and bit 0 z (0 for min,
                    // 1 for max); corners[5] (binary 101) is (max x, min y, max z).
                    Vec3[] corners = new Vec3[8];
                    Vec3 min = idef.ExtentsMin;
                    Vec3 max = idef.ExtentsMax;
                    corners[0] = Vec3.TransformPoint(m, new Vec3(min[0], min[1], min[2]));
                    corners[1] = Vec3.TransformPoint(m, new Vec3(min[0], min[1], max[2]));
                    corners[2] = Vec3.TransformPoint(m, new Vec3(min[0], max[1], min[2]));
                    corners[3] = Vec3.TransformPoint(m, new Vec3(min[0], max[1], max[2]));
                    corners[4] = Vec3.TransformPoint(m, new Vec3(max[0], min[1], min[2]));  
                    corners[5] = Vec3.TransformPoint(m, new Vec3(max[0], min[1], max[2]));
                    corners[6] = Vec3.TransformPoint(m, new Vec3(max[0], max[1], min[2]));
                    corners[7] = Vec3.TransformPoint(m, new Vec3(max[0], max[1], max[2]));

                    foreach (Vec3 p in corners) {
                        ExtentsMin = Vec3.Min(ExtentsMin, p);
                        ExtentsMax = Vec3.Max(ExtentsMax, p);
                    }
                }
            }
       }

        /// <summary>
        /// Ids are 1-based positions in AllObjects and 0 means none: id 1 returns AllObjects[0],
        /// and id 0 returns null.
        /// </summary>
        public object FromId(int id) {
            if (id == 0)
                return null;
            // Only the upper bound is checked. A negative id makes the indexer throw, and the
            // catch turns that into null.
            if (id > AllObjects.Count)
                return null;
            try {
                // A slot can also hold null, because EndUpdateGeometry clears the slots of removed
                // meshes.
                return AllObjects[id - 1];
            }
            catch {
                return null;
            }
        }


        /// <summary>
        /// The key is the bare file name. AddTextureMap treats a null result as a miss.
        /// </summary>
        public TextureMap GetTextureMap( string FileName ) {
            TextureMap map;
            Textures.TryGetValue(FileName, out map);
            return map;
        }

        /// <summary>
        /// The key used is tm.Name, the file name that Create gives the map, so the lookup uses it too.
        /// Returns null, and keeps nothing, when the image cannot be loaded.
        /// </summary>
        public TextureMap AddTextureMap( string FileName ) {
            // Only the file-name part is used. "C:\tex\brick.png" is looked up as "brick.png", so
            // files with the same name in different folders share the first map loaded.
            TextureMap tm = GetTextureMap( Path.GetFileName(FileName) );
            if (tm == null) { // Texture::Create and Texture::Read( texNode)
                tm = TextureMap.Create( this, FileName );
                if (tm != null)
                    Textures.Add(tm.Name, tm);
            }
            return tm;
        }

        // copies an old copy into our dictionary.
        // if there was an old copy, dont disturb it,
        // and return false.
        internal bool AddTextureMap(TextureMap tm)
        {
            TextureMap oldmap;
            if (Textures.TryGetValue(tm.Name,out oldmap))
                return false;
            Textures.Add(tm.Name, tm);
            return true;
        }

        /// <summary>
        /// Returns a new list each call, so adding to or removing from it leaves Textures
        /// unchanged. Since Textures is private, this is the public way to enumerate the maps.
        /// </summary>
        public List<TextureMap> GetAllTextures()
        {
            List<TextureMap> textures = new List<TextureMap>();
            foreach (KeyValuePair<string,TextureMap> kvp in Textures)
                textures.Add(kvp.Value);
            return textures;
        }

        //
        // Camera
        //

        public Camera GetCurrentCamera() {
            Camera ecurrent = null;
            // An exception from the lookup is ignored, and ecurrent stays null, so a new "_Free"
            // is made.
            try {
                Cameras.TryGetValue("_Free", out ecurrent);
            }
            catch {
            }
            if (ecurrent == null) {
                ecurrent = new Camera(this);
                ecurrent.Name = "_Free";
                Cameras.Add(ecurrent.Name, ecurrent);
                // The camera just added is counted, so this block runs whenever "_Free" is created
                // here. The view is copied from whichever camera the dictionary enumerates first.
                if (Cameras.Count > 0) {
                    Camera c = null;
                    foreach (KeyValuePair<string, Camera> kvp in Cameras) { 
                        c = kvp.Value;
                        break;
                    }
                    ecurrent.Eye = c.Eye;
                    ecurrent.Target = c.Target;
                    ecurrent.Up = c.Up;
                    ecurrent.Fov = c.Fov;
                    ecurrent.vFov = c.vFov;
                    ecurrent.UseVerticalFov = c.UseVerticalFov;
                }
                // The camera is built here rather than edited by the user, so Changed starts
                // cleared.
                ecurrent.Changed = false;
            }
            Camera eoriginal;
            // Built only once, as a copy of "_Free" at that moment; later changes to "_Free" do
            // not reach it. Read skips "_Original" cameras in files, so after a load it is rebuilt
            // from the loaded "_Free".
            if (!Cameras.TryGetValue("_Original", out eoriginal)) {
                eoriginal = new Camera(this);
                eoriginal.Name = "_Original";
                Cameras.Add("_Original", eoriginal);
                eoriginal.Eye = ecurrent.Eye;
                eoriginal.Target = ecurrent.Target;
                eoriginal.Up = ecurrent.Up;
                eoriginal.Fov = ecurrent.Fov;
                eoriginal.vFov = ecurrent.vFov;
                eoriginal.UseVerticalFov = ecurrent.UseVerticalFov;
                eoriginal.Changed = false;
            }
            return ecurrent;
        }

        /// <summary>
        /// Copies the view fields into a new camera named "_Free" rather than storing c, so c keeps
        /// its own name and identity. This copies DOF, projection and the Left/Right/Top/Bottom
        /// bounds, more than GetCurrentCamera copies. Any reference held to the previous "_Free" no
        /// longer matches the scene.
        /// </summary>
        public void SetCurrentCamera( Camera c ) {
            Camera cNew = new Camera( this );
            cNew.Eye = c.Eye;
            cNew.Target = c.Target;
            cNew.Up = c.Up;
            cNew.Fov = c.Fov;
            cNew.DOF = c.DOF;
            cNew.DOFStrength = c.DOFStrength;
            cNew.DOFFocalDistance = c.DOFFocalDistance;
            cNew.Projection = c.Projection;
            cNew.vFov = c.vFov;
            cNew.UseVerticalFov = c.UseVerticalFov;
            cNew.Name = "_Free";
            cNew.Left = c.Left;
            cNew.Right = c.Right;
            cNew.Top = c.Top;
            cNew.Bottom = c.Bottom;
            // Uses the indexer for an existing key and Add otherwise, so a second call replaces
            // the entry instead of adding a duplicate name.
            if ( Cameras.ContainsKey(cNew.Name ) )
                Cameras[cNew.Name] = cNew;
            else 
                Cameras.Add(cNew.Name, cNew);
        }

        /// <summary>
        /// Empty, null or unknown names do nothing. A known name has its camera copied into
        /// "_Free".
        /// </summary>
        public void SetCurrentCamera(string name) {
            if (name == null || name == "")
                return;
            Camera c;
            if ( !Cameras.TryGetValue(name, out c ) )
                return;
            SetCurrentCamera(c);
        }

        // does nothing if oldname material does not exist
        public void ChangeMaterialNameReferences(string oldMaterialName, string newMaterialName) {
            try {

                // Renames the object, then re-keys it by removing the old key and adding the new
                // one.
                if (Materials.ContainsKey(oldMaterialName)) {
                    Material oldmat = Materials[oldMaterialName];
                    // Any exception in this block, including one from the Add, is swallowed by the
                    // catch below, and the steps already done stay done.
                    oldmat.Name = newMaterialName;
                    Materials.Remove(oldMaterialName);
                    Materials.Add(newMaterialName, oldmat);

                    // Changes oldMaterial where found in the Scene.
                    foreach (KeyValuePair<string, Layer> l in Layers)
                        if (l.Value.Material == oldMaterialName)
                            l.Value.Material = newMaterialName;

                    foreach (KeyValuePair<string, Mesh> m in Meshes)
                        if (m.Value.Material == oldMaterialName)
                            m.Value.Material = newMaterialName;

                    // Meshes nested inside InstanceDefs keep their own Material names, so they are
                    // scanned too.
                    foreach (KeyValuePair<string, InstanceDef> m in InstanceDefs)
                        foreach (KeyValuePair<string, Mesh> mesh in m.Value.Meshes)
                            if (mesh.Value.Material == oldMaterialName)
                                mesh.Value.Material = newMaterialName;

                }
            }
            catch {
            }
        }

        /// <summary>
        /// Mark phase: items whose Source equals source get IsReferenced set to 0, and items from
        /// other sources keep their values. Anything still at 0 when EndUpdateGeometry runs is
        /// removed, so between the two calls each item to keep must be marked referenced again.
        /// </summary>
        public void BeginUpdateGeometry(string source) {
            // mark everything as to be deleted
            foreach (KeyValuePair<string, Mesh> kvp in this.Meshes)
                if (kvp.Value.Source == source)
                    kvp.Value.IsReferenced = 0;
            foreach (KeyValuePair<string, Instance> kvp in this.Instances)
                if (kvp.Value.Source == source)
                    kvp.Value.IsReferenced = 0;
            foreach (KeyValuePair<string, InstanceDef> kvp in this.InstanceDefs)
                if (kvp.Value.Source == source) {
                    // Resets the def's inner references as well, so that RemoveUnreferenced can
                    // later prune its meshes.
                    kvp.Value.ResetReferences();
                    kvp.Value.IsReferenced = 0;
                }
        }

        public void EndUpdateGeometry() {

            // remove unreferenced geometry from scene
            // remove unreferenced Mesh from InstanceDef
            // remove unreferenced InstanceDef from scene

            List<string> toRemove = new List<string>();
            // Keys are gathered first and removed after the loop, so that the collection is not
            // changed while it is being enumerated. Removal goes by IsReferenced alone, whatever
            // the Source.
            foreach (KeyValuePair<string, Mesh> kvp in this.Meshes)
                if (kvp.Value.IsReferenced == 0) {
                    try {
                        // Nulls rather than removes the slot, so every other object's Id still
                        // maps to the same index in FromId. An Id of 0 gives index -1, and the
                        // catch ignores the exception.
                        AllObjects[kvp.Value.Id - 1] = null;
                    }
                    catch {
                    }
                    toRemove.Add(kvp.Key);
                }

            foreach (string key in toRemove)
                this.Meshes.Remove(key);
            toRemove.Clear();

            foreach (KeyValuePair<string, Instance> kvp in this.Instances)
                if (kvp.Value.IsReferenced == 0)
                    toRemove.Add(kvp.Key);
            foreach (string key in toRemove)
                this.Instances.Remove(key);
            toRemove.Clear();

            // Unreferenced defs are dropped whole. Referenced ones stay and prune their own
            // unreferenced meshes.
            foreach (KeyValuePair<string, InstanceDef> kvp in this.InstanceDefs) {
                if (kvp.Value.IsReferenced == 0)
                    toRemove.Add(kvp.Key);
                else
                    kvp.Value.RemoveUnreferenced();
            }

            foreach (string key in toRemove)
                this.InstanceDefs.Remove(key);
            toRemove.Clear();

            // force refresh
            IsDirty = WhatBits.All;
        }

        /// <summary>
        /// Removes everything from one source at once, with no mark phase. Unlike
        /// EndUpdateGeometry, it leaves IsDirty and AllObjects as they are.
        /// </summary>
        public void RemoveGeometry(string source) {
            List<string> toRemove = new List<string>();
            foreach (KeyValuePair<string, Mesh> kvp in this.Meshes)
                if (kvp.Value.Source == source)
                    toRemove.Add(kvp.Key);

            foreach (string key in toRemove)
                this.Meshes.Remove(key);
            toRemove.Clear();

            foreach (KeyValuePair<string, Instance> kvp in this.Instances)
                if (kvp.Value.Source == source)
                    toRemove.Add(kvp.Key);
            foreach (string key in toRemove)
                this.Instances.Remove(key);
            toRemove.Clear();

            foreach (KeyValuePair<string, InstanceDef> kvp in this.InstanceDefs)
                if (kvp.Value.Source == source)
                    toRemove.Add(kvp.Key);

            foreach (string key in toRemove)
                this.InstanceDefs.Remove(key);
        }

        /// <summary>
        /// Clears meshes, instances, instance defs, plants and plant defs; the Legacy plant and
        /// groundcover collections are not cleared here.
        /// </summary>
        public void RemoveAllGeometry() {
            Meshes.Clear();
            Instances.Clear();
            InstanceDefs.Clear();
            Plants.Clear();
            PlantDefs.Clear();
        }

        public int Read(XmlNode r, WhatBits what = WhatBits.All) {
            // Major is read before anything else because it decides whether the rest of the
            // document is understood at all; the scene is left untouched when it is not.
            int major = m_Major;
            // major starts at the current m_Major and is passed by ref, so a document without a
            // Major element is checked against the scene's current value. Major 3 returns 0 with
            // m_Major, m_ReadBits and CreatingScene unchanged.
            SceneObject.ReadElement(r, "Major", ref major);
            if (major > 2)
                return 0;
            m_Major = major;
            // The mask is held in the field for the duration of the read and restored to All at
            // the end. If an exception escapes first, it stays as set here and CreatingScene stays
            // true.
            m_ReadBits = what;
            CreatingScene = true;
            SceneObject.ReadElement(r, "Minor", ref m_Minor);
            // The Scene bit covers the season, thumbnail, display units and import name.
            if (( m_ReadBits & WhatBits.Scene ) != 0 ) {
                SceneObject.ReadElement(r, "CustomSeason", ref m_CustomSeason);
                SceneObject.ReadElement(r, "Season", ref m_Season);
                XmlNode node = r.SelectSingleNode("Thumbnail");
                if (node != null) 
                    Thumbnail = Utils.BitmapIn(node.InnerText);
                node = r.SelectSingleNode("DisplayUnits");
                if (node != null) {
                    DisplayUnitType units;
                    // Case-insensitive. On a failed parse, units holds the enum's default value,
                    // and that value is still assigned.
                    Enum.TryParse<DisplayUnitType>(node.InnerText, true, out units);
                    DisplayUnits = units;
                }
                node = r.SelectSingleNode("ImportFileName");
                if (node != null) {
                    ImportFileName = node.InnerText;
                }
    
            }

            if ((m_ReadBits & WhatBits.Hdr ) != 0) {

                // Nodes without attributes are skipped. A failing node is dropped by the catch
                // without stopping the others.
                XmlNodeList hdrNodes = r.SelectNodes("Hdr");
                foreach (XmlNode n in hdrNodes) {
                    if (n.Attributes.Count > 0) {
                        try {
                            Hdr hdr = Hdr.Create(this, n.Attributes["Name"].Value, n);
                            this.Hdris.Add(hdr.Name, hdr);
                        } catch {
                        }
                    }
                }
            }

            if ((m_ReadBits & WhatBits.Lights ) != 0) {
                // Kept only when Read returns nonzero and the name is new, so the first goniometry
                // of a given name wins.
                XmlNodeList goniometryNodes = r.SelectNodes("Goniometry");
                foreach (XmlNode n in goniometryNodes) {
                    if (n.Attributes.Count > 0) {
                        try {
                            Goniometry gon = new Goniometry(this);
                            if (gon.Read(n) != 0 && !Goniometries.ContainsKey(gon.Name))
                                Goniometries.Add(gon.Name, new WeakReference(gon));
                        }
                        catch {
                        }
                    }
                }
            }
                
            // Textures are read whatever the mask; no WhatBits test guards this block.
            XmlNodeList texturenodes = r.SelectNodes("Texture");
            foreach (XmlNode n in texturenodes) {
                if (n.Attributes.Count > 0) {
                    try {
                           TextureMap tm = TextureMap.Create(this, n.Attributes["Name"].Value, n);
                            this.Textures.Add(tm.Name, tm);
                    }
                    catch {
                    }
                }
            }
            if ((m_ReadBits & WhatBits.Lighting ) != 0) {
                // Light elements are read under the Lighting bit, the same bit Write uses for
                // them. Each Light element needs an Id attribute, since this lookup is outside any
                // try. The first light with a given Id is kept.
                XmlNodeList lightnodes = r.SelectNodes("Light");
                foreach (XmlNode n in lightnodes) {
                    Light l = new Light(this);
                    l.Read(n);
                    l.Changed = false;
                    string id = n.Attributes["Id"].Value;
                    if (!Lights.ContainsKey(id))
                        Lights.Add(id, l);
                }
            }

            // Unnamed items get names from a counter that is reset before each collection, so two
            // unnamed layers become "0" and "1".
            int ambiguitycheck = 0; 
            if ((m_ReadBits & WhatBits.Layers) != 0) {
                XmlNodeList layernodes = r.SelectNodes("Layer");
                foreach (XmlNode n in layernodes) {
                    Layer layer = new Layer(this);
                    string name = "";
                    // With attributes, the name comes from the Name attribute. Without any
                    // attributes, it comes from a child element N.
                    if (n.Attributes.Count > 0) {
                        XmlAttribute att = n.Attributes["Name"];
                        if (att != null)
                            name = att.Value;
                    }
                    else
                        SceneObject.ReadElement(n, "N", ref name);
                    if (name == "")
                        name = (ambiguitycheck++).ToString();

                    layer.Read(n);
                    layer.Name = name; // in case that was not defined by the node settings
                    try {
                        // If Add throws, the layer is dropped and reading continues.
                        this.Layers.Add(name, layer);
                    }
                    catch {
                    }
                }
            }
            ambiguitycheck = 0;
            if ((m_ReadBits & WhatBits.Materials) != 0) {
                XmlNodeList materialnodes = r.SelectNodes("Material");
                foreach (XmlNode n in materialnodes) {
                    // dubious code for better support of scenes that did not keep material names up to date.
                    try {
                        MaterialType nt = MaterialType.Standard;
                        string name = "";

                        // Two layouts are accepted: Type and Name attributes, or Name and Type
                        // child elements. When the Type text does not parse in the attribute form,
                        // nt holds the enum's default value rather than Standard.
                        if (n.Attributes.Count > 0) {
                            XmlAttribute att = n.Attributes["Type"];
                            if (att != null) {
                                Enum.TryParse<MaterialType>(att.Value, true, out nt);
                            }
                            att = n.Attributes["Name"];
                            if (att != null) {
                                name = att.Value;
                            }
                        }
                        else {
                            string atemp = "";

                            SceneObject.ReadElement(n, "Name", ref name);
                            SceneObject.ReadElement(n, "Type", ref atemp);
                            // In the element form, two legacy labels are mapped by hand:
                            // "Non-Metal" to Standard and "Transparent" to Refractive. Any other
                            // unparsed text leaves the enum default.
                            if (!Enum.TryParse<MaterialType>(atemp, true, out nt)) {
                                if (atemp == "Non-Metal")
                                    nt = MaterialType.Standard;
                                if (atemp == "Transparent")
                                    nt = MaterialType.Refractive;
                            }
                        }
                        if (name == "")
                            name = (ambiguitycheck++).ToString();

                        Material material = Material.Create(this, nt, name);
                        material.Read(n);
                        // Keyed by material.Name as it stands after Read, not necessarily by the
                        // name passed to Create.
                        this.Materials.Add(material.Name, material);
                    }
                    catch {
                    }
                }
            }
            ambiguitycheck = 0;
            if ((m_ReadBits & WhatBits.Cameras ) != 0) {
                XmlNodeList cameranodes = r.SelectNodes("Camera");
                foreach (XmlNode n in cameranodes) {
                    Camera camera = new Camera(this);
                    if (n.Attributes.Count > 0)
                        camera.Name = n.Attributes["Name"].Value;
                    // Stored "_Original" cameras are ignored; GetCurrentCamera rebuilds that
                    // snapshot from "_Free". A camera named "ArStudio" is read back as an ordinary
                    // entry.
                    if (camera.Name != "_Original") {
                        if (camera.Name == null || camera.Name == "")
                            camera.Name = (ambiguitycheck++).ToString();
                        camera.Read(n);
                        try {
                            this.Cameras.Add(camera.Name, camera);
                        }
                        catch {
                        }
                    }
                }
            }

            if ((m_ReadBits & WhatBits.ClippingPlanes ) != 0) {
                XmlNodeList clipnodes = r.SelectNodes("ClippingPlane");
                foreach (XmlNode n in clipnodes) {
                    ClippingPlane cp = new ClippingPlane(this);
                    cp.Read(n);
                    try {
                        // If Add throws, the plane is dropped and the remaining planes are still
                        // read.
                        this.ClippingPlanes.Add(cp);
                    } catch {
                    }
                }
            }

            if ((m_ReadBits & WhatBits.PlantDefs) != 0) {
                XmlNodeList plantdefnodes = r.SelectNodes("PlantDef");
                foreach (XmlNode n in plantdefnodes) {
                    PlantDef newPlantDef = new PlantDef(this);
                    newPlantDef.Read(n);
                    try {
                        // Keyed by the lowercase name member, unlike the other collections.
                        this.PlantDefs.Add(newPlantDef.name, newPlantDef);
                    }
                    catch {
                    }
                }
            }
            // PlantDef, LegacyPlantDef and GroundcoverDef elements are all gated by the same
            // PlantDefs bit.
            if ((m_ReadBits & WhatBits.PlantDefs) != 0) {
                XmlNodeList plantdefnodes = r.SelectNodes("LegacyPlantDef");
                foreach (XmlNode n in plantdefnodes) {
                    LegacyPlantDef newPlantDef = new LegacyPlantDef(this);
                    newPlantDef.Read(n);
                    try {
                        this.LegacyPlantDefs.Add(newPlantDef.Name, newPlantDef);
                    } catch {
                    }
                }
            }

            if ((m_ReadBits & WhatBits.PlantDefs) != 0) {
                XmlNodeList plantdefnodes = r.SelectNodes("GroundcoverDef");
                foreach (XmlNode n in plantdefnodes) {
                    LegacyGroundcoverDef newPlantDef = new LegacyGroundcoverDef(this);
                    newPlantDef.Read(n);
                    try {
                        this.LegacyGroundcovers.Add(newPlantDef.Name, newPlantDef);
                    } catch {
                    }
                }
            }

            // The sun, sky, lighting, render settings and background objects are updated in place
            // rather than replaced. A missing element leaves the current state.
            if ((m_ReadBits & WhatBits.Sun ) != 0) {
                XmlNode node = r.SelectSingleNode("Sun");
                if (node != null) {
                    sun.Read(node);
                }
            }

            if ((m_ReadBits & WhatBits.Sky ) != 0) {
                XmlNode node = r.SelectSingleNode("Sky");
                if (node != null) {
                    sky.Read(node);
                }
            }

            if ((m_ReadBits & WhatBits.Lighting ) != 0) {
                XmlNode node = r.SelectSingleNode("Lighting");
                if (node != null) {
                    lighting.Read(node);
                }

            }

            if ((m_ReadBits & WhatBits.Lights ) != 0) {
                XmlNodeList lightchannelnodes = r.SelectNodes("LightChannel");
                foreach (XmlNode n in lightchannelnodes) {
                    LightChannel lc = new LightChannel(this);
                    // Channels without attributes are skipped. Unlike ReadLightChannelsFromString,
                    // an existing name is not replaced here; Add is tried, and any exception is
                    // ignored.
                    if (n.Attributes.Count > 0) {
                        lc.Name = n.Attributes["Name"].Value;
                        lc.Read(n);                        
                        try {
                            this.Channels.Add(lc.Name, lc);
                        }
                        catch {
                        }
                    }
                }
            }

            if ((m_ReadBits & WhatBits.RenderSettings ) != 0) {
                XmlNode node = r.SelectSingleNode("RenderSettings");
                if (node != null) {
                    renderSettings.Read(node);
                }
            }

            if ((m_ReadBits & WhatBits.Background ) != 0) {
                XmlNode node = r.SelectSingleNode("Background");
                if (node != null) {
                    background.Read(node);
                }
            }

            ambiguitycheck = 0;
            // Either the specific bit or Geometry enables this block. The same pairing gates
            // instances, meshes and plants.
            if ((m_ReadBits & ( WhatBits.InstanceDefs | WhatBits.Geometry )) != 0) {
                XmlNodeList instancedefnodes = r.SelectNodes("InstanceDef");
                foreach (XmlNode n in instancedefnodes) {
                    InstanceDef instancedef = new InstanceDef(this);
                    // The name is set before Read, and the key is taken from Name after Read.
                    if (n.Attributes.Count > 0)
                        instancedef.Name = n.Attributes["Name"].Value;
                    if (instancedef.Name == null || instancedef.Name == "")
                        instancedef.Name = (ambiguitycheck++).ToString();
                    instancedef.Read(n);
                    try {
                        this.InstanceDefs.Add(instancedef.Name, instancedef);
                    }
                    catch {
                    }
                }
            }
            ambiguitycheck = 0;
            if ((m_ReadBits & (WhatBits.Instances | WhatBits.Geometry)) != 0) {
                XmlNodeList instancenodes = r.SelectNodes("Instance");
                foreach (XmlNode n in instancenodes) {
                    Instance instance = new Instance(this);
                    if (n.Attributes.Count > 0)
                        instance.Name = n.Attributes["Name"].Value;
                    if (instance.Name == null || instance.Name == "")
                        instance.Name = (ambiguitycheck++).ToString();
                    instance.Read(n);
                    try {
                        this.Instances.Add(instance.Name, instance);
                    }
                    catch {
                    }
                }
            }
            ambiguitycheck = 0;
            // The counter is reset before meshes but not before plants. With one unnamed mesh
            // named "0", the first unnamed plant becomes "1", and LegacyPlants continue the same
            // sequence.
            if ((m_ReadBits & (WhatBits.Meshes|WhatBits.Geometry)) != 0) {
                XmlNodeList meshnodes = r.SelectNodes("Mesh");
                foreach (XmlNode n in meshnodes) {
                    Mesh mesh = new Mesh(this);
                    if (n.Attributes.Count > 0)
                        mesh.Name = n.Attributes["Name"].Value;
                    if (mesh.Name == null || mesh.Name == "")
                        mesh.Name = (ambiguitycheck++).ToString();
                    mesh.Read(n);
                    try {
                        this.Meshes.Add(mesh.Name, mesh);
                    }
                    catch {
                    }

                }
            }

            // The nodes are selected before the mask test, but they are only used when the Plants
            // or Geometry bit is set.
            XmlNodeList nodes = r.SelectNodes("Plant");
            if ((m_ReadBits & ( WhatBits.Plants |  WhatBits.Geometry )) != 0) {
                foreach (XmlNode n in nodes) {
                    Plant plant = new Plant(this);
                    if (n.Attributes.Count > 0)
                        plant.Name = n.Attributes["Name"].Value;
                    if (plant.Name == null || plant.Name == "")
                        plant.Name = (ambiguitycheck++).ToString();
                    plant.Read(n);
                    try {
                        this.Plants.Add(plant.Name, plant);
                    }
                    catch {
                    }

                }
            }

            nodes = r.SelectNodes("LegacyPlant");
            if ((m_ReadBits & (WhatBits.Plants | WhatBits.Geometry)) != 0) {
                foreach (XmlNode n in nodes) {
                    LegacyPlant plant = new LegacyPlant(this);
                    if (n.Attributes.Count > 0)
                        plant.Name = n.Attributes["Name"].Value;
                    if (plant.Name == null || plant.Name == "")
                        plant.Name = (ambiguitycheck++).ToString();
                    plant.Read(n);
                    try {
                        this.LegacyPlants.Add(plant.Name, plant);
                    } catch {
                    }

                }
            }




            // User data is read whatever the mask, while Write gates it by the UserData bit.
            UserData.Read(r, userData);
            // Forces a full collection and waits for finalizers. At this point, goniometries held
            // only through their WeakReference can be reclaimed.
            GC.Collect();
            GC.WaitForPendingFinalizers();

            m_ReadBits = WhatBits.All;
            CreatingScene = false;
            return 1;
        }

        /// <summary>
        /// Any exception, whether from loading the file or from reading it, is caught and returns
        /// 0.
        /// </summary>
        public int Read(string filename, WhatBits what = WhatBits.All) {
            XmlDocument d = new XmlDocument();
            // With no resolver, external DTDs and entities referenced by the file are not fetched.
            d.XmlResolver = null;
            try {
                d.Load(filename);
                XmlNode node = d.DocumentElement;
                int retVal = Read(node, what);
                // Cleared whenever Read returns without throwing, including when it returns 0 for
                // an unsupported Major.
                IsChanged = WhatBits.None;
                return retVal;
            }
            catch {
                m_ReadBits = WhatBits.All;
                return 0;
            }
        }


        /// <summary>
        /// Streams the file and stops at the first Major element, because Write puts Thumbnail
        /// before Major; reaching Major means no thumbnail is stored. If none is found, or on
        /// error, a blank w by w bitmap is returned.
        /// </summary>
        public static System.Drawing.Bitmap ExtractThumbnail(string filename, int w = 128) {
            System.Drawing.Bitmap bm = new System.Drawing.Bitmap(w, w);
            try {
                using (XmlTextReader r = new XmlTextReader(filename)) {
                    r.XmlResolver = null;
                    while (r.Read()) {
                        if (r.NodeType == XmlNodeType.Element && r.Name == "Major")
                            break;
                        if (r.NodeType == XmlNodeType.Element && r.Name == "Thumbnail") {
                            // Moves from the Thumbnail start tag to its text node, whose Value is
                            // the encoded image.
                            if (!r.Read())
                                break;
                            Bitmap bmo = Utils.BitmapIn(r.Value);
                            // The image is shrunk only when w is below 128, and the result is
                            // capped at w. For w=64 and a 128x96 source, the scale is 0.5, giving
                            // 64x48. For w=256, the scale is 1, giving 128x96, never enlarged.
                            float scale = (w < 128) ? w / 128.0f : 1.0f;
                            Bitmap blank = bm;
                            bm = new System.Drawing.Bitmap(Math.Min(w, (int)(bmo.Width * scale)), Math.Min((int)(bmo.Height * scale), w));
                            // The blank placeholder is disposed only after its replacement exists.
                            // On a later exception, the catch returns whichever bitmap bm holds at
                            // that point.
                            blank.Dispose();
                            using (Graphics g = Graphics.FromImage(bm)) {
                                g.DrawImage(bmo, 0, 0, bm.Width, bm.Height);
                                bmo.Dispose();
                                break;
                            }
                        }
                    }
                }
                return bm;
            }
            catch {
                return bm;
            }

        }

        public bool PluginMode {
            get;
            set;
        }

        /// <summary>
        /// Root ArScene. The thumbnail, Major and Minor are written whatever the mask.
        /// </summary>
        public int Write(XmlWriter w, WhatBits what = WhatBits.All) {
            m_WriteBits = what;
            w.WriteStartElement("ArScene");
            // Must stay ahead of Major, because ExtractThumbnail stops scanning when it reaches
            // Major.
            if (Thumbnail != null)
                w.WriteElementString("Thumbnail", Utils.BitmapOut(Thumbnail, System.Drawing.Imaging.ImageFormat.Png));
            w.WriteElementString("Major", Major.ToString());
            w.WriteElementString("Minor", Minor.ToString());

            if((m_WriteBits & WhatBits.Scene )!= 0 ) {
                if (ImportFileName != null)
                    w.WriteElementString("ImportFileName", ImportFileName);
                w.WriteElementString("DisplayUnits", DisplayUnits.ToString() );
                w.WriteElementString("CustomSeason", XmlConvert.ToString(CustomSeason));
                w.WriteElementString("Season", XmlConvert.ToString(Season));
            }

            if ((m_WriteBits & WhatBits.Sun ) != 0) {
                sun.Write(w);
            }

            if ((m_WriteBits & WhatBits.Sky ) != 0) {
                sky.Write(w);
            }

            if ((m_WriteBits & WhatBits.Lighting ) != 0) {
                lighting.Write(w);
            }
            if ((m_WriteBits & WhatBits.Layers ) != 0) {
                foreach (KeyValuePair<string, Layer> kvp in Layers) {
                    w.WriteStartElement("Layer");
                    w.WriteAttributeString("Name", kvp.Key);
                    kvp.Value.Write(w);
                    w.WriteEndElement();
                }
            }
            if ((m_WriteBits & WhatBits.Materials ) != 0) {
                foreach (KeyValuePair<string, Material> kvp in Materials) {
                    // Uses a non-short-circuit &. In plugin mode, only materials with Changed set
                    // are written; otherwise all are.
                    if (!(PluginMode & !kvp.Value.Changed)) {
                        w.WriteStartElement("Material");
                        w.WriteAttributeString("Name", kvp.Key);
                        w.WriteAttributeString("Type", kvp.Value.MatType.ToString());
                        kvp.Value.Write(w);
                        w.WriteEndElement();
                    }
                }
            }
            if ((m_WriteBits & WhatBits.Cameras ) != 0) {
                foreach (KeyValuePair<string, Camera> kvp in Cameras) {
                    // Any stored "ArStudio" entry is skipped, so the name appears at most once,
                    // from the plugin-mode block below.
                    if (kvp.Key != "ArStudio") {
                        w.WriteStartElement("Camera");
                        w.WriteAttributeString("Name", kvp.Key);
                        kvp.Value.Write(w);
                        w.WriteEndElement();
                    }
                }
            }

            if ((m_WriteBits & WhatBits.ClippingPlanes ) != 0) {
                foreach (ClippingPlane cp in ClippingPlanes) {
                    cp.Write(w);
                }
            }

            if (PluginMode) {
                // May add "_Free" and "_Original" to Cameras. This runs after the camera loop, so
                // cameras added here are not in this output's Camera elements.
                Camera cam = this.GetCurrentCamera();
                w.WriteStartElement("Camera");
                w.WriteAttributeString("Name", "ArStudio");
                cam.Write(w);
                w.WriteEndElement();
            }
            if ((m_WriteBits & WhatBits.Lights ) != 0) {
                foreach (KeyValuePair<string, LightChannel> kvp in Channels) {
                    w.WriteStartElement("LightChannel");
                    w.WriteAttributeString("Name", kvp.Key);
                    kvp.Value.Write(w);
                    w.WriteEndElement();
                }
            }

            if ((m_WriteBits & WhatBits.RenderSettings ) != 0) {
                renderSettings.Write(w);
            }

            if ((m_WriteBits & WhatBits.Background ) != 0) {
                background.Write(w);
            }
            if ((m_WriteBits & (WhatBits.InstanceDefs | WhatBits.Geometry)) != 0) {
                foreach (KeyValuePair<string, InstanceDef> kvp in InstanceDefs) {
                    w.WriteStartElement("InstanceDef");
                    w.WriteAttributeString("Name", (kvp.Key));
                    kvp.Value.Write(w);
                    w.WriteEndElement();
                }
            }
            // Plant definitions and plants are left out in plugin mode.
            if (!PluginMode) {
                if ((m_WriteBits & WhatBits.PlantDefs) != 0) {
                    foreach (KeyValuePair<string, PlantDef> kvp in PlantDefs) {
                        w.WriteStartElement("PlantDef");
                        w.WriteAttributeString("Name", (kvp.Key));
                        kvp.Value.Write(w);
                        w.WriteEndElement();
                    }
                }
                if ((m_WriteBits & WhatBits.PlantDefs) != 0) {
                    foreach (KeyValuePair<string, LegacyPlantDef> kvp in LegacyPlantDefs) {
                        w.WriteStartElement("LegacyPlantDef");
                        w.WriteAttributeString("Name", (kvp.Key));
                        kvp.Value.Write(w);
                        w.WriteEndElement();
                    }
                }
                if ((m_WriteBits & WhatBits.PlantDefs) != 0) {
                    foreach (KeyValuePair<string, LegacyGroundcoverDef> kvp in LegacyGroundcovers) {
                        w.WriteStartElement("GroundcoverDef");
                        w.WriteAttributeString("Name", (kvp.Key));
                        kvp.Value.Write(w);
                        w.WriteEndElement();
                    }
                }

            }
            if ((m_WriteBits & (WhatBits.Instances | WhatBits.Geometry)) != 0) {
                foreach (KeyValuePair<string, Instance> kvp in Instances) {
                    w.WriteStartElement("Instance");
                    w.WriteAttributeString("Name", (kvp.Key));
                    kvp.Value.Write(w);
                    w.WriteEndElement();
                }
            }

            if ((m_WriteBits & (WhatBits.Meshes | WhatBits.Geometry)) != 0) {
                foreach (KeyValuePair<string, Mesh> kvp in Meshes) {
                    // In plugin mode, only meshes with a LightSource whose Changed is set are
                    // written. Outside plugin mode, every mesh is written.
                    if (!(PluginMode && !(kvp.Value.LightSource != null && kvp.Value.LightSource.Changed))) {
                        w.WriteStartElement("Mesh");
                        w.WriteAttributeString("Name", (kvp.Key));
                        kvp.Value.Write(w);
                        w.WriteEndElement();
                        // Writing a mesh also files its light in Lights under its userID,
                        // replacing any entry with that key, so the Light section below includes
                        // it. This changes Lights itself, not just the output.
                        Light l = kvp.Value.LightSource;
                        if (l != null && l.userID != null && l.userID != "") {
                            if (Lights.ContainsKey(l.userID))
                                Lights.Remove(l.userID);
                            Lights.Add(l.userID, l);
                        }
                    }
                }
            }
            else {
                // With the mesh bits off, plugin mode still gathers changed mesh lights into
                // Lights, provided the Lighting bit is set.
                if (PluginMode && ((m_WriteBits & WhatBits.Lighting) != 0)) {
                    foreach (KeyValuePair<string, Mesh> kvp in Meshes) {
                        if ((kvp.Value.LightSource != null && kvp.Value.LightSource.Changed)) {
                            Light l = kvp.Value.LightSource;
                            if (l != null && l.userID != null && l.userID != "") {
                                if (Lights.ContainsKey(l.userID))
                                    Lights.Remove(l.userID);
                                Lights.Add(l.userID, l);
                            }
                        }
                    }
                }
            }

            // Emits every entry in Lights, including ones loaded by Read and ones added by the
            // mesh pass above.
            if ((m_WriteBits & WhatBits.Lighting ) != 0) {
                foreach (KeyValuePair<string, Light> kvp in Lights) {
                    Light l = kvp.Value;
                    w.WriteStartElement("Light");
                    w.WriteAttributeString("Id", kvp.Key);
                    l.Write(w);
                    w.WriteEndElement();
                }
            }

            if (!PluginMode) {
                if ((m_WriteBits & (WhatBits.Plants | WhatBits.Geometry)) != 0) {
                    foreach (KeyValuePair<string, Plant> kvp in Plants) {
                        w.WriteStartElement("Plant");
                        w.WriteAttributeString("Name", (kvp.Key));
                        kvp.Value.Write(w);
                        w.WriteEndElement();
                    }
                }
                if ((m_WriteBits & (WhatBits.Plants | WhatBits.Geometry)) != 0) {
                    foreach (KeyValuePair<string, LegacyPlant> kvp in LegacyPlants) {
                        w.WriteStartElement("LegacyPlant");
                        w.WriteAttributeString("Name", (kvp.Key));
                        kvp.Value.Write(w);
                        w.WriteEndElement();
                    }
                }
            }
            if ((m_WriteBits & WhatBits.Hdr ) != 0) {
                foreach (KeyValuePair<string, Hdr> kvp in Hdris) {
                    w.WriteStartElement("Hdr");
                    w.WriteAttributeString("Name", kvp.Key);
                    kvp.Value.Write(w);
                    w.WriteEndElement();
                }

            }

            if ((m_WriteBits & WhatBits.Lights ) != 0) {
                foreach (KeyValuePair<string, WeakReference> kvp in Goniometries) {
                    // Collected goniometries are skipped. An exception while writing one is
                    // swallowed, and writing continues.
                    if (kvp.Value.IsAlive) {
                        try {
                            Goniometry g = kvp.Value.Target as Goniometry;
                            w.WriteStartElement("Goniometry");
                            w.WriteAttributeString("Name", kvp.Key);
                            g.Write(w);
                            w.WriteEndElement();
                        }
                        catch {
                        }
                    }
                }
            }

            if ((m_WriteBits & WhatBits.UserData ) != 0) {
                UserData.Write(w, userData);
            }


            w.WriteEndElement();
            // Restored here and in the file overload's catch, so the field reads All outside of a
            // write.
            m_WriteBits = WhatBits.All;
            return 1;
        }

        /// <summary>
        /// The XmlWriter is closed whether or not Write succeeds. If Write throws, the partially
        /// written file stays on disk.
        /// </summary>
        public int Write(string filename, WhatBits what = WhatBits.All) {
            // Two-space indent and CRLF line ends. Replace mode also turns line breaks inside
            // content into CRLF.
            XmlWriterSettings settings = new XmlWriterSettings();
            settings.Indent = true;
            settings.IndentChars = "  ";
            settings.NewLineChars = "\r\n";
            settings.NewLineHandling = NewLineHandling.Replace;
            try {
                int retVal;
                using (XmlWriter w = XmlWriter.Create(filename, settings))
                    retVal = Write(w, what);
                // Reached only after the writer has been disposed without an exception.
                IsChanged = WhatBits.None;
                return retVal;
            }
            catch {
                m_WriteBits = WhatBits.All;
                return 0;
            }
        }

        public string WriteSceneToString(WhatBits what = WhatBits.All) {
            // Uses default writer settings, so the output is not indented, unlike the file
            // overload. Returns null on any exception and leaves IsChanged untouched.
            try {
                StringBuilder sb = new StringBuilder();
                using (XmlWriter w = XmlWriter.Create(sb)) {
                    Write(w, what);
                }
                return sb.ToString();
            }
            catch {
                return null;
            }
        }

        public byte[] WriteSceneToUtf8(WhatBits what = WhatBits.All) {
            // A null from WriteSceneToString is passed on to GetBytes.
            return Encoding.UTF8.GetBytes(WriteSceneToString( what) );
        }

        /// <summary>
        /// Returns null on any exception and for a document with an unsupported Major.
        /// </summary>
        public static Scene CreateFromString(string s, WhatBits what = WhatBits.All) {
            try {
                XmlDocument xml = new XmlDocument();
                Utils.LoadStringIntoXmlDocument(xml, s);
                // A fresh Scene, so constructor defaults such as the "_Default" channel are
                // present before reading.
                Scene scene = new Scene();
                return scene.Read(xml.DocumentElement, what) == 0 ? null : scene;
            }
            catch{
            }
            return null;
        }

        /// <summary>
        /// Produces a LightChannels root with LightChannel children, the same shape
        /// ReadLightChannelsFromString expects. Returns null on any exception.
        /// </summary>
        public string WriteLightChannelsToString() {
            try {
                StringBuilder sb = new StringBuilder();
                using (XmlWriter w = XmlWriter.Create(sb)) {
                    w.WriteStartElement("LightChannels");
                    foreach (KeyValuePair<string, LightChannel> kvp in this.Channels) {
                        w.WriteStartElement("LightChannel");
                        w.WriteAttributeString("Name", kvp.Key);
                        kvp.Value.Write(w);
                        w.WriteEndElement();
                    }
                    w.WriteEndElement();
                }
                return sb.ToString();
            }
            catch {
                return null;
            }
        }

        public void ReadLightChannelsFromString(string s) {
            // Nothing here is caught around parsing, so malformed XML throws to the caller. A
            // string without a LightChannels root leaves root null.
            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            doc.LoadXml(s);
            XmlNode root = doc.SelectSingleNode("LightChannels");
            foreach (XmlNode n in root.SelectNodes("LightChannel")) {
                LightChannel lc = new LightChannel(this);
                if (n.Attributes.Count > 0) {
                    lc.Name = n.Attributes["Name"].Value;
                    lc.Read(n);
                    try {
                        // Existing names are overwritten and new ones added. Channels not named in
                        // the string stay in the scene.
                        if (this.Channels.ContainsKey(lc.Name))
                            this.Channels[lc.Name] = lc;
                        else
                            this.Channels.Add(lc.Name, lc);
                    }
                    catch {
                    }
                }
            }
        }

        #region SceneObject Edited Changed

        /// <summary>
        /// Category bits accumulated by setters and set to All by EndUpdateGeometry.
        /// </summary>
        public WhatBits IsDirty {
            get;
            set;
        }

        /// <summary>
        /// Set to None after a successful file Read or Write, and not otherwise changed in this
        /// class.
        /// </summary>
        public WhatBits IsChanged {
            get;
            set;
        }

        public bool RecordSceneObjectChanges {
            get;
            set;
        }

        /// <summary>
        /// True while Read(XmlNode) is loading, and reset to false at its normal end.
        /// </summary>
        public bool CreatingScene {
            get;
            set;
        }

        #endregion

        /// <summary>
        /// Set only through CalculateExtents in this class. Until then, min is above max.
        /// </summary>
        public Vec3 ExtentsMin
        {
            get { return m_ExtentsMin; }
            internal set { m_ExtentsMin = value; }
        }

        public Vec3 ExtentsMax
        {
            get { return m_ExtentsMax; }
            internal set { m_ExtentsMax = value; }
        }
        private Vec3 m_ExtentsMin = new Vec3(1e+8f);
        private Vec3 m_ExtentsMax = new Vec3(-1e+8f);
        /// <summary>
        /// Hold a caller's mask only during Write or Read; they read All at other times.
        /// </summary>
        public WhatBits m_WriteBits = WhatBits.All;
        public WhatBits m_ReadBits = WhatBits.All;

        float m_VertexScale = 1.0f;
    
        protected float m_Season;
        protected bool m_CustomSeason = false;

        //
        // IScene Lists
        // 
        public SceneDictionary<string, Mesh> Meshes;                        
        public SceneDictionary<string, InstanceDef> InstanceDefs;           
        public SceneDictionary<string, Instance> Instances;                 
                                                                            
        public SceneDictionary<string, Camera> Cameras;                     
                                                                            
        public SceneDictionary<string, Material> Materials;                 
        public SceneDictionary<string, Layer> Layers;                       

        // images
        public SceneDictionary<string, Hdr> Hdris;
        // Texture maps
        private SceneDictionary<string, TextureMap> Textures;
        /// <summary>
        /// Values are WeakReferences to Goniometry objects, which Write casts back with as.
        /// </summary>
        public SceneDictionary<string, WeakReference> Goniometries;

        // Light Scene objects
        public SceneDictionary<string, LightChannel> Channels;
        /// <summary>
        /// Keys are light Ids from Light elements and mesh light userIDs added during Write.
        /// </summary>
        public Dictionary<string, Light> Lights;


        public SceneDictionary<string, PlantDef> PlantDefs;                 
        public SceneDictionary<string, Plant> Plants;
        public SceneDictionary<string, LegacyPlantDef> LegacyPlantDefs;
        public SceneDictionary<string, LegacyPlant> LegacyPlants;


        public SceneDictionary<string, LegacyGroundcoverDef> LegacyGroundcovers;

        //
        // IScene Single Items
        // 

        public Background background;
        public Sun sun;
        protected Sky m_sky;                      
        protected Lighting m_lighting;
        public RenderSettings renderSettings;

        //
        // V2 stuff which is needed indirectly by support code
        // 

 
        System.Drawing.Bitmap m_Thumbnail = null; // full size thumbnail.

        public Dictionary<string, string> userData;

        public SceneList<ClippingPlane> ClippingPlanes;
     
        private DisplayUnitType m_DisplayUnits;

        public IntPtr pInternal;   // This is a pointer to a constructed Scene (assigned to by callee).

        /// <summary>
        /// FromId reads this with 1-based ids. EndUpdateGeometry nulls slots rather than removing
        /// them, so each remaining object's Id keeps its position.
        /// </summary>
        internal List<object> AllObjects;

        /// <summary>
        /// Set to 2 by the constructor and raised or lowered by Read only to values up to 2.
        /// </summary>
        private int m_Major;
        private int m_Minor;
    }
}
