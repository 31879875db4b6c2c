/*
 * Checks sun angles against reference solar positions, Radiance HDR loading in flat and run-length
 * encoded form, and the embedding of an HDR sky in a saved scene. It also covers IES loading, with
 * symmetry detection, sampling, lumen integration and how a light takes its power from a
 * goniometry. The last test round-trips lights, light channels, a material illuminant and the
 * lighting settings through scene XML, per-object strings and the copy constructor. Helpers write
 * the input files into temporary paths from SceneTests.TempFile and delete them afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MivoVo;
using Xunit;

namespace MivoVo.Tests
{
    public class LightTests
    {
        [Fact]
        public void SunAnglesMatchTheSolarPositionForDateTimeAndPlace()
        {
            // Seattle on 21 June 2021, daylight saving time (UTC-7). Reference values from the
            // NOAA solar position algorithm: 13:11 gives elevation 65.83 deg, azimuth 179.85 deg
            // from north; 08:00 gives elevation 25.11 deg, azimuth 82.07 deg from north.
            Sun sun = new Scene().sun;
            // TimeZone is the standard offset; DaylightSavingTime adds the summer hour on top.
            sun.Latitude = 47.6097f;
            sun.Longitude = -122.3331f;
            sun.TimeZone = -8;
            sun.DaylightSavingTime = true;
            float az, alt;

            sun.Date = new DateTime(2021, 6, 21, 13, 11, 0);
            sun.GetSunAngles(out az, out alt);
            Assert.InRange(Utils.Degrees(alt), 64.8f, 66.8f);
            // Azimuth is measured from south, so 179.85 degrees from north becomes about -0.15
            // here, well inside plus or minus 5.
            Assert.InRange(Utils.Degrees(az), -5f, 5f);

            sun.Date = new DateTime(2021, 6, 21, 8, 0, 0);
            sun.GetSunAngles(out az, out alt);
            Assert.InRange(Utils.Degrees(alt), 24.1f, 26.1f);
            // measured from south, negative towards the east: 82.07 from north is -97.93
            Assert.InRange(Utils.Degrees(az), -99.9f, -95.9f);

            // the minute nearest solar noon, where the rounded altitude once pushed Acos past 1
            sun.Date = new DateTime(2021, 5, 19, 13, 6, 0);
            // Only the azimuth is checked; a NaN from Acos would fail InRange, so this guards the
            // clamp near solar noon.
            sun.GetSunAngles(out az, out alt);
            Assert.InRange(Utils.Degrees(az), -5f, 5f);
        }

        /// <summary>
        /// Builds an uncompressed Radiance file in memory: the magic line, the FORMAT line, a blank
        /// line and a "-Y height +X width" resolution line, then the callback's bytes for each
        /// scanline in order. Callback row 0 is therefore the first stored scanline.
        /// </summary>
        static byte[] HdrFile(int width, int height, Func<int, int, byte[]> scanline)
        {
            var bytes = new List<byte>(System.Text.Encoding.ASCII.GetBytes(
                "#?RADIANCE\nFORMAT=32-bit_rle_rgbe\n\n-Y " + height + " +X " + width + "\n"));
            for (int y = 0; y < height; y++)
                bytes.AddRange(scanline(width, y));
            return bytes.ToArray();
        }

        /// <summary>
        /// Expected channel value: (mantissa + 0.5) · 2^(exponent − 136), which is the RGBE
        /// mantissa over 256 times 2^(exponent − 128), then scaled by 683. For example, mantissa 10
        /// with exponent 130 gives 10.5 / 64 · 683 ≈ 112.05.
        /// </summary>
        static float Rgbe(int mantissa, int exponent)
        {
            return (float)((mantissa + 0.5) * Math.Pow(2, exponent - 136) * 683);
        }

        [Fact]
        public void FlatAndRunLengthEncodedHdrImagesLoadAndEmbedInTheScene()
        {
            // flat: 4 pixels a row, row y has red mantissa 10 * (y + 1) and exponent 130, but 70 at x = 1
            byte[] flat = HdrFile(4, 2, (w, y) => Enumerable.Range(0, w).SelectMany(x => new byte[] { (byte)(10 * (y + 1)), (byte)x, 0, (byte)(x == 1 ? 70 : 130) }).ToArray());
            // run-length encoded: 8 pixels a row, every plane one run of 8
            byte[] rle = HdrFile(8, 2, (w, y) => new byte[] { 2, 2, 0, 8, 0x88, 128, 0x88, 64, 0x88, (byte)(32 * y), 0x88, 129 });
            // Each RLE row above starts with 2, 2 and the width as two bytes (0, 8). Each of the
            // four planes is then 0x88, a run of 0x88 − 128 = 8, followed by the repeated byte:
            // red 128, green 64, blue 32·y and exponent 129.
            string flatFile = SceneTests.TempFile(".hdr"), rleFile = SceneTests.TempFile(".hdr");
            File.WriteAllBytes(flatFile, flat);
            File.WriteAllBytes(rleFile, rle);
            try
            {
                Scene scene = new Scene();
                int w, h;
                Vec3[][] image = Hdr.Create(scene, flatFile).Load(out w, out h);
                Assert.Equal(4, w);
                Assert.Equal(2, h);
                // the first scanline of a -Y file is the bottom row of the image
                Assert.Equal(Rgbe(10, 130), image[1][0].x, 3);
                Assert.Equal(Rgbe(20, 130), image[0][3].x, 3);
                Assert.Equal(Rgbe(3, 130), image[0][3].y, 3);
                // Exponent 70 makes the value tiny, so it is compared as a ratio instead of to
                // three decimal places.
                Assert.InRange(image[1][1].x / Rgbe(10, 70), 0.999f, 1.001f);

                Hdr sky = Hdr.Create(scene, rleFile);
                image = sky.Load(out w, out h);
                Assert.Equal(8, w);
                Assert.Equal(Rgbe(128, 129), image[1][7].x, 3);
                Assert.Equal(Rgbe(64, 129), image[1][7].y, 3);
                Assert.Equal(Rgbe(0, 129), image[1][7].z, 3);
                // Image row 0 is the second stored scanline (y = 1), whose blue run is 32; row 1
                // came from y = 0 and has blue 0.
                Assert.Equal(Rgbe(32, 129), image[0][2].z, 3);
                Assert.Equal(new System.Drawing.Size(16, 8), sky.ToBitmap(16, 8).Size);
                // Cutting the last 8 bytes truncates the final scanline, and Load returns null
                // rather than a partial image.
                Assert.Null(new Hdr(scene, "broken") { m_Data = flat.Take(flat.Length - 8).ToArray() }.Load(out w, out h));

                // Deleting the file before reading back shows that the HDR data travels inside the
                // scene XML; the read copy's bytes must equal the original file.
                scene.Hdris.Add(rleFile, sky);
                scene.sky.Type = SkyType.Hdr;
                scene.sky.HdrFileName = rleFile;
                string xml = scene.WriteSceneToString();
                File.Delete(rleFile);
                Scene read = Scene.CreateFromString(xml);
                Assert.Equal(SkyType.Hdr, read.sky.Type);
                Assert.Equal(rleFile, read.sky.HdrFileName);
                Assert.Equal(rle, read.Hdris[rleFile].m_Data);
                Assert.NotNull(read.Hdris[rleFile].Load(out w, out h));
            }
            finally
            {
                File.Delete(flatFile);
                File.Delete(rleFile);
            }
        }

        /// <summary>
        /// Writes a minimal LM-63 file: one lamp, −1 lumens for absolute photometry, the given
        /// multiplier, three vertical angles (0, 90, 180), one horizontal angle per row value,
        /// photometric type 1 and metres. It loads the file with LoadIes and deletes it even when
        /// an assertion fails.
        /// </summary>
        static Goniometry Ies(float multiplier, string hAngles, params float[] rowValues)
        {
            string file = SceneTests.TempFile(".ies");
            var lines = new List<string> { "IESNA:LM-63-2002", "[TEST] made by the tests", "TILT=NONE",
                "1 -1 " + multiplier + " 3 " + rowValues.Length + " 1 2 0 0 0", "1 1 100", "0 90 180", hAngles };
            // each horizontal row has the same intensity at every vertical angle
            lines.AddRange(rowValues.Select(v => v + " " + v + " " + v));
            File.WriteAllLines(file, lines);
            try
            {
                Goniometry g = new Goniometry(null);
                Assert.True(g.LoadIes(file));
                return g;
            }
            finally
            {
                File.Delete(file);
            }
        }

        static float Deg(float degrees)
        {
            return Utils.Radians(degrees);
        }

        [Fact]
        public void IesFilesAreFoldedByTheirSymmetryAndIntegrated()
        {
            float fourPi = 4 * (float)Math.PI;
            Goniometry uniform = Ies(1, "0", 100);
            Assert.Equal(Goniometry.Symmetry.Constant, uniform.symmetry);
            // A uniform 100 cd in every direction integrates to 4π · 100 lumens, and the peak
            // candela value is 100.
            Assert.Equal(1, uniform.lumens / (fourPi * 100), 3);
            Assert.Equal(100, uniform.candelas);
            // the last measured vertical angle is still inside the table
            Assert.All(uniform.GetScanline(1, 4), v => Assert.Equal(100, v, 2));

            // Horizontal angles spanning only 0 to 90 mark quadrant symmetry. Multiplier 2 turns
            // the rows into 100, 200 and 300, so the peak is 300.
            Goniometry quadrant = Ies(2, "0 45 90", 50, 100, 150);
            Assert.Equal(Goniometry.Symmetry.Quadrant, quadrant.symmetry);
            Assert.Equal(300, quadrant.candelas);
            float at80 = quadrant.Sample(Deg(80), Deg(45));
            // Horizontal 80 lies between the 45-degree row (200) and the 90-degree row (300), so
            // linear interpolation gives 200 + 35/45 · 100 ≈ 277.8.
            Assert.Equal(200 + 35 / 45f * 100, at80, 2);
            foreach (float h in new[] { 100f, 260f, -80f, -100f })
                Assert.Equal(at80, quadrant.Sample(Deg(h), Deg(45)), 2);

            Goniometry about90 = Ies(1, "90 135 180 225 270", 10, 20, 30, 40, 50);
            Assert.Equal(Goniometry.Symmetry.About90, about90.symmetry);
            // Data from 90 to 270 is mirrored across that plane, so 240 pairs with 300 and 120
            // pairs with 60.
            Assert.Equal(about90.Sample(Deg(240), Deg(45)), about90.Sample(Deg(300), Deg(45)), 2);
            Assert.Equal(about90.Sample(Deg(120), Deg(45)), about90.Sample(Deg(60), Deg(45)), 2);

            // intensities rising linearly from 100 to 300 across the data range average 200
            Goniometry about0 = Ies(1, "0 90 180", 100, 200, 300);
            Goniometry none = Ies(1, "0 90 180 270 360", 100, 200, 300, 200, 100);
            Assert.Equal(Goniometry.Symmetry.None, none.symmetry);
            // Each of these has rows rising linearly from 100 to 300 across its covered range, a
            // mean of 200, so each integrates to 4π · 200 lumens within two decimal places.
            foreach (Goniometry g in new[] { quadrant, about0, none })
                Assert.Equal(1, g.lumens / (fourPi * 200), 2);
            float[] scan = about0.GetScanline(0.25f, 4);
            Assert.Equal(scan[1], scan[3], 2);
            Assert.Equal(100, scan[0], 2);

            string absolute = SceneTests.TempFile(".ies");
            // This file lacks the IESNA and keyword lines and gives 2 in the photometric-type
            // position; LoadIes rejects it.
            File.WriteAllLines(absolute, new[] { "TILT=NONE", "1 -1 1 3 1 2 2 0 0 0", "1 1 100", "0 90 180", "0", "1 1 1" });
            Assert.False(new Goniometry(null).LoadIes(absolute));
            File.Delete(absolute);

            // With GetPowerFromGoniometry at its default, PowerEx reports the goniometry's lumens
            // in Lumens and ignores Power = 10; once it is cleared, PowerEx returns Power.
            Light light = new Light(null) { GoniometryName = "quadrant.ies", Goniometry = quadrant, Power = 10 };
            Assert.Equal(quadrant.lumens, light.PowerEx);
            Assert.Equal(LightPowerUnits.Lumens, light.PowerUnitsEx);
            light.GetPowerFromGoniometry = false;
            Assert.Equal(10, light.PowerEx);
        }

        [Fact]
        public void LightsChannelsAndLightingRoundTripThroughSceneAndStrings()
        {
            Scene scene = new Scene();
            Goniometry g = Ies(1, "0", 100);
            g.Name = "downlight.ies";
            // The scene holds goniometries by weak reference, so the local g is what keeps this
            // one alive through the test.
            scene.Goniometries.Add(g.Name, new WeakReference(g));
            Light spot = new Light(scene) { userID = "S1", Name = "Spot", Beam = 40, Channel = "Warm", GoniometryName = g.Name, Goniometry = g };
            spot.ColorT.RGB = new Vec3(1, 0.5f, 0.25f);
            // A 1×1 white bitmap gives the colour map real pixels to embed.
            TextureMap glowMap = new TextureMap(scene, "glow.png") { Map = InternalBitmap.Create(new byte[] { 255, 255, 255, 255 }, 1, 1) };
            spot.ColorT.MaterialMap = new MaterialMap(scene) { Texture = glowMap, Rotation = 90 };
            spot.PowerUnits = LightPowerUnits.CandelasPerMeterSquared;
            scene.Lights.Add("S1", spot);
            var glow = (StandardMaterial)Material.Create(scene, MaterialType.Standard, "Glow");
            glow.Illuminant = new MaterialLight(scene) { Power = 500 };
            scene.Materials.Add(glow.Name, glow);
            scene.Channels.Add("Warm", new LightChannel(scene) { Name = "Warm", Strength = 2, Color = new Vec3(1, 0.8f, 0.6f), On = false });
            scene.lighting.NightMode = true;
            scene.lighting.SunOn = false;
            scene.lighting.SkyColor = new Vec3(0.5f);

            Scene read = Scene.CreateFromString(scene.WriteSceneToString());
            Light l = read.Lights["S1"];
            Assert.Equal(40, l.Beam);
            Assert.Equal("Warm", l.Channel);
            Assert.Equal(new Vec3(1, 0.5f, 0.25f), l.ColorT.RGB);
            Assert.True(l.IsGoniometric);
            Assert.Equal(g.lumens, l.PowerEx, 1);
            Assert.Equal(90, l.ColorT.MaterialMap.Rotation);
            MaterialLight readGlow = ((StandardMaterial)read.Materials["Glow"]).Illuminant;
            Assert.Equal(500, readGlow.Power);
            // The illuminant's units are never assigned in this test, so this pins the value it
            // carries after the round trip.
            Assert.Equal(LightPowerUnits.CandelasPerMeterSquared, readGlow.PowerUnits);
            Assert.Equal(2, read.Channels["Warm"].Strength);
            Assert.False(read.Channels["Warm"].On);
            Assert.True(read.lighting.NightMode);
            Assert.False(read.lighting.SunOn);
            Assert.Equal(new Vec3(0.5f), read.lighting.SkyColor);

            // A light's own string can be read into a different, empty scene and keeps its name,
            // beam and map rotation.
            Light copy = Light.CreateFromString(spot.WriteToString(), new Scene());
            Assert.Equal("Spot", copy.Name);
            Assert.Equal(40, copy.Beam);
            Assert.Equal(90, copy.ColorT.MaterialMap.Rotation);

            // A copy made in code keeps the name, channel, power units and goniometry of its source.
            Light duplicate = new Light(spot, scene);
            Assert.Equal("Spot", duplicate.Name);
            Assert.Equal("Warm", duplicate.Channel);
            Assert.Equal(LightPowerUnits.CandelasPerMeterSquared, duplicate.PowerUnits);
            Assert.Equal(g.lumens, duplicate.PowerEx);
            spot.GetPowerFromGoniometry = false;
            Assert.False(new Light(spot, scene).GetPowerFromGoniometry);
            Lighting lighting = Lighting.CreateFromString(scene.lighting.WriteToString(), new Scene());
            Assert.True(lighting.NightMode);
            Scene other = new Scene();
            other.ReadLightChannelsFromString(scene.WriteLightChannelsToString());
            // The result holds _Default alongside Warm; the keys are sorted because dictionary
            // order is not guaranteed.
            Assert.Equal(new[] { "_Default", "Warm" }, other.Channels.Keys.OrderBy(k => k).ToArray());
            Assert.Equal(new Vec3(1, 0.8f, 0.6f), other.Channels["Warm"].Color);
        }
    }
}
