using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
namespace WelneLia.Core.UI;

/// <summary>
/// The shared measurement/clamp behind every component that draws one label centered
/// inside a tappable cell, so a long localized label can't overflow its cell.
/// </summary>
public static class TextFit
{
    /// <summary>Largest single uniform scale (never above <paramref name="maxScale"/>,
    /// clamped up to at least <paramref name="minScale"/>) at which <paramref name="text"/>
    /// still measures no wider than <paramref name="maxWidth"/> and no taller than
    /// <paramref name="maxHeight"/> in <paramref name="font"/>.
    /// Null/empty text (or text that measures to nothing) returns <paramref name="maxScale"/>;
    /// a target too small to fit even at <paramref name="minScale"/> returns
    /// <paramref name="minScale"/>.</summary>
    public static float ScaleToFit(SpriteFont font, string text, float maxWidth, float maxHeight,
        float minScale, float maxScale)
    {
        if (string.IsNullOrEmpty(text))
        {
            return maxScale;
        }

        Vector2 measure = font.MeasureString(text);
        // A font that measures text as zero in either direction would divide by zero below, so
        // such text keeps the largest scale.
        if (measure.X <= 0f || measure.Y <= 0f)
        {
            return maxScale;
        }

        // The tighter of width and height wins; 100x20 text in an 80x30 box fits at 0.8.
        float fit = Math.Min(maxWidth / measure.X, maxHeight / measure.Y);
        // Hitting minScale means the text can still overflow; callers accept that for readability.
        return Math.Clamp(fit, minScale, maxScale);
    }
}
