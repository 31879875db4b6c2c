/*
 * Tests plant definitions, the geometry grown from them, and groundcover scattering. A
 * trunk–branch–leaf chain is round-tripped through scene XML and then grown twice from the same
 * seed to show the geometry repeats. Hiding a branch, renaming it, and deep copying are checked on
 * the definitions. A second test scatters grass over a 10 by 10 square and checks the count, the
 * placement and the spread.
 */
using System;
using System.Linq;
using System.Threading;
using MivoVo;
using Xunit;

namespace MivoVo.Tests
{
    public class PlantTests
    {
        /// <summary>
        /// Builds a three-level chain. Each factory takes its parent, while the child links (trunk
        /// to branch, branch to leaf) are set by hand afterwards; the branch gets 3 nodes.
        /// </summary>
        static PlantDef Tree(Scene scene)
        {
            BranchDef trunk = BranchDef.Trunk(scene);
            BranchDef branch = BranchDef.Branch(trunk, scene);
            branch.nNodes = 3;
            trunk.child = branch;
            LeafDef leaf = LeafDef.Leaf(branch, scene);
            branch.child = leaf;
            return new PlantDef(scene) { name = "Maple", branches = trunk };
        }

        /// <summary>
        /// Every mesh must have faces, and each of a face's three indices must be below the mesh's
        /// point count.
        /// </summary>
        static void AssertFacesWithinPoints(PlantDrawGeometry g)
        {
            Assert.NotEmpty(g.meshes);
            foreach (Mesh m in g.meshes)
            {
                Assert.NotEmpty(m.m_Faces);
                foreach (IVec3 f in m.m_Faces)
                    Assert.True(f.i0 < m.m_Points.Count && f.i1 < m.m_Points.Count && f.i2 < m.m_Points.Count);
            }
        }

        [Fact]
        public void APlantDefinitionRoundTripsAndGrowsRepeatableGeometry()
        {
            Scene scene = new Scene();
            PlantDef def = Tree(scene);
            scene.PlantDefs.Add(def.name, def);
            scene.Plants.Add("Maple1", new Plant(scene) { Name = "Maple1", DefName = "Maple", Seed = 7, Scale = 2 });

            // The checks run on the definition read back from the written string, so they cover
            // serialization of the whole chain.
            Scene read = Scene.CreateFromString(scene.WriteSceneToString());
            PlantDef readDef = read.PlantDefs["Maple"];
            Assert.Equal("Trunk", readDef.branches.name);
            Assert.Equal("Branch", readDef.branches.child.name);
            Assert.Equal(3, ((BranchDef)readDef.branches.child).nNodes);
            Assert.IsType<LeafDef>(readDef.branches.child.child);

            Plant plant = read.Plants["Maple1"];
            Assert.Equal(2, plant.Scale);
            PlantDrawGeometry g = plant.Generate();
            AssertFacesWithinPoints(g);
            Assert.Contains(g.meshes, m => m.Tag is LeafDef);
            Assert.Contains(g.meshes, m => m.Tag is BranchDef);
            // A second Generate on the same plant, seed 7, gives the same mesh count and the same
            // last point, showing generation is repeatable.
            PlantDrawGeometry again = plant.Generate();
            Assert.Equal(g.meshes.Count, again.meshes.Count);
            Assert.Equal(g.meshes.Last().m_Points.Last(), again.meshes.Last().m_Points.Last());

            BranchDefBase limb = readDef.branches.child;
            // With the branch hidden, its leaf disappears too: exactly one mesh remains, tagged
            // with the trunk definition itself.
            limb.visible = false;
            Assert.Same(readDef.branches, Assert.Single(plant.Generate().meshes).Tag);
            // A blank name is refused, so the whitespace assignment leaves "Branch".
            limb.name = " ";
            Assert.Equal("Branch", limb.name);
            // Setting the name from another thread must finish within 5 seconds and be visible
            // here once that thread is joined.
            Thread other = new Thread(() => limb.name = "Limb") { IsBackground = true };
            other.Start();
            Assert.True(other.Join(5000));
            Assert.Equal("Limb", limb.name);

            // a deep copy can be edited apart from its source, and its children hang under it
            BranchDef trunk = def.branches;
            trunk.branchZOffset = 0.5f;
            trunk.pruneA = trunk.pruneB = true;
            // The copy carries over the offset and both prune flags. Writing into its seasonal
            // values leaves the trunk's value at 1, so that array is not shared.
            BranchDef copy = BranchDef.Branch(null, scene, trunk, true);
            Assert.Equal(0.5f, copy.branchZOffset);
            Assert.True(copy.pruneA && copy.pruneB);
            copy.seasonalProps._P[2] = 0;
            Assert.Equal(1, trunk.seasonalProps._P[2]);
            Assert.Same(copy, copy.child.parent);
            Assert.Same(copy.child, copy.child.child.parent);
        }

        [Fact]
        public void GroundcoverScattersInstancesOverTheMesh()
        {
            Scene scene = new Scene();
            Mesh ground = new Mesh(scene);
            // Two triangles form a 10 by 10 square in the z = 0 plane with upward normals, an area
            // of 100.
            ground.m_Points.AddRange(new[] { new Vec3(0, 0, 0), new Vec3(10, 0, 0), new Vec3(10, 10, 0), new Vec3(0, 10, 0) });
            ground.m_Normals.AddRange(Enumerable.Repeat(new Vec3(0, 0, 1), 4));
            ground.m_Faces.Add(new IVec3(0, 1, 2));
            ground.m_Faces.Add(new IVec3(0, 2, 3));
            // With an area of 100, the 200 instances asserted below come to 2 per unit of area for
            // this density pair.
            PlantDef grass = new PlantDef(scene) { name = "Grass", GCDensity = 4 };
            Groundcover cover = new Groundcover(scene) { Density = 0.5f, Seed = 3 };

            var instances = cover.Generate(ground, grass);
            Assert.Equal(200, instances.Count);
            foreach (Instance i in instances)
            {
                // Transforming the origin gives each instance's position, which must fall inside
                // the square and on its plane.
                Vec3 p = Vec3.TransformPoint(i.m_Transform, new Vec3(0, 0, 0));
                Assert.InRange(p.x, 0, 10);
                Assert.InRange(p.y, 0, 10);
                Assert.Equal(0, p.z);
            }
            // More than 150 distinct x translations among 200 instances shows the positions are
            // spread out, not stacked.
            Assert.True(instances.Select(i => i.m_Transform.m_03).Distinct().Count() > 150);
            // Points with x greater than y lie below the diagonal, which is half the square, so an
            // even scatter puts about 100 there; the range 70 to 130 allows for the seed.
            Assert.InRange(instances.Count(i => i.m_Transform.m_03 > i.m_Transform.m_13), 70, 130);
        }
    }
}
