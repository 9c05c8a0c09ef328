using WelneLia.Core.UI;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace WelneLia.Core.World;

/// <summary>A soft night light at a world position.</summary>
public readonly record struct GlowLight(Vector3 Position, Color Color, float RadiusUnits);

/// <summary>
/// Draws every glow light in one <see cref="SpriteSortMode.Deferred"/> additive batch, projecting
/// each light to the screen through the supplied projection function.
/// </summary>
public static class NightGlows
{
    /// <param name="night">Night strength; glows are skipped when it is nearly zero.</param>
    /// <param name="pixelsPerUnit">Converts a world-space <c>RadiusUnits</c> into an on-screen
    /// radius: roughly how many on-screen pixels one world unit spans at the current zoom.</param>
    public static void Draw(SpriteBatch spriteBatch, IEnumerable<GlowLight> lights, Func<Vector3, Vector2> project, float pixelsPerUnit, float night)
    {
        // Below 0.04, the glows would be nearly invisible, so the batch is skipped entirely.
        if (night < 0.04f)
        {
            return;
        }

        var glow = SoftShapes.Glow(spriteBatch.GraphicsDevice);
        // Draws from the texture centre so each glow is centred on its projected point.
        var origin = new Vector2(glow.Width / 2f, glow.Height / 2f);
        spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.Additive);
        foreach (var light in lights)
        {
            // Scales the texture width to the glow's diameter in pixels. For example, radius 2, 20
            // px per unit and a 128 px texture give a scale of 0.625.
            var scale = (light.RadiusUnits * 2f * pixelsPerUnit) / glow.Width;
            // Color is multiplied by night so the glows fade with night strength. Additive
            // blending makes overlapping glows brighten each other.
            spriteBatch.Draw(glow, project(light.Position), null, light.Color * night, 0f, origin, scale, SpriteEffects.None, 0f);
        }

        spriteBatch.End();
    }
}
