using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using WelneLia.Core.UI;
using WelneLia.Core.Input;

namespace WelneLia.Core.UI;

/// <summary>
/// Animated full-screen backdrop: a texture that "breathes" (slow zoom) and slowly drifts,
/// so menus never sit on a dead static screen. Purely a helper — callers decide where to put
/// it in their spriteBatch.Begin()/End() pass and when to Update it.
/// </summary>
public class KenBurnsBackground
{
    private readonly Texture2D _texture;
    private double _elapsedSeconds;

    /// <summary>Settings below are intentionally public so menus can subtly tune the vibe per-screen.</summary>
    public float MinZoom { get; set; } = 1.15f;
    public float ZoomRange { get; set; } = 0.15f;     // oscillates MinZoom-ZoomRange..MinZoom+ZoomRange
    public float ZoomSpeed { get; set; } = 0.12f;     // rad/s, one full breath = 2π/0.12 ≈ 52s
    public float PanSpeedX { get; set; } = 0.09f;     // rad/s — distinct, non-multiple speeds keep the
    public float PanSpeedY { get; set; } = 0.07f;     // combined drift organic instead of a looping pattern

    public Color Tint { get; set; } = new Color(10, 12, 20, 90);   // dark overlay keeps UI text readable

    public KenBurnsBackground(Texture2D texture)
    {
        _texture = texture;
    }

    public void Update(GameTime gameTime)
    {
        _elapsedSeconds += gameTime.ElapsedGameTime.TotalSeconds;
    }

    /// <summary>
    /// The base scale is max(viewportW/texW, viewportH/texH), so at a zoom of 1 or more the image
    /// covers the viewport with zero bars. The overscan (scaled size minus viewport) is split
    /// evenly around the center, and sin(t) drifts the image left/right/up/down within that
    /// headroom — it never exposes the background color.
    /// </summary>
    public void Draw(SpriteBatch spriteBatch, Viewport viewport)
    {
        float t = (float)_elapsedSeconds;

        // Zoom swings from MinZoom-ZoomRange to MinZoom+ZoomRange, which is 1.0 to 1.3 with the
        // defaults. Keeping MinZoom-ZoomRange at 1 or more avoids bars at the edges.
        float zoom = MinZoom + ZoomRange * MathF.Sin(t * ZoomSpeed);

        // Cover scaling: a 1920x1080 texture on a 1280x800 viewport gives max(0.667, 0.741), which
        // is 0.741, so height fills and width overflows.
        float cover = MathF.Max(
            (float)viewport.Width / _texture.Width,
            (float)viewport.Height / _texture.Height);

        float scale = cover * zoom;
        float scaledWidth = _texture.Width * scale;
        float scaledHeight = _texture.Height * scale;

        // Overscan = how much bigger than the viewport the covered+zoomed image is. Half of it
        // (per axis) is pan headroom.
        float headroomX = MathF.Max(0f, (scaledWidth - viewport.Width) / 2f);
        // The clamp at zero keeps the pan at zero if the zoom drops below 1 and the image is
        // smaller than the viewport.
        float headroomY = MathF.Max(0f, (scaledHeight - viewport.Height) / 2f);

        // Pan offset rides sin(t), which is in [-1,1], so:
        //   sin = -1 → hard against one edge (zero headroom used beyond edge)
        //   sin = +1 → hard against the opposite edge
        //   sin =  0 → exactly centered
        // Because headroomX/Y >= 0 by construction, sin(t)*headroom can never go out of bounds.
        float offsetX = headroomX * MathF.Sin(t * PanSpeedX);
        // The +1 rad phase keeps the vertical pan from starting centred at the same moment as the
        // horizontal pan.
        float offsetY = headroomY * MathF.Sin(t * PanSpeedY + 1f);

        Vector2 position = new Vector2(
            viewport.Width / 2f - scaledWidth / 2f + offsetX,
            viewport.Height / 2f - scaledHeight / 2f + offsetY);

        // Uniform scale → aspect ratio is preserved by construction,
        // so the image can never stretch/squash regardless of zoom or pan values.
        spriteBatch.Draw(_texture, position, null, Color.White, 0f, Vector2.Zero, scale, SpriteEffects.None, 0f);

        // A fully transparent tint is skipped, which saves a full-screen draw.
        if (Tint.A > 0)
        {
            spriteBatch.Draw(Pixel.Get(spriteBatch.GraphicsDevice), viewport.Bounds, Tint);
        }
    }
}
