/*
 * Stand-in for the native denoiser library ArIntelDenoiser, which no package serves here.
 * It is not the real denoiser: it replaces each pixel by the average of itself and those of
 * its 3x3 neighbours whose albedo and normal are close to its own (a small edge-aware
 * smoothing). Buffers hold 3 floats (RGB) per pixel; albedo and normal may be NULL.
 */
#include <math.h>
#include <stddef.h>

#define ALBEDO_TOLERANCE 0.1f
#define NORMAL_TOLERANCE 0.1f

int ArIntelDenoiser_CanDenoise(void)
{
    return 1;
}

static int close_to(const float *buffer, int a, int b, float tolerance)
{
    if (buffer == NULL)
        return 1;
    for (int c = 0; c < 3; c++)
        if (fabsf(buffer[a + c] - buffer[b + c]) > tolerance)
            return 0;
    return 1;
}

int ArIntelDenoiser_Execute(int width, int height, float *color, float *albedo, float *normal, float *result, int hdr)
{
    (void)hdr;
    if (width <= 0 || height <= 0 || color == NULL || result == NULL)
        return 0;
    for (int y = 0; y < height; y++)
        for (int x = 0; x < width; x++)
        {
            int p = 3 * (y * width + x);
            float sum[3] = { 0, 0, 0 };
            int count = 0;
            for (int ny = y - 1; ny <= y + 1; ny++)
                for (int nx = x - 1; nx <= x + 1; nx++)
                {
                    if (nx < 0 || ny < 0 || nx >= width || ny >= height)
                        continue;
                    int q = 3 * (ny * width + nx);
                    if (!close_to(albedo, p, q, ALBEDO_TOLERANCE) || !close_to(normal, p, q, NORMAL_TOLERANCE))
                        continue;
                    for (int c = 0; c < 3; c++)
                        sum[c] += color[q + c];
                    count++;
                }
            for (int c = 0; c < 3; c++)
                result[p + c] = sum[c] / count;
        }
    return 1;
}
