/*
 * Keeps a logical canvas 720 units high whose width follows the window's aspect ratio, clamped to
 * 960..1680. Configure derives that width, a uniform scale and a centred destination rectangle.
 * The window/layout conversion functions and the rectangle helpers depend on those values, so
 * Configure has to run again when the window size changes.
 */
using System;
using WelneLia.Core.UI;
using Microsoft.Xna.Framework;

namespace WelneLia.Core.UI;

public static class Layout
{
    public const int Height = 720;
    public const int MinWidth = 960;   // 4:3
    public const int MaxWidth = 1680;  // 21:9

    public static int Width { get; private set; } = 1280;
    public static int CenterX => Width / 2;
    public static Rectangle Screen => new Rectangle(0, 0, Width, Height);
    public static Rectangle Destination { get; private set; } = new Rectangle(0, 0, 1280, 720);
    public static float Scale { get; private set; } = 1f;

    public static bool Configure(int windowWidth, int windowHeight)
    {
        windowWidth = Math.Max(1, windowWidth);
        windowHeight = Math.Max(1, windowHeight);
        float aspect = (float)windowWidth / windowHeight;
        // A 1920x1080 window gives width 1280 at scale 1.5, filling it exactly. A 2560x1080 window
        // asks for 1707, which is clamped to 1680. The scale becomes min(1.524, 1.5) = 1.5, and
        // the canvas renders 2520x1080 at x 20, with 20px bars on each side.
        int newWidth = Math.Clamp((int)MathF.Round(Height * aspect), MinWidth, MaxWidth);
        float newScale = Math.Min((float)windowWidth / newWidth, (float)windowHeight / Height);
        int renderedWidth = (int)MathF.Round(newWidth * newScale);
        int renderedHeight = (int)MathF.Round(Height * newScale);
        // Only a width change is reported, not a change in scale.
        bool changed = newWidth != Width;
        Width = newWidth; Scale = newScale;
        Destination = new Rectangle((windowWidth - renderedWidth) / 2, (windowHeight - renderedHeight) / 2, renderedWidth, renderedHeight);
        return changed;
    }

    public static Point WindowToLayout(Point windowPoint)
    {
        float x = (windowPoint.X - Destination.X) / Scale;
        float y = (windowPoint.Y - Destination.Y) / Scale;
        // Floor rather than a cast keeps points just left of or above the destination negative
        // instead of rounding them to 0.
        return new Point((int)MathF.Floor(x), (int)MathF.Floor(y));
    }

    public static Point LayoutToWindow(Point layoutPoint)
        => new Point((int)MathF.Round(Destination.X + layoutPoint.X * Scale), (int)MathF.Round(Destination.Y + layoutPoint.Y * Scale));

    public static Rectangle AnchorRight(int width, int height, int y, int margin = 20)
        => new Rectangle(Width - margin - width, y, width, height);

    public static Rectangle CenterH(int width, int height, int y) => new Rectangle(CenterX - width / 2, y, width, height);
    public static Rectangle Panel(int preferredWidth, int height, int y = 40, int sideMargin = 40)
        => CenterH(Math.Min(preferredWidth, Width - 2 * sideMargin), height, y);
}
