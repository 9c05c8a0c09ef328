using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using WelneLia.Core.Diagnostics;
using WelneLia.Core.Input;
namespace WelneLia.Core.UI;

/// <summary>
/// A row of equal-width Buttons, one of which can be "active" at a time - a generic building
/// block for small fixed-choice groups.
/// </summary>
public class TabStrip
{
    private const float MinLabelScale = 0.45f;
    private const float MaxLabelScale = 0.85f;

    public TabStrip(Rectangle bounds, IReadOnlyList<string> labels, int startIndex = 0, int columns = 3)
    {
        // The start index is not range-checked, so an out-of-range value shows no tab as active.
        ActiveIndex = startIndex;
        // Columns are clamped to 1..label count, so fewer labels than columns widen each cell
        // instead of leaving gaps.
        columns = Math.Max(1, Math.Min(columns, labels.Count));
        // Five labels in three columns need two rows; each row then gets half the height.
        int rows = (int)Math.Ceiling((double)labels.Count / columns);
        // Integer division can leave up to columns-1 pixels unused at the right edge, and likewise
        // at the bottom.
        int cellWidth = bounds.Width / columns;
        int cellHeight = bounds.Height / rows;
        for (int i = 0; i < labels.Count; i++)
        {
            int col = i % columns;
            int row = i / columns;
            _buttons.Add(new Button(new Rectangle(bounds.X + col * cellWidth, bounds.Y + row * cellHeight, cellWidth, cellHeight), labels[i]));
        }
    }

    public int ActiveIndex { get; private set; }

    private readonly List<Button> _buttons = new List<Button>();

    /// <summary>Returns true on the tick a new cell is chosen (ActiveIndex changed), false
    /// otherwise including a click on the already-active cell (nothing to report - the
    /// component above only needs to persist/react when the value actually changed).</summary>
    public bool Update()
    {
        for (int i = 0; i < _buttons.Count; i++)
        {
            // Every button before the clicked one is still updated this tick; buttons after it are
            // skipped once a change is returned.
            if (_buttons[i].UpdateAndCheckClicked() && i != ActiveIndex)
            {
                ActiveIndex = i;
                return true;
            }
        }
        return false;
    }

    public void Draw(SpriteBatch spriteBatch, SpriteFont font)
    {
        for (int i = 0; i < _buttons.Count; i++)
        {
            Button button = _buttons[i];
            // Tab colours are fixed here rather than taken from Theme.
            Color color = i == ActiveIndex ? new Color(90, 130, 210) : new Color(50, 60, 80);
            spriteBatch.Draw(Pixel.Get(spriteBatch.GraphicsDevice), button.Bounds, color);
            float scale = TextFit.ScaleToFit(font, button.Text,
                button.Bounds.Width - 8,
                button.Bounds.Height - 6,
                MinLabelScale, MaxLabelScale);
            Vector2 size = font.MeasureString(button.Text) * scale;
            Vector2 pos = new Vector2(
                button.Bounds.X + (button.Bounds.Width - size.X) / 2f,
                button.Bounds.Y + (button.Bounds.Height - size.Y) / 2f);
            spriteBatch.DrawString(font, button.Text, pos, Color.White, 0f, Vector2.Zero, scale, SpriteEffects.None, 0f);
        }
    }
}
