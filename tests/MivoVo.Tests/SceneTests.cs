/*
 * Tests the scene model. It covers XML round trips through a file, a string and UTF-8 bytes;
 * failure handling for unreadable or newer files; masked reads and plugin-mode writes; thumbnail
 * extraction; edits that rename, replace or remove geometry and track dirty flags; extents;
 * locking; and transforms. FullScene builds one scene with an object of each kind, and
 * AssertFullScene checks one value of each after a read. TempFile and Triangle are shared helpers
 * that the other test classes also use.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Xml;
using MivoVo;
using Xunit;

namespace MivoVo.Tests
{
    public class SceneTests
    {
        /// <summary>
        /// Returns a unique temp path without creating the file. Callers delete it in finally
        /// blocks, and a path never written to serves as a missing file.
        /// </summary>
        internal static string TempFile(string extension = ".ArScene")
        {
            return Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + extension);
        }

        /// <summary>
        /// Builds a one-face mesh of three points in the z = 0 plane, with an optional material
        /// name.
        /// </summary>
        internal static Mesh Triangle(Scene scene, string name, string material = null)
        {
            Mesh mesh = new Mesh(scene) { Name = name, Material = material };
            mesh.m_Points.AddRange(new[] { new Vec3(0, 0, 0), new Vec3(1, 0, 0), new Vec3(0, 1, 0) });
            mesh.m_Faces.Add(new IVec3(0, 1, 2));
            return mesh;
        }

        /// <summary>
        /// Every object added here has a matching check in AssertFullScene, so adding a kind of
        /// object to the round trip means adding to both.
        /// </summary>
        static Scene FullScene()
        {
            Scene scene = new Scene();
            scene.DisplayUnits = DisplayUnitType.Feet;
            scene.Season = 0.5f;
            scene.Layers.Add("Walls", new Layer(scene) { Name = "Walls", Material = "Brick", Visible = false });
            Material brick = Material.Create(scene, MaterialType.Metal, "Brick");
            scene.Materials.Add(brick.Name, brick);
            scene.Cameras.Add("Front", new Camera(scene) { Name = "Front", Eye = new Vec3(1, 2, 3), Fov = 0.7f });
            Mesh floor = Triangle(scene, "Floor", "Brick");
            // The floor's light refers by name to the Lamps channel added further down.
            floor.LightSource = new Light(scene) { Power = 123, Channel = "Lamps" };
            scene.Meshes.Add(floor.Name, floor);
            InstanceDef def = new InstanceDef(scene) { Name = "Chair" };
            def.Meshes.Add("Seat", Triangle(scene, "Seat"));
            scene.InstanceDefs.Add(def.Name, def);
            scene.Instances.Add("Chair1", new Instance(scene) { Name = "Chair1", m_Def = "Chair", m_Transform = Matrix.Translation(new Vec3(5, 0, 0)) });
            PlantDef oak = new PlantDef(scene) { name = "Oak", branches = BranchDef.Trunk(scene), GCDensity = 7 };
            scene.PlantDefs.Add(oak.name, oak);
            scene.Plants.Add("Oak1", new Plant(scene) { Name = "Oak1", DefName = "Oak", Seed = 42 });
            scene.LegacyPlantDefs.Add("Fern", new LegacyPlantDef(scene) { Name = "Fern", NumTrunks = 3 });
            scene.LegacyPlants.Add("Fern1", new LegacyPlant(scene) { Name = "Fern1", DefName = "Fern", Seed = 9 });
            scene.LegacyGroundcovers.Add("Grass", new LegacyGroundcoverDef(scene) { Name = "Grass", InstanceDef = "Chair", Density = 12 });
            scene.Channels.Add("Lamps", new LightChannel(scene) { Name = "Lamps", Strength = 0.5f });
            scene.Lights.Add("L1", new Light(scene) { userID = "L1", Name = "Spot", Power = 77 });
            scene.ClippingPlanes.Add(new ClippingPlane(scene) { Normal = new Vec3(0, 0, 1), PointOnPlane = new Vec3(0, 0, 2) });
            scene.sun.Latitude = 10;
            scene.sky.Saturation = 0.25f;
            scene.lighting.Exposure = 2;
            scene.renderSettings.Width = 640;
            scene.background.UseBackground = true;
            // A non-ASCII value checks that user data survives encoding.
            scene.userData["owner"] = "tésts";
            return scene;
        }

        static void AssertFullScene(Scene read)
        {
            // CreateFromString gives null when parsing fails, so that failure stops here first.
            Assert.NotNull(read);
            Assert.Equal(DisplayUnitType.Feet, read.DisplayUnits);
            Assert.Equal(0.5f, read.Season);
            Assert.Equal("Brick", read.Layers["Walls"].Material);
            Assert.False(read.Layers["Walls"].Visible);
            Assert.Equal(MaterialType.Metal, read.Materials["Brick"].MatType);
            Assert.Equal(new Vec3(1, 2, 3), read.Cameras["Front"].Eye);
            Assert.Equal(0.7f, read.Cameras["Front"].Fov);
            Assert.Equal(3, read.Meshes["Floor"].m_Points.Count);
            Assert.Equal("Brick", read.Meshes["Floor"].Material);
            Assert.Equal(123, read.Meshes["Floor"].LightSource.Power);
            Assert.Equal(3, read.InstanceDefs["Chair"].Meshes["Seat"].m_Points.Count);
            Assert.Equal("Chair", read.Instances["Chair1"].m_Def);
            Assert.Equal(5, read.Instances["Chair1"].m_Transform.m_03);
            Assert.Equal(7, read.PlantDefs["Oak"].GCDensity);
            Assert.Equal("Trunk", read.PlantDefs["Oak"].branches.name);
            Assert.Equal(42, read.Plants["Oak1"].Seed);
            Assert.Equal(3, read.LegacyPlantDefs["Fern"].NumTrunks);
            Assert.Equal(9, read.LegacyPlants["Fern1"].Seed);
            Assert.Equal(12, read.LegacyGroundcovers["Grass"].Density);
            Assert.Equal(0.5f, read.Channels["Lamps"].Strength);
            Assert.Equal(77, read.Lights["L1"].Power);
            Assert.Equal(new Vec3(0, 0, 2), read.ClippingPlanes.Single().PointOnPlane);
            Assert.Equal(10, read.sun.Latitude);
            Assert.Equal(0.25f, read.sky.Saturation);
            Assert.Equal(2, read.lighting.Exposure);
            Assert.Equal(640, read.renderSettings.Width);
            Assert.True(read.background.UseBackground);
            Assert.Equal("tésts", read.userData["owner"]);
        }

        [Fact]
        public void EveryKindOfObjectRoundTripsThroughFileStringAndBytes()
        {
            Scene scene = FullScene();
            string file = TempFile();
            try
            {
                // Write and Read return 1 on success and 0 on failure, which the tests below
                // depend on.
                Assert.Equal(1, scene.Write(file));
                Scene read = new Scene();
                Assert.Equal(1, read.Read(file));
                AssertFullScene(read);
            }
            finally
            {
                File.Delete(file);
            }
            // The same checks run on the string form and on the UTF-8 byte form decoded back to a
            // string.
            AssertFullScene(Scene.CreateFromString(scene.WriteSceneToString()));
            AssertFullScene(Scene.CreateFromString(Encoding.UTF8.GetString(scene.WriteSceneToUtf8())));
        }

        [Fact]
        public void UnreadableScenesAreReportedWithoutThrowing()
        {
            Scene scene = new Scene();
            // A missing file reads as 0 instead of throwing, and the read mask stays All.
            Assert.Equal(0, scene.Read(TempFile()));
            Assert.Equal(WhatBits.All, scene.m_ReadBits);
            // Truncated XML and non-XML text both give null.
            Assert.Null(Scene.CreateFromString("<ArScene><Major>"));
            Assert.Null(Material.CreateFromString("not xml"));
            Scene future = new Scene();
            XmlDocument doc = new XmlDocument();
            doc.LoadXml("<ArScene><Major>3</Major><Layer Name=\"L\"/></ArScene>");
            // A Major of 3 makes Read return 0, and the Layer element in the same document is not
            // loaded.
            Assert.Equal(0, future.Read(doc.DocumentElement));
            Assert.Empty(future.Layers);
            Assert.Null(Scene.CreateFromString(doc.OuterXml));

            // A rejected newer file leaves the scene as it was: unmasked, and still version 2.
            Assert.Equal(0, future.Read(doc.DocumentElement, WhatBits.Materials));
            future.Layers.Add("Walls", new Layer(future) { Name = "Walls" });
            // The single layer comes back from the write and reparse, which shows the rejected
            // read left the scene usable.
            Assert.Equal("Walls", Scene.CreateFromString(future.WriteSceneToString()).Layers.Single().Key);

            // A failed save releases the file, so the next save of it succeeds.
            string file = TempFile();
            try
            {
                // A user-data key containing a space makes the save return 0.
                future.userData["bad key"] = "x";
                Assert.Equal(0, future.Write(file));
                future.userData.Clear();
                Assert.Equal(1, future.Write(file));
                Assert.Equal(1, new Scene().Read(file));
            }
            finally
            {
                File.Delete(file);
            }
        }

        [Fact]
        public void ALightWithoutUserIdLoadsBackWithTheRestOfTheScene()
        {
            Scene scene = new Scene();
            // The light has no userID and is keyed "Lamp"; it must come back under that key
            // without stopping the mesh from loading.
            scene.Lights.Add("Lamp", new Light(scene) { Power = 55 });
            scene.Meshes.Add("Floor", Triangle(scene, "Floor"));
            Scene read = Scene.CreateFromString(scene.WriteSceneToString());
            Assert.NotNull(read);
            Assert.Equal(55, read.Lights["Lamp"].Power);
            Assert.True(read.Meshes.ContainsKey("Floor"));
        }

        [Fact]
        public void MaskedReadAndPluginModeWriteKeepOnlyWhatIsAsked()
        {
            Scene scene = FullScene();
            string file = TempFile();
            try
            {
                scene.Write(file);
                Scene meshesOnly = new Scene();
                // A Meshes mask loads only meshes, leaving materials and instances empty, and
                // m_ReadBits is All again after the read.
                Assert.Equal(1, meshesOnly.Read(file, WhatBits.Meshes));
                Assert.True(meshesOnly.Meshes.ContainsKey("Floor"));
                Assert.Empty(meshesOnly.Materials);
                Assert.Empty(meshesOnly.Instances);
                Assert.Equal(WhatBits.All, meshesOnly.m_ReadBits);
                Scene plantDefsOnly = new Scene();
                // The PlantDefs mask also brings in legacy groundcover definitions, but not legacy
                // plants.
                plantDefsOnly.Read(file, WhatBits.PlantDefs);
                Assert.Equal(12, plantDefsOnly.LegacyGroundcovers["Grass"].Density);
                Assert.Empty(plantDefsOnly.LegacyPlants);
                // Masking works on the write side too: a Materials mask writes materials and
                // leaves out meshes and layers.
                Scene materialsOnly = Scene.CreateFromString(scene.WriteSceneToString(WhatBits.Materials));
                Assert.True(materialsOnly.Materials.ContainsKey("Brick"));
                Assert.Empty(materialsOnly.Meshes);
                Assert.Empty(materialsOnly.Layers);
            }
            finally
            {
                File.Delete(file);
            }

            Material plain = Material.Create(scene, MaterialType.Standard, "Plain");
            scene.Materials.Add(plain.Name, plain);
            // Clearing every Changed flag first means only edits made after
            // RecordSceneObjectChanges is turned on are counted.
            foreach (var kvp in scene.Materials)
                kvp.Value.Changed = false;
            scene.RecordSceneObjectChanges = true;
            plain.IsDecal = true;
            scene.PluginMode = true;
            // In plugin mode the export carries only the changed material, Plain, so Brick is left
            // out; it also holds a camera under a fixed name that FullScene never added.
            Scene exported = Scene.CreateFromString(scene.WriteSceneToString());
            Assert.Equal(new[] { "Plain" }, exported.Materials.Keys.ToArray());
            Assert.True(exported.Materials["Plain"].IsDecal);
            Assert.True(exported.Cameras.ContainsKey("ArStudio"));
        }

        [Fact]
        public void TheThumbnailIsExtractedWithoutLoadingTheScene()
        {
            Scene scene = new Scene();
            // The image is solid red and 64 by 32, so both its size and a pixel colour can be
            // checked after extraction.
            Bitmap thumb = new Bitmap(64, 32);
            using (Graphics g = Graphics.FromImage(thumb))
                g.Clear(Color.Red);
            scene.Thumbnail = thumb;
            string file = TempFile();
            try
            {
                scene.Write(file);
                // ExtractThumbnail reads the image directly from the saved file, without loading a
                // Scene.
                Bitmap full = Scene.ExtractThumbnail(file);
                Assert.Equal(64, full.Width);
                Assert.Equal(32, full.Height);
                Assert.Equal(255, full.GetPixel(10, 10).R);
                // An argument of 32 gives 16 by 8, a quarter of each side, so the 2:1 aspect is
                // kept.
                Bitmap small = Scene.ExtractThumbnail(file, 32);
                Assert.Equal(new Size(16, 8), small.Size);
            }
            finally
            {
                File.Delete(file);
            }
            // A file that does not exist still yields a 128 by 128 image instead of null.
            Assert.Equal(new Size(128, 128), Scene.ExtractThumbnail(TempFile()).Size);
        }

        [Fact]
        public void SceneEditsKeepTheSceneConsistent()
        {
            Scene scene = new Scene();
            Camera front = new Camera(scene) { Name = "Front", Eye = new Vec3(4, 5, 6) };
            scene.Cameras.Add(front.Name, front);
            // Adding the first camera makes it current and also adds an _Original camera.
            Assert.Equal(new Vec3(4, 5, 6), scene.GetCurrentCamera().Eye);
            Assert.True(scene.Cameras.ContainsKey("_Original"));
            // SetCurrentCamera accepts an unnamed camera, and its eye becomes the current one.
            scene.SetCurrentCamera(new Camera(scene) { Eye = new Vec3(7, 8, 9) });
            Assert.Equal(new Vec3(7, 8, 9), scene.GetCurrentCamera().Eye);

            Material brick = Material.Create(scene, MaterialType.Standard, "Brick");
            scene.Materials.Add(brick.Name, brick);
            scene.Layers.Add("Walls", new Layer(scene) { Name = "Walls", Material = "Brick" });
            Mesh wall = Triangle(scene, "Wall", "Brick");
            wall.Source = "cad";
            scene.Meshes.Add(wall.Name, wall);
            // Renaming a material rewrites the name in layers and meshes and keys the same
            // Material object under the new name.
            scene.ChangeMaterialNameReferences("Brick", "Stone");
            Assert.Equal("Stone", scene.Layers["Walls"].Material);
            Assert.Equal("Stone", scene.Meshes["Wall"].Material);
            Assert.Same(brick, scene.Materials["Stone"]);
            Assert.Same(wall, scene.FromId(wall.Id));

            Mesh old = Triangle(scene, "Old");
            old.Source = "cad";
            scene.Meshes.Add(old.Name, old);
            InstanceDef def = new InstanceDef(scene) { Name = "Chair", Source = "cad" };
            def.Meshes.Add("Seat", Triangle(scene, "Seat"));
            def.Meshes.Add("Leg", Triangle(scene, "Leg"));
            scene.InstanceDefs.Add(def.Name, def);
            // Between BeginUpdateGeometry and EndUpdateGeometry, geometry from source "cad" that
            // is not added again is dropped when the update ends: Old and the Leg mesh go, while
            // Wall and Seat stay.
            scene.BeginUpdateGeometry("cad");
            scene.Meshes.Add("Wall", Triangle(scene, "Wall"));
            scene.InstanceDefs.Add("Chair", new InstanceDef(scene));
            def.Meshes.Add("Seat", Triangle(scene, "Seat"));
            scene.EndUpdateGeometry();
            Assert.Equal(new[] { "Wall" }, scene.Meshes.Keys.ToArray());
            Assert.Equal(new[] { "Seat" }, def.Meshes.Keys.ToArray());
            // The dropped mesh can no longer be found by its Id.
            Assert.Null(scene.FromId(old.Id));
            // RemoveGeometry clears everything left from that source, meshes and instance
            // definitions alike.
            scene.RemoveGeometry("cad");
            Assert.Empty(scene.Meshes);
            Assert.Empty(scene.InstanceDefs);

            // The dirty flags are reset so only the three edits below are measured, and the mask
            // keeps other bits out of the comparison.
            scene.IsDirty = WhatBits.None;
            scene.Meshes.Add("Floor", Triangle(scene, "Floor"));
            scene.Season = 0.25f;
            scene.Thumbnail = new Bitmap(4, 4);
            Assert.Equal(WhatBits.Meshes | WhatBits.Geometry | WhatBits.Scene, scene.IsDirty & (WhatBits.Meshes | WhatBits.Geometry | WhatBits.Scene));
            string file = TempFile();
            try
            {
                scene.Write(file);
                // A successful Write clears IsChanged.
                Assert.Equal(WhatBits.None, scene.IsChanged);
                scene.Layers["Walls"].Visible = false;
                // Hiding a layer sets exactly Triangles, Shapes and Rebox.
                Assert.Equal(WhatBits.Triangles | WhatBits.Shapes | WhatBits.Rebox, scene.IsChanged);
            }
            finally
            {
                File.Delete(file);
            }
        }

        [Fact]
        public void ExtentsCoverMeshesAndRotatedInstances()
        {
            Scene scene = new Scene();
            scene.Meshes.Add("Floor", Triangle(scene, "Floor"));
            InstanceDef def = new InstanceDef(scene) { Name = "Box" };
            Mesh box = new Mesh(scene) { Name = "Unit" };
            box.m_Points.AddRange(new[] { new Vec3(0, 0, 0), new Vec3(1, 1, 1) });
            def.Meshes.Add(box.Name, box);
            scene.InstanceDefs.Add(def.Name, def);
            Matrix rotate = Matrix.Rotation(new Vec3(0, 0, 1), (float)(Math.PI / 4));
            // The box is rotated 45° about z and then moved 10 along x. Extents use the box's
            // bounding corners, not just its two points: corner (1, 0, 0) turns to (√0.5, √0.5,
            // 0), giving max x 10 + √0.5, and (1, 1, 1) turns to (0, √2, 1), giving max y √2.
            scene.Instances.Add("Box at 10", new Instance(scene) { m_Def = "Box", m_Transform = Matrix.Translation(new Vec3(10, 0, 0)) * rotate });
            scene.CalculateExtents();
            // The floor triangle at the origin keeps min x at 0.
            Assert.Equal(0, scene.ExtentsMin.x, 4);
            Assert.Equal(10 + Math.Sqrt(0.5), scene.ExtentsMax.x, 4);
            Assert.Equal(Math.Sqrt(2), scene.ExtentsMax.y, 4);
            Assert.Equal(1, scene.ExtentsMax.z, 4);
        }

        [Fact]
        public void LocksStayWithTheThreadThatHoldsThem()
        {
            Layer layer = new Layer(new Scene());
            // With the lock held here, TryLockObject on another thread returns 0 instead of
            // waiting, so the join succeeds.
            Assert.True(layer.Lock());
            int result = -1;
            Thread other = new Thread(() => result = layer.TryLockObject(2, 1)) { IsBackground = true };
            other.Start();
            Assert.True(other.Join(5000));
            Assert.Equal(0, result);
            layer.Unlock();

            // reading a scene's display units leaves the scene lock with the caller that holds it
            Scene scene = new Scene();
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(FullScene().WriteSceneToString());
            Assert.True(scene.Lock());
            Assert.Equal(1, scene.Read(doc.DocumentElement));
            Thread taker = new Thread(() => scene.Lock()) { IsBackground = true };
            taker.Start();
            // A 200 ms join that fails shows the other thread is blocked, and Unlock then lets it
            // finish.
            Assert.False(taker.Join(200));
            scene.Unlock();
            Assert.True(taker.Join(5000));
        }

        [Fact]
        public void InstancesWithTransformsRoundTrip()
        {
            Scene scene = new Scene();
            InstanceDef def = new InstanceDef(scene) { Name = "Table" };
            def.Meshes.Add("Top", Triangle(scene, "Top"));
            def.Instances.Add("Vase", new Instance(scene) { m_Def = "Vase", m_Transform = Matrix.Translation(new Vec3(0, 0, 1)) });
            scene.InstanceDefs.Add(def.Name, def);
            // A rotation of 90° about z, then a translation by (1, 2, 3): the point (1, 0, 0)
            // turns to (0, 1, 0) and moves to (1, 3, 3), while TransformVec only turns the
            // direction, to (0, 1, 0).
            Matrix m = Matrix.Translation(new Vec3(1, 2, 3)) * Matrix.Rotation(new Vec3(0, 0, 1), (float)(Math.PI / 2));
            scene.Instances.Add("T1", new Instance(scene) { m_Def = "Table", m_Transform = m });

            Vec3 p = Vec3.TransformPoint(m, new Vec3(1, 0, 0));
            Assert.Equal(1, p.x, 5);
            Assert.Equal(3, p.y, 5);
            Assert.Equal(3, p.z, 5);
            Vec3 d = Vec3.TransformVec(m, new Vec3(1, 0, 0));
            Assert.Equal(0, d.x, 5);
            Assert.Equal(1, d.y, 5);

            Scene read = Scene.CreateFromString(scene.WriteSceneToString());
            Instance t1 = read.Instances["T1"];
            Assert.Equal("Table", t1.m_Def);
            // Rotation terms are compared to 5 decimals, while the translation term is compared
            // exactly.
            Assert.Equal(m.m_01, t1.m_Transform.m_01, 5);
            Assert.Equal(m.m_13, t1.m_Transform.m_13);
            Assert.Equal(1, t1.m_Transform.m_33);
            Assert.Equal(1, read.InstanceDefs["Table"].Instances["Vase"].m_Transform.m_23);
            // Meshes inside an instance definition read back flagged as Instanced.
            Assert.True(read.InstanceDefs["Table"].Meshes["Top"].Instanced);
            // The read instance is given a nonzero Id.
            Assert.NotEqual(0, t1.Id);
        }

        [Fact]
        public void LegacyPlantsAndDefinitionsRoundTrip()
        {
            Scene scene = new Scene();
            // The definition's Type of "Groundcover" is what the plant's IsGroundcover reports at
            // the end.
            LegacyPlantDef def = new LegacyPlantDef(scene) { Name = "Palm", Type = "Groundcover", m_FrondTexture = "frond.png", LeafHighlight = 0.3f };
            def.m_Order.Add(new LegacyPlantOrder { m_a1 = 1.5f, m_nBranches = 4 });
            scene.LegacyPlantDefs.Add(def.Name, def);
            scene.LegacyPlants.Add("Palm1", new LegacyPlant(scene) { Name = "Palm1", DefName = "Palm", Location = new Vec3(1, 2, 0), Scale = 2, Layer = "Trees" });

            Scene read = Scene.CreateFromString(scene.WriteSceneToString());
            LegacyPlantDef d = read.LegacyPlantDefs["Palm"];
            Assert.Equal("frond.png", d.m_FrondTexture);
            Assert.Equal(0.3f, d.LeafHighlight);
            Assert.Equal(4, d.m_Order.Single().m_nBranches);
            LegacyPlant p = read.LegacyPlants["Palm1"];
            Assert.Equal(new Vec3(1, 2, 0), p.Location);
            Assert.Equal(2, p.Scale);
            Assert.Equal("Trees", p.Layer);
            Assert.True(p.IsGroundcover());
        }
    }
}
