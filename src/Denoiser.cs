/*
 * Defines a denoiser contract and an implementation that calls a native ArIntelDenoiser library
 * through P/Invoke. The base class reports that it cannot denoise, while IntelDenoiser asks the
 * native library. Both native calls return an int, and zero is turned into false.
 */
using System.Runtime.InteropServices;

namespace MivoVo {
    public abstract class Denoiser {
        public abstract bool Denoise(int w, int h, float[] color, float[] albedo, float[] normal, float[] result, bool hdr = false);

        /// <summary>
        /// Returns false by default, so a subclass must override this to report that it can
        /// denoise.
        /// </summary>
        public virtual bool CanDenoise() {
            return false;
        }
    }

    public class IntelDenoiser : Denoiser {
        [DllImport("ArIntelDenoiser")]
        internal static extern int ArIntelDenoiser_CanDenoise();
        public override bool CanDenoise() {
            int rc = ArIntelDenoiser_CanDenoise();
            if (rc == 0)
                return false;
            return true;
        }

        [DllImport("ArIntelDenoiser")]
        internal static extern int ArIntelDenoiser_Execute(int width, int height, [In, Out] float[] c, [In, Out] float[] a, [In, Out] float[] n, [In, Out]float[] res, bool hdr);
        /// <summary>
        /// The arrays are marshalled in and out so the native code can fill result; nothing here
        /// checks their lengths against w and h. The hdr default comes from the caller's static
        /// type, so a call through Denoiser gets false, while one through IntelDenoiser must pass
        /// it.
        /// </summary>
        public override bool Denoise(int w, int h, float[] color, float[] albedo, float[] normal, float[] result, bool hdr) {
            int rc = ArIntelDenoiser_Execute(w, h, color, albedo, normal, result, hdr);
            if (rc == 0)
                return false;
            return true;
        }
    }
}
