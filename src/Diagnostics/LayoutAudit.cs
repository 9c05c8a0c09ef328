using System.Diagnostics;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using WelneLia.Core.UI;

namespace WelneLia.Core.Diagnostics;

/// <summary>
/// Checks, frame by frame, the text and buttons drawn against the layout canvas, and reports each
/// text that runs off it once to the debug output, so a layout that breaks at some width is found.
/// </summary>
public static class LayoutAudit
{
    static readonly HashSet<string> Reported = new();
    static int _frameProblems;

    public static void BeginFrame() => _frameProblems = 0;

    public static void Text(SpriteFont font, string text, float x, float y)
    {
        Vector2 size = font.MeasureString(text);
        Check(new Rectangle((int)x, (int)y, (int)size.X, (int)size.Y), text);
    }

    public static void Button(Rectangle bounds, string text) => Check(bounds, text);

    static void Check(Rectangle bounds, string what)
    {
        if (Layout.Screen.Contains(bounds)) return;
        _frameProblems++;
        if (Reported.Add(what))
            Debug.WriteLine($"LayoutAudit ({_frameProblems} this frame): '{what}' at {bounds} runs off the {Layout.Width}x{Layout.Height} canvas");
    }
}
