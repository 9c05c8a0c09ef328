using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace WelneLia.Core.UI;

public class ProgressBar
{
    public Rectangle Bounds;
    public float Value; // 0-100
    public Color FillColor = Theme.Success;
    public Color BackgroundColor = Theme.Multiply(Theme.Background, 1.4f);

    public void Draw(SpriteBatch spriteBatch)
    {
        // Value is clamped, so out-of-range or negative input shows an empty or full bar.
        float pct = MathHelper.Clamp(Value, 0f, 100f);
        // For example, a width of 200 at Value 37.5 gives (int)75 = 75 px; truncation means just
        // under 100 may fall 1 px short.
        int fill = (int)(Bounds.Width * (pct / 100f));
        // Pack bars stretch with the screen; the slice keeps the bevel on both ends. If the pack is
        // absent the solid rectangles below are the fallback, exactly as they were before.
        if (UiSkin.DrawSliced(spriteBatch, "bar1_track", Bounds, BackgroundColor))
        {
            // Below 12 px the sliced fill cannot fit its caps, so a flat strip is drawn instead.
            if (fill >= 12) // below the two end caps the fill stops reading as a bar at all
            {
                UiSkin.DrawSliced(spriteBatch, "bar1_fill", new Rectangle(Bounds.X, Bounds.Y, fill, Bounds.Height), FillColor);
            }
            else if (fill > 0)
            {
                spriteBatch.Draw(Pixel.Get(spriteBatch.GraphicsDevice), new Rectangle(Bounds.X, Bounds.Y, fill, Bounds.Height), FillColor);
            }
            return;
        }

        Texture2D px = Pixel.Get(spriteBatch.GraphicsDevice);
        spriteBatch.Draw(px, Bounds, BackgroundColor);
        if (fill > 0)
        {
            spriteBatch.Draw(px, new Rectangle(Bounds.X, Bounds.Y, fill, Bounds.Height), FillColor);
        }
    }
}
