using System.IO;
using MivoVo;
using Xunit;

namespace MivoVo.Tests
{
    public class SceneTests
    {
        [Fact]
        public void SceneWithLayerMaterialCameraMeshAndUserDataRoundTripsThroughAFile()
        {
            Scene scene = new Scene();
            Layer layer = new Layer(scene) { Name = "Walls", Material = "Brick", Visible = false };
            scene.Layers.Add(layer.Name, layer);
            Material brick = Material.Create(scene, MaterialType.Standard, "Brick");
            scene.Materials.Add(brick.Name, brick);
            Camera camera = new Camera(scene) { Name = "Front", Eye = new Vec3(1, 2, 3), Target = new Vec3(0, 0, 1) };
            scene.Cameras.Add(camera.Name, camera);
            Mesh mesh = new Mesh(scene) { Name = "Floor", Material = "Brick" };
            mesh.m_Points.AddRange(new[] { new Vec3(0, 0, 0), new Vec3(1, 0, 0), new Vec3(0, 1, 0) });
            scene.Meshes.Add(mesh.Name, mesh);
            scene.userData["owner"] = "tests";
            string file = Path.GetTempFileName();
            try
            {
                Assert.Equal(1, scene.Write(file));
                Scene read = new Scene();
                Assert.Equal(1, read.Read(file));
                Assert.Equal("Brick", read.Layers["Walls"].Material);
                Assert.False(read.Layers["Walls"].Visible);
                Assert.Equal(MaterialType.Standard, read.Materials["Brick"].MatType);
                Assert.Equal(new Vec3(1, 2, 3), read.Cameras["Front"].Eye);
                Assert.Equal(3, read.Meshes["Floor"].m_Points.Count);
                Assert.Equal("Brick", read.Meshes["Floor"].Material);
                Assert.Equal("tests", read.userData["owner"]);
            }
            finally
            {
                File.Delete(file);
            }
        }
    }
}
