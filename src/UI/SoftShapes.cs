using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace WelneLia.Core.UI;

/// <summary>
/// Soft-edged disc and radial-glow textures, generated once per GraphicsDevice (lazily) and
/// tinted by the caller at draw time.
/// </summary>
public static class SoftShapes
{
    /// <summary>A filled disc with a one-texel feathered edge - drawn at runtime for
    /// components whose art needs a colour tint or an arbitrary size.</summary>
    public static Texture2D Disc(GraphicsDevice device)
    {
        // Rebuilt if the device disposed the cached texture, so a lost device does not leave a
        // dead texture in use.
        if (_disc == null || _disc.IsDisposed)
        {
            _disc = Build(device, 64, soft: false);
        }
        return _disc;
    }

    /// <summary>A radial alpha falloff from full at the disc's centre to zero at its edge.</summary>
    public static Texture2D Glow(GraphicsDevice device)
    {
        if (_glow == null || _glow.IsDisposed)
        {
            _glow = Build(device, 128, soft: true);
        }
        return _glow;
    }

    /// <summary>Map from a pixel's distance-fraction (0 = disc centre, 1 = edge) to alpha.</summary>
    public static float GlowAlpha(float distanceFraction)
    {
        // Smoothstep, not linear: 3t^2 - 2t^3. Linear reaches a hard-looking angle at the 0.5 mark; this
        // eases in and out for a soft fading edge.
        float linear = Math.Clamp(1f - distanceFraction, 0f, 1f);
        return linear * linear * (3f - 2f * linear);
    }

    private static Texture2D? _glow;
    private static Texture2D? _disc;

    /// <summary>
    /// Builds a white square texture whose alpha alone carries the shape; square size of 64 gives a
    /// 32px radius.
    /// </summary>
    private static Texture2D Build(GraphicsDevice device, int size, bool soft)
    {
        Texture2D tex = new Texture2D(device, size, size);
        Color[] pixels = new Color[size * size];
        // Pixel centres are sampled at +0.5 so the shape is symmetric; in a 64 texture the corner
        // pixels sit about 44.5 from centre and stay transparent.
        float center = size / 2f;
        for (int y = 0; y < size; y++)
        {
            for (int x = 0; x < size; x++)
            {
                // Distance-from-centre only - the caller's own Color supplies all the hue, so the
                // shared cached texture stays white.
                float distance = MathF.Sqrt((x + 0.5f - center) * (x + 0.5f - center)
                    + (y + 0.5f - center) * (y + 0.5f - center));
                // The hard disc is opaque inside radius minus one texel and ramps to zero over the
                // final texel; the glow maps distance over radius through GlowAlpha.
                float alpha = soft ? GlowAlpha(distance / center) : Math.Clamp(center - distance, 0f, 1f);
                pixels[y * size + x] = Color.White * alpha;
            }
        }
        tex.SetData(pixels);
        return tex;
    }
}
