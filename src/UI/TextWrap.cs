using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using WelneLia.Core.Diagnostics;
namespace WelneLia.Core.UI;

/// <summary>
/// Shared greedy word-wrap measured against the live SpriteFont, so line breaks are correct
/// at whatever scale the font is drawn. Explicit '\n' paragraphs are preserved as actual breaks.
/// </summary>
public static class TextWrap
{
    public static List<string> Lines(SpriteFont font, string text, int maxWidth)
    {
        List<string> lines = new List<string>();
        // Each '\n' starts a new line even with no text, so a blank paragraph yields an empty
        // line.
        foreach (string paragraph in text.Split('\n'))
        {
            string current = "";
            // Runs of spaces produce empty words, which add extra spaces to the line rather than
            // collapsing.
            foreach (string word in paragraph.Split(' '))
            {
                string candidate = current.Length == 0 ? word : current + " " + word;
                // A single word wider than maxWidth is placed alone on its line and overflows
                // rather than being split.
                if (font.MeasureString(candidate).X > maxWidth && current.Length > 0)
                {
                    lines.Add(current);
                    current = word;
                }
                else
                {
                    current = candidate;
                }
            }
            lines.Add(current);
        }
        return lines;
    }

    /// <summary>
    /// Shared draw loop over <see cref="Lines"/> - draws each wrapped line from the given start
    /// point, advancing by LineSpacing plus <paramref name="lineSpacing"/>, and returns the y
    /// below the last line.
    /// </summary>
    public static int Draw(SpriteBatch sb, SpriteFont font, string text, int x, int y, int maxWidth, Color color,
        int lineSpacing = 4, int maxLines = int.MaxValue)
    {
        foreach (string line in Lines(font, text, maxWidth))
        {
            if (maxLines-- <= 0) break;
            sb.DrawString(font, line, new Vector2(x, y), color);
            // Each drawn line is also reported to LayoutAudit at its draw position.
            LayoutAudit.Text(font, line, x, y);
            // The returned y includes the gap after the last line, so stacked blocks get the same
            // spacing.
            y += font.LineSpacing + lineSpacing;
        }
        return y;
    }
}
