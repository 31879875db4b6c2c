/*
 * Checks material serialization and editing. Every material type must round-trip through its XML
 * string with one distinguishing property, and composite materials are cloned and converted to
 * other types. Child and blend-mask textures must survive repeated saves and a garbage collection.
 * Other tests embed bump and displacement maps in a scene, load textures named by a file path,
 * draw thumbnails and inspect their pixels, and round-trip mesh UV mappings and decals. Shared
 * helpers attach the 2×1 Pixels image as a colour texture and compare maps against it.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using MivoVo;
using Xunit;

namespace MivoVo.Tests
{
    public class MaterialTests
    {
        // 2 x 1 pixels, B,G,R,A: pure blue, then half-transparent red
        static readonly byte[] Pixels = { 255, 0, 0, 255, 0, 0, 255, 128 };

        /// <summary>
        /// AddTexture takes a path, raw pixels, width and height and returns 1 on success. The
        /// texture can later be found by its file name alone, as GetTexture("brick.png") shows.
        /// </summary>
        static TextureMap AddColorTexture(ElementalMaterial m, string file = "brick.png")
        {
            Assert.Equal(1, m.Color.AddTexture(m, "/textures/" + file, Pixels, 2, 1));
            return m.Color.MaterialMap.Texture;
        }

        /// <summary>
        /// Compares the raw bytes exactly, so any reordering or premultiplication of the B,G,R,A
        /// data would fail here.
        /// </summary>
        static void AssertTexturePixels(TextureMap t)
        {
            Assert.Equal(2, t.Map.Width);
            Assert.Equal(1, t.Map.Height);
            Assert.Equal(Pixels, t.Map.m_Pixels);
        }

        /// <summary>
        /// Writes the material, reads it back without a scene and checks its type and name. It
        /// returns the copy as T so callers can check one field; IsAssignableFrom fails the test if
        /// the copy is not a T.
        /// </summary>
        static T RoundTrip<T>(T m) where T : Material
        {
            string xml = m.WriteToString();
            Assert.NotNull(xml);
            Material read = Material.CreateFromString(xml);
            Assert.NotNull(read);
            Assert.Equal(m.MatType, read.MatType);
            Assert.Equal(m.Name, read.Name);
            return Assert.IsAssignableFrom<T>(read);
        }

        [Fact]
        public void EveryMaterialTypeRoundTripsClonesAndChangesType()
        {
            Scene scene = new Scene();
            // Each material is named after its type, so names stay unique within the scene.
            Material Make(MaterialType t) => Material.Create(scene, t, t.ToString());
            var standard = (StandardMaterial)Make(MaterialType.Standard);
            standard.Reflections.Value = 0.4f;
            Assert.Equal(0.4f, RoundTrip(standard).Reflections.Value);
            var metal = (MetallicMaterial)Make(MaterialType.Metal);
            metal.Opacity.Value = 0.5f;
            Assert.Equal(0.5f, RoundTrip(metal).Opacity.Value);
            var glass = (RefractiveMaterial)Make(MaterialType.Refractive);
            glass.IOR = 1.7f;
            Assert.Equal(1.7f, RoundTrip(glass).IOR);
            var skin = (ScatteringMaterial)Make(MaterialType.Scattering);
            skin.Absorption = 0.2f;
            Assert.Equal(0.2f, RoundTrip(skin).Absorption);
            var coat = (CoatedMaterial)Make(MaterialType.Coated);
            coat.Reflections = 0.8f;
            Assert.Equal(0.8f, RoundTrip(coat).Reflections);
            var tile = (TileMaterial)Make(MaterialType.Tile);
            tile.Step = 0.5f;
            Assert.Equal(0.5f, RoundTrip(tile).Step);
            var solid = (FractalMaterial)Make(MaterialType.SolidTexture);
            solid.Weight = 0.6f;
            Assert.Equal(0.6f, RoundTrip(solid).Weight);

            var blend = (BlendedMaterial)Make(MaterialType.Blended);
            blend.Blend.Value = 0.25f;
            ((StandardMaterial)blend.FirstChild).Color.RGB = new Vec3(1, 0, 0);
            // Slot 1 is the second child; the first child is already a standard material, as the
            // cast above relies on.
            blend.AttachChild(1, Material.Create(scene, MaterialType.Metal, "Chrome"));
            BlendedMaterial readBlend = RoundTrip(blend);
            Assert.Equal(0.25f, readBlend.Blend.Value);
            Assert.Equal(new Vec3(1, 0, 0), ((StandardMaterial)readBlend.FirstChild).Color.RGB);
            Assert.IsType<MetallicMaterial>(readBlend.SecondChild);
            Assert.Equal("Chrome", readBlend.SecondChild.Name);
            // After reading, the child points back to its new parent rather than the original
            // blend.
            Assert.Same(readBlend, readBlend.SecondChild.Parent);

            var clone = (BlendedMaterial)Material.Clone(blend);
            Assert.NotSame(blend, clone);
            Assert.Equal(0.25f, clone.Blend.Value);
            Assert.Equal("Chrome", clone.SecondChild.Name);
            // A fresh clone reports no pending changes even though its source was edited.
            Assert.False(clone.Changed);

            standard.Roughness.Value = 0.3f;
            standard.Color.RGB = new Vec3(0, 1, 0);
            AddColorTexture(standard);
            standard.IsPlant = true;
            var newMetal = (MetallicMaterial)Make(MaterialType.Metal);
            // The type change carries the shared properties across: colour, roughness, the plant
            // flag and the colour texture, which must also survive a further round trip.
            ElementalMaterial.ChangeMaterialType(standard, newMetal);
            Assert.Equal(new Vec3(0, 1, 0), newMetal.Color.RGB);
            Assert.Equal(0.3f, newMetal.Roughness.Value);
            Assert.True(newMetal.IsPlant);
            Assert.NotNull(newMetal.GetTexture("brick.png"));
            Assert.NotNull(RoundTrip(newMetal).Color.MaterialMap.Texture);
        }

        [Fact]
        public void CompositeChildrenKeepTheirTextures()
        {
            // All four types are used as binary materials whose first child is elemental, so one
            // texture check covers every composite.
            foreach (MaterialType type in new[] { MaterialType.Blended, MaterialType.Coated, MaterialType.Tile, MaterialType.SolidTexture })
            {
                var composite = (BinaryMaterial)Material.Create(null, type, "Composite");
                AddColorTexture((ElementalMaterial)composite.FirstChild);
                Material read = RoundTrip(composite);
                var child = (ElementalMaterial)((BinaryMaterial)read).FirstChild;
                AssertTexturePixels(child.Color.MaterialMap.Texture);
                // The second round trip starts from the loaded copy, so its texture must be
                // written out again from read data, not only from the material that added it.
                Material again = Material.CreateFromString(read.WriteToString());
                AssertTexturePixels(((ElementalMaterial)((BinaryMaterial)again).FirstChild).Color.MaterialMap.Texture);
            }

            // The blend mask stays held by the loaded material, through a collection and another save.
            var blended = (BlendedMaterial)Material.Create(null, MaterialType.Blended, "Mix");
            Assert.Equal(1, blended.Blend.AddTexture(blended, "/textures/mask.png", Pixels, 2, 1));
            var loaded = (BlendedMaterial)Material.CreateFromString(blended.WriteToString());
            // Forcing a collection here would drop the mask if nothing but the loaded material's
            // reference chain failed to hold it; the save afterwards must still find its pixels.
            GC.Collect();
            GC.WaitForPendingFinalizers();
            AssertTexturePixels(((BlendedMaterial)Material.CreateFromString(loaded.WriteToString())).Blend.MaterialMap.Texture);
        }

        [Fact]
        public void TexturesBumpsAndDisplacementAreEmbeddedAndRead()
        {
            Scene scene = new Scene();
            var brick = (StandardMaterial)Material.Create(scene, MaterialType.Standard, "Brick");
            TextureMap texture = AddColorTexture(brick);
            brick.Bump = BumpType.NormalMap;
            brick.BumpTex = new BumpMap(scene) { MapType = BumpMapType.Normal, Texture = texture, Strength = 0.5f };
            // One TextureMap serves colour, bump and displacement; after reading, Assert.Same
            // checks that they still share a single instance.
            brick.DisplacementTex = new DisplacementMap(scene) { Displacement = 0.2f, Offset = 0.1f, Texture = texture };
            Assert.True(brick.IsDisplaced());
            scene.Materials.Add(brick.Name, brick);

            var read = (StandardMaterial)Scene.CreateFromString(scene.WriteSceneToString()).Materials["Brick"];
            AssertTexturePixels(read.Color.MaterialMap.Texture);
            Assert.Equal(BumpType.NormalMap, read.Bump);
            Assert.Equal(BumpMapType.Normal, read.BumpTex.MapType);
            Assert.Equal(0.5f, read.BumpTex.Strength);
            Assert.Equal(0.2f, read.DisplacementTex.Displacement);
            Assert.Equal(0.1f, read.DisplacementTex.Offset);
            Assert.Same(read.Color.MaterialMap.Texture, read.DisplacementTex.Texture);
            brick.Color.MaterialMap.Rotation = 45;
            // Clone copies the map's rotation along with the texture.
            Assert.Equal(45, brick.Color.MaterialMap.Clone().Rotation);
            Assert.NotNull(read.WriteToString());

            InternalBitmap bitmap = InternalBitmap.Create(Pixels, 2, 1);
            // Invert replaces each colour byte with 255 minus it and keeps alpha: blue (255, 0, 0,
            // 255) becomes (0, 255, 255, 255), and red (0, 0, 255, 128) becomes (255, 255, 0,
            // 128).
            bitmap.Invert();
            Assert.Equal(new byte[] { 0, 255, 255, 255, 255, 255, 0, 128 }, bitmap.m_Pixels);
            bitmap = InternalBitmap.Create(new byte[] { 255, 255, 255, 255 }, 1, 1);
            // Colorize scales white by (1, 0, 0.5); in B,G,R order this gives index 2 = 255, index
            // 1 = 0 and index 0 ≈ 127.
            bitmap.Colorize(new Vec3(1, 0, 0.5f));
            Assert.InRange(bitmap.m_Pixels[2], 254, 255);
            Assert.Equal(0, bitmap.m_Pixels[1]);
            Assert.InRange(bitmap.m_Pixels[0], 126, 128);
        }

        [Fact]
        public void ATextureNamedByItsPathIsLoadedFromDisk()
        {
            string file = SceneTests.TempFile(".png");
            using (Bitmap b = new Bitmap(3, 2))
                b.Save(file, ImageFormat.Png);
            try
            {
                // The map is named by the full path of a real 3×2 PNG, which must load both with
                // and without a scene; the texture's name becomes the file name only.
                string xml = "<Material Type=\"Standard\" Name=\"Old\"><Color><Texture><MapName>" + file +
                    "</MapName></Texture><RGB>1 1 1</RGB></Color></Material>";
                foreach (Scene scene in new[] { null, new Scene() })
                {
                    var m = (StandardMaterial)Material.CreateFromString(xml, scene);
                    Assert.NotNull(m);
                    TextureMap t = m.Color.MaterialMap.Texture;
                    Assert.Equal(Path.GetFileName(file), t.Name);
                    Assert.Equal(3, t.Map.Width);
                    Assert.Same(t, m.GetTexture(t.Name));
                }
                Scene owner = new Scene();
                // Adding the same path twice returns the same TextureMap object.
                Assert.Same(owner.AddTextureMap(file), owner.AddTextureMap(file));

                // a map that names no texture is read without one; a missing file gives no texture
                var bare = (StandardMaterial)Material.CreateFromString(xml.Replace("<MapName>" + file + "</MapName>", ""));
                Assert.Null(bare.Color.MaterialMap.Texture);
                string missing = file + ".gone.png";
                Assert.Null(TextureMap.Create(owner, missing));
                Assert.Null(owner.AddTextureMap(missing));
                var doc = new System.Xml.XmlDocument();
                doc.LoadXml("<TextureMap><Name>" + Path.GetFileName(missing) + "</Name><FullPath>" + missing + "</FullPath></TextureMap>");
                // Read returns −4 when FullPath names a file that does not exist.
                Assert.Equal(-4, new TextureMap(owner, "gone").Read(doc.DocumentElement));
            }
            finally
            {
                File.Delete(file);
            }
        }

        [Fact]
        public void ThumbnailsShowColourOpacityAndReflection()
        {
            var red = (StandardMaterial)Material.Create(null, MaterialType.Standard, "Red");
            red.Color.RGB = new Vec3(1, 0, 0);
            // In a 20-pixel thumbnail of plain opaque red, the centre pixel is exactly opaque red.
            Color c = red.GetThumbnail(20).GetPixel(10, 10);
            Assert.Equal(Color.FromArgb(255, 255, 0, 0).ToArgb(), c.ToArgb());

            var window = (StandardMaterial)Material.Create(null, MaterialType.Standard, "Window");
            TextureMap texture = new TextureMap(null, "window.png") { Map = InternalBitmap.Create(Pixels, 2, 1) };
            // The left alpha-map pixel is opaque blue and the right one is red with alpha 128. The
            // thumbnail must be fully transparent near its top edge, blue on the left, and red on
            // the right with lower but non-zero alpha.
            window.SetTransparentAlphaMap(texture);
            Bitmap tile = window.GetThumbnail(20);
            Assert.Equal(20, tile.Width);
            Assert.Equal(0, tile.GetPixel(10, 1).A);
            Color left = tile.GetPixel(4, 10), right = tile.GetPixel(16, 10);
            Assert.True(left.B > left.R && right.R > right.B);
            Assert.True(left.A > right.A && right.A > 0);

            var mirror = (StandardMaterial)Material.Create(null, MaterialType.Standard, "Mirror");
            mirror.Color.RGB = new Vec3(0, 0, 0);
            Assert.Equal(0, mirror.GetThumbnail(20).GetPixel(10, 10).R);
            mirror.Reflections.Value = 1;
            Assert.True(mirror.GetThumbnail(20).GetPixel(10, 10).R > 100);
            mirror.Color.RGB = new Vec3(0.2f, 0.4f, 0.6f);
            mirror.Reflections.Value = 0.5f;
            Color blue = mirror.GetThumbnail(20).GetPixel(10, 10);
            // Colour (0.2, 0.4, 0.6) at half reflection keeps the order B > G > R, and R rises
            // above 51 (0.2 · 255), so reflection lightens the tile.
            Assert.True(blue.B > blue.G && blue.G > blue.R && blue.R > 51, blue.ToString());
        }

        [Fact]
        public void MeshMappingsAndDecalsRoundTrip()
        {
            Scene scene = new Scene();
            // Uses the single-triangle mesh from SceneTests; its default mapping is index 0.
            Mesh mesh = SceneTests.Triangle(scene, "Sign");
            mesh.DefaultMapping().Projection = MappingProjection.Planar;
            UVMapping uv;
            // AddMapping returns the new mapping's index: 1 for the UV mapping, 2 for UVQ and 3
            // for the last one. After reading there are 4 mappings, and Mapping(4) is null.
            Assert.Equal(1, mesh.AddMapping(out uv));
            uv.m_UV.AddRange(new[] { new Vec2(0, 0), new Vec2(1, 0), new Vec2(0, 1) });
            uv.Scale = new Vec2(2, 3);
            UVQMapping uvq;
            Assert.Equal(2, mesh.AddMapping(out uvq));
            uvq.m_UVQ.Add(new Vec3(0.5f, 0.5f, 1));
            UVMapping last;
            Assert.Equal(3, mesh.AddMapping(out last));
            last.Scale = new Vec2(4, 5);
            // Planar, cylindrical and UV decals each keep their own settings, and they are read
            // back in the order they were added.
            mesh.AddDecal(new Decal(scene) { Name = "Logo", Mat = "Paint", Mapping = new DecalPlanarMapping(scene) { Depth = 0.5f } });
            mesh.AddDecal(new Decal(scene) { Name = "Label", Mapping = new DecalCylindricalMapping(scene) { Height = 2, DoubleSided = true } });
            var decalUV = new DecalUVMapping(scene);
            decalUV.m_UV.Add(new Vec2(0.25f, 0.75f));
            mesh.AddDecal(new Decal(scene) { Name = "Sticker", Mapping = decalUV });
            scene.Meshes.Add(mesh.Name, mesh);

            Scene read = Scene.CreateFromString(scene.WriteSceneToString());
            Assert.NotNull(read);
            Mesh m = read.Meshes["Sign"];
            Assert.Equal(4, m.NumMappings());
            Assert.Equal(MappingProjection.Planar, m.DefaultMapping().Projection);
            var readUV = (UVMapping)m.Mapping(1);
            Assert.Equal(new Vec2(1, 0), readUV.m_UV[1]);
            Assert.Equal(new Vec2(2, 3), readUV.Scale);
            Assert.Equal(new Vec3(0.5f, 0.5f, 1), ((UVQMapping)m.Mapping(2)).m_UVQ.Single());
            Assert.Equal(new Vec2(4, 5), ((UVMapping)m.Mapping(3)).Scale);
            Assert.Null(m.Mapping(4));
            Assert.Equal(new[] { "Logo", "Label", "Sticker" }, m.m_Decals.Select(d => d.Name).ToArray());
            Assert.Equal("Paint", m.m_Decals[0].Mat);
            Assert.Equal(0.5f, ((DecalPlanarMapping)m.m_Decals[0].Mapping).Depth);
            Assert.Equal(2, ((DecalCylindricalMapping)m.m_Decals[1].Mapping).Height);
            Assert.True(((DecalCylindricalMapping)m.m_Decals[1].Mapping).DoubleSided);
            Assert.Equal(new Vec2(0.25f, 0.75f), ((DecalUVMapping)m.m_Decals[2].Mapping).m_UV.Single());
            // A scene that was read can itself be written again.
            Assert.NotNull(read.WriteSceneToString());
        }
    }
}
