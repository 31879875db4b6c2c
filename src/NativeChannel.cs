/*
 * Holds a named channel's on flag, strength and colour, defaulting to on, strength 1 and colour
 * (1,1,1).
 */
namespace MivoVo
{
    public class NativeChannel
    {
        public string Name { get; set; }
        public Vec3 Color { get; set; }
        public float Strength { get; set; }
        public bool On { get; set; }

        public NativeChannel()
        {
            Strength = 1.0f;
            Color = new Vec3(1.0f);
            On = true;
        }
    }
}
