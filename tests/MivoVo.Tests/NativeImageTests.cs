/*
 * Tests the native image writer by reading its file back block by block, then checks the pixel
 * maps over a shared NativeImage buffer and checks that the denoiser pulls one bright value toward
 * its neighbours. In the writer test, every block is read back with Block in the same order the
 * Write calls produced it. Reordering those calls means reordering the reads.
 */
using System;
using System.Drawing;
using System.IO;
using System.Text;
using MivoVo;
using Xunit;

namespace MivoVo.Tests
{
    public class NativeImageTests
    {
        /// <summary>
        /// Reads one tagged block. It asserts the 32-bit tag, reads a 32-bit byte count, then
        /// returns that many bytes, which leaves the reader at the start of the next block.
        /// </summary>
        static byte[] Block(BinaryReader r, int tag)
        {
            Assert.Equal(tag, r.ReadInt32());
            return r.ReadBytes(r.ReadInt32());
        }

        [Fact]
        public void ANativeImageIsWrittenAsTaggedBlocksWithHalfFloatScanlines()
        {
            string file = SceneTests.TempFile(".nxi");
            try
            {
                // The image is 2 pixels wide and 1 high, so the single scanline below carries six
                // floats, three per pixel.
                NativeImageWriter writer = new NativeImageWriter(file, 2, 1);
                writer.WriteExposure(1.5f, 0.5f, true, 0.1f, 0.2f);
                writer.WriteChannel("Sun", true, 2, new Vec3(1, 0.5f, 0));
                writer.WriteThumbnail(new Bitmap(4, 2));
                writer.WriteMetadata("<Meta>é</Meta>");
                writer.WriteLuminanceImage(3, 1, 0);
                // The six inputs cover the edge cases of the half-float conversion: a negative
                // value, infinity, a value beyond the half range, NaN and a small fraction.
                Assert.Equal(1, writer.WriteScanline(new[] { 10f, -5f, float.PositiveInfinity, 1e6f, float.NaN, 0.5f }));
                // Close comes before the file is reopened, so everything written is in the file
                // and the handle is released.
                writer.Close();

                using (BinaryReader r = new BinaryReader(File.OpenRead(file)))
                {
                    // The file starts with a block tagged 0 holding a UTF-16 string, followed by
                    // eight fixed 32-bit integers before the first typed chunk.
                    Assert.Equal("nXt Native Image File", Encoding.Unicode.GetString(Block(r, 0)));
                    Assert.Equal(new[] { 1, 8, 2, 0, 2, 8, 2, 1 }, new[] { r.ReadInt32(), r.ReadInt32(), r.ReadInt32(), r.ReadInt32(), r.ReadInt32(), r.ReadInt32(), r.ReadInt32(), r.ReadInt32() });
                    byte[] exposure = Block(r, (int)NativeImageChunkType.Exposure);
                    // The exposure chunk is 32 bytes long, and the first argument, 1.5, is stored
                    // first as a 32-bit float.
                    Assert.Equal(32, exposure.Length);
                    Assert.Equal(1.5f, BitConverter.ToSingle(exposure, 0));
                    byte[] channel = Block(r, (int)NativeImageChunkType.Channel);
                    // The six bytes from offset 28 are the three UTF-16 characters of the channel
                    // name.
                    Assert.Equal("Sun", Encoding.Unicode.GetString(channel, 28, 6));
                    // The thumbnail block holds an encoded image that Image.FromStream can decode;
                    // its height of 2 matches the 4 by 2 bitmap.
                    Assert.Equal(2, Image.FromStream(new MemoryStream(Block(r, (int)NativeImageChunkType.Thumbnail))).Height);
                    // Metadata is stored as UTF-8, so the é survives only if both sides use that
                    // encoding.
                    Assert.Equal("<Meta>é</Meta>", Encoding.UTF8.GetString(Block(r, (int)NativeImageChunkType.Metadata)));
                    Assert.Equal(3, BitConverter.ToInt32(Block(r, (int)NativeImageChunkType.LuminanceMap), 0));
                    // The scanline payload is compressed. After decompressing, its bytes are
                    // copied into ushorts so the half-float bit patterns can be compared exactly.
                    byte[] halves = Utils.Decompress(Block(r, (int)NativeImageChunkType.Scanline));
                    ushort[] bits = new ushort[halves.Length / 2];
                    Buffer.BlockCopy(halves, 0, bits, 0, halves.Length);
                    // value x 0.1: 1.0, clamped to 0, +infinity and overflow to the largest half,
                    // NaN to 0, and 0.05
                    Assert.Equal(new ushort[] { 0x3C00, 0, 0x7BFF, 0x7BFF, 0, 0x2A66 }, bits);
                    // A tag of -1 closes the block sequence, and nothing may follow it.
                    Assert.Equal(-1, r.ReadInt32());
                    Assert.Equal(r.BaseStream.Length, r.BaseStream.Position);
                }
            }
            finally
            {
                File.Delete(file);
            }

            // A 4 by 3 image backs both maps, so a vector-map scanline holds 12 floats, three per
            // pixel across a 4-pixel row.
            NativeImage image = new NativeImage(4, 3);
            NativeVectorMap albedo = new NativeVectorMap(image);
            Assert.Equal(12, albedo.Scanline(2).Length);
            albedo.SetPixel(3, 2, new[] { 1f, 2f, 3f });
            Assert.Equal(new[] { 1f, 2f, 3f }, albedo.Pixel(3, 2));
            // The scalar map views the same image, and a value set at column 3, row 2 must read
            // back from row 2 of its scanline.
            NativeScalarMap alpha = new NativeScalarMap(image, 1);
            alpha.SetValue(3, 2, 0.5f);
            Assert.Equal(0.5f, alpha.Scanline(2)[3]);
        }

        [Fact]
        public void TheDenoiserSmoothsAnOutlier()
        {
            Denoiser denoiser = new IntelDenoiser();
            Assert.True(denoiser.CanDenoise());
            const int w = 5, h = 5;
            float[] color = new float[w * h * 3];
            for (int i = 0; i < color.Length; i++)
                color[i] = 1;
            // This is the first float of pixel (2, 2), the centre of the 5 by 5 grid: 3 floats per
            // pixel × (row 2 × width 5 + column 2) = 3 × 12 = 36.
            int centre = 3 * (2 * w + 2);
            // Only this one float is raised to 10; the next float of the same pixel and every
            // other pixel stay at 1.
            color[centre] = 10;
            float[] albedo = new float[color.Length];
            float[] result = new float[color.Length];
            Assert.True(denoiser.Denoise(w, h, color, albedo, null, result, true));
            // To three decimal places the outlier comes out as 2, while its neighbouring value and
            // the corner pixel keep 1.
            Assert.Equal(2, result[centre], 3);
            Assert.Equal(1, result[centre + 1], 3);
            Assert.Equal(1, result[0], 3);
        }
    }
}
